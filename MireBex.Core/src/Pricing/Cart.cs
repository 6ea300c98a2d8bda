using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Native;
namespace MireBex.Core.Pricing
{
    /// <summary>
    /// One row of the transaction list. A line is a product plus a snapshot of
    /// its price at the time it was scanned (settings change later; the receipt
    /// must not). Lines created from the number keypad have <see cref="ProductId"/>
    /// null and are priced directly.
    /// </summary>
    public class CartLine : BindableBase
    {
        public string LineId { get; set; } = Ids.New();
        public string ProductId { get; set; }
        public string Name { get; set; }
        public string Barcode { get; set; }
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public string Unit { get; set; }
        public string ImagePath { get; set; }
        public decimal CostPrice { get; set; }
        public bool TaxExempt { get; set; }
        public string TaxRateIds { get; set; }
        public int MinAge { get; set; }
        public bool TrackInventory { get; set; }
        public bool SoldByWeight { get; set; }
        /// <summary>Manual (keypad) line, not one of the stored products.</summary>
        public bool IsManual { get; set; }
        public string Note { get; set; }

        /// <summary>Price before an override; 0 when the line was not repriced.</summary>
        public decimal OriginalPrice
        {
            get => _originalPrice;
            // The change flag depends on both prices, so it is raised here as well as in the unit
            // price setter.
            set { if (SetProperty(ref _originalPrice, value)) RaisePropertyChanged(nameof(IsPriceChanged)); }
        }

        private decimal _originalPrice;

        /// <summary>True when an original price is recorded and the unit price
        /// differs from it.</summary>
        public bool IsPriceChanged => OriginalPrice != 0 && OriginalPrice != UnitPrice;

        /// <summary>Returnable container deposit per unit (Pfand).</summary>
        public decimal DepositAmount { get; set; }

        /// <summary>True for a deposit (Pfand) line.</summary>
        public bool IsDeposit { get; set; }

        /// <summary>Set on a deposit line inserted for another line; null otherwise.</summary>
        public string ParentLineId { get; set; }

        /// <summary>"3 for 10,00" laid over the price display. Presentation only;
        /// the calculation never reads it.</summary>
        private string _promotionText;
        public string PromotionText
        {
            get => _promotionText;
            set => SetProperty(ref _promotionText, value);
        }


        /// <summary>True for a deposit line that <see cref="Cart.SyncDeposits"/>
        /// inserted for a parent line.</summary>
        public bool IsAutoDeposit => IsDeposit && ParentLineId != null;

        private decimal _unitPrice;
        public decimal UnitPrice
        {
            get => _unitPrice;
            // Both the total and the change flag depend on the unit price, so both are notified.
            set { if (SetProperty(ref _unitPrice, value)) { RaisePropertyChanged(nameof(LineTotal)); RaisePropertyChanged(nameof(IsPriceChanged)); } }
        }

        private decimal _quantity = 1;
        public decimal Quantity
        {
            get => _quantity;
            set { if (SetProperty(ref _quantity, value)) RaisePropertyChanged(nameof(LineTotal)); }
        }

        /// <summary>
        /// Rounded to cents, half away from zero: 0.335 × 3 = 1.005 becomes 1.01.
        /// </summary>
        public decimal LineTotal => Money.Round(UnitPrice * Quantity);

        public static CartLine FromProduct(Product p) => new CartLine
        {
            ProductId = p.Id,
            Name = p.Name,
            Barcode = p.Barcode,
            CategoryId = p.CategoryId,
            CategoryName = p.CategoryName,
            Unit = p.Unit,
            ImagePath = p.ImagePath,
            UnitPrice = p.Price,
            CostPrice = p.CostPrice,
            TaxExempt = p.TaxExempt,
            TaxRateIds = p.TaxRateIds,
            MinAge = p.EffectiveMinAge,
            DepositAmount = p.DepositAmount,
            TrackInventory = p.TrackInventory,
            SoldByWeight = p.SoldByWeight,
        };

        public static CartLine Manual(string name, decimal price, string note, Category category = null, bool taxExempt = false) => new CartLine
        {
            Name = name,
            UnitPrice = price,
            IsManual = true,
            Note = note,
            CategoryId = category?.Id,
            CategoryName = category?.Name,
            TaxExempt = taxExempt,
        };
    }

    /// <summary>
    /// The order under construction. Owns the lines and the order-level discount;
    /// <see cref="Clear"/> resets it for a new sale.
    /// </summary>
    public class Cart
    {
        public ObservableCollection<CartLine> Lines { get; set; } = new ObservableCollection<CartLine>();

