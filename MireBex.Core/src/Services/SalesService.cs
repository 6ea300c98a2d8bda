/*
 * Records checkouts and refunds and answers sale queries. Checkout prices the cart with
 * CartCalculator, turns payment entries into base-currency tenders and adds cash rounding and
 * change. Then, in one transaction, it checks stock, takes an order number, and writes the sale
 * with its tax, promotion, item and payment rows, stock moves and member points. Order numbers
 * come from named counters in the sequences table, which NextSequence advances and Lock reuses to
 * serialise writers. Refund locks the original sale, hands item and tax figures to the native
 * splitter through SplitRefund, and writes a refund sale with negative amounts that reverses stock
 * and points.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Core.Data;
using MireBex.Core.Native;

// 銷售交易:結帳(寫銷售表 + 扣庫存 + 累積會員 + 流水單號)與退貨。
namespace MireBex.Core.Services
{
    public class SalesService
    {
        private readonly Database _db;
        private readonly SettingsService _settings;
        /// <summary>
        /// May be null; Checkout then passes null to CartCalculator instead of the running
        /// promotions.
        /// </summary>
        private readonly PromotionService _promotions;
        // 流水單號格式 {YEAR}{MONTH}{DAY}-{SEQ}:4 碼西元年 + 2 碼月 + 2 碼日 + "-" + 流水號。
        // 每天一個計數器,垃圾交易/清除交易消耗的號碼不會重用。
        public const string DefaultOrderNumberFormat = "{YEAR}{MONTH}{DAY}-{SEQ}";

        public SalesService(Database db, SettingsService settings, PromotionService promotions = null)
        { _db = db; _settings = settings; _promotions = promotions; }

        // 現金可湊整:現金舊制時,幣值內只收現金、幣值外收非現金;以 cashDue 湊到最近硬幣。
        // 無現金付款就不湊整,溢付(卡刷超過)也不惡化成要收現金。
        public static decimal CashRoundingFor(decimal total, decimal nonCashPaid, bool hasCash, decimal step)
        {
            // No cash tender, or a step of zero or less, means no rounding. The result is added to
            // the total and is positive when the customer pays more.
            if (!hasCash || step <= 0) return 0;
            var cashDue = total - nonCashPaid;
            // Only the cash part is rounded. A total of 10.03 with 5.00 on card leaves 5.03, and
            // if RoundCash gives 5.05 for a 0.05 step the result is +0.02. When cards already
            // cover the total, cashDue is 0 or less and nothing is rounded.
            return cashDue <= 0 ? 0 : Money.RoundCash(cashDue, step) - cashDue;
        }

        // 付款交易(購買類型):應付 −total,以零錢付出、依同一套現金湊整規則湊整。
        public static decimal PayoutRoundingFor(decimal total, decimal step)
        {
            // Applies the cash rule to the mirrored amount. A total of -7.48 becomes 7.48; if that
            // rounds to 7.50, the +0.02 is negated to -0.02, making the payout -7.50. Non-negative
            // totals get 0.
            return total >= 0 ? 0 : -CashRoundingFor(-total, 0, true, step);
        }

        /// <summary>
        /// Checks payment against the priced cart before any write. The transaction then stores the
        /// sale with TotalAmount set to the rounded amount due, not the raw cart total, and returns
        /// the saved sale with its items, taxes, promotions and payments attached.
        /// </summary>
        public Sale Checkout(Cart cart, IList<PaymentEntry> payments, User operatorUser, string shiftId = null, string terminalId = null)
        {
            // An empty or missing cart is rejected before pricing.
            if (cart == null || cart.IsEmpty) throw new BusinessException("Error.CartEmpty");
            var settings = _settings.Store;
            // Promotions running at the current time are applied only when a PromotionService was
            // supplied.
            var totals = CartCalculator.Calculate(cart, settings, _promotions?.GetRunning(Clock.Now));

            // With no entries, only a zero total can pass: due is 0, paid is 0 and no payment row
            // is written.
            payments = payments ?? new List<PaymentEntry>();

            // 付款交易(購買類型):總額為負 → 依現金舊制關帳要找出現金,一律以零錢付出,不可用別的付款方式。
            // 仍依現金湊整規則湊整:預設不找零錢,也可設定為比照客戶現金交易。
            List<Tender> tenders = new List<Tender>();
            decimal due, paid, change, rounding;
            // A negative total is paid out. Any positive non-cash entry or any foreign amount is
            // refused. The caller's entries are replaced by a single cash entry for the rounded
            // amount, so paid equals due and there is no change.
            if (totals.Total < 0)
            {
                if (payments.Any(p => p.Amount > 0 && p.Method != "cash") || payments.Any(p => p.ForeignAmount > 0))
                    throw new BusinessException("Error.PayoutCashOnly");
                rounding = PayoutRoundingFor(totals.Total, settings.CashRounding);
                paid = due = totals.Total + rounding;
                change = 0;
                payments = new List<PaymentEntry> { new PaymentEntry { Method = "cash", Amount = due } };
                tenders.Add(new Tender { Entry = payments[0], Amount = due });
            }
            else
            {
                // Rounding is switched on by the mere presence of a cash entry, even one with
                // amount 0.
                bool hasCash = payments.Any(p => p.Method == "cash");
                foreach (var p in payments)
                {
                    // For foreign methods, ForeignAmount is converted to base currency at the
                    // configured rate and the entry's Amount is not used. A missing currency, or a
                    // rate of zero or less, stops the checkout.
                    if (PaymentMethod.IsForeign(p.Method))
                    {
                        if (p.ForeignAmount <= 0) continue; // 該幣別留空就略過,不必把清單砍到只剩已輸入的
                        var fc = settings.FindForeignCurrency(PaymentMethod.ForeignCode(p.Method))
                            ?? throw new BusinessException("Error.UnknownCurrency", PaymentMethod.ForeignCode(p.Method));
                        if (fc.Rate <= 0) throw new BusinessException("Error.UnknownCurrency", fc.Code);
                        tenders.Add(new Tender { Entry = p, Amount = fc.ToBase(p.ForeignAmount), Currency = fc });
                    }
                    else if (p.Amount > 0) tenders.Add(new Tender { Entry = p, Amount = p.Amount });
                }
                // paid is the sum of all tenders in base currency; entries without a positive
                // amount were never added. A card entry of 60 against a total of 50 is refused
                // next, while a cash overpayment is allowed and becomes change.
                paid = tenders.Sum(t => t.Amount);
                // 非現金(含外幣)只用於結清本筆,不可溢付(找外幣區沒有意義);外幣在此以基本貨幣估值檢查
                if (tenders.Where(t => t.Entry.Method != "cash" && t.Currency == null).Sum(t => t.Amount) > totals.Total)
                    throw new BusinessException("Error.OverpaidNonCash");
                // Foreign tenders count as non-cash here, so they lower the cash part that gets
                // rounded.
                decimal nonCashPaid = tenders.Where(t => t.Entry.Method != "cash").Sum(t => t.Amount);
                rounding = CashRoundingFor(totals.Total, nonCashPaid, hasCash, settings.CashRounding);
                due = totals.Total + rounding;
                // Example: a total of 23.00 with 5.00 on card and 20.00 in cash gives paid 25.00,
                // due 23.00 and change 2.00, assuming the 18.00 cash part needs no rounding.
                if (paid < due) throw new BusinessException("Error.InsufficientPayment");
                change = paid - due;
            }

            return _db.InTransaction((cn, tx) =>
            {
                // Runs first inside the transaction, so a shortage aborts before an order number
                // is taken or anything is written.
                if (!settings.AllowNegativeStock) EnsureStock(cn, tx, cart);

                // TotalAmount is the due amount, which includes rounding; PaidAmount and
                // ChangeAmount come from the tender step above.
                var sale = new Sale
                {
                    OrderNumber = NextOrderNumber(cn, tx, settings), Kind = "sale", Status = "completed",
                    Subtotal = totals.Subtotal, DiscountAmount = totals.Discount, TaxAmount = totals.Tax,
                    TotalAmount = due, RoundingAmount = rounding, PromotionAmount = totals.PromotionDiscount,
                    PaidAmount = paid, ChangeAmount = change,
                    MemberId = cart.MemberId, MemberName = cart.MemberName, OperatorId = operatorUser?.Id, OperatorName = operatorUser?.Name,
                    TaxIncluded = totals.TaxIncluded, ShiftId = shiftId, TerminalId = terminalId
                };
                // The child rows below read sale.Id after this insert.
                Crud.Insert(cn, sale, tx);

                sale.Taxes = totals.TaxLines.Select(t => SaleTax.From(sale.Id, t)).ToList();
                foreach (var t in sale.Taxes) Crud.Insert(cn, t, tx);

                // Promotion rows are numbered from 1, in the order CartCalculator returned them.
                sale.Promotions = totals.Promotions.Select((a, i) => SalePromotion.From(sale.Id, a, i + 1)).ToList();
                foreach (var p in sale.Promotions) Crud.Insert(cn, p, tx);

                // cart.Lines and totals.Lines are read by the same index, so the calculator's line
                // list must match the cart line for line.
                for (int i = 0; i < cart.Lines.Count; i++)
                {
                    var line = cart.Lines[i]; var amt = totals.Lines[i];
                    var item = new SaleItem
                    {
                        SaleId = sale.Id, ProductId = line.ProductId, ProductName = line.Name, Barcode = line.Barcode,
                        CategoryId = line.CategoryId, CategoryName = line.CategoryName,
                        Quantity = line.Quantity, UnitPrice = line.UnitPrice, DiscountAmount = amt.Discount, LineTotal = amt.Gross,
                        TaxAmount = amt.Tax, CostPrice = line.CostPrice, TaxExempt = line.TaxExempt, TaxCodes = amt.TaxCodes.NullIfBlank(),
                        IsDeposit = line.IsDeposit, IsManual = line.IsManual,
                        Note = line.IsPriceChanged && line.Note.IsBlank() ? null : line.Note,
                        LineNo = i + 1
                    };
                    Crud.Insert(cn, item, tx);
                    sale.Items.Add(item);

                    // Manual lines and lines without a product are stored but leave product rows
                    // untouched.
                    if (line.IsManual || line.ProductId == null) continue;
                    // Tracked products get a stock movement of minus the quantity through
                    // InventoryService.Adjust; untracked ones only have SaleCount raised by the
                    // quantity.
                    if (line.TrackInventory)
                        InventoryService.Adjust(cn, tx, line.ProductId, -line.Quantity, "sale", sale.OrderNumber, sale.Id, operatorUser, line.Quantity);
                    else
                        cn.Execute("UPDATE products SET SaleCount = SaleCount + @q WHERE Id = @id", new { q = line.Quantity, id = line.ProductId }, tx);
                }

                // Change is taken back from cash tenders in order, each reduced by at most its own
                // amount, so cash of 20.00 with change of 2.00 is stored as 18.00. Foreign tenders
                // keep their full base amount and their currency details.
                decimal changeLeft = change;
                foreach (var tender in tenders)
                {
                    var p = tender.Entry;
                    var sp = new SalePayment { SaleId = sale.Id, Method = p.Method, Amount = tender.Amount, Reference = p.Reference.NullIfBlank() };
                    if (tender.Currency != null)
                    {
                        sp.Currency = tender.Currency.Code;
                        sp.ForeignAmount = p.ForeignAmount;
                        sp.ExchangeRate = tender.Currency.Rate;
                    }
                    else if (p.Method == "cash" && changeLeft > 0)
                    {
                        decimal giveBack = Math.Min(changeLeft, sp.Amount);
                        sp.Amount -= giveBack; changeLeft -= giveBack;
                    }
                    // A cash tender used up entirely by change leaves no row.
                    if (sp.Amount == 0) continue;
                    if (sp.Amount < 0 && sale.TotalAmount >= 0) continue;   // 收錢交易不記負數付款列;付款交易(總額為負)照樣記
                    Crud.Insert(cn, sp, tx);
                    sale.Payments.Add(sp);
                }
                // Change left over after all cash tenders, as when a foreign tender overpays with
                // no cash entry, is stored as a negative cash row with Reference "change". A
                // foreign 30.00 against 25.00 due gives a row of -5.00.
                if (changeLeft > 0)
                {
                    var ch = new SalePayment { SaleId = sale.Id, Method = "cash", Amount = -changeLeft, Reference = "change" };
                    Crud.Insert(cn, ch, tx);
                    sale.Payments.Add(ch);
                }

                if (cart.MemberId != null)
                {
                    // Points are the floor of total times rate and are never negative, so 123.45
                    // at 0.1 gives 12. A payout adds 0 points and lowers TotalSpent by its amount.
                    decimal points = Math.Max(0, Math.Floor(sale.TotalAmount * settings.PointsPerCurrencyUnit));
                    cn.Execute(
                        "UPDATE members SET TotalSpent = TotalSpent + @total, Points = Points + @points, UpdatedAt = @now WHERE Id = @id",
                        new { total = sale.TotalAmount, points, now = Clock.Now, id = cart.MemberId }, tx);
                }
                return sale;
            });
        }

        private static void EnsureStock(IDbConnection cn, IDbTransaction tx, Cart cart)
        {
            // Lines for the same product are grouped so their quantities are checked together; two
            // lines of 3 against a stock of 5 fail.
            var groups = cart.Lines.Where(l => !l.IsManual && l.TrackInventory && l.ProductId != null)
                .GroupBy(l => l.ProductId).ToList();
            // There is nothing to lock or check when no line tracks inventory.
            if (groups.Count == 0) return;
            cn.Execute("UPDATE products SET Stock = Stock WHERE Id IN @ids", new { ids = groups.Select(g => g.Key).ToList() }, tx); // 取這些列的寫入鎖,後面讀到的 stock 才是最新值
            // Reads the stock values inside the transaction, after the lock update above.
            var stocks = cn.Query<Product>("SELECT Id, Stock FROM products WHERE Id IN @ids", new { ids = groups.Select(g => g.Key).ToList() }, tx, true)
                .ToDictionary(p => p.Id, p => p.Stock);
            foreach (var g in groups)
            {
                // A product id not found in products counts as stock 0, so any positive quantity
                // for it fails.
                decimal stock = stocks.TryGetValue(g.Key, out var s) ? s : 0;
                if (g.Sum(l => l.Quantity) > stock)
                    throw new BusinessException("Error.InsufficientStock", g.First().Name, stock);
            }
        }

        // 流水單號格式正規化:空白 → 預設;沒 {SEQ} 就補;沒 {YEAR}/{YY} 就補在最前面(= 舊格式前面補 4 碼西元年)。
        public static string NormalizeOrderNumberFormat(string format)
        {
            format = (format ?? "").Trim();
            // Null, empty and blank formats all become the default.
            if (format.Length == 0) return DefaultOrderNumberFormat;
            if (!format.Contains("{SEQ}")) format += "{SEQ}";
            // Examples: "INV-" becomes "{YEAR}INV-{SEQ}", while "{YY}-{SEQ}" is kept as it is.
            if (!format.Contains("{YEAR}") && !format.Contains("{YY}")) format = "{YEAR}" + format;
            return format;
        }

        // 格式已正規化(format 為空時用預設):{YEAR}=西元年 {YY}=年末 {MONTH}=月{DAY}=日 {SEQ}=流水號(補 0 到位數)
        public static string FormatOrderNumber(string format, int digits, DateTime date, long sequence)
        {
            // Digits are held between 1 and 10 and only pad, never cut: with 4 digits, sequence 7
            // becomes 0007 and 12345 stays 12345.
            return NormalizeOrderNumberFormat(format)
                .Replace("{YEAR}", date.ToString("yyyy")).Replace("{YY}", date.ToString("yy"))
                .Replace("{MONTH}", date.ToString("MM")).Replace("{DAY}", date.ToString("dd"))
                .Replace("{SEQ}", sequence.ToString().PadLeft(Math.Max(1, Math.Min(digits, 10)), '0'));
        }

        // 格式含 {DAY} → 每天一個計數器(預設格式照舊每天從 1 起);只到 {MONTH} → 每月一個;其餘(含舊 {YEAR})每年一個
        public static string SequenceName(string format, DateTime date)
        {
            // The counter name follows the smallest period the format can tell apart, so numbers
            // do not repeat within that period.
            format = NormalizeOrderNumberFormat(format);
            bool month = format.Contains("{MONTH}");
            // A daily counter needs {MONTH} as well: "{YEAR}{DAY}-{SEQ}" has no {MONTH} and falls
            // through to the yearly counter.
            if (month && format.Contains("{DAY}")) return "order:" + date.ToString("yyyyMMdd");
            if (month) return "order:" + date.ToString("yyyyMM");
            return "order:" + date.ToString("yyyy");
        }

        // 流水號用交易內的獨立計數器(sequences 表),不掃 MAX(編號):
        // 垃圾交易/清除交易不留號碼再用,正式出過的編號也不會發出第二次。
        private static string NextOrderNumber(IDbConnection cn, IDbTransaction tx, StoreSettings s)
        {
            // The time is read once, so the counter name and the date parts of the number agree.
            var date = Clock.Now;
            var name = SequenceName(s.OrderNumberFormat, date);
            string number;
            // Each pass uses up one counter value; numbers already present in sales are skipped
            // until an unused one comes up.
            do
            {
                string fmt = NormalizeOrderNumberFormat(s.OrderNumberFormat);
                long seq = NextSequence(cn, tx, name);
                number = FormatOrderNumber(fmt, s.OrderNumberDigits, date, seq);
            }
            while (OrderNumberExists(cn, tx, number));
            return number;
        }

        /// <summary>
        /// Looks up the exact order number inside the caller's transaction.
        /// </summary>
        private static bool OrderNumberExists(IDbConnection cn, IDbTransaction tx, string number)
        {
            return cn.ExecuteScalar<long>("SELECT COUNT(*) FROM sales WHERE OrderNumber = @number", new { number }, tx) > 0;
        }

        // 對同一個鍵取寫鎖:遞增以 lock: 為前綴的計數器。
        internal static void Lock(IDbConnection cn, IDbTransaction tx, string name)
        {
            // The counter value is discarded; the call exists only for the row write it performs.
            NextSequence(cn, tx, "lock:" + name);
        }

        // 更新遞增後讀回當前值。沒列就建一列,建列那一下(多台同時新開一天/一月時)可能被 PK 擋掉,改成更新一次就好。
        internal static long NextSequence(IDbConnection cn, IDbTransaction tx, string name)
        {
            // The first call for a name inserts the row with 1 and returns 1; later calls return
            // the previous value plus one.
            if (cn.Execute("UPDATE sequences SET CurrentValue = CurrentValue + 1 WHERE Name = @name", new { name }, tx) == 0)
            {
                // A failed insert that is not retryable is taken to mean another writer created
                // the row. One more update must then hit it, or the original error is rethrown.
                // Retryable errors are not caught here.
                try { cn.Execute("INSERT INTO sequences (Name, CurrentValue) VALUES (@name, 1)", new { name }, tx); }
                catch (System.Data.Common.DbException ex) when (!Database.IsRetryable(ex))
                {
                    // Retryable(鎖逾時/死結)整段重跑即可;其餘情況(例如另一台才剛建出這個計數器)更新一次就好。
                    if (cn.Execute("UPDATE sequences SET CurrentValue = CurrentValue + 1 WHERE Name = @name", new { name }, tx) == 0) throw;
                }
            }
            // Read back on the same transaction, so the value returned is the one this transaction
            // set.
            return cn.ExecuteScalar<long>("SELECT CurrentValue FROM sequences WHERE Name = @name", new { name }, tx);
        }

        /// <summary>
        /// A payment entry after conversion; Amount is what Checkout sums, compares and stores.
        /// </summary>
        private class Tender
        {
            public PaymentEntry Entry; public decimal Amount; public ForeignCurrency Currency;   // 外幣付款:原始外幣金額在 Entry,Amount 為換算後基本貨幣
        }

        /// <summary>
        /// Maps one group of the Totals query.
        /// </summary>
        private class KindTotal
        {
            public string Kind { get; set; }
            public long Negative { get; set; }
            public int Count { get; set; }
            public decimal? Amount { get; set; }
        }

        public List<Sale> Find(SaleQuery q)
        {
            // Limit is at least 1 and offset at least 0, and both are written into the SQL as
            // numbers; newest sales come first.
            string sql = "SELECT s.* FROM sales s WHERE " + WhereOf(q) + " ORDER BY s.CreatedAt DESC LIMIT " + Math.Max(1, q.Limit) + " OFFSET " + Math.Max(0, q.Offset);
            return _db.Run(cn =>
            {
                var sales = cn.Query<Sale>(sql, ParamsOf(q)).AsList();
                // Payment rows are loaded in batches after the page is read, so the list can show
                // the methods used.
                AttachPaymentSummary(cn, sales);
                return sales;
            });
        }

        // 交易明細報表的真正匯總:交易件數/金額 + 退貨件數/金額 + 購買類型分開(依負號判別)。
        // 各組金額以 Money.Round 取整後加總。
        public SaleTotals Totals(SaleQuery q)
        {
            // Returns one grouped row per kind and sign; rows of other kinds are read but not
            // added.
            string sql = "SELECT s.Kind, " + NegativeOf("s") + " AS Negative, COUNT(*) AS Count, SUM(s.TotalAmount) AS Amount FROM sales s WHERE "
                + WhereOf(q) + " GROUP BY s.Kind, " + NegativeOf("s");
            var groups = _db.Run(cn => cn.Query<KindTotal>(sql, ParamsOf(q)).AsList());
            var t = new SaleTotals();
            foreach (var g in groups)
            {
                // Each group is rounded before it is added, as in ReportService.
                decimal amount = Money.Round(g.Amount ?? 0);
                if (g.Kind == "refund") { t.RefundCount += g.Count; t.RefundAmount += amount; }
                else if (g.Kind == "sale")
                {
                    // Negative sales are counted as payouts, apart from normal sales.
                    if (g.Negative == 0) { t.SaleCount += g.Count; t.SaleAmount += amount; }
                    else { t.PayoutCount += g.Count; t.PayoutAmount += amount; }
                }
            }
            return t;
        }

        // 總額為負(付款交易)→ 1,其餘 → 0
        internal static string NegativeOf(string alias) { return "CASE WHEN " + alias + ".TotalAmount < 0 THEN 1 ELSE 0 END"; }

        // 交易列表/匯總共用的條件(表別名 s)
        private static string WhereOf(SaleQuery q)
        {
            // The always-true start lets every optional clause be appended with AND.
            string where = "1 = 1";
            // Search matches order number, member name or operator name against the pattern from
            // ToLikePattern, with ! as the LIKE escape character.
            if (!q.Search.IsBlank())
                where += " AND (s.OrderNumber LIKE @like ESCAPE '!' OR s.MemberName LIKE @like ESCAPE '!' OR s.OperatorName LIKE @like ESCAPE '!')";
            if (q.From.HasValue) where += " AND s.CreatedAt >= @From";
            if (q.To.HasValue) where += " AND s.CreatedAt < @To";
            if (!q.Kind.IsBlank()) where += " AND s.Kind = @Kind";
            if (!q.MemberId.IsBlank()) where += " AND s.MemberId = @MemberId";
            if (!q.TerminalId.IsBlank()) where += " AND s.TerminalId = @TerminalId";
            // EXISTS keeps each sale once, even when several of its payment rows use the method.
            if (!q.PaymentMethod.IsBlank()) where += " AND EXISTS (SELECT 1 FROM sale_payments p WHERE p.SaleId = s.Id AND p.Method = @PaymentMethod)";
            return where;
        }

        private static object ParamsOf(SaleQuery q)
        {
            // The same object serves every combination of filters, including values the WHERE text
            // does not use.
            return new { like = q.Search.ToLikePattern(), q.From, q.To, q.Kind, q.MemberId, q.PaymentMethod, q.TerminalId };
        }

        // 批次載入付款明細(sale_payments),組出「付款方式」摘要字串給列表呈現
        private static void AttachPaymentSummary(IDbConnection cn, List<Sale> sales)
        {
            // No query is run for an empty page.
            if (sales.Count == 0) return;
            var byId = sales.ToDictionary(s => s.Id);
            // 每批 500 筆 IN 子句
            foreach (var chunk in Enumerable.Range(0, sales.Count).GroupBy(i => i / 500))
            {
                // Example: 1203 sales give batches of 500, 500 and 203 ids, which keeps each IN
                // list bounded.
                var ids = sales.Select(s => s.Id).Skip(chunk.Key * 500).Take(500).ToList();
                foreach (var p in cn.Query<SalePayment>("SELECT * FROM sale_payments WHERE SaleId IN @ids", new { ids }))
                    byId[p.SaleId].Payments.Add(p);
            }
            // Change rows are left out, and each method appears once, in the order the rows were
            // read.
            foreach (var s in sales)
                s.PaymentSummary = string.Join(", ", s.Payments.Where(p => !p.IsChange).Select(p => p.Method).Distinct());
        }

        /// <summary>
        /// Returns null for an unknown id. Otherwise it returns the sale with items and promotions
        /// in LineNo order, taxes by code and rate, and its payments.
        /// </summary>
        public Sale Get(string id)
        {
            return _db.Run(cn =>
            {
                var sale = Crud.Get<Sale>(cn, id);
                if (sale == null) return null;
                sale.Items = cn.Query<SaleItem>("SELECT * FROM sale_items WHERE SaleId = @id ORDER BY LineNo", new { id }).AsList();
                sale.Payments = cn.Query<SalePayment>("SELECT * FROM sale_payments WHERE SaleId = @id", new { id }).AsList();
                sale.Taxes = LoadTaxes(cn, id);
                sale.Promotions = cn.Query<SalePromotion>("SELECT * FROM sale_promotions WHERE SaleId = @id ORDER BY LineNo", new { id }).AsList();
                sale.PaymentSummary = string.Join(", ", sale.Payments.Where(p => !p.IsChange).Select(p => p.Method).Distinct());
                return sale;
            });
        }

        // 指定收銀機台上一筆交易;舊交易沒有 TerminalId 時依班次所屬機台找。
        // 兩邊各取一筆再 UNION ALL,索引才用得到。
        public Sale GetLast(string terminalId)
        {
            // A blank terminal id returns null without a query.
            if (terminalId.IsBlank()) return null;
            // Each branch picks its own newest sale, and the outer query keeps the newer of the
            // two.
            string id = _db.Run(cn => cn.QueryFirstOrDefault<string>(
                "SELECT Id FROM (" +
                "SELECT Id, CreatedAt FROM (SELECT s.Id, s.CreatedAt FROM sales s WHERE s.TerminalId = @terminalId ORDER BY s.CreatedAt DESC LIMIT 1) a" +
                " UNION ALL SELECT Id, CreatedAt FROM (SELECT s.Id, s.CreatedAt FROM sales s WHERE s.TerminalId IS NULL AND s.ShiftId IN (SELECT h.Id FROM shifts h WHERE h.TerminalId = @terminalId) ORDER BY s.CreatedAt DESC LIMIT 1) b) x" +
                " ORDER BY CreatedAt DESC LIMIT 1",
                new { terminalId }));
            // The full sale is loaded with a second database call.
            return id == null ? null : Get(id);
        }

        // 指定交易的所有退貨交易(依建立時間)
        public List<Sale> GetRefundsOf(string saleId)
        {
            // Returns refunds in creation order, or an empty list when there are none.
            return _db.Run(cn =>
            {
                return cn.Query<Sale>("SELECT * FROM sales WHERE OriginalSaleId = @saleId ORDER BY CreatedAt", new { saleId }).AsList();
            });
        }

        private static List<SaleTax> LoadTaxes(IDbConnection cn, string saleId, IDbTransaction tx = null)
        {
            return cn.Query<SaleTax>("SELECT * FROM sale_taxes WHERE SaleId = @saleId ORDER BY Code, Rate", new { saleId }, tx).AsList();
        }

        // 退貨:依交易項目建立負數退貨交易、回補庫存、更新原交易退貨狀態。退款金額重算:
        // 稅額依稅種逐項比例分攤。
        public Sale Refund(string saleId, IList<RefundLine> lines, string refundMethod, string reason, User operatorUser, string shiftId = null, string terminalId = null)
        {
            // Lines with zero or negative quantity are dropped; if none remain, the call fails
            // before touching the database.
            var requested = (lines ?? new List<RefundLine>()).Where(l => l.Quantity > 0).ToList();
            if (requested.Count == 0) throw new BusinessException("Error.NothingToRefund");
            return _db.InTransaction((cn, tx) =>
            {
                cn.Execute("UPDATE sales SET Status = Status WHERE Id = @saleId", new { saleId }, tx); // 讀原交易前先取的寫鎖:同一筆原交易同時退貨會被序列化,累計上限才可靠
                var original = Crud.Get<Sale>(cn, saleId, tx);
                // CanRefund refuses missing sales, refund rows, fully refunded sales and sales
                // with a total of zero or less.
                if (!CanRefund(original))
                    throw new BusinessException("Error.CannotRefund");
                // Items are in LineNo order; the native calculation receives indexes into this
                // list.
                var items = cn.Query<SaleItem>("SELECT * FROM sale_items WHERE SaleId = @saleId ORDER BY LineNo", new { saleId }, tx).AsList();
                bool taxIncluded = original.TaxIncluded;
                // The suffix starts after the count of earlier refunds and moves past any number
                // already taken: with two earlier refunds of order X, the first try is R-X-3.
                long extra = cn.ExecuteScalar<long>("SELECT COUNT(*) FROM sales WHERE OriginalSaleId = @saleId", new { saleId }, tx) + 1;
                while (OrderNumberExists(cn, tx, "R-" + original.OrderNumber + "-" + extra)) extra++;
                var refund = new Sale
                {
                    OrderNumber = "R-" + original.OrderNumber + "-" + extra,
                    Kind = "refund", Status = "completed",
                    MemberId = original.MemberId, MemberName = original.MemberName, OperatorId = operatorUser?.Id, OperatorName = operatorUser?.Name,
                    OriginalSaleId = original.Id, TaxIncluded = taxIncluded, Notes = reason.NullIfBlank(),
                    ShiftId = shiftId, TerminalId = terminalId
                };
                // A blank refund method means cash, which also switches on cash rounding below.
                string method = refundMethod.IsBlank() ? "cash" : refundMethod;
                // 比例拆分、稅額分攤與取整都由原生元件計算;這裡只負責查詢與寫入。
                var input = RefundInput(items, taxIncluded);
                var refundItems = new List<SaleItem>();
                int lineNo = 0;
                foreach (var req in requested)
                {
                    // A request must name an item of this sale; an unknown id aborts the whole
                    // refund.
                    int idx = items.FindIndex(i => i.Id == req.SaleItemId);
                    if (idx < 0) throw new BusinessException("Error.CannotRefund");
                    var item = items[idx];
                    decimal remain = item.Quantity - item.RefundedQuantity;
                    // Checked against what is still refundable. RefundedQuantity is raised right
                    // after, so two requests for one item cannot exceed it together.
                    if (req.Quantity > remain) throw new BusinessException("Error.RefundExceedsQuantity", item.ProductName, remain);
                    input.Requests.Add(new RefundRequestIn { Item = idx, Quantity = Dec.S(req.Quantity) });
                    refundItems.Add(new SaleItem
                    {
                        SaleId = refund.Id, ProductId = item.ProductId, ProductName = item.ProductName, Barcode = item.Barcode,
                        CategoryId = item.CategoryId, CategoryName = item.CategoryName, Quantity = -req.Quantity, UnitPrice = item.UnitPrice,
                        CostPrice = item.CostPrice, TaxExempt = item.TaxExempt, TaxCodes = item.TaxCodes, IsDeposit = item.IsDeposit,
                        IsManual = item.IsManual, Note = item.Note, LineNo = ++lineNo
                    });
                    // The native input was built before this loop, so it carries the refunded
                    // quantities as they stood before this refund.
                    item.RefundedQuantity += req.Quantity;
                    cn.Execute("UPDATE sale_items SET RefundedQuantity = @RefundedQuantity WHERE Id = @Id", item, tx);
                }

                // 原交易與先前各筆退貨的稅額一併交給計算
                var earlier = cn.Query<Sale>("SELECT * FROM sales WHERE OriginalSaleId = @saleId", new { saleId }, tx).AsList();
                // Names for the refund's tax lines are later taken from this list by index.
                var originalTaxes = LoadTaxes(cn, original.Id, tx).Select(t => t.ToTaxLine()).ToList();
                input.OriginalTaxes = originalTaxes.Select(TaxIn).ToList();
                // earlier was read before the refund row is written, so it holds only prior
                // refunds; their tax lines are sent in creation order.
                input.EarlierTaxes = earlier.Count == 0 ? new List<TaxLineIn>()
                    : cn.Query<SaleTax>(
                        "SELECT t.* FROM sale_taxes t JOIN sales s ON s.Id = t.SaleId WHERE s.OriginalSaleId = @saleId ORDER BY s.CreatedAt, s.Id, t.Code, t.Rate",
                        new { saleId }, tx).Select(t => TaxIn(t.ToTaxLine())).ToList();

                var computed = SplitRefund(input);
                // computed.Items follows the order of the requests, which is also the order of
                // refundItems.
                for (int i = 0; i < refundItems.Count; i++)
                {
                    refundItems[i].LineTotal = Dec.D(computed.Items[i].LineTotal);
                    refundItems[i].DiscountAmount = Dec.D(computed.Items[i].Discount);
                    refundItems[i].TaxAmount = Dec.D(computed.Items[i].Tax);
                }

                // 全部退完:原交易扣掉先前退貨後的餘額整筆沖回
                if (computed.FullyRefunded)
                {
                    // A full refund reverses whatever the original and earlier refunds left. An
                    // original total of 100.00 with an earlier refund of -30.00 gives -70.00, so
                    // the separate refunds add up exactly to the original.
                    refund.Subtotal = -(original.Subtotal + earlier.Sum(e => e.Subtotal));
                    refund.DiscountAmount = -(original.DiscountAmount + earlier.Sum(e => e.DiscountAmount));
                    refund.TaxAmount = -(original.TaxAmount + earlier.Sum(e => e.TaxAmount));
                    refund.TotalAmount = -(original.TotalAmount + earlier.Sum(e => e.TotalAmount));
                    refund.RoundingAmount = -(original.RoundingAmount + earlier.Sum(e => e.RoundingAmount));
                    refund.PromotionAmount = -(original.PromotionAmount + earlier.Sum(e => e.PromotionAmount));
                    if (method == "cash")
                    {
                        // Rounding is worked on the positive amount and then negated: -70.03 with
                        // a 0.05 step, if it rounds to 70.05, adds -0.02.
                        decimal rounding = -CashRoundingFor(-refund.TotalAmount, 0, true, _settings.Store.CashRounding);
                        refund.RoundingAmount += rounding;
                        refund.TotalAmount += rounding;
                    }
                }
                else
                {
                    // A partial refund is the sum of its computed lines.
                    refund.Subtotal = refundItems.Sum(i => i.LineTotal);
                    refund.DiscountAmount = refundItems.Sum(i => i.DiscountAmount);
                    refund.TaxAmount = refundItems.Sum(i => i.TaxAmount);
                    // Tax is added only when prices exclude it; when tax is included it is already
                    // inside LineTotal.
                    refund.TotalAmount = refund.Subtotal - refund.DiscountAmount + (taxIncluded ? 0 : refund.TaxAmount);
                    // The promotion share follows the discount share of the original. A refund
                    // discount of -2.00 against an original discount of 10.00 and a promotion of
                    // 4.00 gives -0.80; with no original discount it is 0.
                    refund.PromotionAmount = original.DiscountAmount == 0 ? 0 : Money.Round(refund.DiscountAmount * original.PromotionAmount / original.DiscountAmount);
                    if (method == "cash")
                    {
                        refund.RoundingAmount = -CashRoundingFor(-refund.TotalAmount, 0, true, _settings.Store.CashRounding);
                        refund.TotalAmount += refund.RoundingAmount;
                    }
                }
                // The refund is recorded as fully paid out at its own total.
                refund.PaidAmount = refund.TotalAmount;
                Crud.Insert(cn, refund, tx);

                // t.Index points into originalTaxes, which supplies the name.
                IEnumerable<TaxLine> refundTaxes = computed.Taxes.Select(t => new TaxLine { Code = t.Code, Name = originalTaxes[t.Index].Name, Rate = Dec.D(t.Rate), Base = Dec.D(t.Base), Amount = Dec.D(t.Amount) });
                refund.Taxes = refundTaxes.Select(t => SaleTax.From(refund.Id, t)).ToList();
                foreach (var t in refund.Taxes) Crud.Insert(cn, t, tx);

                foreach (var item in refundItems) { Crud.Insert(cn, item, tx); refund.Items.Add(item); }
                // One payment row carries the whole refund amount in the chosen method.
                var sp = new SalePayment { SaleId = refund.Id, Method = method, Amount = refund.TotalAmount };
                Crud.Insert(cn, sp, tx);
                refund.Payments.Add(sp);

                var stockLines = refundItems.Where(i => !i.IsManual && i.ProductId != null).ToList();   // 依商品目前是否追蹤庫存回補,未追蹤的只回沖銷售量
                // Tracking is read from products now, not from the sale, so the product's current
                // setting decides which path each line takes.
                var trackedIds = stockLines.Count == 0 ? new HashSet<string>()
                    : new HashSet<string>(cn.Query<string>("SELECT Id FROM products WHERE TrackInventory = @t AND Id IN @ids", new { t = true, ids = stockLines.Select(i => i.ProductId).Distinct().ToList() }, tx));
                foreach (var item in stockLines)
                {
                    // Refund quantities are negative, so -Quantity adds stock back and the
                    // SaleCount update subtracts.
                    if (trackedIds.Contains(item.ProductId)) InventoryService.Adjust(cn, tx, item.ProductId, -item.Quantity, "return", refund.OrderNumber, refund.Id, operatorUser, item.Quantity);
                    else cn.Execute("UPDATE products SET SaleCount = SaleCount + @q WHERE Id = @id", new { q = item.Quantity, id = item.ProductId }, tx);
                }

                // Status follows the native result, not the requested quantities.
                original.Status = computed.FullyRefunded ? "refunded" : "partially_refunded";
                cn.Execute("UPDATE sales SET Status = @Status WHERE Id = @Id", original, tx);

                if (original.MemberId != null)
                {
                    // TotalSpent falls by the refund amount. Points are taken back against the
                    // running refunded total, capped at what the original earned. Example: an
                    // original of 100.00 at 1 point per unit earned 100; a first refund of -30.00
                    // takes 30 and a later -70.00 takes the other 70. The SQL keeps points from
                    // going below 0.
                    decimal pointsPerUnit = _settings.Store.PointsPerCurrencyUnit;
                    decimal refundedBefore = Math.Max(0, -earlier.Sum(e => e.TotalAmount));
                    decimal refundedAfter = Math.Max(0, refundedBefore - refund.TotalAmount);
                    decimal earnedOriginal = Math.Max(0, Math.Floor(original.TotalAmount * pointsPerUnit));
                    decimal deductedBefore = Math.Min(earnedOriginal, Math.Floor(refundedBefore * pointsPerUnit));
                    decimal deductedAfter = Math.Min(earnedOriginal, Math.Floor(refundedAfter * pointsPerUnit));
                    decimal minus = Math.Max(0, deductedAfter - deductedBefore);   // 依累計退貨金額對應的點數差額扣點,最多扣到原交易所得點數
                    cn.Execute(
                        "UPDATE members SET TotalSpent = TotalSpent + @total, Points = CASE WHEN Points < @points THEN 0 ELSE Points - @points END, UpdatedAt = @now WHERE Id = @id",
                        new { total = refund.TotalAmount, points = minus, now = Clock.Now, id = original.MemberId }, tx);
                }
                return refund;
            });
        }

        // 稅額列轉成原生計算的輸入
        private static TaxLineIn TaxIn(TaxLine t) { return new TaxLineIn { Code = t.Code, Rate = Dec.S(t.Rate), Base = Dec.S(t.Base), Amount = Dec.S(t.Amount) }; }

        /// <summary>
        /// Copies every item as it stands, with Dec.S applied to each amount; requests and tax
        /// lists start empty and are filled by the caller.
        /// </summary>
        internal static RefundIn RefundInput(IList<SaleItem> items, bool taxIncluded)
        {
            return new RefundIn
            {
                TaxIncluded = taxIncluded,
                Items = items.Select(i => new SaleItemIn
                {
                    Quantity = Dec.S(i.Quantity), RefundedQuantity = Dec.S(i.RefundedQuantity), LineTotal = Dec.S(i.LineTotal),
                    Discount = Dec.S(i.DiscountAmount), Tax = Dec.S(i.TaxAmount), TaxCodes = i.TaxCodes
                }).ToList(),
                Requests = new List<RefundRequestIn>(),
                OriginalTaxes = new List<TaxLineIn>(),
                EarlierTaxes = new List<TaxLineIn>(),
            };
        }

        /// <summary>
        /// The native calculation takes and returns JSON text, and the input and output are
        /// converted around that single call.
        /// </summary>
        internal static RefundOut SplitRefund(RefundIn input) { return Json.Deserialize<RefundOut>(ElletorNative.Refund(Json.Serialize(input))); }

        public static bool CanRefund(Sale sale)
        {
            // Refund rows, and sales with zero or negative totals such as payouts and bottle
            // returns, can never be refunded.
            return sale != null && sale.Kind == "sale" && sale.Status != "refunded" && sale.TotalAmount > 0;
        }

        // 單項退款金額試算:以該項可退總額(含未內含的稅)依數量比例交給原生計算,與 Refund 同一套計算
        public static decimal RefundAmountFor(Sale sale, SaleItem item, decimal quantity)
        {
            // Zero-quantity items and non-positive requests give 0.
            if (item.Quantity == 0 || quantity <= 0) return 0;
            // Refundable is line total less discount, plus tax when prices exclude it: 30.00 less
            // 3.00 plus 2.70 gives 29.70, and one of three units of that is sent for splitting.
            decimal refundable = item.LineTotal - item.DiscountAmount + (sale.TaxIncluded ? 0 : item.TaxAmount);
            // The probe carries that amount as its only figure, so the computed line total is the
            // proportional share with no separate discount or tax.
            var probe = new SaleItem { Quantity = item.Quantity, RefundedQuantity = item.RefundedQuantity, LineTotal = refundable };
            var input = RefundInput(new[] { probe }, sale.TaxIncluded);
            input.Requests.Add(new RefundRequestIn { Item = 0, Quantity = Dec.S(quantity) });
            // Negated so the result is positive, while stored refund lines are negative.
            return -Dec.D(SplitRefund(input).Items[0].LineTotal);
        }

        // 退貨前試算一組退貨明細的退款金額:全部退完時為原交易總額加上先前退貨(負數)後的餘額
        public decimal PreviewRefundTotal(string saleId, IList<RefundLine> lines, string refundMethod)
        {
            // Returns a positive amount, writes nothing and takes no lock.
            var requested = (lines ?? new List<RefundLine>()).Where(l => l.Quantity > 0).ToList();
            if (requested.Count == 0) return 0;
            return _db.Run(cn =>
            {
                var sale = Crud.Get<Sale>(cn, saleId);
                // An unknown sale gives 0.
                if (sale == null) return 0;
                var items = cn.Query<SaleItem>("SELECT * FROM sale_items WHERE SaleId = @saleId", new { saleId }).AsList();
                // The refund counts as full when every item would be used up by its earlier and
                // requested quantities together; requests for ids not in the sale are ignored.
                if (items.All(i => i.RefundedQuantity + requested.Where(r => r.SaleItemId == i.Id).Sum(r => r.Quantity) >= i.Quantity))
                {
                    var earlier = cn.Query<Sale>("SELECT TotalAmount FROM sales WHERE OriginalSaleId = @saleId", new { saleId }).AsList();
                    // Earlier refunds are negative, so 100.00 less a 30.00 refund previews 70.00,
                    // matching the full-refund branch of Refund.
                    decimal full = sale.TotalAmount + earlier.Sum(e => e.TotalAmount);
                    if ((refundMethod.IsBlank() ? "cash" : refundMethod) == "cash")
                        full += CashRoundingFor(full, 0, true, _settings.Store.CashRounding);
                    return full;
                }
                var input = RefundInput(items, sale.TaxIncluded);
                for (int i = 0; i < items.Count; i++)
                {
                    var item = items[i];
                    if (item.Quantity == 0) continue;
                    // Requests for one item are summed and capped at what remains, so an
                    // over-request is previewed at the remaining quantity instead of failing.
                    decimal quantity = Math.Min(requested.Where(r => r.SaleItemId == item.Id).Sum(r => r.Quantity), item.Quantity - item.RefundedQuantity);
                    if (quantity > 0) input.Requests.Add(new RefundRequestIn { Item = i, Quantity = Dec.S(quantity) });
                }
                decimal lineTotal = 0, discount = 0, tax = 0;
                if (input.Requests.Count > 0)
                {
                    var computed = SplitRefund(input);
                    // The results are negated into positive sums; only item figures are sent here,
                    // without the tax lists that Refund supplies.
                    foreach (var it in computed.Items) { lineTotal -= Dec.D(it.LineTotal); discount -= Dec.D(it.Discount); tax -= Dec.D(it.Tax); }
                }
                // Uses the same total rule as Refund: tax is added only when prices exclude it,
                // and cash rounding applies when the method is cash or blank.
                decimal amt = lineTotal - discount + (sale.TaxIncluded ? 0 : tax);
                if ((refundMethod.IsBlank() ? "cash" : refundMethod) == "cash")
                    amt += CashRoundingFor(amt, 0, true, _settings.Store.CashRounding);
                return amt;
            });
        }
    }
}
