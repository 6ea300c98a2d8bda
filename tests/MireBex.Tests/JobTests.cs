/*
 * End-to-end checks of the point-of-sale services, each over a fresh set from Fixture.NewServices.
 * The tests cover first-run setup, sign-in, checkout with deposits, promotions, rounding and split
 * payment, held orders, refunds, the void log, shift cash and inventory. Each test builds its own
 * store settings, users and products through the small helpers at the top. Money results are
 * checked against totals that the comments below work out by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Core.Services;
using Xunit;

namespace MireBex.Tests;

public class JobTests
{
    /// <summary>
    /// Saves a product named "P" plus its code, so the tests can scan it by that code; deposit and
    /// byWeight default to none.
    /// </summary>
    private static Product NewProduct(PosServices s, string code, decimal price, decimal stock, decimal deposit = 0, bool byWeight = false)
    {
        var p = new Product { Name = "P" + code, Code = code, Price = price, Stock = stock, DepositAmount = deposit, SoldByWeight = byWeight };
        s.Products.Save(p);
        return p;
    }

    /// <summary>
    /// Every test signs in as this one cashier, "ann" with password "secret1", whose display name
    /// "Ann" later shows up as the operator name.
    /// </summary>
    private static User NewUser(PosServices s)
    {
        var u = new User { Username = "ann", DisplayName = "Ann", Role = UserRole.Cashier };
        s.Users.Save(u, "secret1");
        return u;
    }

    /// <summary>
    /// Reloads the product from the store, because checkout, refund and inventory calls change
    /// stock there, not on the in-memory Product the test holds.
    /// </summary>
    private static decimal StockOf(PosServices s, Product p) => s.Products.Get(p.Id).Stock;

    [Fact]
    public void FirstRunSetupSeedsASampleStoreOrNone()
    {
        var s = Fixture.NewServices();
        var admin = s.Setup.Initialize(new SetupRequest
        {
            Store = new StoreSettings { StoreName = "Corner", TaxRates = new List<TaxRate>() },
            AdminUsername = "boss", AdminPassword = "pass1", AdminDisplayName = " Bo ",
            StoreType = "convenience", AlcoholAge = 18, SampleLanguage = "fr"
        });
        Assert.Equal(UserRole.Admin, admin.Role);
        // A second PosServices over the same Db proves that setup persisted its settings,
        // products, categories and user rather than only caching them.
        var reopened = new PosServices(s.Db);
        Assert.True(reopened.Settings.IsInitialized);
        Assert.Equal("Corner", reopened.Settings.Store.StoreName);
        Assert.Equal(SetupService.SampleProductCount, reopened.Products.Count());
        Assert.Contains(reopened.Categories.GetAll(), c => c.Name == "Boissons");
        // The admin display name " Bo " comes back trimmed, and the admin is the only user setup
        // creates.
        Assert.Equal("Bo", Assert.Single(reopened.Users.GetAll()).DisplayName);
        // Setup runs only once per database; a second Initialize fails before it checks its own
        // request.
        Assert.Equal("Error.AlreadyInitialized", Assert.Throws<BusinessException>(() => s.Setup.Initialize(new SetupRequest
        { Store = new StoreSettings { StoreName = "X" }, AdminPassword = "pass1" })).Message);

        var empty = Fixture.NewServices();
        // StoreType "none" leaves the product table empty.
        empty.Setup.Initialize(new SetupRequest { Store = new StoreSettings { StoreName = "Bare" }, AdminUsername = "boss", AdminPassword = "pass1", StoreType = "none" });
        Assert.Equal(0, empty.Products.Count());
    }

    [Fact]
    public void SignInByPasswordAndPinAndManageUsers()
    {
        var s = Fixture.NewServices();
        var ann = NewUser(s);
        var bob = new User { Username = "bob", Role = UserRole.Manager };
        s.Users.Save(bob, "hunter2");
        Assert.True(UserService.IsValidPin("0042"));
        Assert.False(UserService.IsValidPin("42a1"));
        s.Users.SetPin(ann.Id, "0042");

        // " ANN " still finds "ann", so the user name is matched after trimming and without regard
        // to case.
        Assert.Equal(ann.Id, s.Users.Authenticate(" ANN ", "secret1").Id);
        Assert.Null(s.Users.Authenticate("ann", "secret2"));
        Assert.Equal(ann.Id, s.Users.AuthenticatePin("0042").Id);
        // A successful sign-in stamps LastLoginAt.
        Assert.NotNull(s.Users.GetAll().Single(u => u.Id == ann.Id).LastLoginAt);

        s.Users.Delete(bob.Id);
        Assert.Equal(new[] { "ann" }, s.Users.GetAll().Select(u => u.Username));
        // A deleted user can no longer sign in with their old password.
        Assert.Null(s.Users.Authenticate("bob", "hunter2"));
    }

    [Fact]
    public void SellWithScaleLabelDepositsPromotionDiscountAndSplitPayment()
    {
        var s = Fixture.NewServices();
        var user = NewUser(s);
        s.Settings.SaveStore(new StoreSettings
        {
            StoreName = "Shop", PricesIncludeTax = true, TaxRates = new List<TaxRate> { new TaxRate { Name = "VAT", Rate = 20 } },
            CashRounding = 0.05m, PointsPerCurrencyUnit = 1, OrderNumberFormat = "S{YY}-{SEQ}", OrderNumberDigits = 3,
            ScaleBarcodes = true, ScaleBarcodePrefixes = "21", ScaleBarcodeContent = ScaleBarcodeContent.Weight,
            ForeignCurrencies = new List<ForeignCurrency> { new ForeignCurrency { Code = "EUR", Rate = 2 } }
        });
        var store = s.Settings.Store;
        var cola = NewProduct(s, "100", 1.50m, 10, deposit: 0.25m);
        var chips = NewProduct(s, "200", 2.00m, 10);
        // Apples are sold by weight, so the scale label below sets their quantity.
        var apples = NewProduct(s, "123", 3.00m, 5, byWeight: true);
        s.Promotions.Save(new Promotion { Name = "Chips -10%", Kind = "percent_off", Value = 10, ProductIds = chips.Id });
        var member = new Member { FirstName = "Mia" };
        s.Members.Save(member);
        // Reading the member back through Search gives the stored Id and FullName that the cart
        // needs.
        member = Assert.Single(s.Members.Search("mia", 50, 0));

        var cart = new Cart { MemberId = member.Id, MemberName = member.FullName };
        cart.Add(s.Products.FindByScan("100"), 2);
        // Adds one deposit line of 2 × 0.25 for the two colas.
        cart.SyncDeposits("Deposit", store.DepositsTaxable);
        cart.Add(s.Products.FindByScan("200"));
        // The label's weight turns out to be 1.111, since apple stock later falls from 5 to 3.889.
        Assert.True(ScaleBarcode.TryParse("2100123011117", store, out var label));
        // merge: false keeps the weighed apples on a line of their own.
        cart.Add(s.Products.FindByScaleLabel(label), label.Value, null, merge: false);
        cart.Lines.Add(CartLine.Manual("Gift wrap", 1.00m, null));
        // Returns 4 containers at the single deposit amount in use (0.25), which gives -1.00.
        cart.AddDepositReturn("Deposit return", Assert.Single(s.Products.DepositAmounts()), 4, store.DepositsTaxable);
        cart.DiscountType = DiscountType.Amount;
        cart.DiscountValue = 1;

        // Subtotal 8.83 = cola 3.00 + deposit 0.50 + chips 2.00 + apples 3.33 (1.111 × 3.00) +
        // gift wrap 1.00 − return 1.00; prices include tax, so tax adds nothing. Total 7.63 = 8.83
        // − 0.20 promotion − 1.00 discount.
        var totals = CartCalculator.Calculate(cart, store, s.Promotions.GetRunning(DateTime.Now));
        Assert.Equal(8.83m, totals.Subtotal);
        // The chips promotion takes 10% off 2.00.
        Assert.Equal(0.20m, totals.PromotionDiscount);
        Assert.Equal(7.63m, totals.Total);

        var card = new PaymentEntry { Method = "card", Amount = 2.00m };
        // 2.00 euros at rate 2 counts as 4.00 in store currency.
        var euros = new PaymentEntry { Method = PaymentMethod.Foreign("eur"), Amount = 4.00m, ForeignAmount = 2.00m };
        // 2.00 + 4.00 + 1.63 covers 7.63 but fails, because a payment with cash rounds the total
        // to the 0.05 step, giving 7.65.
        Assert.Equal("Error.InsufficientPayment", Assert.Throws<BusinessException>(() => s.Sales.Checkout(cart, new List<PaymentEntry>
        { card, euros, new PaymentEntry { Method = "cash", Amount = 1.63m } }, user)).Message);
        var sale = s.Sales.Checkout(cart, new List<PaymentEntry> { card, euros, new PaymentEntry { Method = "cash", Amount = 2.00m } }, user, null, "T1");

        Assert.Equal($"S{DateTime.Now:yy}-001", sale.OrderNumber);
        // 7.63 rounds up to 7.65, a rounding of 0.02; 8.00 paid gives 0.35 change.
        Assert.Equal(0.02m, sale.RoundingAmount);
        Assert.Equal(7.65m, sale.TotalAmount);
        Assert.Equal(0.35m, sale.ChangeAmount);
        var stored = s.Sales.Get(sale.Id);
        // Six items: cola, its deposit, chips, apples, gift wrap and the deposit return.
        Assert.Equal(6, stored.Items.Count);
        Assert.Equal(("Chips -10%", 0.20m), (Assert.Single(stored.Promotions).Name, stored.Promotions[0].Amount));
        Assert.Equal(7.65m, stored.Payments.Sum(p => p.Amount));
        Assert.Equal(2.00m, stored.Payments.Single(p => p.Currency == "EUR").ForeignAmount);
        // Stock falls 10→8, 10→9 and 5→3.889; the manual line and the deposit lines move no
        // product stock.
        Assert.Equal(new[] { 8m, 9m, 3.889m }, new[] { cola, chips, apples }.Select(p => StockOf(s, p)));
        // One point per currency unit on 7.65 gives 7 points.
        Assert.Equal(7m, s.Members.Get(member.Id).Points);
    }

    [Fact]
    public void HoldAnOrderAndRecallIt()
    {
        var s = Fixture.NewServices();
        var user = NewUser(s);
        var cola = NewProduct(s, "100", 1.50m, 10, deposit: 0.25m);
        var cart = new Cart { MemberId = "m1", MemberName = "Mia", DiscountType = DiscountType.Percent, DiscountValue = 10 };
        cart.Add(cola, 2);
        cart.SyncDeposits("Deposit", false);
        // 3.20 = 2 × 1.50 less 10% (2.70) plus 0.50 in deposits, which the percent discount leaves
        // whole.
        var totals = CartCalculator.Calculate(cart, s.Settings.Store);

        s.HeldOrders.Hold(cart, user, totals.Total);
        var held = Assert.Single(s.HeldOrders.GetAll());
        Assert.Equal(3.20m, held.Total);
        // ItemCount counts only the two colas, not the deposit line.
        Assert.Equal(2m, held.ItemCount);
        Assert.Equal("Ann", held.OperatorName);
        Assert.Equal(2, Json.Deserialize<Cart>(held.CartJson).Lines.Count);

        var back = s.HeldOrders.Take(held.Id);
        // Syncing deposits again on the recalled cart must not add a second deposit line, because
        // the stored one is still tied to the cola line by ParentLineId.
        back.SyncDeposits("Deposit", false);
        Assert.Equal(2, back.Lines.Count);
        Assert.Equal(back.Lines[0].LineId, back.Lines[1].ParentLineId);
        Assert.Equal((cola.Id, 2m), (back.Lines[0].ProductId, back.Lines[0].Quantity));
        Assert.Equal((DiscountType.Percent, 10m, "m1"), (back.DiscountType, back.DiscountValue, back.MemberId));
        Assert.Equal(totals.Total, CartCalculator.Calculate(back, s.Settings.Store).Total);
        // Take removes the held order, so a second Take of the same Id gives null.
        Assert.Equal(0, s.HeldOrders.Count());
        Assert.Null(s.HeldOrders.Take(held.Id));
    }

    [Fact]
    public void RefundPartThenTheRest()
    {
        var s = Fixture.NewServices();
        var user = NewUser(s);
        // Tax is 10% on top of prices here, since PricesIncludeTax is left unset.
        s.Settings.SaveStore(new StoreSettings { StoreName = "Shop", TaxRates = new List<TaxRate> { new TaxRate { Name = "VAT", Rate = 10 } } });
        var a = NewProduct(s, "1", 2.00m, 5);
        var b = NewProduct(s, "2", 5.00m, 5);
        var cart = new Cart();
        cart.Add(a, 3);
        cart.Add(b);
        var sale = s.Sales.Get(s.Sales.Checkout(cart, new List<PaymentEntry> { new PaymentEntry { Method = "cash", Amount = 20 } }, user).Id);
        // 3 × 2.00 + 5.00 = 11.00, plus 1.10 tax = 12.10.
        Assert.Equal(12.10m, sale.TotalAmount);
        Assert.True(SalesService.CanRefund(sale));
        string itemA = sale.Items[0].Id, itemB = sale.Items[1].Id;

        var one = new List<RefundLine> { new RefundLine { SaleItemId = itemA, Quantity = 1 } };
        // One unit of a refunds 2.00 plus 0.20 tax; the preview and the refund agree, and the
        // refund is stored as a negative sale.
        Assert.Equal(2.20m, s.Sales.PreviewRefundTotal(sale.Id, one, "cash"));
        Assert.Equal(-2.20m, s.Sales.Refund(sale.Id, one, "cash", "Damaged", user).TotalAmount);
        // Stock of a went 5 → 2 at the sale and back to 3 with this refund.
        Assert.Equal(3m, StockOf(s, a));
        // Only 2 units of a are left to refund, so asking for 3 is rejected.
        Assert.Equal("Error.RefundExceedsQuantity", Assert.Throws<BusinessException>(() => s.Sales.Refund(sale.Id,
            new List<RefundLine> { new RefundLine { SaleItemId = itemA, Quantity = 3 } }, "cash", null, user)).Message);

        var rest = new List<RefundLine> { new RefundLine { SaleItemId = itemA, Quantity = 2 }, new RefundLine { SaleItemId = itemB, Quantity = 1 } };
        // 2 × 2.00 + 5.00 = 9.00, plus 0.90 tax.
        Assert.Equal(9.90m, s.Sales.PreviewRefundTotal(sale.Id, rest, "cash"));
        var last = s.Sales.Refund(sale.Id, rest, "cash", null, user);
        Assert.Equal(-9.90m, last.TotalAmount);
        Assert.Equal(-1.10m, s.Sales.GetRefundsOf(sale.Id).Sum(r => r.TaxAmount));
        // With every unit returned, the sale can no longer be refunded.
        Assert.False(SalesService.CanRefund(s.Sales.Get(sale.Id)));
        Assert.Equal(new[] { 5m, 5m }, new[] { a, b }.Select(p => StockOf(s, p)));
    }

    [Fact]
    public void VoidLogRecordsRemovedLinesAndClearedCarts()
    {
        var s = Fixture.NewServices();
        var user = NewUser(s);
        var shift = s.Shifts.Open("T1", "Till 1", 0, user);
        // Builds each void row by hand, priced at unit price × quantity and tied to the open shift
        // and till.
        void Log(string kind, CartLine line) => s.Voids.Add(new VoidLog
        {
            Kind = kind, ProductId = line.ProductId, ProductName = line.Name, Quantity = line.Quantity, UnitPrice = line.UnitPrice,
            Amount = Money.Round(line.UnitPrice * line.Quantity), OperatorId = user.Id, OperatorName = user.Name,
            ShiftId = shift.Id, TerminalId = "T1", TerminalName = "Till 1"
        });
        var cart = new Cart();
        var cola = cart.Add(NewProduct(s, "100", 1.50m, 10), 2);
        cart.Add(NewProduct(s, "200", 2.00m, 10), 2);
        // The row is logged before RemoveLine, while the line still holds its quantity.
        Log("remove_line", cola);
        cart.RemoveLine(cola);
        cart.Lines.Add(CartLine.Manual("Gift wrap", 1.00m, null));
        // ToList copies the lines, so the loop does not walk the cart's own list while logging.
        foreach (var line in cart.Lines.ToList()) Log("clear_cart", line);

        var rows = s.Voids.Find(new VoidQuery { From = DateTime.Today, To = DateTime.Today.AddDays(1), Limit = int.MaxValue });
        var sum = s.Voids.Summarize(rows);
        // remove_line is cola 2 × 1.50 = 3.00; clear_cart is chips 2 × 2.00 = 4.00 plus gift wrap
        // 1.00 = 5.00; all 3 rows total 8.00.
        Assert.Equal((3, 8.00m), (sum.Count, sum.Amount));
        Assert.Equal(new[] { ("clear_cart", 2, 5.00m), ("remove_line", 1, 3.00m) }, sum.ByKind.Select(k => (k.Name, k.Count, k.Amount)));
        Assert.Equal("Ann", Assert.Single(sum.ByCashier).Name);
        Assert.All(rows, r => Assert.Equal(("T1", "Till 1", shift.Id), (r.TerminalId, r.TerminalName, r.ShiftId)));
        // The shift report picks up the same void rows through their ShiftId.
        Assert.Equal(8.00m, s.Shifts.Report(shift.Id).Voids.Amount);
    }

    [Fact]
    public void ShiftOpensMovesCashAndClosesWithACount()
    {
        var s = Fixture.NewServices();
        var user = NewUser(s);
        var shift = s.Shifts.Open("T1", "Till 1", 100, user);
        // 0.90 in (paid with 1.00), then 0.30 and 0.60 out as deposit returns: no cash sales.
        var cart = new Cart();
        cart.Add(NewProduct(s, "1", 0.90m, 5));
        // A 1.00 cash payment on 0.90 gives 0.10 change, so net cash in is 0.90.
        s.Sales.Checkout(cart, new List<PaymentEntry> { new PaymentEntry { Method = "cash", Amount = 1 } }, user, shift.Id, "T1");
        foreach (var deposit in new[] { 0.30m, 0.60m })
        {
            cart = new Cart();
            cart.AddDepositReturn("Deposit return", deposit, 1, false);
            // A deposit return gives a negative total, so it checks out with no payments at all.
            s.Sales.Checkout(cart, new List<PaymentEntry>(), user, shift.Id, "T1");
        }
        // A pay-in is accepted with an empty reason, while the pay-out below needs one.
        s.Shifts.AddMovement(shift.Id, "pay_in", 20, "", user);
        Assert.Equal("Error.ReasonRequired", Assert.Throws<BusinessException>(() => s.Shifts.AddMovement(shift.Id, "pay_out", 5, " ", user)).Message);
        s.Shifts.AddMovement(shift.Id, "pay_out", 5, "Milk", user);

        var report = s.Shifts.Report(shift.Id);
        // Cash sales net to 0 (0.90 in, 0.30 + 0.60 out), so expected cash is 100 float + 20 − 5 =
        // 115.
        Assert.Equal((0m, 20m, 5m, 115m), (report.CashSales, report.PayIns, report.PayOuts, report.ExpectedCash));
        var closed = s.Shifts.Close(shift.Id, 113, "short", user);
        // Counting 113 against 115 expected leaves a difference of −2.
        Assert.Equal(-2m, closed.Shift.Difference);
        Assert.Equal((115m, 113m), (s.Shifts.Get(shift.Id).ExpectedCash, s.Shifts.Get(shift.Id).CountedCash));
        Assert.Null(s.Shifts.Current("T1"));
        // After closing there is no current shift on T1, but its opening float is still offered
        // for the next shift.
        Assert.Equal(100m, s.Shifts.LastFloat("T1"));
    }

    [Fact]
    public void InventoryAdjustCountLogAndLowStock()
    {
        var s = Fixture.NewServices();
        var user = NewUser(s);
        var a = NewProduct(s, "1", 2.00m, 10);
        var b = NewProduct(s, "2", 2.00m, 50);
        s.Inventory.Adjust(a.Id, 5, "purchase", "delivery", user);
        s.Inventory.Adjust(a.Id, -2, "adjustment", "broken", user);
        // Stock goes 10 + 5 − 2 = 13, then a count sets it to 4.
        s.Inventory.SetStock(a.Id, 4, "count", null, user);
        s.Inventory.Adjust(b.Id, 1, "purchase", null, user);
        // A zero quantity is rejected and writes no log, so three logs remain for a.
        Assert.Equal("Error.QuantityPositive", Assert.Throws<BusinessException>(() => s.Inventory.Adjust(a.Id, 0, "purchase", null, user)).Message);

        var last30 = new InventoryLogQuery { ProductId = a.Id, From = DateTime.Today.AddDays(-29), To = DateTime.Today.AddDays(1) };
        var logs = s.Inventory.GetLogs(last30);
        Assert.Equal(3, s.Inventory.CountLogs(last30));
        Assert.Equal(new[] { "adjustment", "count", "purchase" }, logs.Select(l => l.Source).OrderBy(x => x));
        var count = logs.Single(l => l.Source == "count");
        // The count log stores the change 4 − 13 = −9 along with the stock before and after.
        Assert.Equal((-9m, 13m, 4m, "Ann"), (count.Quantity, count.PreviousStock, count.CurrentStock, count.OperatorName));
        // From tomorrow on there are no logs yet.
        Assert.Equal(0, s.Inventory.CountLogs(new InventoryLogQuery { ProductId = a.Id, From = DateTime.Today.AddDays(1) }));

        var threshold = s.Settings.Store.LowStockThreshold;
        // At the store's default threshold only a (stock 4) is low; b has 51.
        Assert.Equal(1, s.Products.StockStats(new ProductQuery(), threshold).Low);
        Assert.Equal(a.Id, Assert.Single(s.Products.Find(new ProductQuery { LowStockOnly = true, LowStockThreshold = threshold })).Id);
        Assert.Equal(1, s.Inventory.CountLowStock(threshold));
    }
}
