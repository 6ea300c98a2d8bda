/*
 * Turns a sale, a sales summary or a shift report into a ReceiptDocument. Each public Build method
 * fills a TemplateContext with text fields and block callbacks, starting from the store fields
 * that NewContext adds. Render then applies the matching template from the catalog, falling back
 * to the built-in one if a custom template throws. Shift reports reuse the summary fields and
 * body, and BuildSale also decides whether the cash drawer opens. Describe builds the same
 * contexts from empty models so a designer can preview a template, and Measure must be set before
 * building for wrapping to use the printer's real width.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MireBex.Core.Devices;
using MireBex.Core.Models;
using MireBex.Core.Payments;
using MireBex.Core.Pricing;
using MireBex.Core.Services;

namespace MireBex.Core.Printing
{
    public class ReceiptBuilder
    {
        private readonly StoreSettings _store;
        /// <summary>
        /// Translation lookup used for every label; it defaults to identity, so a missing
        /// translator prints the keys themselves.
        /// </summary>
        private readonly Func<string, string> _t;
        private readonly CultureInfo _culture;
        private readonly ReceiptTemplateCatalog _templates;
        /// <summary>
        /// At 42 columns or more the "wide" field is true, and a sale line with a quantity may fit
        /// the name and the quantity on one row.
        /// </summary>
        private const int WideColumns = 42;

        public ReceiptBuilder(StoreSettings store, Func<string, string> translate, CultureInfo culture = null,
            ReceiptTemplateCatalog templates = null)
        {
            _store = store;
            _t = translate ?? (k => k);
            _culture = culture ?? CultureInfo.CurrentCulture;
            _templates = templates;
        }

        /// <summary>
        /// Quantities print with up to three decimals and no trailing zeros, so 3 prints as "3" and
        /// 2.5 as "2.5", using the culture's separator.
        /// </summary>
        private string M(decimal v) => Money.Format(v, _store.CurrencySymbol, _culture);
        private string Q(decimal v) => v.ToString("0.###", _culture);

        public string PaymentName(string method)
        {
            // A foreign-currency method prints as the cash label followed by its currency code in
            // parentheses.
            if (PaymentMethod.IsForeign(method))
                return PaymentName("cash") + " (" + PaymentMethod.ForeignCode(method) + ")";
            var key = "Payment." + method;
            var resolved = _t(key);
            // When the lookup returns the key unchanged there is no translation, so the raw method
            // is shown. With the identity translator, "card" looks up "Payment.card" and prints
            // "card".
            return resolved != key ? resolved : method;
        }

        // A representative context per emitting template - the designer renders it to preview a
        // template it has not applied to a real receipt yet. Same shape the builders use.
        public static TemplateContext Describe(string templateId)
        {
            // Default store settings, identity translation, the invariant culture and no catalog,
            // so the preview context carries field names rather than shop data.
            var b = new ReceiptBuilder(new StoreSettings(), k => k, CultureInfo.InvariantCulture, null);
            switch (templateId)
            {
                case ReceiptTemplate.Sale: return b.SaleContext(new Sale(), 48, false);
                case ReceiptTemplate.Summary:
                    // The period runs from today to tomorrow; SummaryContext takes one second off
                    // the end, so it prints as ending late today.
                    return b.SummaryContext(new SalesSummary { From = DateTime.Today, To = DateTime.Today.AddDays(1) }, "");
                case ReceiptTemplate.Shift:
                    return b.ShiftContext(new ShiftReport
                    {
                        Shift = new Shift(),
                        Sales = new SalesSummary { From = DateTime.Today, To = DateTime.Today.AddDays(1) }
                    }, false);
                // Ids with no builder give no context.
                default: return null;
            }
        }

        // Set by the UI to the active printer's monospace measure so wrapping and the wide sale
        // layout match the printed width exactly; without it an estimate is used.
        public TextMeasure Measure { get; set; }

        // A custom template that references a block or placeholder it does not have throws while
        // rendering. Fall back to the built-in template instead, and say so in the log.
        private ReceiptDocument Render(string templateId, TemplateContext ctx, int width)
        {
            // This overrides the false that NewContext set, so conditions and blocks see the real
            // width before anything renders.
            ctx.Set("wide", width >= WideColumns);
            var tpl = (_templates ?? ReceiptTemplateCatalog.BuiltIn).Get(templateId);
            var doc = new ReceiptDocument(width, Measure);
            // The filter lets a failing built-in template throw to the caller; only custom
            // templates are caught and replaced.
            try { TemplateRenderer.Render(doc, tpl, ctx); }
            catch (Exception e) when (!tpl.IsBuiltIn)
            {
                DeviceLog.Error("Receipt template " + tpl.Source, e);
                // A fresh document drops whatever the failed template had already written, so the
                // fallback does not append to half a receipt.
                doc = new ReceiptDocument(width, Measure);
                TemplateRenderer.Render(doc, ReceiptTemplateCatalog.BuiltIn.Get(templateId), ctx);
            }
            return doc;
        }

        // Values every template can use.
        private TemplateContext NewContext()
        {
            // Giving the context the same lookup lets {t:Key} in template text resolve like the
            // builder's own labels.
            var c = new TemplateContext { Translate = _t };
            c.Set("store.name", _store.StoreName)
                .Set("store.address", _store.FullAddress)
                .Set("store.phone", _store.Phone)
                .Set("store.email", _store.Email)
                .Set("store.taxNumber", _store.TaxNumber)
                .Set("store.header", _store.ReceiptHeader)
                .Set("store.footer", _store.ReceiptFooter)
                .Set("printedAt", Clock.Now.ToString("g", _culture))
                .Set("wide", false);
            return c;
        }

        public ReceiptDocument BuildSale(Sale sale, int width, bool reprint = false)
        {
            // The template is rendered first; the drawer flag is a property of the finished
            // document, not a template field.
            var doc = Render(ReceiptTemplate.Sale, SaleContext(sale, width, reprint), width);

            var hasCash = false;
            // Every payment row is checked, and one cash or foreign-currency row is enough; a
            // reprint never opens the drawer.
            foreach (var p in sale.Payments)
                if (p.Method == "cash" || PaymentMethod.IsForeign(p.Method)) { hasCash = true; break; }
            doc.OpenDrawer = hasCash && !reprint;
            return doc;
        }

        private TemplateContext SaleContext(Sale sale, int width, bool reprint)
        {
            // A sale with several tax classes prints each line's class, lists every rate, and says which
            // lines carry none - without that, a receipt mixing two rates adds up visibly wrong and the
            // customer reasonably reads the unmarked item as taxed too.
            var mixedTax = sale.Items.Select(i => i.TaxCodes ?? "").Distinct().Count() > 1;

            // Boolean fields are stored as "true" or "", so a template's "if" can test them
            // directly.
            var ctx = NewContext()
                .Set("reprint", reprint)
                .Set("sale.isRefund", sale.IsRefund)
                .Set("sale.orderNumber", sale.OrderNumber)
                .Set("sale.date", sale.CreatedAt.ToString("g", _culture))
                .Set("sale.cashier", sale.OperatorName)
                .Set("sale.member", sale.MemberName)
                .Set("sale.subtotal", M(sale.Subtotal))
                .Set("sale.hasRounding", sale.RoundingAmount != 0)
                .Set("sale.rounding", M(sale.RoundingAmount))
                .Set("sale.total", M(sale.TotalAmount))
                .Set("sale.hasChange", sale.ChangeAmount > 0)
                .Set("sale.paid", M(sale.PaidAmount))
                .Set("sale.change", M(sale.ChangeAmount));

            ctx.Block("items", doc =>
            {
                foreach (var line in sale.Items.OrderBy(i => i.LineNo))
                {
                    // The tax tag follows the line total only on mixed-tax sales; a line with no
                    // code shows "-".
                    var tag = mixedTax ? " " + (line.TaxCodes.IsBlank() ? "-" : line.TaxCodes) : "";
                    var total = M(line.LineTotal) + tag;
                    var qty = Q(line.Quantity) + " x " + M(line.UnitPrice);
                    // A quantity of 1 prints as name and total. Otherwise, on wide paper the name,
                    // two spaces, the quantity text, a gap and the total share a row if their
                    // measured widths fit. For example, 12 + 2 + 8 + 1 + 5 = 28 fits 42. Anything
                    // longer puts the name on its own row and the quantity under it.
                    if (line.Quantity == 1)
                        doc.Pair(line.ProductName, total);
                    else if (doc.Width >= WideColumns && doc.Measure.Of(line.ProductName) + 2 + doc.Measure.Of(qty) + 1 + doc.Measure.Of(total) <= doc.Width)
                        doc.Pair(line.ProductName + "  " + qty, total);
                    else
                    {
                        doc.Text(line.ProductName);
                        doc.Pair("  " + qty, total);
                    }
                }
            });

            ctx.Block("discounts", doc =>
            {
                // Named promotions are listed one by one; only when none are itemized does a
                // single promotion total print.
                if (sale.Promotions.Count > 0)
                    foreach (var pr in sale.Promotions)
                        doc.Pair(pr.Name, M(-pr.Amount));
                else if (sale.PromotionAmount != 0)
                    doc.Pair(_t("Promo.Title"), M(-sale.PromotionAmount));

                // Whatever discount the promotions do not explain is shown as a manual discount. A
                // 5.00 discount with 3.00 of promotions prints 2.00, negated like every discount
                // row.
                var manual = sale.DiscountAmount - sale.PromotionAmount;
                if (manual != 0) doc.Pair(_t("Receipt.Discount"), M(-manual));
            });

            ctx.Block("taxes", doc =>
            {
                var taxes = sale.Taxes;
                // A sale with no tax amount and no tax lines prints no tax rows at all.
                if (sale.TaxAmount == 0 && taxes.Count == 0) return;
                var incl = sale.TaxIncluded ? _t("Receipt.Included") + " " : "";
                // Per-rate rows need both the store setting and some tax lines; otherwise one
                // total row prints. The code prefix appears only when items carry tax tags.
                if (_store.ReceiptShowTaxDetails && taxes.Count > 0)
                    foreach (var t in taxes)
                        doc.Pair((mixedTax ? t.Code + " " : "") + incl + t.Name + " " + t.Rate.ToString("0.###", _culture) + "%", M(t.Amount));
                else
                    doc.Pair(incl + _t("Receipt.Tax"), M(sale.TaxAmount));
            });

            ctx.Block("payments", doc =>
            {
                // The change handed back is recorded as its own payment row; it is not printed
                // as a payment, the change line shows it.
                foreach (var p in sale.Payments.Where(p => !p.IsChange))
                {
                    // Foreign tenders show the currency, the foreign amount with two decimals and
                    // the rate with up to six. The right column is the amount in store currency,
                    // and a missing rate prints as 0.
                    if (p.ForeignAmount.HasValue && p.Currency != null)
                    {
                        var rate = p.ExchangeRate.GetValueOrDefault().ToString("0.######", _culture);
                        doc.Pair(p.Currency + " " + p.ForeignAmount.Value.ToString("N2", _culture) + " @ " + rate, M(p.Amount));
                    }
                    else
                    {
                        // The terminal reference tells two card payments on the same order apart.
                        var reference = CardTerminalReference.Display(p.Reference);
                        // The reference is appended after "#" only when the display form is not
                        // blank.
                        doc.Pair(PaymentName(p.Method) + (reference.IsBlank() ? "" : " #" + reference), M(p.Amount));
                    }
                }
            });

            ctx.Block("taxExemptNote", doc =>
            {
                // Only when lines disagree - a sale with no tax at all has no mixed taxes to flag.
                if (mixedTax && sale.Items.Any(i => i.TaxCodes.IsBlank()))
                    doc.Text("- " + _t("Receipt.TaxExemptNote"));
            });

            return ctx;
        }

        public ReceiptDocument BuildSummary(SalesSummary s, string title, int width)
            => Render(ReceiptTemplate.Summary, SummaryContext(s, title), width);

        private TemplateContext SummaryContext(SalesSummary s, string title)
        {
            // The title is supplied by the caller, since the same layout serves different summary
            // reports.
            var ctx = NewContext()
                .Set("title", title)
                .Set("period.from", s.From.ToString("g", _culture))
                .Set("period.to", s.To.AddSeconds(-1).ToString("g", _culture));
            AddSummaryFields(ctx, s);
            return ctx;
        }

        // The "summaryBody" block places these fields, so a custom template renders them - and
        // hiding the cash row for a blind count - however it lays the receipt out.
        private void AddSummaryFields(TemplateContext ctx, SalesSummary s, bool hideCash = false)
        {
            // The summaryBody callback captures the summary and the hide-cash choice, and runs
            // only if the template places that block.
            ctx.Set("sales.gross", M(s.GrossSales))
                .Set("sales.refunds", M(s.Refunds))
                .Set("sales.hasBottleReturns", s.BottleReturnCount > 0)
                .Set("sales.bottleReturns", M(s.BottleReturns))
                .Set("sales.bottleReturnCount", s.BottleReturnCount.ToString(_culture))
                .Set("sales.net", M(s.NetSales))
                .Block("summaryBody", doc => AppendSummaryBody(doc, s, hideCash));
        }

        private void AppendSummaryBody(ReceiptDocument doc, SalesSummary s, bool hideCash = false)
        {
            doc.Pair(_t("Report.Discounts"), M(s.Discounts));
            foreach (var pr in s.ByPromotion)
                doc.Pair($"  {pr.Name} ({pr.Count})", M(pr.Amount));
            // Rounding and deposit rows appear only when non-zero; discounts and tax always print,
            // even at zero.
            if (s.Rounding != 0) doc.Pair(_t("Receipt.Rounding"), M(s.Rounding));
            if (s.Deposits != 0) doc.Pair(_t("Deposit.Total"), M(s.Deposits));
            doc.Pair(_t("Report.Tax"), M(s.Tax));
            foreach (var t in s.TaxLines)
                doc.Pair("  " + t.Name + " " + t.Rate.ToString("0.###", _culture) + "% (" + M(t.Base) + ")", M(t.Amount));
            doc.Separator('-');
            doc.Pair(_t("Report.Orders"), s.SaleCount.ToString(_culture));
            doc.Pair(_t("Report.RefundCount"), s.RefundCount.ToString(_culture));
            doc.Pair(_t("Report.ItemsSold"), Q(s.ItemsSold));
            doc.Pair(_t("Report.AverageTicket"), M(s.AverageTicket));

            doc.Separator('-');
            doc.Text(_t("Report.ByPaymentMethod"), bold: true);
            foreach (var r in s.ByPaymentMethod)
            {
                // Only the row named exactly "cash" is skipped; foreign-currency rows keep their
                // own names and still print.
                if (hideCash && r.Name == "cash") continue;
                // A non-zero foreign amount is added in parentheses after the method name.
                doc.Pair("  " + PaymentName(r.Name) + (r.ForeignAmount != 0 ? " (" + r.ForeignAmount.ToString("N2", _culture) + ")" : ""), M(r.Amount));
            }

            doc.Separator('-');
            doc.Text(_t("Report.ByCashier"), bold: true);
            foreach (var r in s.ByCashier)
                doc.Pair($"  {r.Name} ({r.Count})", M(r.Amount));
        }

        public ReceiptDocument BuildShift(ShiftReport r, int width, bool blindCount = false)
            => Render(ReceiptTemplate.Shift, ShiftContext(r, blindCount), width);

        private TemplateContext ShiftContext(ShiftReport r, bool blindCount)
        {
            var sh = r.Shift;
            var ctx = NewContext()
                .Set("shift.title", _t(sh.IsOpen ? "Shift.XReport" : "Shift.ZReport"))
                .Set("shift.terminal", sh.TerminalName)
                .Set("shift.openedAt", sh.OpenedAt.ToString("g", _culture))
                .Set("shift.openedBy", sh.OpenedByName)
                .Set("shift.isClosed", !sh.IsOpen)
                .Set("shift.closedAt", sh.ClosedAt?.ToString("g", _culture))
                .Set("shift.closedBy", sh.IsOpen ? "" : sh.ClosedByName)
                .Set("shift.notes", sh.Notes);

            // A blind count applies only while the shift is open; once closed, every figure
            // prints.
            var blind = blindCount && sh.IsOpen;
            AddSummaryFields(ctx, r.Sales, blind);

            ctx.Block("cash", doc =>
            {
                doc.Text(_t("Shift.CashDrawer"), bold: true);
                doc.Pair("  " + _t("Shift.OpeningFloat"), M(sh.OpeningFloat));
                // Same test as blind: the sales breakdown and the expected cash are held back
                // while a blind count is in progress.
                if (!blindCount || !sh.IsOpen)
                {
                    doc.Pair("  " + _t("Shift.CashSales"), M(r.CashSales));
                    if (r.CashRefunds != 0) doc.Pair("  " + _t("Shift.CashRefunds"), M(r.CashRefunds));
                    if (r.PayIns != 0) doc.Pair("  " + _t("Shift.PayIns"), M(r.PayIns));
                    // Pay-outs are stored as a positive amount and printed negated, as money
                    // leaving the drawer.
                    if (r.PayOuts != 0) doc.Pair("  " + _t("Shift.PayOuts"), M(-r.PayOuts));
                    doc.Pair(_t("Shift.Expected"), M(r.ExpectedCash), bold: true);
                }
                // Counted cash and the difference exist only after closing; the sign picks the
                // balanced, over or short label.
                if (!sh.IsOpen)
                {
                    doc.Pair(_t("Shift.Counted"), M(sh.CountedCash), bold: true);
                    var dk = sh.Difference == 0 ? "Shift.Balanced" : sh.Difference > 0 ? "Shift.Over" : "Shift.Short";
                    doc.Pair(_t(dk), M(sh.Difference), bold: true);
                }
                if (r.NoSaleCount > 0) doc.Pair(_t("Shift.NoSales"), r.NoSaleCount.ToString(_culture));
            });

            ctx.Block("voids", doc =>
            {
                // A report without voids, or with an empty void list, adds nothing, not even a
                // separator.
                if (r.Voids == null || r.Voids.Count == 0) return;
                doc.Separator('-');
                doc.Pair(_t("Void.Title") + $" ({r.Voids.Count})", M(r.Voids.Amount), bold: true);
                foreach (var b in r.Voids.ByCashier)
                    doc.Pair($"  {b.Name} ({b.Count})", M(b.Amount));
            });

            ctx.Block("movements", doc =>
            {
                // A blind count is filled in without the expected number in front of the counter;
                // the movement list would give it away.
                if (blind) return;
                // No-sale drawer openings are left out here because the cash block already prints
                // their count.
                var moves = r.Movements.Where(m => m.Kind != "no_sale").ToList();
                if (moves.Count == 0) return;
                doc.Separator('-');
                foreach (var m in moves)
                    doc.Pair(m.CreatedAt.ToString("t", _culture) + " " + m.Reason, M(m.SignedAmount));
            });

            return ctx;
        }
    }
}
