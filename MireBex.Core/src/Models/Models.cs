/*
 * Defines the stored records of a point-of-sale store: users, products and members; sales with
 * their lines, payments, taxes and promotions; and shifts, cash drawer movements, held carts and
 * void records. Each class marked with a Table attribute is a flat record. A new instance already
 * has a random 32-hex-digit id and, where the class has them, creation times from Clock. Records
 * point to each other through string id fields such as SaleId, ShiftId or ProductId, and often
 * hold names and prices as plain values beside those ids. Properties marked NotMapped either
 * compute from other fields or hold values that this code never fills, such as a sale's item and
 * payment lists. A few helpers classify sale documents, test promotion dates and convert between
 * stored tax rows and TaxLine.
 */
using System;
using System.Collections.Generic;
using MireBex.Core.Data;
using MireBex.Core.Pricing;

namespace MireBex.Core.Models
{
    /// <summary>
    /// Source of the primary key for every table class in this file; values are random rather than
    /// sequential, so sorting by Id says nothing about creation order.
    /// </summary>
    public static class Ids
    {
        public static string New()
        {
            // The "N" format gives 32 hex digits with no dashes.
            return Guid.NewGuid().ToString("N");
        }
    }

    [Table("users")]
    public class User
    {
        /// <summary>
        /// Every new instance gets a fresh id, so loading a stored row must overwrite it.
        /// </summary>
        public string Id { get; set; } = Ids.New();
        public string Username { get; set; }
        /// <summary>Hash of the login password.</summary>
        public string PasswordHash { get; set; }
        /// <summary>Hash of the quick PIN.</summary>
        public string PinHash { get; set; }
        public string DisplayName { get; set; }
        public UserRole Role { get; set; }
        public bool Active { get; set; } = true;
        /// <summary>
        /// Defaults to construction time through Clock.Now, which is local time; the same holds for
        /// every CreatedAt, UpdatedAt and OpenedAt default here.
        /// </summary>
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? LastLoginAt { get; set; }

        /// <summary>
        /// A display name that is only whitespace counts as missing: DisplayName "  " with Username
        /// "cashier1" gives "cashier1".
        /// </summary>
        [NotMapped]
        public string Name => !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Username;
    }

    [Table("categories")]
    public class Category
    {
        public string Id { get; set; } = Ids.New();
        public string Name { get; set; }
        public string Color { get; set; }
        public int SortOrder { get; set; }
        public int MinAge { get; set; }
        public bool Active { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;
    }