        /// <summary>Whole-order discount.</summary>
        public DiscountType DiscountType { get; set; }
        public decimal DiscountValue { get; set; }

        public string MemberId { get; set; }
        public string MemberName { get; set; }
        public int AgeVerified { get; set; }

        public bool IsEmpty => Lines.Count == 0;

        /// <summary>Deposit lines excluded; weighed or fractional lines count as
        /// one item.</summary>
        public decimal ItemCount => Lines.Where(l => !l.IsDeposit).Sum(l => l.SoldByWeight || l.Quantity != Math.Truncate(l.Quantity) ? 1m : l.Quantity);

        /// <summary>Add a product. Increments the quantity if the same product is already in the cart *at the same price* —
        /// otherwise it's a new line (so the receipt shows the override).</summary>
        public CartLine Add(Product product, decimal quantity = 1m, decimal? price = null, bool merge = true)
        {
            CartLine existing = null;
            var unitPrice = price ?? product.Price;
            // A line that was repriced is never merged into, even when its price now equals the
            // requested one.
            if (merge) existing = Lines.FirstOrDefault(l => !l.IsManual && l.ProductId == product.Id && l.UnitPrice == unitPrice && !l.IsPriceChanged);
            // A merged add returns the existing line, so the caller's quantity lands on that line.
            if (existing != null) { existing.Quantity += quantity; return existing; }
            var line = CartLine.FromProduct(product);
            // Set after copying from the product because an explicit price takes precedence over
            // the product price.
            line.UnitPrice = unitPrice;
            line.Quantity = quantity;
            Lines.Add(line);
            return line;
        }

        /// <summary>Removes deposit lines whose parent is gone, then inserts,
        /// renames and reprices the deposit line of each line with a deposit.
        /// </summary>
        public void SyncDeposits(string depositName, bool depositsTaxable)
        {
            // Deposit lines whose parent is no longer in the cart go first.
            foreach (var orphan in Lines.Where(l => l.IsAutoDeposit && Lines.All(p => p.LineId != l.ParentLineId)).ToList())
                Lines.Remove(orphan);

            // Insert directly after the parent.
            foreach (var parent in Lines.Where(l => !l.IsDeposit && l.DepositAmount != 0).ToList())
            {
                var deposit = Lines.FirstOrDefault(l => l.ParentLineId == parent.LineId);
                if (deposit == null)
                {
                    deposit = new CartLine { IsDeposit = true, IsManual = true, ParentLineId = parent.LineId };
                    // Placed right after the parent so the receipt shows the deposit under its
                    // item.
                    Lines.Insert(Lines.IndexOf(parent) + 1, deposit);
                }
                deposit.Name = depositName + " · " + parent.Name;
                deposit.UnitPrice = parent.DepositAmount;
                // A deposit is taxed only when deposits are taxable and the parent itself is not
                // exempt.
                deposit.TaxExempt = !depositsTaxable || parent.TaxExempt;
                deposit.TaxRateIds = parent.TaxRateIds;
                // The check avoids a change notification when the quantity already matches.
                if (deposit.Quantity != parent.Quantity) deposit.Quantity = parent.Quantity;
            }
        }

        public CartLine AddDepositReturn(string name, decimal depositPerUnit, decimal count, bool depositsTaxable)
        {
            // The sale stays intact and this separate, negative deposit line is
            // the refund. No price is changed and no product quantity is reversed.
            var line = new CartLine { Name = name, UnitPrice = -Math.Abs(depositPerUnit), Quantity = count, IsDeposit = true, IsManual = true, TaxExempt = !depositsTaxable };
            Lines.Add(line);
            return line;
        }

        public bool NeedsAgeCheck(Product product) => product.EffectiveMinAge > AgeVerified;

        public void RemoveLine(CartLine line)
        {
            Lines.Remove(line);
            // Age verification is dropped once no sale line remains; deposit lines alone do not
            // keep it.
            if (!Lines.Any(l => !l.IsDeposit)) AgeVerified = 0;
        }

        /// <summary>
        /// Manual lines have a null product id, so asking for null sums the manual lines.
        /// </summary>
        public decimal QuantityOf(string productId) => Lines.Where(l => l.ProductId == productId).Sum(l => l.Quantity);

        public void Clear()
        {
            Lines.Clear();
            DiscountType = DiscountType.None;
            DiscountValue = 0;
            MemberId = null;
            MemberName = null;
            AgeVerified = 0;
        }

