/*
 * Drives a reports screen: a period key plus optional custom dates resolve to a half-open range
 * [From, To), and Load fetches data for it. The summary, payment ranking and cashier ranking are
 * cached against that range and reused across tab switches. Only the active tab's detail is
 * queried. The products, shifts and voids tabs load their full result into private lists that the
 * pagers slice in memory. Page changes re-slice without another query. ToCsv exports whatever the
 * current tab last loaded, falling back to the cached summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MireBex.Core;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;
using static MireBex.Core.Csv;

namespace MireBex.ViewModels
{
    /// <summary>
    /// Reports with a selectable period. The summary (sales, payments, cashiers) is kept until the
    /// range changes or a refresh is asked for; each tab loads its own detail.
    /// </summary>
    public class ReportsViewModel : BindableBase
    {
        /// <summary>
        /// The range the cached summary was computed for. Load recomputes the summary when From or
        /// To differs from it or _summaryValid is false.
        /// </summary>
        private DateTime _summaryFrom;
        private DateTime _summaryTo;
        private bool _summaryValid;
        /// <summary>
        /// The key handed to Periods.Resolve. "custom" enables the CustomFrom/CustomTo dates, and
        /// "today" also selects the Z-report title.
        /// </summary>
        private string _period = "today";
        /// <summary>
        /// The tab keys Load and ToCsv switch on. An unknown key loads only the summary and exports
        /// it.
        /// </summary>
        private string _tab = "summary";
        private DateTime _customFrom = DateTime.Today;
        private DateTime _customTo = DateTime.Today;

        /// <summary>
        /// There is one pager per list tab, and each slices an in-memory list below rather than
        /// re-querying.
        /// </summary>
        public Paging ProductPaging { get; } = new Paging();
        public Paging ShiftPaging { get; } = new Paging();
        public Paging VoidPaging { get; } = new Paging();

        /// <summary>
        /// The full, unpaged results of the last load. The public ProductRows, Shifts and Voids
        /// hold only the current page sliced from these.
        /// </summary>
        private List<RankRow> _productRows = new List<RankRow>();
        private List<Shift> _shifts = new List<Shift>();
        private List<VoidLog> _voids = new List<VoidLog>();

        public ReportsViewModel()
        {
            // On a page change each handler re-slices its cached list and raises change only for
            // that one property.
            ProductPaging.Changed += ShowProductPage;
            ShiftPaging.Changed += ShowShiftPage;
            VoidPaging.Changed += ShowVoidPage;
        }

        public string Period
        {
            get { return _period; }
            set
            {
                if (SetProperty(ref _period, value, nameof(Period)))
                {
                    RaisePropertyChanged(nameof(IsCustom));
                    // Pages are reset before reloading because every list is replaced with the new
                    // range's rows.
                    ResetPages();
                    Load();
                }
            }
        }

        public bool IsCustom
        {
            get { return _period == "custom"; }
        }

        public string Tab
        {
            get { return _tab; }
            set
            {
                // A tab switch keeps the page positions. Load reuses the cached summary when the
                // range is unchanged and fetches only the new tab's detail.
                if (SetProperty(ref _tab, value, nameof(Tab)))
                    Load();
            }
        }

        public DateTime CustomFrom
        {
            get { return _customFrom; }
            set
            {
                // The date is cut to midnight. It reloads only while the custom period is active;
                // otherwise it is just stored until "custom" is chosen.
                if (SetProperty(ref _customFrom, value.Date, nameof(CustomFrom)) && IsCustom)
                {
                    ResetPages();
                    Load();
                }
            }
        }

        public DateTime CustomTo
        {
            get { return _customTo; }
            set
            {
                if (SetProperty(ref _customTo, value.Date, nameof(CustomTo)) && IsCustom)
                {
                    ResetPages();
                    Load();
                }
            }
        }

        /// <summary>
        /// These are the tabs that have a pager and a paged list.
        /// </summary>
        public bool IsListTab
        {
            get { return _tab == "products" || _tab == "shifts" || _tab == "voids"; }
        }

        private void ResetPages()
        {
            ProductPaging.Reset();
            ShiftPaging.Reset();
            VoidPaging.Reset();
        }

        // ---------------------------------------------------------------- summary inputs

        public void Refresh()
        {
            // This forces the next Load to query the summary again even when the range hasn't
            // changed.
            _summaryValid = false;
            Load();
        }

        /// <summary>
        /// From is inclusive and To is exclusive, both set by ResolveRange at the start of each
        /// Load.
        /// </summary>
        public DateTime From { get; private set; }
        public DateTime To { get; private set; }
        public string RangeText { get; private set; }
        public SalesSummary Summary { get; private set; }
        public string GrossProfit { get; private set; }                  // net sales minus tax, cost and deposits

        public List<RankRow> PaymentRows { get; private set; }
        public List<RankRow> CashierRows { get; private set; }

        // ---------------------------------------------------------------- per-tab detail

        public List<DailySales> Days { get; private set; }
        public List<ChartBar> DayBars { get; private set; }
        public List<RankRow> ProductRows { get; private set; }
        public List<RankRow> CategoryRows { get; private set; }
        public List<Shift> Shifts { get; private set; }

        /// <summary>
        /// This is true when the full loaded list has rows, whatever page is shown.
        /// </summary>
        public bool HasShifts
        {
            get { return _shifts.Count > 0; }
        }

        /// <summary>
        /// Void audit for the selected period.
        /// </summary>
        public List<VoidLog> Voids { get; private set; }
        public VoidSummary VoidTotals { get; private set; }
        public List<RankRow> VoidCashierRows { get; private set; }

        public bool HasVoids
        {
            get { return _voids.Count > 0; }
        }

        private void ShowProductPage()
        {
            ProductRows = ProductPaging.Slice(_productRows);
            RaisePropertyChanged(nameof(ProductRows));
        }

        private void ShowShiftPage()
        {
            Shifts = ShiftPaging.Slice(_shifts);
            RaisePropertyChanged(nameof(Shifts));
        }

        private void ShowVoidPage()
        {
            Voids = VoidPaging.Slice(_voids);
            RaisePropertyChanged(nameof(Voids));
        }

        /// <summary>
        /// Periods.Resolve may leave either bound null. A missing start becomes today's midnight
        /// and a missing end tomorrow's, so the fallback range is exactly today.
        /// </summary>
        private void ResolveRange()
        {
            DateTime? from, toExclusive;
            Periods.Resolve(_period, _customFrom, _customTo, out from, out toExclusive);
            From = from ?? DateTime.Today;
            To = toExclusive ?? DateTime.Today.AddDays(1);
            RangeText = Periods.Describe(From, To);
        }

        /// <summary>
        /// The row with the largest absolute amount gets exactly this bar width.
        /// </summary>
        private const double MaxBar = 220.0;

        /// <summary>
        /// Rank is the row's position in the given order, starting at 1, so the caller's order
        /// decides the ranking. Bars scale by absolute amount so negative rows still show. With a
        /// maximum of 500, an amount of 100 gets 100/500×220 = 44. An amount of 1 would get 0.44
        /// but is raised to the minimum of 2. If every amount is zero, all widths are 0. The
        /// optional name function maps display names, and foreign-currency payment rows also get
        /// their foreign amount text.
        /// </summary>
        private static List<RankRow> Rank(IEnumerable<AmountRow> rows, Func<string, string> name = null)
        {
            var list = new List<AmountRow>(rows);
            decimal max = list.Count == 0 ? 0 : list.Max(r => Math.Abs(r.Amount));
            return list.Select((r, i) => new RankRow
            {
                Rank = i + 1,
                Name = name == null ? r.Name : name(r.Name),
                Quantity = r.Quantity,
                Amount = r.Amount,
                Count = r.Count,
                ForeignText = PaymentMethod.IsForeign(r.Name)
                    ? Loc.ForeignMoney(PaymentMethod.ForeignCode(r.Name), r.ForeignAmount) : "",
                BarWidth = max == 0 ? 0 : Math.Max(2, (double)(Math.Abs(r.Amount) / max) * MaxBar)
            }).ToList();
        }

        /// <summary>
        /// Load is called after any period, date or tab change and on Refresh. It must run before
        /// ToCsv, which reads the lists it fills.
        /// </summary>
        public void Load()
        {
            ResolveRange();
            var s = AppHost.Services.Reports;

            // The summary is recomputed only when invalidated or when the resolved range moved.
            // Tab switches within one range skip this block.
            if (!_summaryValid || From != _summaryFrom || To != _summaryTo)
            {
                Summary = s.Summary(From, To);
                // For example, net 1000, tax 100, cost 600 and net deposits 50 give a gross profit
                // of 250.
                GrossProfit = Loc.Money(Summary.NetSales - Summary.Tax - Summary.Cost - Summary.DepositsNet);
                // Payment rows get localized method names, while cashier rows keep their names as
                // returned.
                PaymentRows = Rank(Summary.ByPaymentMethod, Loc.PaymentName);
                CashierRows = Rank(Summary.ByCashier);
                _summaryFrom = From; _summaryTo = To; _summaryValid = true;
            }

            switch (_tab)
            {
                case "daily":
                    Days = s.SalesByDay(From, To);
                    // Bar heights are scaled against the day with the highest net, so that day is
                    // 200 tall. With a maximum of 1000, a day at 250 is 50 tall. Heights never
                    // drop below 4, and if no day is positive, every bar is 4.
                    decimal max = Days.Count == 0 ? 0 : Days.Max(d => d.Net);
                    DayBars = Days.Select(d => new ChartBar
                    {
                        Label = Days.Count > 14 ? d.Date.ToString("%d", Loc.Culture)
                                                : d.Date.ToString("M/d", Loc.Culture),
                        ValueText = Days.Count > 10 || d.Net == 0 ? "" : Loc.Money(d.Net),
                        Height = max <= 0 ? 4 : Math.Max(4, (double)(d.Net / max) * 200),
                        Tip = d.Date.ToString("D", Loc.Culture) + "\n" + Loc.Money(d.Net)
                    }).ToList();
                    // The bars above keep the order the service returned. The day list is then
                    // reversed to newest first for display.
                    Days = Days.OrderByDescending(d => d.Date).ToList();
                    break;
                case "products":
                    // The whole ranking is fetched with no real limit and paged locally by
                    // ProductPaging.
                    _productRows = Rank(s.ProductRanking(From, To, int.MaxValue));
                    ProductRows = ProductPaging.Slice(_productRows);
                    break;
                case "categories":
                    // Categories with an empty or null name are shown under the localized
                    // "uncategorized" label.
                    CategoryRows = Rank(s.CategorySales(From, To), n => string.IsNullOrEmpty(n) ? Loc.T("Products.Uncategorized") : n);
                    break;
                case "shifts":
                    _shifts = AppHost.Services.Shifts.Find(From, To);
                    Shifts = ShiftPaging.Slice(_shifts);
                    break;
                case "voids":
                    // Every void in the range is loaded so the totals and the per-cashier ranking
                    // cover all of them, not just the shown page.
                    _voids = AppHost.Services.Voids.Find(new VoidQuery { From = From, To = To, Limit = int.MaxValue });
                    VoidTotals = AppHost.Services.Voids.Summarize(_voids);
                    VoidCashierRows = Rank(VoidTotals.ByCashier);
                    Voids = VoidPaging.Slice(_voids);
                    break;
            }
            // A null property name tells bindings that every property may have changed, so one
            // notification refreshes the whole screen.
            RaisePropertyChanged(null);
        }

        /// <summary>
        /// The summary is a Z-report — the close-of-day snapshot — when the report is today's.
        /// For any other period it is simply the period's sales.
        /// </summary>
        public string SummaryTitle
        {
            get { return Loc.T(_period == "today" ? "Report.ZReport" : "Report.SalesSummary"); }
        }

        /// <summary>
        /// The current tab's rows as CSV; tabs without their own rows export the summary.
        /// </summary>
        public string ToCsv()
        {
            var sb = new System.Text.StringBuilder();
            // Tabs not listed here, such as the summary itself, fall through to the summary export
            // below the switch.
            switch (_tab)
            {
                case "daily":
                    sb.AppendLine("date,sales,refunds,bottleReturns,net,orders");
                    // Days are held newest first for display and re-sorted oldest first for the
                    // file.
                    foreach (var d in Days.OrderBy(x => x.Date))
                        sb.AppendLine(Join(d.Date.ToString("yyyy-MM-dd"), Num(d.Sales), Num(d.Refunds), Num(d.BottleReturns),
                            Num(d.Net), d.Orders.ToString()));
                    return sb.ToString();
                case "products":
                case "categories":
                    sb.AppendLine("rank,name,quantity,amount,orders");
                    // Products exports the full unpaged ranking, not just the visible page.
                    foreach (var p in _tab == "products" ? _productRows : CategoryRows)
                        sb.AppendLine(Join(p.Rank.ToString(), p.Name, Num(p.Quantity), Num(p.Amount), p.Count.ToString()));
                    return sb.ToString();
                case "shifts":
                    sb.AppendLine("register,opened,openedBy,closed,closedBy,openingFloat,expectedCash,countedCash,difference,notes");
                    // For open shifts the expected, counted and difference columns are left blank.
                    foreach (var sh in _shifts)
                        sb.AppendLine(Join(sh.TerminalName,
                            sh.OpenedAt.ToString("yyyy-MM-dd HH:mm"), sh.OpenedByName,
                            sh.ClosedAt == null ? null : sh.ClosedAt.Value.ToString("yyyy-MM-dd HH:mm"), sh.ClosedByName,
                            Num(sh.OpeningFloat),
                            sh.IsOpen ? "" : Num(sh.ExpectedCash), sh.IsOpen ? "" : Num(sh.CountedCash),
                            sh.IsOpen ? "" : Num(sh.Difference), sh.Notes));
                    return sb.ToString();
                case "voids":
                    sb.AppendLine("time,register,cashier,kind,product,quantity,unitPrice,amount");
                    foreach (var v in _voids)
                        sb.AppendLine(Join(v.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), v.TerminalName, v.OperatorName, v.Kind,
                            v.ProductName, Num(v.Quantity), Num(v.UnitPrice), Num(v.Amount)));
                    return sb.ToString();
                case "cashiers":
                    sb.AppendLine("cashier,orders,amount");
                    // The cashiers tab has no detail of its own, so it exports the cached summary
                    // ranking.
                    foreach (var c in CashierRows)
                        sb.AppendLine(Join(c.Name, c.Count.ToString(), Num(c.Amount)));
                    return sb.ToString();
            }

            // This reads the Summary cached by Load, so Load must have run at least once.
            var s = Summary;
            sb.AppendLine("metric,value");
            sb.AppendLine(Csv.Join("from", From.ToString("yyyy-MM-dd")));
            // To is exclusive, so the last included day is written. A single-day range writes the
            // same date for from and to.
            sb.AppendLine(Csv.Join("to", To.AddDays(-1).ToString("yyyy-MM-dd")));
            sb.AppendLine(Csv.Join("grossSales", Num(s.GrossSales)));
            sb.AppendLine(Csv.Join("refunds", Num(s.Refunds)));
            sb.AppendLine(Csv.Join("bottleReturns", Num(s.BottleReturns)));
            sb.AppendLine(Csv.Join("bottleReturnCount", s.BottleReturnCount.ToString()));
            sb.AppendLine(Csv.Join("netSales", Num(s.NetSales)));
            sb.AppendLine(Csv.Join("discounts", Num(s.Discounts)));
            sb.AppendLine(Csv.Join("tax", Num(s.Tax)));
            foreach (var tl in s.TaxLines)
                sb.AppendLine(Csv.Join("tax:" + tl.Name + " " + tl.Rate.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + "%", Num(tl.Amount)));
            sb.AppendLine(Csv.Join("rounding", Num(s.Rounding)));
            sb.AppendLine(Csv.Join("deposits", Num(s.Deposits)));
            sb.AppendLine(Csv.Join("promotions", Num(s.PromotionDiscounts)));
            foreach (var p in s.ByPromotion)
                sb.AppendLine(Csv.Join("promotion:" + p.Name, Num(p.Amount)));
            sb.AppendLine(Csv.Join("orders", s.SaleCount.ToString()));
            sb.AppendLine(Csv.Join("refundCount", s.RefundCount.ToString()));
            sb.AppendLine(Csv.Join("itemsSold", Num(s.ItemsSold)));
            foreach (var p in s.ByPaymentMethod)
            {
                sb.AppendLine(Csv.Join("payment:" + p.Name, Num(p.Amount)));
                // The amount received in the foreign currency itself.
                if (PaymentMethod.IsForeign(p.Name))
                    sb.AppendLine(Csv.Join("payment:" + p.Name + ":received", Num(p.ForeignAmount)));
            }
            return sb.ToString();
        }
    }
}
