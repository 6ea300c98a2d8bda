/*
 * Checks the native pricing engine and the services built on it against fixed worked examples.
 * Carts are priced by CartCalculator with a store's tax rates and optional promotions. Show
 * flattens each result into one string, so a single Equal compares every total, promotion, tax
 * line and cart line. The refund test checks out a sale through PosServices, refunds it in two
 * parts and requires the parts to add up to the sale. Licence refusal, password hashing and
 * out-of-range amounts are covered too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Native;
using MireBex.Core.Pricing;
using MireBex.Core.Services;
using Xunit;
using static System.FormattableString;

namespace MireBex.Tests;

public class EngineTests
{
    private static TaxRate Rate(string id, decimal rate, bool isDefault = true) => new TaxRate { Id = id, Name = id, Rate = rate, IsDefault = isDefault };

    private static Product Item(decimal price, string category = null, string taxRateIds = null, decimal deposit = 0) =>
        new Product { Name = "P" + price, Price = price, Stock = 10, CategoryId = category, TaxRateIds = taxRateIds, DepositAmount = deposit };

    /// <summary>
    /// The parts are totals, then promotions as name=amount, then tax lines as code:base:amount,
    /// then each line as gross-discount(promotion amount and name)+tax and codes.
    /// </summary>
    private static string Show(CartTotals t) => string.Join(" | ",
        Invariant($"{t.Subtotal} {t.Discount} {t.PromotionDiscount} {t.OrderDiscount} {t.Tax} {t.Total}"),
        string.Join(" ", t.Promotions.Select(p => Invariant($"{p.Name}={p.Amount}"))),
        string.Join(" ", t.TaxLines.Select(x => Invariant($"{x.Code}:{x.Base}:{x.Amount}"))),
        string.Join(" ", t.Lines.Select(l => Invariant($"{l.Gross}-{l.Discount}({l.Promotion}{l.PromotionText})+{l.Tax}{l.TaxCodes}"))));

    /// <summary>
    /// Formats to two decimals, so negated sums of refunds compare equal to the sale.
    /// </summary>
    private static string Show(Sale sale) => string.Join(" | ",
        Invariant($"{sale.Subtotal:0.00} {sale.DiscountAmount:0.00} {sale.TaxAmount:0.00} {sale.TotalAmount:0.00}"),
        string.Join(" ", sale.Taxes.Select(x => Invariant($"{x.Code}:{x.Base:0.00}:{x.Amount:0.00}"))));

    private static readonly StoreSettings E1Store = new StoreSettings { StoreName = "E1", TaxRates = new List<TaxRate> { Rate("r19", 19), Rate("r7", 7, false) } };

    /// <summary>The cart of worked example E1: two products (one at 7 %), a tax-exempt keypad line and 10 % off the order.</summary>
    private static Cart E1Cart(Product p1, Product p2)
    {
        var cart = new Cart { DiscountType = DiscountType.Percent, DiscountValue = 10 };
        cart.Add(p1, 2);
        cart.Add(p2, 3);
        // This 5.00 manual line is tax exempt, so it takes its share of the order discount but no
        // tax.
        cart.Lines.Add(CartLine.Manual("Service", 5.00m, null, taxExempt: true));
        return cart;
    }

    [Fact]
    public async Task EngineLoadsAndLicenceStaysRefused()
    {
        // Init must succeed and leave LoadError null. If it fails, LoadError becomes the assert
        // message.
        Assert.True(NativeEngine.Init(), NativeEngine.LoadError);
        Assert.Null(NativeEngine.LoadError);

        // Activation with this key must fail with License.ErrFailed. Afterwards the status must
        // show no registration and an expired trial.
        var refusal = await LicenseService.ActivateAsync("Ann", "ann@example.com", "AAAA-BBBB-CCCC-DDDD");
        Assert.Equal("License.ErrFailed", LicenseService.ActivationErrorKey(refusal));
        var status = LicenseService.GetStatus();
        Assert.False(status.Registered || LicenseService.IsRegistered);
        Assert.True(status.TrialExpired && LicenseService.IsTrialExpired);
    }

    [Fact]
    public void ExclusiveCartsPriceAsTheWorkedExamples()
    {
        // E1: gross 20.00 + 10.05 + 5.00 = 35.05. Ten percent off gives 2.00, 1.01 and 0.50, which
        // is 3.51. Tax is 19 % of 18.00 = 3.42 plus 7 % of 9.04 = 0.63, so the total is 35.05 -
        // 3.51 + 4.05 = 35.59.
        var e1 = CartCalculator.Calculate(E1Cart(Item(10.00m), Item(3.35m, taxRateIds: "r7")), E1Store);
        Assert.Equal("35.05 3.51 0.00 3.51 4.05 35.59 |  | A:18.00:3.42 B:9.04:0.63 | "
            + "20.00-2.00(0.00)+3.42A 10.05-1.01(0.00)+0.63B 5.00-0.50(0.00)+0.00", Show(e1));

        var c1 = Ids.New();
        Product x = Item(2.00m, c1), y = Item(4.50m, c1);
        var cart = new Cart();
        cart.Add(x, 3);
        cart.Add(y);
        // P0 gives one of x's three units free, which is 2.00. P1 takes 10 % of 4.50 = 0.45 from
        // y, while x's line shows only P0. Tax is rounded per line: 0.40 on 4.00 and 0.41 on 4.05
        // make 0.81 on 8.05.
        var promotions = new[]
        {
            new Promotion { Name = "P0", Kind = "buy_get", ProductIds = x.Id, Quantity = 1, Value = 100, SortOrder = 1 },
            new Promotion { Name = "P1", Kind = "percent_off", CategoryIds = c1, Value = 10, SortOrder = 2 },
        };
        var store = new StoreSettings { TaxRates = new List<TaxRate> { Rate("r10", 10) } };
        Assert.Equal("10.50 2.45 2.45 0.00 0.81 8.86 | P0=2.00 P1=0.45 | A:8.05:0.81 | 6.00-2.00(2.00P0)+0.40A 4.50-0.45(0.45P1)+0.41A",
            Show(CartCalculator.Calculate(cart, store, promotions)));
    }

    [Fact]
    public void InclusiveCartsPriceAsTheWorkedExamples()
    {
        var drinks = Ids.New();
        var e2 = new Cart();
        e2.Add(Item(3.99m, drinks, deposit: 0.25m), 4);
        // SyncDeposits adds a deposit line of 4 x 0.25 = 1.00, which is taxed here because
        // DepositsTaxable is set.
        e2.SyncDeposits("Deposit", true);
        e2.Add(Item(1.50m, drinks));
        var store = new StoreSettings { PricesIncludeTax = true, DepositsTaxable = true, TaxRates = new List<TaxRate> { Rate("r20", 20) } };
        // Three 3.99 drinks (11.97) sell for 10.00, a 1.97 promotion. Prices include 20 % tax, so
        // the first line's tax is 13.99 / 1.2 x 0.2 = 2.33, and the total is 18.46 - 1.97 = 16.49
        // with nothing added.
        var multiBuy = new Promotion { Name = "P0", Kind = "multi_buy", CategoryIds = drinks, Quantity = 3, Value = 10.00m };
        Assert.Equal("18.46 1.97 1.97 0.00 2.75 16.49 | P0=1.97 | A:13.74:2.75 | 15.96-1.97(1.97P0)+2.33A 1.00-0.00(0.00)+0.17A 1.50-0.00(0.00)+0.25A",
            Show(CartCalculator.Calculate(e2, store, new[] { multiBuy })));

        // E4: both default rates apply to each line. The threshold takes 5.00 off because 55.00 >=
        // 50.00, P1 has already ended, and the 3.00 order discount brings the total discount to
        // 8.00, split 4.37 and 3.63 by gross.
        var e4 = new Cart { DiscountType = DiscountType.Amount, DiscountValue = 3 };
        e4.Add(Item(30.00m));
        e4.Add(Item(25.00m));
        store.TaxRates = new List<TaxRate> { Rate("r10", 10), Rate("r5", 5) };
        var promotions = new[]
        {
            new Promotion { Name = "P0", Kind = "threshold", AppliesToAll = true, Value = 5.00m, MinAmount = 50.00m },
            new Promotion { Name = "P1", Kind = "percent_off", AppliesToAll = true, Value = 10, EndDate = DateTime.Today.AddDays(-1) },
        };
        // At a combined 15 % included, 47.00 / 1.15 gives a 40.87 base, with 4.09 tax at 10 % and
        // 2.04 at 5 %.
        Assert.Equal("55.00 8.00 5.00 3.00 6.13 47.00 | P0=5.00 | A:40.87:4.09 B:40.87:2.04 | 30.00-4.37(2.73)+3.34A,B 25.00-3.63(2.27)+2.79A,B",
            Show(CartCalculator.Calculate(e4, store, promotions)));
    }

    [Fact]
    public void RefundInTwoPartsAddsUpToTheSale()
    {
        var s = Fixture.NewServices();
        s.Settings.SaveStore(E1Store);
        Product p1 = Item(10.00m), p2 = Item(3.35m, taxRateIds: "r7");
        s.Products.Save(p1);
        s.Products.Save(p2);
        var sale = s.Sales.Get(s.Sales.Checkout(E1Cart(p1, p2), new List<PaymentEntry> { new PaymentEntry { Method = "card", Amount = 35.59m } }, null).Id);
        Assert.Equal(35.59m, sale.TotalAmount);
        string[] item = sale.Items.Select(i => i.Id).ToArray();

        // The first part refunds one unit each of the 10.00 and 3.35 items: discount 1.00 + 0.34
        // and tax 1.71 + 0.21, all negative.
        var first = s.Sales.Refund(sale.Id, new List<RefundLine> { new RefundLine { SaleItemId = item[0], Quantity = 1 }, new RefundLine { SaleItemId = item[1], Quantity = 1 } }, "card", null, null);
        Assert.Equal("-13.35 -1.34 -1.92 -13.93 | A:-9.00:-1.71 B:-3.01:-0.21", Show(first));
        Assert.Equal("partially_refunded", s.Sales.Get(sale.Id).Status);
        // The rest takes the remaining units and the service line. Its 2.17 discount is what the
        // first part left of 3.51, so rounding leftovers end up here.
        var rest = s.Sales.Refund(sale.Id, new List<RefundLine> { new RefundLine { SaleItemId = item[0], Quantity = 1 },
            new RefundLine { SaleItemId = item[1], Quantity = 2 }, new RefundLine { SaleItemId = item[2], Quantity = 1 } }, "card", null, null);
        Assert.Equal("-21.70 -2.17 -2.13 -21.66 | A:-9.00:-1.71 B:-6.03:-0.42", Show(rest));
        // The second refund's line sums must match its own totals.
        Assert.Equal(new[] { -21.70m, -2.17m, -2.13m }, new[] { rest.Items.Sum(i => i.LineTotal), rest.Items.Sum(i => i.DiscountAmount), rest.Items.Sum(i => i.TaxAmount) });

        Assert.Equal("refunded", s.Sales.Get(sale.Id).Status);
        var both = new[] { first, rest };
        // Negating and summing both refunds, with tax lines grouped by code, must rebuild the sale
        // exactly.
        Assert.Equal(Show(sale), Show(new Sale
        {
            Subtotal = -both.Sum(r => r.Subtotal), DiscountAmount = -both.Sum(r => r.DiscountAmount), TaxAmount = -both.Sum(r => r.TaxAmount), TotalAmount = -both.Sum(r => r.TotalAmount),
            Taxes = both.SelectMany(r => r.Taxes).GroupBy(t => t.Code).Select(g => new SaleTax { Code = g.Key, Base = -g.Sum(t => t.Base), Amount = -g.Sum(t => t.Amount) }).ToList()
        }));
    }

    [Fact]
    public void PasswordHashVerifiesOnlyItsOwnPassword()
    {
        var hash = PasswordHasher.Hash("s3cret");
        Assert.True(PasswordHasher.Verify("s3cret", hash));
        Assert.False(PasswordHasher.Verify("s3creT", hash));
        // Two hashes of the same password differ, and one changed letter fails verification.
        Assert.NotEqual(hash, PasswordHasher.Hash("s3cret"));
    }

    [Fact]
    public void AmountBeyondTheEngineRangeIsRefusedAsInput()
    {
        var cart = new Cart();
        // A price of decimal.MaxValue makes the engine call fail with -2, which surfaces as an
        // InvalidOperationException.
        cart.Add(Item(decimal.MaxValue));
        Assert.Equal("elletor_calculate failed (-2)",
            Assert.Throws<InvalidOperationException>(() => CartCalculator.Calculate(cart, E1Store)).Message);
    }
}
