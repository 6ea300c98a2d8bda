/*
 * Turns the sales, sale_items, sale_payments, sale_taxes, sale_promotions, products and members
 * tables into report figures: a dashboard, a day-by-day series, period or shift summaries, and
 * product, category and cashier rankings. Each public method runs its SQL through the shared
 * Database, reads the rows into small private row classes, then totals, rounds or reshapes them in
 * C#. Sales with a negative TotalAmount are split from normal sales with SalesService.NegativeOf
 * and reported as bottle returns, while rows of kind "refund" are kept apart. CashierPerformance
 * reuses the full period summary instead of running its own query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;
using MireBex.Core.Pricing;

namespace MireBex.Core.Services
{
    /// <summary>
    /// Dashboard tile figures; the growth and average values are worked out on read from the stored
    /// sums and counts.
    /// </summary>
    public class DashboardStats
    {
        public decimal TodaySales { get; set; }
        public decimal TodayGrossSales { get; set; }
        public decimal YesterdaySales { get; set; }    // aynı saate kadar
        public int TodayOrders { get; set; }
        public int YesterdayOrders { get; set; }       // aynı saate kadar
        public int ProductCount { get; set; }
        public int MemberCount { get; set; }
        public int LowStockCount { get; set; }

        /// <summary>
        /// Compares all of today's sale totals, with refunds and negative sales included, against
        /// yesterday up to the same time of day.
        /// </summary>
        public decimal? SalesGrowth => Growth(TodaySales, YesterdaySales);
        public decimal? OrdersGrowth => Growth(TodayOrders, YesterdayOrders);
        /// <summary>
        /// Uses only purchases for both the sum and the count, so refunds do not pull the average
        /// down. Gross 300 over 4 orders gives 75, and no orders gives 0 instead of a division by
        /// zero.
        /// </summary>
        public decimal AverageTicket => TodayOrders == 0 ? 0 : Money.Round(TodayGrossSales / TodayOrders);

        // % = (bugün - dün) / |dün| * 100; dün = 0 iken bugün > 0 ise +100%,
        // değilse gösterim yok.
        public static decimal? Growth(decimal current, decimal previous)
        {
            // Dividing by the absolute value keeps the sign meaningful when yesterday was
            // negative. Current 50 against previous -100 gives (150 / 100) * 100 = 150.0, and 150
            // against 120 gives 25.0, rounded to one decimal.
            if (previous != 0) return Math.Round((current - previous) / Math.Abs(previous) * 100, 1);
            // Reached only when previous is 0: a positive current shows as +100, and zero or a
            // negative current returns null.
            return current > 0 ? 100m : (decimal?)null;
        }
    }

    /// <summary>
    /// One day of SalesByDay output; refunds and bottle returns arrive as negative amounts taken
    /// straight from the stored totals.
    /// </summary>
    public class DailySales
    {
        public DateTime Date { get; set; }
        public decimal Sales { get; set; }
        public decimal Refunds { get; set; }
        public decimal BottleReturns { get; set; }
        /// <summary>
        /// The two deductions are already negative, so they are added: sales 500, refunds -40 and
        /// bottle returns -10 give a net of 450.
        /// </summary>
        public decimal Net => Sales + Refunds + BottleReturns;
        public int Orders { get; set; }
    }

    /// <summary>
    /// Shared row for rankings and for the promotion, payment and cashier breakdowns. Quantity and
    /// ForeignAmount are filled only by the queries that select them and stay 0 elsewhere.
    /// </summary>
    public class AmountRow
    {
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
        public int Count { get; set; }
        public decimal ForeignAmount { get; set; }
    }

    /// <summary>
    /// Totals for one report window, built by ReportService.Summary; Refunds and BottleReturns hold
    /// negative amounts.
    /// </summary>
    public class SalesSummary
    {
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public int SaleCount { get; set; }
        public int RefundCount { get; set; }
        public decimal GrossSales { get; set; }
        public decimal NetSales => GrossSales + Refunds + BottleReturns; // ciroya geçen para
        public decimal Refunds { get; set; }
        public decimal BottleReturns { get; set; }
        public int BottleReturnCount { get; set; }
        public decimal Discounts { get; set; }
        public decimal Tax { get; set; }
        public decimal ItemsSold { get; set; }
        public decimal Cost { get; set; }
        public decimal Rounding { get; set; }
        public decimal PromotionDiscounts { get; set; }
        public decimal Deposits { get; set; }            // iade/şişe dahil brüt emanet işlemi
        public decimal DepositsNet { get; set; }         // Emanet − KDV dahil satışlardaki emanet vergisi
        /// <summary>
        /// Counts and sums only non-negative sales, so this is gross sales per purchase, and it is
        /// 0 when there was no sale.
        /// </summary>
        public decimal AverageTicket => SaleCount == 0 ? 0 : Money.Round(GrossSales / SaleCount);

        public List<AmountRow> ByPromotion { get; set; } = new List<AmountRow>();
        public List<TaxLine> TaxLines { get; set; } = new List<TaxLine>();
        public List<AmountRow> ByPaymentMethod { get; set; } = new List<AmountRow>();
        public List<AmountRow> ByCashier { get; set; } = new List<AmountRow>();
    }

    public class ReportService
    {
        private readonly Database _db;
        public ReportService(Database db) { _db = db; }

        // ---------------- Dashboard ----------------

        public DashboardStats Dashboard(decimal lowStockThreshold)
        {
            // The instant is read once, so today, the same time yesterday and the query window all
            // come from the same moment.
            var now = Clock.Now;
            var today = now.Date;
            // Sipariş sayılan kayıt: tutarı negatif olmayan satış.
            const string purchase = "Kind = @sale AND TotalAmount >= 0";

            // Makes a single pass over sales since midnight yesterday. Rows from today are summed
            // directly, and rows from yesterday only up to now minus one day, so at 14:30
            // yesterday's figures stop at 14:30. With no sales rows the aggregate still returns
            // one row with NULL sums, which is why those fields are nullable. The three count
            // subqueries do not depend on sales and are never NULL.
            var r = _db.Run(cn => cn.QueryFirst<DashboardRow>(
                $@"SELECT SUM(CASE WHEN CreatedAt >= @today THEN TotalAmount ELSE 0 END) AS TodaySales,
                          SUM(CASE WHEN CreatedAt >= @today AND {purchase} THEN TotalAmount ELSE 0 END) AS TodayGrossSales,
                          SUM(CASE WHEN CreatedAt >= @today AND {purchase} THEN 1 ELSE 0 END) AS TodayOrders,
                          SUM(CASE WHEN CreatedAt < @today AND CreatedAt <= @sameTimeYesterday THEN TotalAmount ELSE 0 END) AS YesterdaySales,
                          SUM(CASE WHEN CreatedAt < @today AND CreatedAt <= @sameTimeYesterday AND {purchase} THEN 1 ELSE 0 END) AS YesterdayOrders,
                          (SELECT COUNT(*) FROM products WHERE Active = @t) AS ProductCount,
                          (SELECT COUNT(*) FROM members) AS MemberCount,
                          (SELECT COUNT(*) FROM products WHERE Active = @t AND TrackInventory = @t AND Stock <= @lowStockThreshold) AS LowStockCount
                   FROM sales
                   WHERE CreatedAt >= @from AND CreatedAt < @to",
                new { from = today.AddDays(-1), to = today.AddDays(1), today,
                      sameTimeYesterday = now.AddDays(-1), sale = "sale", t = true,
                      lowStockThreshold }));

            // Null sums from an empty window become 0, and the long counts from SQL are narrowed
            // to int.
            return new DashboardStats
            {
                TodaySales = Money.Round(r.TodaySales ?? 0),
                TodayGrossSales = Money.Round(r.TodayGrossSales ?? 0),
                TodayOrders = (int)(r.TodayOrders ?? 0),
                YesterdaySales = Money.Round(r.YesterdaySales ?? 0),
                YesterdayOrders = (int)(r.YesterdayOrders ?? 0),
                ProductCount = (int)r.ProductCount,
                MemberCount = (int)r.MemberCount,
                LowStockCount = (int)r.LowStockCount
            };
        }

        // Sürücüler DATE sütun değerini DateTime veya string olarak
        // döndürebilir — her ikisi de güne çevrilir.
        private static DateTime DayOf(object day)
        {
            // A string value must start with the date in yyyy-MM-dd form, because only its first
            // ten characters are parsed; any time part after them is dropped.
            return day is DateTime dt
                ? dt.Date
                : DateTime.ParseExact(
                    Convert.ToString(day, System.Globalization.CultureInfo.InvariantCulture).Substring(0, 10),
                    "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns one entry per calendar day from from.Date up to but not including to.Date. Both
        /// bounds are cut to midnight before the query, so a time of day on to does not pull that
        /// day in.
        /// </summary>
        public List<DailySales> SalesByDay(DateTime from, DateTime to)
        {
            var neg = SalesService.NegativeOf("s");
            // Rows are grouped by day, kind and sign in SQL, then keyed by the normalised day so
            // the loop below can look up each calendar day directly.
            var rows = _db.Run(cn => cn.Query<DayRow>(
                $@"SELECT DATE(s.CreatedAt) AS Day, s.Kind, {neg} AS Negative,
                          COUNT(*) AS Count, SUM(s.TotalAmount) AS Amount
                   FROM sales s
                   WHERE s.CreatedAt >= @from AND s.CreatedAt < @to
                   GROUP BY DATE(s.CreatedAt), s.Kind, {neg}",
                new { from = from.Date, to = to.Date }).AsList()).GroupBy(r => DayOf(r.Day)).ToDictionary(g => g.Key);

            var result = new List<DailySales>();
            // Days without any sales still get an entry with zeros, so a seven-day span always
            // yields seven rows.
            for (var d = from.Date; d < to.Date; d = d.AddDays(1))
            {
                var day = new DailySales { Date = d };
                if (rows.TryGetValue(d, out var group))
                {
                    foreach (var row in group)
                    {
                        // Each group sum is rounded before it is added, so a day total is the sum
                        // of rounded group sums.
                        var amount = Money.Round(row.Amount ?? 0);
                        if (row.Kind == "refund") day.Refunds += amount;
                        else if (row.Kind == "sale")
                        {
                            // Only non-negative sales count as orders. Negative sales go to
                            // BottleReturns and add nothing to Orders. Kinds other than sale and
                            // refund are left out.
                            if (row.Negative == 0) { day.Sales += amount; day.Orders += row.Count; }
                            else day.BottleReturns += amount;
                        }
                    }
                }
                result.Add(day);
            }
            return result;
        }

        public SalesSummary Summary(DateTime from, DateTime to)
        {
            // The window is half-open on CreatedAt, so a row stamped exactly at to belongs to the
            // next period.
            return Summary(from, to, "s.CreatedAt >= @from AND s.CreatedAt < @to", new { from, to });
        }

        // Vardiya raporu ShiftId'ye göre süzülür. Açık vardiyada (ClosedAt yok)
        // bitiş şimdiki zamandır.
        public SalesSummary ShiftSummary(Shift shift)
        {
            // The dates only fill From and To on the result; rows are picked by ShiftId alone, so
            // a sale stamped after ClosedAt still counts if it carries the shift.
            return Summary(shift.OpenedAt, shift.ClosedAt ?? Clock.Now,
                "s.ShiftId = @id", new { id = shift.Id });
        }

        /// <summary>
        /// Every query below gets the same where fragment and parameters, and each one aliases
        /// sales as s, so the fragment may refer only to s. ByCashier is built in C# from the
        /// grouped headers, keyed by OperatorName with null shown as "-". Its Amount nets refunds
        /// and negative sales, while its Count takes only normal sales. ByPaymentMethod sums
        /// include the negative change rows, so a cash amount is what stayed in the drawer.
        /// </summary>
        private SalesSummary Summary(DateTime from, DateTime to, string where, object p)
        {
            return _db.Run(cn =>
            {
                var neg = SalesService.NegativeOf("s");
                // Satış başlıkları tür, işaret ve kasiyere göre gruplanır;
                // özet toplamları C#'ta bu gruplardan hesaplanır.
                var byKind = cn.Query<SummaryGroup>(
                    $@"SELECT s.Kind, {neg} AS Negative, s.OperatorName, COUNT(*) AS Count,
                              SUM(s.TotalAmount) AS TotalAmount,
                              SUM(s.DiscountAmount) AS DiscountAmount, SUM(s.TaxAmount) AS TaxAmount,
                              SUM(s.RoundingAmount) AS RoundingAmount, SUM(s.PromotionAmount) AS PromotionAmount
                       FROM sales s WHERE {where} GROUP BY s.Kind, {neg}, s.OperatorName", p).AsList();
                // Rounding each group first makes every total below a sum of rounded values,
                // matching SalesByDay.
                foreach (var g in byKind) g.RoundSums();

                var summary = new SalesSummary { From = from, To = to };
                // A sale-kind row with a non-negative total is a normal sale; negative sale totals
                // are kept apart as bottle returns a few lines down.
                summary.SaleCount = byKind.Where(x => x.Kind == "sale" && x.Negative == 0).Sum(x => x.Count);
                summary.RefundCount = byKind.Where(x => x.Kind == "refund").Sum(x => x.Count);
                summary.GrossSales = byKind.Where(x => x.Kind == "sale" && x.Negative == 0).Sum(x => x.TotalAmount);
                summary.BottleReturns = byKind.Where(x => x.Kind == "sale" && x.Negative != 0).Sum(x => x.TotalAmount);
                summary.BottleReturnCount = byKind.Where(x => x.Kind == "sale" && x.Negative != 0).Sum(x => x.Count);
                // Refunds, net satışı düşürür; brüt ciro ayrı taşınır.
                summary.Refunds = byKind.Where(x => x.Kind == "refund").Sum(x => x.TotalAmount);
                // İndirim, şişe iadeleri dahil tüm satış kayıtlarından toplanır.
                summary.Discounts = byKind.Where(x => x.Kind == "sale").Sum(x => x.DiscountAmount);
                // Tax is taken over every group, so refund tax, which is stored negative, reduces
                // the total.
                summary.Tax = byKind.Sum(x => x.TaxAmount);
                // Tartılı veya kesirli miktarlı satırlar tek ürün sayılır; emanet
                // satırları adede girmez, ayrı toplanır.
                var totals = cn.QueryFirst<ItemTotals>(
                    $@"SELECT SUM(i.Quantity * i.CostPrice) AS Cost,
                              SUM(CASE WHEN i.IsDeposit = 1 THEN 0
                                 WHEN p.SoldByWeight = 1 OR i.Quantity <> ROUND(i.Quantity, 0)
                                 THEN (CASE WHEN i.Quantity < 0 THEN -1 ELSE 1 END)
                                 ELSE i.Quantity END) AS ItemsSold,
                              SUM(CASE WHEN i.IsDeposit = 1 THEN i.LineTotal ELSE 0 END) AS Deposits,
                              SUM(CASE WHEN i.IsDeposit = 1 AND s.TaxIncluded = 1 THEN i.TaxAmount ELSE 0 END) AS DepositIncludedTax
                       FROM sale_items i JOIN sales s ON s.Id = i.SaleId
                       LEFT JOIN products p ON p.Id = i.ProductId WHERE {where}", p);
                // Deposit lines are summed from their LineTotal and are not rounded here, unlike
                // Cost.
                summary.Deposits = totals.Deposits ?? 0;
                // Tax is taken out only for tax-included sales, where it sits inside LineTotal.
                // Deposits of 10.00 with 1.60 included tax give 8.40.
                summary.DepositsNet = summary.Deposits - (totals.DepositIncludedTax ?? 0);
                // Whole-unit lines add their quantity, weighed or fractional lines add 1 or -1,
                // and deposit lines add 0. So 3 units, 0.75 kg and a refunded -0.75 kg give 3 + 1
                // - 1 = 3. The LEFT JOIN keeps lines without a product, and those fall to the
                // fraction check alone.
                summary.ItemsSold = totals.ItemsSold ?? 0;
                // Cost covers every line in the window, including refund lines with their negative
                // quantity.
                summary.Cost = Money.Round(totals.Cost ?? 0);
                // Rounding is summed across all kinds, refunds included.
                summary.Rounding = byKind.Sum(x => x.RoundingAmount);
                // Promotion amounts come only from sale rows, both normal and negative.
                summary.PromotionDiscounts = byKind.Where(x => x.Kind == "sale").Sum(x => x.PromotionAmount);

                // Inside this SQL, p is the sale_promotions alias, separate from the C# parameter
                // object p. Count is the number of promotion rows, not the number of sales.
                summary.ByPromotion = cn.Query<AmountRow>(
                    $@"SELECT p.Name, COUNT(*) AS Count, SUM(p.Amount) AS Amount
                       FROM sale_promotions p JOIN sales s ON s.Id = p.SaleId
                       WHERE {where}
                       GROUP BY p.Name ORDER BY SUM(p.Amount) DESC", p).AsList();

                // Tax lines from every sale in the window, refunds included, are merged per code,
                // name and rate, and ordered by code then rate.
                summary.TaxLines = cn.Query<TaxLine>(
                    $@"SELECT t.Code, t.Name, t.Rate, SUM(t.Base) AS Base, SUM(t.Amount) AS Amount
                       FROM sale_taxes t JOIN sales s ON s.Id = t.SaleId
                       WHERE {where}
                       GROUP BY t.Code, t.Name, t.Rate ORDER BY t.Code, t.Rate", p).AsList();

                // Kasiyer dağılımı OperatorName'e göre yapılır; adet yalnız
                // normal satışları sayar.
                summary.ByCashier = byKind.GroupBy(x => x.OperatorName ?? "-")
                    .Select(g => new AmountRow { Name = g.Key,
                        Amount = g.Sum(x => x.TotalAmount),
                        Count = g.Where(x => x.Kind == "sale" && x.Negative == 0)
                            .Sum(x => x.Count) })
                    .OrderByDescending(r => r.Amount).ToList();

                // Para üstü ("change") satırları adede sayılmaz.
                summary.ByPaymentMethod = cn.Query<AmountRow>(
                    $@"SELECT pm.Method AS Name, SUM(pm.Amount) AS Amount,
                              SUM(CASE WHEN pm.Reference = 'change' THEN 0 ELSE 1 END) AS Count,
                              COALESCE(SUM(pm.ForeignAmount), 0) AS ForeignAmount
                       FROM sale_payments pm JOIN sales s ON s.Id = pm.SaleId
                       WHERE {where}
                       GROUP BY pm.Method ORDER BY SUM(pm.Amount) DESC", p).AsList();

                return summary;
            });
        }

        /// <summary>
        /// SUM over no rows returns NULL, so every field here is nullable and is read with ?? 0.
        /// </summary>
        private class ItemTotals
        {
            public decimal? Cost { get; set; }
            public decimal? ItemsSold { get; set; }
            public decimal? Deposits { get; set; }
            public decimal? DepositIncludedTax { get; set; }
        }

        /// <summary>
        /// One grouped header row; Negative is the 0 or 1 produced by SalesService.NegativeOf.
        /// </summary>
        private class SummaryGroup
        {
            public string Kind { get; set; }
            public long Negative { get; set; }
            public string OperatorName { get; set; }
            public int Count { get; set; }
            public decimal TotalAmount { get; set; }
            public decimal DiscountAmount { get; set; }
            public decimal TaxAmount { get; set; }
            public decimal RoundingAmount { get; set; }
            public decimal PromotionAmount { get; set; }
            /// <summary>
            /// Rounds the five sums in place with Money.Round; it is called once per group right
            /// after the query.
            /// </summary>
            public void RoundSums()
            {
                TotalAmount = Money.Round(TotalAmount);
                DiscountAmount = Money.Round(DiscountAmount);
                TaxAmount = Money.Round(TaxAmount);
                RoundingAmount = Money.Round(RoundingAmount);
                PromotionAmount = Money.Round(PromotionAmount);
            }
        }

        /// <summary>
        /// Maps the dashboard query: the sums are nullable for an empty window, the subquery counts
        /// are not.
        /// </summary>
        private class DashboardRow
        {
            public decimal? TodaySales { get; set; }
            public decimal? TodayGrossSales { get; set; }
            public long? TodayOrders { get; set; }
            public decimal? YesterdaySales { get; set; }
            public long? YesterdayOrders { get; set; }
            public long ProductCount { get; set; }
            public long MemberCount { get; set; }
            public long LowStockCount { get; set; }
        }

        /// <summary>
        /// Day stays untyped because the driver may return the DATE value as DateTime or as text;
        /// DayOf converts it.
        /// </summary>
        private class DayRow
        {
            public object Day { get; set; }
            public string Kind { get; set; }
            public long Negative { get; set; }
            public int Count { get; set; }
            public decimal? Amount { get; set; }
        }

        // ---------------- Product & sales ----------------

        public List<AmountRow> ProductRanking(DateTime from, DateTime to, int limit = 100)
        {
            // The limit is an int written straight into the SQL. Amount is line total minus line
            // discount, and deposits are left out. Count is the number of distinct sales holding
            // the product. Refund lines, with negative quantities, are included, so they net
            // against sales. Products are grouped by the stored name, so lines saved under
            // different names form separate rows.
            return _db.Run(cn => cn.Query<AmountRow>(
                $@"SELECT i.ProductName AS Name, SUM(i.Quantity) AS Quantity,
                          SUM(i.LineTotal - i.DiscountAmount) AS Amount, COUNT(DISTINCT i.SaleId) AS Count
                   FROM sale_items i JOIN sales s ON s.Id = i.SaleId
                   WHERE i.IsDeposit = 0 AND s.CreatedAt >= @from AND s.CreatedAt < @to
                   GROUP BY i.ProductName
                   ORDER BY SUM(i.LineTotal - i.DiscountAmount) DESC
                   LIMIT {limit}", new { from, to }).AsList());
        }

        public List<AmountRow> CategorySales(DateTime from, DateTime to)
        {
            // Gives the same figures as ProductRanking, per stored category name. Lines with no
            // category are grouped under an empty name, and there is no row limit.
            return _db.Run(cn => cn.Query<AmountRow>(
                @"SELECT COALESCE(i.CategoryName, '') AS Name, SUM(i.Quantity) AS Quantity,
                         SUM(i.LineTotal - i.DiscountAmount) AS Amount, COUNT(DISTINCT i.SaleId) AS Count
                  FROM sale_items i JOIN sales s ON s.Id = i.SaleId
                  WHERE i.IsDeposit = 0 AND s.CreatedAt >= @from AND s.CreatedAt < @to
                  GROUP BY COALESCE(i.CategoryName, '')
                  ORDER BY SUM(i.LineTotal - i.DiscountAmount) DESC", new { from, to }).AsList());
        }

        public List<AmountRow> CashierPerformance(DateTime from, DateTime to)
        {
            // Runs the whole period summary, with all of its queries, and keeps only the cashier
            // breakdown.
            return Summary(from, to).ByCashier;
        }
    }
}
