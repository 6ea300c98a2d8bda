/*
 * Runs the core services end to end, each test on its own fresh Fixture.NewServices instance. The
 * tests cover the catalog and its CSV round trip, promotions in a cart, members, reports and shift
 * close, receipt and label rendering, a password-protected backup and reloading store settings.
 * Every expected number comes from the prices and quantities set up in the same test, so changing
 * a setup value means recomputing its asserts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MireBex.Core;
using MireBex.Core.Common;
using MireBex.Core.Data;
using MireBex.Core.Devices;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Core.Printing;
using MireBex.Core.Services;
using Xunit;

namespace MireBex.Tests;

public class CatalogJobTests
{
    /// <summary>
    /// The acting user for stock adjustments, shifts, checkouts and refunds; only the username is
    /// set.
    /// </summary>
    private static readonly User Anna = new User { Username = "anna" };

    [Fact]
    public void ProductsAndCategoriesSaveFindAndComeBackThroughCsv()
    {
        var s = Fixture.NewServices();
        var store = s.Settings.Store;
        store.TaxRates.Add(new TaxRate { Name = "Std", Rate = 19 });
        store.TaxRates.Add(new TaxRate { Name = "Low", Rate = 7, IsDefault = false });
        s.Settings.SaveStore(store);
        var drinks = new Category { Name = "Drinks" };
        s.Categories.Save(drinks);
        s.Categories.Save(new Category { Name = "Snacks" });
        // Moving Drinks to position 1 puts it after Snacks, so GetAll lists categories by position
        // rather than by save order.
        s.Categories.Move(drinks.Id, 1);
        Assert.Equal(new[] { "Snacks", "Drinks" }, s.Categories.GetAll().Select(c => c.Name));

        var cola = new Product { Name = "Cola", Code = "7", Barcode = "4000000000017", CategoryId = drinks.Id,
            Price = 1.99m, CostPrice = 0.8m, TaxRateIds = store.TaxRates[1].Id };
        var chips = new Product { Name = "Chips", Price = 2.5m, TrackInventory = false };
        s.Products.Save(cola);
        s.Products.Save(chips);
        // Cola starts with 12 in stock; the import into the second database is checked for the
        // same 12, so stock travels in the CSV.
        s.Inventory.Adjust(cola.Id, 12, "purchase", "Opening stock", Anna);
        Assert.Equal("Error.BarcodeExists", Assert.Throws<BusinessException>(() =>
            s.Products.Save(new Product { Name = "Copy", Barcode = cola.Barcode, Price = 1 })).Message);
        s.Products.SetActive(chips.Id, false);
        Assert.Equal("Cola", Assert.Single(s.Products.Find(new ProductQuery { ActiveOnly = true })).Name);
        // "7" is the cola's Code, so FindByScan matches codes, while the name "Chips" matches
        // nothing.
        Assert.Equal(cola.Id, s.Products.FindByScan("7").Id);
        Assert.Null(s.Products.FindByScan("Chips"));

        // Exported with the first store's tax rates; the second database saves the same store
        // first, so the rate ids in the CSV resolve there.
        var csv = s.Products.ExportCsv(null, s.Settings.Store.TaxRates);
        var other = Fixture.NewServices();
        other.Settings.SaveStore(store);
        var result = other.Products.ImportCsv(csv, false, other.Inventory, Anna, other.Settings.Store.TaxRates);
        // Both rows are created and none fails; the category name and Chips' inactive flag come
        // back too, as the next asserts show.
        Assert.Equal((2, 2, 0), (result.Total, result.Created, result.Failed));
        var back = other.Products.FindByScan(cola.Barcode);
        Assert.Equal(("Drinks", 1.99m, 12m, cola.TaxRateIds), (back.CategoryName, back.Price, back.Stock, back.TaxRateIds));
        // Find without ActiveOnly still returns the deactivated product, and "chi" matches "Chips"
        // ignoring case.
        Assert.False(other.Products.Find(new ProductQuery { Search = "chi" }).Single().Active);
        // A blank name cell keeps the existing product's name.
        result = other.Products.ImportCsv("name,barcode,price\n,4000000000017,2.49\n", true, other.Inventory, Anna, other.Settings.Store.TaxRates);
        Assert.Equal((1, 0), (result.Updated, result.Failed));
        Assert.Equal(("Cola", 2.49m), (other.Products.FindByScan(cola.Barcode).Name, other.Products.FindByScan(cola.Barcode).Price));

        s.Categories.Delete(drinks.Id);
        s.Products.Delete(chips.Id);
        // Deleting a category leaves its products in place with no category; deleting Chips leaves
        // one product.
        Assert.Null(s.Products.Get(cola.Id).CategoryId);
        Assert.Equal(1, s.Products.Count());
    }

    [Fact]
    public void PromotionsOfEachKindRunByDateAndTakeTheirShareInACart()
    {
        var s = Fixture.NewServices();
        var snacks = new Category { Name = "Snacks" };
        s.Categories.Save(snacks);
        var cola = new Product { Name = "Cola", Price = 1m };
        var bread = new Product { Name = "Bread", Price = 2m };
        var chips = new Product { Name = "Chips", Price = 5m, CategoryId = snacks.Id };
        foreach (var p in new[] { cola, bread, chips }) s.Products.Save(p);
        Assert.Equal("Error.PromoMultiBuy", Assert.Throws<BusinessException>(() => s.Promotions.Save(
            new Promotion { Name = "1 for 1", Kind = "multi_buy", Quantity = 1, Value = 1, ProductIds = cola.Id })).Message);
        s.Promotions.Save(new Promotion { Name = "3 for 2.50", Kind = "multi_buy", Quantity = 3, Value = 2.5m, ProductIds = cola.Id });
        s.Promotions.Save(new Promotion { Name = "Bread 1+1", Kind = "buy_get", Quantity = 1, Value = 100, ProductIds = bread.Id });
        // The category list ends in ", ", yet the promotion still matches Chips below, so empty
        // entries are ignored.
        s.Promotions.Save(new Promotion { Name = "Snacks -10%", Kind = "percent_off", Value = 10, CategoryIds = snacks.Id + ", " });
        s.Promotions.Save(new Promotion { Name = "Spend 10", Kind = "threshold", Value = 1, MinAmount = 10, AppliesToAll = true });
        // This one ended yesterday, so GetRunning leaves it out and four of the five run.
        s.Promotions.Save(new Promotion { Name = "Old", Kind = "percent_off", Value = 50, AppliesToAll = true,
            StartDate = DateTime.Today.AddDays(-9), EndDate = DateTime.Today.AddDays(-1) });
        var running = s.Promotions.GetRunning(DateTime.Now);
        Assert.Equal(4, running.Count);

        var cart = new Cart();
        cart.Add(cola, 3);
        cart.Add(bread, 2);
        cart.Add(chips);
        cart.Add(chips);
        // Subtotal is 3×1 + 2×2 + 2×5 = 17. Three colas at 1 for 2.50 save 0.50, and buy 1 get 1
        // at 100 frees one 2.00 bread. Ten percent of the chips' 10 is 1.00. The cart is over the
        // 10 minimum whether it is counted before or after the other discounts (17 or 13.5), so
        // the threshold takes its flat 1. The discount is 4.5 and the total 12.5.
        var totals = CartCalculator.Calculate(cart, s.Settings.Store, running);
        Assert.Equal(new[] { "3 for 2.50:0.50", "Bread 1+1:2.00", "Snacks -10%:1.00", "Spend 10:1.00" },
            totals.Promotions.Select(a => a.Name + ":" + a.Amount.ToString("0.00", CultureInfo.InvariantCulture)));
        Assert.Equal((17m, 4.5m, 12.5m), (totals.Subtotal, totals.PromotionDiscount, totals.Total));
    }

    [Fact]
    public void MembersAreSavedFoundCountedAndKeepTheirPurchases()
    {
        var s = Fixture.NewServices();
        var store = s.Settings.Store;
        store.PointsPerCurrencyUnit = 1;
        s.Settings.SaveStore(store);
        // Spaces around the first name are trimmed on save, as the "Eva" read back below shows.
        var eva = new Member { FirstName = " Eva ", LastName = "Berg", Phone = "555-1" };
        s.Members.Save(eva, 0);
        s.Members.Save(new Member { FirstName = "Jan", LastName = "Holm", Email = "jan@example.org", Points = 7 }, 0);
        Assert.Equal("Error.PhoneExists", Assert.Throws<BusinessException>(() =>
            s.Members.Save(new Member { FirstName = "Other", Phone = "555-1" }, 0)).Message);
        // Codes follow save order from M10001, and an empty search lists every member.
        Assert.Equal(new[] { "M10001", "M10002" }, s.Members.Search("").Select(m => m.Code));
        // "example" matches only Jan's email, and "555" below matches only Eva's phone.
        Assert.Equal("Jan Holm", Assert.Single(s.Members.Search("example")).FullName);
        Assert.Equal(1, s.Members.Count("555"));
        var stats = s.Members.Stats(DateTime.Today);
        // Both members are new today; average points are (0 + 7) / 2 = 3.5.
        Assert.Equal((2L, 2L, 3.5), (stats.Total, stats.NewCount, stats.AveragePoints));

        var tea = new Product { Name = "Tea", Price = 4.6m, TrackInventory = false };
        s.Products.Save(tea);
        var cart = new Cart { MemberId = eva.Id, MemberName = eva.FullName };
        cart.Add(tea, 3);
        var sale = s.Sales.Checkout(cart, new[] { new PaymentEntry { Method = "cash", Amount = 20 } }, Anna);
        Assert.Equal(1, s.Sales.Totals(new SaleQuery { MemberId = eva.Id }).Count);
        Assert.Equal(sale.Id, Assert.Single(s.Sales.Find(new SaleQuery { MemberId = eva.Id, Limit = 20 })).Id);
        var back = s.Members.Get(eva.Id);
        // Three teas at 4.6 make 13.8 spent; at one point per currency unit this gives 13 points,
        // so the fraction is dropped.
        Assert.Equal(("Eva", 13.8m, 13m), (back.FirstName, back.TotalSpent, back.Points));
    }

    [Fact]
    public void ReportsSumTheDayTheProductsTheCategoriesAndTheShift()
    {
        var s = Fixture.NewServices();
        var fruit = new Category { Name = "Fruit" };
        s.Categories.Save(fruit);
        var apple = new Product { Name = "Apple", Code = "1", Price = 0.5m, CostPrice = 0.2m, CategoryId = fruit.Id };
        var soap = new Product { Name = "Soap", Code = "2", Price = 3m, CostPrice = 1m, TrackInventory = false };
        s.Products.Save(apple);
        s.Products.Save(soap);
        s.Inventory.Adjust(apple.Id, 10, "purchase", null, Anna);
        // Till T1 opens with 50 in the drawer, and a second open on the same till is refused while
        // this shift is open.
        var shift = s.Shifts.Open("T1", "Till 1", 50, Anna);
        Assert.Equal("Error.ShiftAlreadyOpen", Assert.Throws<BusinessException>(() => s.Shifts.Open("T1", "Till 1", 0, Anna)).Message);
        var cart = new Cart();
        cart.Add(s.Products.FindByScan("1"), 4);
        cart.Add(s.Products.FindByScan("2"));
        // First sale: 4 apples at 0.5 (2) plus one soap (3) make 5, paid with 10 in cash.
        s.Sales.Checkout(cart, new[] { new PaymentEntry { Method = "cash", Amount = 10 } }, Anna, shift.Id, "T1");
        cart = new Cart();
        cart.Add(s.Products.FindByScan("2"), 2);
        var second = s.Sales.Checkout(cart, new[] { new PaymentEntry { Method = "card", Amount = 6 } }, Anna, shift.Id, "T1");
        // One of the two soaps (3) is refunded in cash although that sale was paid by card.
        s.Sales.Refund(second.Id, new[] { new RefundLine { SaleItemId = second.Items[0].Id, Quantity = 1 } }, "cash", "damaged", Anna, shift.Id, "T1");

        DateTime from = DateTime.Today, to = from.AddDays(1);
        var sum = s.Reports.Summary(from, to);
        // Gross 5 + 6 = 11, refunds -3, net 8; items 4 + 1 + 2 - 1 = 6; cost 4×0.2 + 3×1 - 1×1 =
        // 2.8.
        Assert.Equal((2, 1, 11m, -3m, 8m, 6m, 2.8m), (sum.SaleCount, sum.RefundCount, sum.GrossSales, sum.Refunds, sum.NetSales, sum.ItemsSold, sum.Cost));
        // Cash counts the 5 taken, not the 10 tendered, less the 3 cash refund, giving 2; card
        // keeps its 6.
        Assert.Equal(new[] { "card:6", "cash:2" }, sum.ByPaymentMethod.Select(r => r.Name + ":" + r.Amount.ToString("0.##", CultureInfo.InvariantCulture)));
        var day = Assert.Single(s.Reports.SalesByDay(from, to));
        Assert.Equal((11m, -3m, 8m, 2), (day.Sales, day.Refunds, day.Net, day.Orders));
        // Net of the refund, soap stands at 2 pieces for 6 and apple at 4 for 2; soap ranks first
        // although apple sold more pieces.
        Assert.Equal(new[] { "Soap:2:6", "Apple:4:2" }, s.Reports.ProductRanking(from, to, int.MaxValue)
            .Select(r => r.Name + ":" + r.Quantity.ToString("0.##", CultureInfo.InvariantCulture) + ":" + r.Amount.ToString("0.##", CultureInfo.InvariantCulture)));
        // Soap has no category, so its 6 is listed under an empty name.
        Assert.Equal(new[] { ":6", "Fruit:2" }, s.Reports.CategorySales(from, to).Select(r => r.Name + ":" + r.Amount.ToString("0.##", CultureInfo.InvariantCulture)));
        var dash = s.Reports.Dashboard(s.Settings.Store.LowStockThreshold);
        // Today's net is 8 from 2 orders; no product counts as low stock, with 6 apples left and
        // soap untracked.
        Assert.Equal((8m, 2, 2, 0), (dash.TodaySales, dash.TodayOrders, dash.ProductCount, dash.LowStockCount));

        var report = s.Shifts.Close(shift.Id, 52, null, Anna);
        // Expected cash is 50 + 5 - 3 = 52, so a count of 52 leaves no difference.
        Assert.Equal((2, 1, 5m, -3m, 52m), (report.Sales.SaleCount, report.Sales.RefundCount, report.CashSales, report.CashRefunds, report.ExpectedCash));
        Assert.Equal(0m, s.Shifts.Get(shift.Id).Difference);
    }

    [Fact]
    public void ReceiptsForASaleARefundAndAShiftComeFromTheDefaultTemplatesAsPrinterBytes()
    {
        var s = Fixture.NewServices();
        var store = s.Settings.Store;
        store.StoreName = "Corner Shop";
        store.CurrencySymbol = "$";
        store.TaxRates.Add(new TaxRate { Name = "VAT", Rate = 10 });
        store.PricesIncludeTax = store.ReceiptShowTaxDetails = true;
        s.Settings.SaveStore(store);
        s.Products.Save(new Product { Name = "Tea", Code = "1", Price = 2.2m, TrackInventory = false });
        var shift = s.Shifts.Open("T1", "Till 1", 20, Anna);
        var cart = new Cart();
        cart.Add(s.Products.FindByScan("1"), 5);
        var sale = s.Sales.Checkout(cart, new[] { new PaymentEntry { Method = "cash", Amount = 20 } }, Anna, shift.Id, "T1");
        // One of the five teas, 2.20, is refunded in cash on the same shift.
        var refund = s.Sales.Refund(sale.Id, new[] { new RefundLine { SaleItemId = sale.Items[0].Id, Quantity = 1 } }, "cash", null, Anna, shift.Id, "T1");

        var folder = Fixture.NewFolder();
        // A sale template naming an unknown field is reported in Errors, and the receipt below
        // still shows the default lines.
        File.WriteAllText(Path.Combine(folder, "receipt.sale.json"), "{\"id\":\"receipt.sale\",\"lines\":[{\"text\":\"{sale.typo}\"}]}");
        var templates = new ReceiptTemplateCatalog(folder, null);
        Assert.EndsWith("unknown field \"sale.typo\"", Assert.Single(templates.Errors));
        // The identity translator leaves text keys as they are, so the receipts show keys such as
        // Receipt.Change.
        var builder = new ReceiptBuilder(s.Settings.Store, k => k, CultureInfo.InvariantCulture, templates);

        var doc = builder.BuildSale(sale, 42);
        var text = doc.ToPlainText();
        // Five teas at 2.20 make 11.00; the included 10 percent tax is 11 - 11 / 1.1 = 1.00; 20
        // tendered gives 9.00 change.
        foreach (var part in new[] { "Corner Shop", "Tea  5 x $2.20", "$11.00", "Receipt.Included VAT 10%", "$1.00", "Receipt.Change", "$9.00" })
            Assert.Contains(part, text);
        var refundText = builder.BuildSale(refund, 32).ToPlainText();
        Assert.Contains("Receipt.Refund", refundText);
        Assert.Contains("-$2.20", refundText);
        // The drawer holds 20 + 11 - 2.20 = 28.80, so counting 28.80 gives a balanced shift.
        var shiftText = builder.BuildShift(s.Shifts.Close(shift.Id, 28.8m, null, Anna), 32).ToPlainText();
        foreach (var part in new[] { "Shift.ZReport", "Till 1", "$11.00", "-$2.20", "$28.80", "Shift.Balanced" })
            Assert.Contains(part, shiftText);

        var bytes = new ReceiptEncoder(new ProfileCatalog(null).Get("printer.raw"), 858).Encode(doc);
        Assert.Equal(new byte[] { 0x1B, 0x40 }, bytes.Take(2));
        // A cash sale's receipt ends with the cut: the drawer is opened once apart, never per copy.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0 }, bytes.Skip(bytes.Length - 4));
        Assert.Contains("Corner Shop", Encoding.ASCII.GetString(bytes));
        // A double-width character in a one-column field takes a line of its own.
        Assert.Equal(new[] { "中", "a" }, TextMeasure.ForCodePage(936).Wrap("中a", 1).Take(3));
    }

    [Fact]
    public void LabelsFillTheDefaultTemplatesWithTheRunningPromotionAndEncodeTheBarcode()
    {
        var s = Fixture.NewServices();
        var snacks = new Category { Name = "Snacks" };
        s.Categories.Save(snacks);
        var chips = new Product { Name = "Chips", Barcode = "4006381333931", Price = 1.49m, CategoryId = snacks.Id };
        var nuts = new Product { Name = "Nuts", Code = "1234", Price = 3m };
        s.Products.Save(chips);
        s.Products.Save(nuts);
        s.Promotions.Save(new Promotion { Name = "Spend 20", Kind = "threshold", Value = 2, MinAmount = 20, AppliesToAll = true });
        s.Promotions.Save(new Promotion { Name = "Snacks -10%", Kind = "percent_off", Value = 10, CategoryIds = snacks.Id });
        var running = s.Promotions.GetRunning(DateTime.Now);
        // The first running non-threshold promotion that matches the product as a cart line, or
        // null; the threshold one never shows on a label.
        string PromotionFor(Product p) => running.FirstOrDefault(x => x.Kind != "threshold" && PromotionEngine.Matches(x, CartLine.FromProduct(p)))?.Name;

        var product = s.Products.Get(chips.Id);
        var barcode = Barcodes.Encode(product.Barcode);
        var fields = new Dictionary<string, string>
        {
            ["product.name"] = product.Name, ["price"] = "1.49", ["price.amount"] = "1.49", ["price.unit"] = "",
            ["weighed"] = "", ["promotion"] = PromotionFor(product) ?? "", ["deposit"] = "", ["barcode"] = barcode.Text,
        };
        Assert.Null(PromotionFor(s.Products.Get(nuts.Id)));

        var folder = Fixture.NewFolder();
        File.WriteAllText(Path.Combine(folder, "label.price.json"),
            "{\"id\":\"label.price\",\"elements\":[{\"type\":\"text\",\"text\":\"{product.price}\",\"x\":0,\"y\":0,\"w\":1,\"h\":1,\"size\":0.5}]}");
        var catalog = new LabelTemplateCatalog(folder);
        // The bad file is reported, yet Get("label.price") below still renders a full label with
        // the promotion.
        Assert.StartsWith("label.price.json: elements[0]: unknown field \"product.price\"", Assert.Single(catalog.Errors));
        // Keeps the elements whose If condition holds for these fields, shows barcode elements as
        // "#", fills the text of the others and joins them with "|".
        string Render(string id) => string.Join("|", catalog.Get(id).Elements.Where(e => LabelFields.Condition(e.If, fields))
            .Select(e => e.Type == "barcode" ? "#" : LabelFields.Fill(e.Text, fields, k => k)));
        Assert.Equal("Chips|1.49|Snacks -10%", Render("label.price"));
        Assert.Equal("Chips|1.49|#", Render("label.barcode"));
        // A null id still yields a template, here with name, promotion, barcode and price.
        Assert.Equal("Chips|Snacks -10%|#|1.49", Render(null));

        // The 13-digit barcode gives 95 modules, starting with the 1-0-1 guard pattern as EAN-13
        // does.
        Assert.Equal((95, "4006381333931"), (barcode.Modules.Length, barcode.Text));
        Assert.Equal("101", string.Concat(barcode.Modules.Take(3).Select(m => m ? '1' : '0')));
        // The four-digit code gives a 57-module pattern.
        Assert.Equal(57, Barcodes.Encode(nuts.Code).Modules.Length);
    }

    [Fact]
    public void BackupWithAPasswordRestoresTheDataAndRefusesAWrongPassword()
    {
        var s = Fixture.NewServices();
        s.Products.Save(new Product { Name = "Kept", Price = 1 });
        string copy = Fixture.TempPath(".db"), zip = Fixture.TempPath(".zip");
        // The snapshot is taken before "Later" is saved, so restoring it must drop that product.
        s.Db.BackupTo(copy);
        using (var output = File.Create(zip))
        using (var writer = new ZipWriter(output, "s3cret"))
        {
            writer.AddFile("elletor.retail.db", copy);
            writer.Finish();
        }
        s.Products.Save(new Product { Name = "Later", Price = 2 });

        var restored = Fixture.TempPath(".db");
        using (var input = File.OpenRead(zip))
        using (var reader = new ZipReader(input))
        {
            // The right password passes the check and a near miss fails.
            Assert.True(reader.IsEncrypted && reader.CheckPassword("s3cret"));
            Assert.False(reader.CheckPassword("secret"));
            var entry = Assert.Single(reader.Entries);
            Assert.EndsWith(".db", entry.Name, StringComparison.OrdinalIgnoreCase);
            // Extracting with a wrong password throws, with Required false.
            Assert.False(Assert.Throws<ZipPasswordException>(() => reader.ExtractToFile(entry, restored, "secret")).Required);
            reader.ExtractToFile(entry, restored, "s3cret");
        }
        Assert.Equal(File.ReadAllBytes(copy), File.ReadAllBytes(restored));
        s.Db.RestoreFrom(restored);
        // Only the product saved before the backup remains.
        Assert.Equal("Kept", Assert.Single(s.Products.Find(new ProductQuery())).Name);
    }

    [Fact]
    public void StoreSettingsAreSavedReloadedAndUsedByTheNextSale()
    {
        var s = Fixture.NewServices();
        // The JSON round trip gives a separate copy, so the edits stay off s.Settings.Store until
        // SaveStore.
        var edit = Json.Deserialize<StoreSettings>(Json.Serialize(s.Settings.Store));
        edit.StoreName = "Corner Shop";
        edit.CurrencyCode = "CHF";
        edit.TaxRates = new List<TaxRate> { new TaxRate { Name = "Std", Rate = 8.1m }, new TaxRate { Name = "Food", Rate = 2.6m, IsDefault = false } };
        edit.PricesIncludeTax = true;
        edit.ForeignCurrencies = new List<ForeignCurrency> { new ForeignCurrency { Code = "EUR", Rate = 0.95m } };
        edit.PaymentMethods = new List<string> { "cash", "card", "voucher" };
        edit.OrderNumberFormat = "POS-";
        edit.OrderNumberDigits = 3;
        s.Settings.SaveStore(edit);
        // SaveStore rewrites the object it was given: the "POS-" prefix becomes "{YEAR}POS-{SEQ}".
        Assert.Equal("{YEAR}POS-{SEQ}", edit.OrderNumberFormat);

        // A new services instance over the same SQLite file reads everything back from storage.
        var other = new PosServices(Database.ForSqliteFile(s.Db.FilePath));
        var back = other.Settings.Store;
        Assert.Equal(("Corner Shop", "CHF", true, "{YEAR}POS-{SEQ}", 3), (back.StoreName, back.CurrencyCode, back.PricesIncludeTax, back.OrderNumberFormat, back.OrderNumberDigits));
        Assert.Equal(edit.TaxRates.Select(r => r.Id + r.Name + r.Rate + r.IsDefault), back.TaxRates.Select(r => r.Id + r.Name + r.Rate + r.IsDefault));
        // Finding a currency by code ignores case, so "eur" finds EUR.
        Assert.Equal(0.95m, back.FindForeignCurrency("eur").Rate);
        Assert.Equal(edit.PaymentMethods, back.PaymentMethods);

        other.Products.Save(new Product { Name = "Bread", Code = "1", Price = 9.5m, TrackInventory = false, TaxRateIds = back.TaxRates[1].Id });
        var cart = new Cart();
        cart.Add(other.Products.FindByScan("1"));
        var sale = other.Sales.Checkout(cart, new[] { new PaymentEntry { Method = PaymentMethod.Foreign("eur"), ForeignAmount = 10 } }, Anna);
        // The year, then the prefix, then the sequence padded to 3 digits: the first sale gets
        // 001.
        Assert.Equal(DateTime.Now.Year + "POS-001", sale.OrderNumber);
        // Tax is included in the price: 9.5 - 9.5 / 1.026 ≈ 0.2407, shown as 0.24; the second rate
        // carries code "B".
        Assert.Equal(("B", "Food", 0.24m), (sale.Taxes.Single().Code, sale.Taxes.Single().Name, sale.Taxes.Single().Amount));
        // 10 EUR at rate 0.95 count as 9.5, the bread's price, recorded under the upper-cased
        // code.
        Assert.Equal(("EUR", 9.5m), (sale.Payments.Single().Currency, sale.Payments.Single().Amount));
    }
}