    [Table("products")]
    public class Product
    {
        public string Id { get; set; } = Ids.New();
        public string Name { get; set; }
        public string Code { get; set; }
        public string Barcode { get; set; }
        public string CategoryId { get; set; }
        /// <summary>
        /// IsOpenPrice treats a price of exactly zero as open price, so a zero price cannot also
        /// mean a free item; a negative price is not open price.
        /// </summary>
        public decimal Price { get; set; }
        public decimal CostPrice { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Decimal, so stock can hold fractional quantities as well as whole units.
        /// </summary>
        public decimal Stock { get; set; }
        public bool TrackInventory { get; set; } = true;
        public bool TaxExempt { get; set; }
        public string TaxRateIds { get; set; }
        public int MinAge { get; set; }
        public bool Favorite { get; set; }
        public bool SoldByWeight { get; set; }
        public decimal DepositAmount { get; set; }
        public string ImagePath { get; set; }
        public bool Active { get; set; } = true;
        public string Description { get; set; }
        public decimal SaleCount { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        /// <summary>
        /// Nothing in this class refreshes UpdatedAt after construction; it changes only when a
        /// caller sets it.
        /// </summary>
        public DateTime UpdatedAt { get; set; } = Clock.Now;

        [NotMapped]
        public string CategoryName { get; set; }
        /// <summary>
        /// Neither category field is filled by this class. Left unset, CategoryName is null and
        /// CategoryMinAge is 0, so EffectiveMinAge falls back to MinAge alone; for example, MinAge
        /// 18 with CategoryMinAge 0 gives 18.
        /// </summary>
        [NotMapped]
        public int CategoryMinAge { get; set; }

        /// <summary>Higher of the product and category age requirement.</summary>
        [NotMapped]
        public int EffectiveMinAge => Math.Max(MinAge, CategoryMinAge);

        [NotMapped]
        public bool IsOpenPrice => Price == 0;

        /// <summary>
        /// Every member is a string, number, bool or DateTime, so the shallow copy can be edited
        /// property by property without changing the original.
        /// </summary>
        public Product Clone()
        {
            // Shallow copy; reference members are shared with the original.
            return (Product)MemberwiseClone();
        }
    }

    [Table("inventory_logs")]
    public class InventoryLog
    {
        public string Id { get; set; } = Ids.New();
        public string ProductId { get; set; }
        /// <summary>
        /// Product and operator names are plain text beside their ids, so they do not follow a
        /// later rename unless rewritten.
        /// </summary>
        public string ProductName { get; set; }
        /// <summary>Signed change.</summary>
        public decimal Quantity { get; set; }
        public decimal PreviousStock { get; set; }
        public decimal CurrentStock { get; set; }
        public string Source { get; set; }
        public string Notes { get; set; }
        /// <summary>Sale or refund document this movement belongs to.</summary>
        public string SaleId { get; set; }
        public string OperatorId { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
    }

    [Table("members")]
    public class Member
    {
        public string Id { get; set; } = Ids.New();
        public string Code { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public DateTime? Birthday { get; set; }
        public string Address { get; set; }
        public decimal Points { get; set; }
        public decimal TotalSpent { get; set; }
        public string Level { get; set; }
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime UpdatedAt { get; set; } = Clock.Now;

        /// <summary>
        /// Concatenating null gives an empty string in C#, and Trim removes the leftover space.
        /// FirstName null with LastName "Ng" gives "Ng", and both null give "".
        /// </summary>
        [NotMapped]
        public string FullName => (FirstName + " " + LastName).Trim();

        [NotMapped]
        public string Initials
        {
            get
            {
                // Each part is skipped when its name is null or empty, so a member with only a
                // last name gets a single letter.
                string f = string.IsNullOrEmpty(FirstName) ? "" : FirstName.Substring(0, 1);
                string l = string.IsNullOrEmpty(LastName) ? "" : LastName.Substring(0, 1);
                // Only null or empty parts are skipped, so a FirstName of " " contributes a space;
                // otherwise "jo" and "ng" give "JN".
                return (f + l).ToUpperInvariant();
            }
        }

        public Member Clone()
        {
            // As with Product, every member is a string, number or nullable DateTime, so the
            // shallow copy is independent for property edits.
            return (Member)MemberwiseClone();
        }
    }

    /// <summary>Sale document kinds.</summary>
    public static class SaleKind
    {
        public const string Sale = "sale";
        /// <summary>
        /// The checks below compare with ==, which is ordinal and case-sensitive, so only these
        /// exact lowercase strings match. A sale with a total of exactly 0 counts as a purchase,
        /// not a payout.
        /// </summary>
        public const string Refund = "refund";

        /// <summary>Purchase: a sale with a non-negative total.</summary>
        public static bool IsPurchase(string kind, decimal total)
        {
            // A sale with a negative total is a payout, not a purchase; refunds are never counted
            // as purchases.
            return kind == SaleKind.Sale && total >= 0;
        }

        /// <summary>Payout: a sale with a negative total.</summary>
        public static bool IsPayout(string kind, decimal total)
        {
            // Refund documents never count as payouts, even with a negative total.
            return kind == SaleKind.Sale && total < 0;
        }
    }

    [Table("sales")]
    public class Sale
    {
        public string Id { get; set; } = Ids.New();
        /// <summary>sale / refund.</summary>
        public string Kind { get; set; } = SaleKind.Sale;
        /// <summary>
        /// Defaults mark a new instance as a completed sale; a refund must set Kind to
        /// SaleKind.Refund explicitly.
        /// </summary>
        public string Status { get; set; } = "completed";
        public string OrderNumber { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;

        public decimal Subtotal { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TaxAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal ChangeAmount { get; set; }
        public bool TaxIncluded { get; set; }

        public string MemberId { get; set; }
        public string MemberName { get; set; }
        public string OperatorId { get; set; }
        public string OperatorName { get; set; }

        public string OriginalSaleId { get; set; }
        /// <summary>
        /// Kept apart from TotalAmount.
        /// </summary>
        public decimal RoundingAmount { get; set; }
        public string ShiftId { get; set; }
        public string TerminalId { get; set; }
        public decimal PromotionAmount { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// Each list starts empty, so items can be added to a new Sale without a null check, though
        /// the setters accept null.
        /// </summary>
        [NotMapped]
        public List<SaleItem> Items { get; set; } = new List<SaleItem>();
        [NotMapped]
        public List<SalePayment> Payments { get; set; } = new List<SalePayment>();
        [NotMapped]
        public List<SaleTax> Taxes { get; set; } = new List<SaleTax>();
        [NotMapped]
        public List<SalePromotion> Promotions { get; set; } = new List<SalePromotion>();
        /// <summary>Payment summary text for list views.</summary>
        [NotMapped]
        public string PaymentSummary { get; set; }

        /// <summary>
        /// Depends only on Kind, not on the sign of TotalAmount. A sale with a total of -5 has
        /// IsRefund false and counts as a payout under SaleKind.IsPayout.
        /// </summary>
        [NotMapped]
        public bool IsRefund => Kind == SaleKind.Refund;
    }

    [Table("sale_items")]
    public class SaleItem
    {
        public string Id { get; set; } = Ids.New();
        public string SaleId { get; set; }
        public string ProductId { get; set; }
        /// <summary>
        /// Product name, barcode, category, cost and tax flags are held on the line itself rather
        /// than read from the product record.
        /// </summary>
        public string ProductName { get; set; }
        public string Barcode { get; set; }
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal LineTotal { get; set; }
        public decimal TaxAmount { get; set; }
        /// <summary>Unit cost at time of sale.</summary>
        public decimal CostPrice { get; set; }
        public bool TaxExempt { get; set; }
        public string TaxCodes { get; set; }
        public bool IsDeposit { get; set; }
        public bool IsManual { get; set; }
        public string Note { get; set; }
        /// <summary>Part of this line already returned.</summary>
        public decimal RefundedQuantity { get; set; }
        public int LineNo { get; set; }
    }

    [Table("sale_taxes")]
    public class SaleTax
    {
        public string Id { get; set; } = Ids.New();
        public string SaleId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public decimal Base { get; set; }
        public decimal Amount { get; set; }

        /// <summary>
        /// Copies all five TaxLine values unchanged and attaches the given sale id, with no
        /// rounding or recalculation.
        /// </summary>
        public static SaleTax From(string saleId, TaxLine t)
        {
            // Id is new each time, so converting the same line twice gives two rows.
            return new SaleTax
            {
                SaleId = saleId, Code = t.Code, Name = t.Name,
                Rate = t.Rate, Base = t.Base, Amount = t.Amount
            };
        }

        /// <summary>
        /// The reverse conversion drops Id and SaleId, since TaxLine carries only the five tax
        /// values; a From then ToTaxLine round trip gives back equal values.
        /// </summary>
        public TaxLine ToTaxLine()
        {
            return new TaxLine { Code = Code, Name = Name, Rate = Rate, Base = Base, Amount = Amount };
        }
    }

    public enum UserRole
    {
        /// <summary>
        /// Values rise from 0 to 3 in the listed order, so a comparison like Role &gt;=
        /// UserRole.Supervisor also admits Manager and Admin.
        /// </summary>
        Cashier = 0,
        Supervisor = 1,
        Manager = 2,
        Admin = 3
    }

    /// <summary>Local time, read through one place.</summary>
    public static class Clock
    {
        /// <summary>
        /// Every date default in this file reads this property, so all of them are local time with
        /// DateTimeKind.Local, not UTC.
        /// </summary>
        public static DateTime Now => DateTime.Now;
    }

    /// <summary>Tax of one rate on a sale or in a report.</summary>
    public class TaxLine
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public decimal Rate { get; set; }
        public decimal Base { get; set; }
        public decimal Amount { get; set; }
    }

    [Table("sale_payments")]
    public class SalePayment
    {
        public string Id { get; set; } = Ids.New();
        public string SaleId { get; set; }
        public string Method { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Besides any tender reference, the exact text "change" with a negative Amount makes
        /// IsChange true; a zero or positive row with that reference is not change.
        /// </summary>
        public string Reference { get; set; }
        public string Currency { get; set; }
        public decimal? ForeignAmount { get; set; }
        public decimal? ExchangeRate { get; set; }

        /// <summary>The negative cash row for change the cash tenders could not absorb.</summary>
        [NotMapped]
        public bool IsChange => Reference == "change" && Amount < 0;
    }

    [Table("sale_promotions")]
    public class SalePromotion
    {
        public string Id { get; set; } = Ids.New();
        public string SaleId { get; set; }
        public string PromotionId { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
        public int LineNo { get; set; }

        /// <summary>
        /// LineNo comes from the caller, not from the applied promotion, and every call makes a new
        /// Id, so calling twice for the same promotion yields two rows.
        /// </summary>
        public static SalePromotion From(string saleId, AppliedPromotion applied, int lineNo)
        {
            return new SalePromotion
            {
                SaleId = saleId, PromotionId = applied.PromotionId, Name = applied.Name,
                Amount = applied.Amount, LineNo = lineNo
            };
        }
    }

    [Table("promotions")]
    public class Promotion
    {
        public string Id { get; set; } = Ids.New();
        public string Name { get; set; }
        /// <summary>multi_buy / buy_get / percent_off / threshold.</summary>
        public string Kind { get; set; }
        public bool Active { get; set; } = true;
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public bool AppliesToAll { get; set; }
        /// <summary>Comma-separated ids.</summary>
        public string CategoryIds { get; set; }
        public string ProductIds { get; set; }
        public int Quantity { get; set; }
        public decimal Value { get; set; }
        public decimal MinAmount { get; set; }
        public int SortOrder { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;

        /// <summary>Active, and the day lies within the start and end days (both inclusive).</summary>
        public bool IsRunningOn(DateTime now)
        {
            // Only calendar days are compared, so times are ignored: an EndDate at midnight of a
            // day still covers that whole day until 23:59. A null bound leaves that side open, and
            // an inactive promotion fails before any date is checked.
            return Active && (StartDate == null || now.Date >= StartDate.Value.Date)
                && (EndDate == null || now.Date <= EndDate.Value.Date);
        }
    }

    [Table("shifts")]
    public class Shift
    {
        public string Id { get; set; } = Ids.New();
        public string TerminalId { get; set; }
        public string TerminalName { get; set; }
        public DateTime OpenedAt { get; set; } = Clock.Now;
        public string OpenedById { get; set; }
        public string OpenedByName { get; set; }
        public decimal OpeningFloat { get; set; }
        public DateTime? ClosedAt { get; set; }
        public string ClosedById { get; set; }
        public string ClosedByName { get; set; }
        /// <summary>
        /// Both cash figures start at 0, so Difference reads 0 until they are set. With
        /// ExpectedCash 100 and CountedCash 95 it gives -5, meaning short by 5.
        /// </summary>
        public decimal ExpectedCash { get; set; }
        public decimal CountedCash { get; set; }
        public string Notes { get; set; }

        /// <summary>
        /// A shift stays open until ClosedAt gets a value; ClosedById and ClosedByName do not
        /// affect this.
        /// </summary>
        [NotMapped]
        public bool IsOpen => ClosedAt == null;

        /// <summary>Over when positive, short when negative.</summary>
        [NotMapped]
        public decimal Difference => CountedCash - ExpectedCash;
    }

    [Table("cash_movements")]
    public class CashMovement
    {
        public string Id { get; set; } = Ids.New();
        public string ShiftId { get; set; }
        /// <summary>pay_in / pay_out / no_sale.</summary>
        public string Kind { get; set; }
        /// <summary>
        /// Stored as entered. SignedAmount negates it only when Kind is exactly "pay_out", so
        /// pay_in and no_sale keep their sign; for example, a pay_out of 20 gives -20.
        /// </summary>
        public decimal Amount { get; set; }
        public string Reason { get; set; }
        public string OperatorId { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;

        /// <summary>Amount as it changes the drawer: pay-outs negative.</summary>
        [NotMapped]
        public decimal SignedAmount => Kind == "pay_out" ? -Amount : Amount;
    }

    [Table("held_orders")]
    public class HeldOrder
    {
        public string Id { get; set; } = Ids.New();
        /// <summary>
        /// Cart contents exist here only as JSON text. Total and ItemCount are separate properties
        /// beside it, readable without parsing the JSON, and ItemCount is decimal, so it can carry
        /// fractional quantities.
        /// </summary>
        public string CartJson { get; set; }
        public decimal Total { get; set; }
        public decimal ItemCount { get; set; }
        public string OperatorName { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
    }

    /// <summary>
    /// Each record names one voided action by Kind and carries shift and terminal ids, plus
    /// operator and terminal names as plain text.
    /// </summary>
    [Table("void_logs")]
    public class VoidLog
    {
        public string Id { get; set; } = Ids.New();
        /// <summary>remove_line / reduce_qty / clear_cart / delete_held / price_change.</summary>
        public string Kind { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
        public string OperatorId { get; set; }
        public string OperatorName { get; set; }
        public string ShiftId { get; set; }
        public string TerminalId { get; set; }
        public string TerminalName { get; set; }
        public DateTime CreatedAt { get; set; } = Clock.Now;
    }
}