        public string ToJson() => Json.Serialize(this);
        public static Cart FromJson(string json)
        {
            // Unreadable or null JSON yields an empty cart instead of an exception.
            try { return Json.Deserialize<Cart>(json) ?? new Cart(); }
            catch (Exception) { return new Cart(); }
        }
    }

    public static class Money
    {
        public static decimal Round(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Rounds to the nearest cash step, then to cents: 10.03 with step 0.05 gives 10.05. A step
        /// of zero or less only rounds to cents.
        /// </summary>
        public static decimal RoundCash(decimal value, decimal step) => step <= 0 ? Round(value) : Round(Math.Round(value / step, 0, MidpointRounding.AwayFromZero) * step);

        public static string Format(decimal value, string symbol, System.Globalization.CultureInfo culture)
        {
            // Non-breaking spaces some cultures use as group separators become plain spaces.
            var n = Math.Abs(value).ToString("N2", culture).Replace('\u00A0', ' ').Replace('\u202F', ' ');
            symbol = symbol ?? "";
            // Only the positive pattern is used; the sign is added in front separately.
            var s = culture.NumberFormat.CurrencyPositivePattern switch
            {
                1 => n + symbol,
                2 => symbol + " " + n,
                3 => n + " " + symbol,
                _ => symbol + n,
            };
            // Trim removes the spare space left when the symbol is empty.
            return (value < 0 ? "-" : "") + s.Trim();
        }
    }

    /// <summary>Whole-order discount kind; the value is sent to the engine and kept in
    /// held carts, so the numbers must not change.</summary>
    public enum DiscountType
    {
        None = 0,
        Percent = 1,
        Amount = 2
    }

    /// <summary>A promotion the engine applied and the amount it took off.</summary>
    public class AppliedPromotion
    {
        public string PromotionId { get; set; }
        public string Name { get; set; }
        public decimal Amount { get; set; }
    }

    /// <summary>Result of running the cart through the pricing engine;
    /// <see cref="CartCalculator"/> maps the native module's JSON onto these
    /// managed classes.</summary>
    public class CartTotals
    {
        public decimal Subtotal { get; set; }        // gross, before any discount
        public decimal Discount { get; set; }        // line + order + promotions
        public decimal PromotionDiscount { get; set; }
        public decimal OrderDiscount { get; set; }
        public decimal Tax { get; set; }
        public decimal Total { get; set; }
        public bool TaxIncluded { get; set; }

        /// <summary>The promotions the engine applied and the amount each took off.</summary>
        public List<AppliedPromotion> Promotions { get; set; } = new List<AppliedPromotion>();
        public List<TaxLine> TaxLines { get; set; } = new List<TaxLine>();
        public List<LineAmounts> Lines { get; set; } = new List<LineAmounts>();

        /// <summary>
        /// A null code counts as an empty code, so untaxed lines count as a tax group of their own.
        /// </summary>
        public bool HasMixedTax => Lines.Select(l => l.TaxCodes ?? "").Distinct().Count() > 1;

        public static readonly CartTotals Empty = new CartTotals();
    }

    public class LineAmounts
    {
        public decimal Gross;
        public decimal Discount;   // including the proportional slice of the order discount
        public decimal Promotion;  // the promotion part of Discount, kept apart for the ticket
        public string PromotionText; // "3 for 10,00"; presentation only, null when no promotion applied
        public decimal Tax;
        public string TaxCodes;    // e.g. "A" or "A,B"
        public decimal Net => Gross - Discount;
    }

    /// <summary>
    /// Wrapper around the native calculation core. <see cref="Calculate(IList{CartLine}, DiscountType, decimal, IList{TaxRate}, bool, IEnumerable{Promotion}, DateTime?)"/>
    /// forwards to <see cref="ElletorNative"/>; there is no managed fallback.
    /// </summary>
    public static class CartCalculator
    {
        public static CartTotals Calculate(IList<CartLine> lines, DiscountType discountType, decimal discountValue, IList<TaxRate> taxRates, bool pricesIncludeTax, IEnumerable<Promotion> promotions = null, DateTime? now = null)
        {
            var totals = new CartTotals { TaxIncluded = pricesIncludeTax };
            // Null or empty input returns zero totals without calling the native module.
            if (lines == null || lines.Count == 0) return totals;

            var all = taxRates?.ToList() ?? new List<TaxRate>();
            // Copied into a list because the engine returns positions into it.
            var promos = promotions?.ToList() ?? Enumerable.Empty<Promotion>().ToList();

            var input = new CartIn
            {
                Lines = lines.Select(l => new CartLineIn
                {
                    ProductId = l.ProductId, CategoryId = l.CategoryId,
                    UnitPrice = Dec.S(l.UnitPrice), Quantity = Dec.S(l.Quantity),
                    OriginalPrice = Dec.S(l.OriginalPrice),
                    IsDeposit = l.IsDeposit, IsManual = l.IsManual,
                    SoldByWeight = l.SoldByWeight,
                    TaxExempt = l.TaxExempt, TaxRateIds = l.TaxRateIds,
                }).ToList(),
                DiscountType = (int)discountType,
                DiscountValue = Dec.S(discountValue),
                TaxRates = all.Select(r => new TaxRateIn { Id = r.Id, Rate = Dec.S(r.Rate), IsDefault = r.IsDefault }).ToList(),
                PricesIncludeTax = pricesIncludeTax,
                Promotions = promos.Select(p => new PromotionIn
                {
                    Kind = p.Kind ?? "", Active = p.Active,
                    StartDay = p.StartDate.HasValue ? Day(p.StartDate.Value) : (long?)null,
                    EndDay = p.EndDate.HasValue ? Day(p.EndDate.Value) : (long?)null,
                    AppliesToAll = p.AppliesToAll,
                    CategoryIds = p.CategoryIds, ProductIds = p.ProductIds,
                    Quantity = p.Quantity,
                    Value = Dec.S(p.Value), MinAmount = Dec.S(p.MinAmount),
                    SortOrder = p.SortOrder, CreatedAt = p.CreatedAt.Ticks,
                }).ToList(),
                Today = Day(now ?? Clock.Now)
            };

            // The engine answers with indexes into the promotion and tax rate lists sent in, so
            // those lists must not change in between.
            var result = Json.Deserialize<CartOut>(ElletorNative.Calculate(Json.Serialize(input)));

            totals.Subtotal = Dec.D(result.Subtotal);
            totals.Discount = Dec.D(result.Discount);
            totals.PromotionDiscount = Dec.D(result.PromotionDiscount);
            totals.OrderDiscount = Dec.D(result.OrderDiscount);
            totals.Tax = Dec.D(result.Tax);
            totals.Total = Dec.D(result.Total);
            totals.Promotions = result.Promotions
                .Select(a => new AppliedPromotion { PromotionId = promos[a.Index].Id, Name = promos[a.Index].Name, Amount = Dec.D(a.Amount) }).ToList();
            totals.TaxLines = result.TaxLines
                .Select(t => new TaxLine { Code = t.Code, Name = all[t.Index].Name, Rate = all[t.Index].Rate, Base = Dec.D(t.Base), Amount = Dec.D(t.Amount) }).ToList();
            totals.Lines = result.Lines.Select(l => new LineAmounts
            {
                Gross = Dec.D(l.Gross), Discount = Dec.D(l.Discount), Promotion = Dec.D(l.Promotion),
                PromotionText = l.PromotionIndex == null ? null : promos[l.PromotionIndex.Value].Name,
                Tax = Dec.D(l.Tax), TaxCodes = l.TaxCodes ?? ""
            }).ToList();

            return totals;
        }

        /// <summary>Whole calendar days since 0001-01-01, the unit the engine
        /// compares promotion start and end dates in.
        /// </summary>
        private static long Day(DateTime t) => t.Date.Ticks / TimeSpan.TicksPerDay;

        /// <summary>Totals for a <see cref="Cart"/> using store settings.</summary>
        public static CartTotals Calculate(Cart cart, StoreSettings settings, IEnumerable<Promotion> promotions = null)
        {
            return Calculate(cart.Lines, cart.DiscountType, cart.DiscountValue, settings.TaxRates, settings.PricesIncludeTax, promotions);
        }

        /// <summary>Tax rates applicable to a line; the default rate(s) when none
        /// of its own rates is set or found.</summary>
        public static List<TaxRate> RatesFor(bool taxExempt, string taxRateIds, IList<TaxRate> rates)
        {
            // An exempt line, or a missing rate list, has no rates at all.
            if (taxExempt || rates == null) return new List<TaxRate>();
            if (!string.IsNullOrWhiteSpace(taxRateIds))
            {
                // Ids are trimmed and blanks dropped, so "A, ,B" gives A and B.
                var ids = new HashSet<string>(taxRateIds.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
                var explicitRates = rates.Where(r => r.Id != null && ids.Contains(r.Id)).ToList();
                // Ids that match no rate fall back to the default rates and are not treated as
                // exempt.
                if (explicitRates.Count > 0) return explicitRates;
            }
            return rates.Where(r => r.IsDefault).ToList();
        }
    }
}
