using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Common;
using MireBex.Core.Devices;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Devices;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    /// <summary>Home / Dashboard: a greeting and at-a-glance metrics, recent receipts,
    /// low-stock items and the sales chart.</summary>
    public class DashboardViewModel : BindableBase
    {
        public DashboardStats Stats { get; private set; }
        public string Greeting { get; private set; }
        public string GreetingIcon { get; private set; }
        public List<Sale> RecentSales { get; private set; } = new List<Sale>();
        public List<Product> LowStock { get; private set; } = new List<Product>();
        /// <summary>Backing field for <see cref="Range"/>: "week" or "month".</summary>
        string _range = "week";
        public string RoleText { get; private set; }
        public string Today { get; private set; }
        /// <summary>Live wall-clock; <see cref="Tick"/> refreshes it and the greeting.</summary>
        public string Clock { get; private set; }
        /// <summary>"Store name · Terminal 1" — where you're working right now.</summary>
        public string StoreLine { get; private set; }
        /// <summary>"23 bills · ~455 .." — the hero's one-line summary.</summary>
        public string TodaySummary { get; private set; }
        public List<HeroChip> Chips { get; private set; } = new List<HeroChip>();
        public bool CanManage { get; private set; }

        /// <summary>Height (DIPs) of a full-height bar.</summary>
        public const double ChartHeight = 130;

        /// <summary>The sales bar chart, already laid out: every bar knows its own
        /// device-independent height, label, value text and tooltip.</summary>
        public List<ChartBar> Bars { get; private set; } = new List<ChartBar>();
        /// <summary>Revenue of the bars, formatted.</summary>
        public string ChartTotal { get; private set; }
        /// <summary>Change against the preceding window of the same length; null with
        /// nothing to compare against.</summary>
        public decimal? ChartGrowth { get; private set; }

        /// <summary>The chart's range: "week" (last 7 days) or "month" (last 30 days).</summary>
        public string Range
        {
            get { return _range; }
            set { if (SetProperty(ref _range, value)) LoadChart(); }
        }

        /// <summary>
        /// Reloads settings, then rebuilds every card, the hero and the chart, and finally raises a
        /// change for all properties at once. It also records today's date so that Tick can notice
        /// when midnight passes.
        /// </summary>
        public void Load()
        {
            var s = AppHost.Services;
            s.Settings.Reload();               // low-stock threshold may have changed
            var threshold = AppHost.Store.LowStockThreshold;
            // This must be set before any early return in Tick can compare against it; the default
            // DateTime value would otherwise force a reload on the first tick.
            _loadedDate  = DateTime.Today;
            CanManage    = AppHost.IsAtLeast(UserRole.Manager);

            Stats      = s.Reports.Dashboard(threshold);
            RecentSales = s.Sales.Find(new SaleQuery { Limit = 6 });
            LowStock   = s.Products.Find(new ProductQuery
            {
                ActiveOnly = true, LowStockOnly = true, LowStockThreshold = threshold,
            }).OrderBy(p => p.Stock).Take(6).ToList();

            LoadHero();
            LoadChart();
            // A null property name tells WPF that every binding on this object is stale, which is
            // cheaper than raising a change for each of roughly fifteen properties.
            RaisePropertyChanged(null);
        }

        #region Hero

        DateTime _loadedDate;

        /// <summary>Keeps the clock and greeting alive; called by the page's 1 s timer.</summary>
        public void Tick()
        {
            // After midnight Today, the stats and the chart window all move, so a full Load is
            // needed rather than just a clock refresh.
            if (DateTime.Today != _loadedDate) { Load(); return; }    // crossed midnight
            var clock = DateTime.Now.ToString("t", Loc.Culture);
            // The "t" format shows minutes only, so most one-second ticks change nothing and raise
            // no notifications.
            if (clock == Clock) return;                                // nothing user-visible
            Clock = clock;
            UpdateGreeting();
            RaisePropertyChanged("Clock");
            RaisePropertyChanged("Greeting");
            RaisePropertyChanged("GreetingIcon");
        }

        void LoadHero()
        {
            var user = AppHost.CurrentUser;
            UpdateGreeting();
            RoleText = user == null ? "" : Loc.T("Users.Role." + user.Role);
            Today = DateTime.Now.ToString("D", Loc.Culture);
            Clock = DateTime.Now.ToString("t", Loc.Culture);
            var store = AppHost.Store.StoreName;
            StoreLine = string.IsNullOrWhiteSpace(store)
                ? Register.TerminalName
                : store + "  ·  " + Register.TerminalName;
            // With no orders the average ticket would be meaningless, so a "no sales yet" line is
            // shown instead.
            TodaySummary = Stats.TodayOrders > 0
                ? Loc.F("Dashboard.TodaySummary", Stats.TodayOrders,
                        Loc.Money(Stats.AverageTicket))
                : Loc.T("Dashboard.NoSalesYet");

            var chips = new List<HeroChip>();

            // Cash-drawer state — the single most important fact for the shift.
            if (Register.TrackCashDrawer)
            {
                var s = Register.CurrentShift;
                chips.Add(s == null
                    ? new HeroChip { IconKey = "Icon.Wallet", Text = Loc.T("Dashboard.NoShift"),
                                     Tip = Loc.T("Dashboard.NoShiftTip"), Attention = true }
                    : new HeroChip { IconKey = "Icon.Clock3",
                        Text = Loc.F("Dashboard.ShiftOpenSince",
                            s.OpenedAt.ToString(s.OpenedAt.Date == DateTime.Today ? "t" : "g", Loc.Culture)),
                        Tip  = Loc.F("Shift.OpenedBy", s.OpenedAt.ToString("g", Loc.Culture),
                                     s.OpenedByName) });
            }

            var held = AppHost.Services.HeldOrders.Count();
            if (held > 0)
                chips.Add(new HeroChip { IconKey = "Icon.Pause",
                                         Text = Loc.F("Dashboard.HeldOrders", held) });
            // The low-stock alert is shown only to managers and above, matching CanManage.
            if (CanManage && Stats.LowStockCount > 0)
                chips.Add(new HeroChip { IconKey = "Icon.TriangleAlert",
                                         Text = Loc.F("Dashboard.LowStockChip", Stats.LowStockCount),
                                         Attention = true });

            // Devices that are configured but not answering — checkout will fall back
            // to the manual flow, and the cashier should know before the sale, not after.
            foreach (var d in DeviceManager.All.Where(d => d.Status == DeviceStatus.NotConnected))
                chips.Add(new HeroChip { IconKey = "Icon.Usb",
                                         Text = Loc.F("Dashboard.DeviceOffline",
                                            Loc.T("Devices.Role." + d.Setup.Role + ".Title")),
                                         Tip  = DeviceManager.StatusLine(d), Attention = true });

            Chips = chips;
        }

        /// <summary>Refreshes the time-sensitive hero bits (greeting + its icon) only;
        /// called by the page's one-second timer so it never re-runs a report.</summary>
        void UpdateGreeting()
        {
            var h = DateTime.Now.Hour;
            string key;
            // The hours run 5–11 morning, 12–17 afternoon, 18–21 evening, and anything else,
            // wrapping past midnight, is night.
            if      (h >= 5  && h < 12) { key = "Dashboard.GoodMorning";   GreetingIcon = "Icon.Sunrise"; }
            else if (h >= 12 && h < 18) { key = "Dashboard.GoodAfternoon"; GreetingIcon = "Icon.Sun"; }
            else if (h >= 18 && h < 22) { key = "Dashboard.GoodEvening";   GreetingIcon = "Icon.Sunset"; }
            else                        { key = "Dashboard.GoodNight";     GreetingIcon = "Icon.Moon"; }
            // With no signed-in user, a null name is passed through to the format.
            Greeting = Loc.F(key, AppHost.CurrentUser?.Name);
        }

        #endregion
        #region Sales chart

        /// <summary>Last 7 days (calendar days) or last 30. The window ends tomorrow.</summary>
        void LoadChart()
        {
            var services = AppHost.Services;
            var today    = DateTime.Today;
            // Any value other than "month" falls back to the 7-day range.
            var days     = _range == "month" ? 30 : 7;
            // The window includes today. For a week, from is today minus 6 days, giving 7 calendar
            // days.
            var from     = today.AddDays(1 - days);

            // One query covers the current window and the one before it.
            // (Reports.SalesByDay takes an exclusive end time.)
            var series  = services.Reports.SalesByDay(from.AddDays(-days), today.AddDays(1));
            var prev    = series.Take(days).ToList();
            var current = series.Skip(days).ToList();

            // If all amounts are zero or negative there is no scale, and every bar falls back to
            // the 4 px baseline.
            var max = current.Count == 0 ? 0m : current.Max(d => d.Net);
            Bars = current.Select(d => new ChartBar
            {
                // A month has 30 bars — too many for amounts, so that view shows
                // day numbers only.
                Label     = _range == "month" ? d.Date.ToString("%d", Loc.Culture)
                                             : d.Date.ToString("ddd", Loc.Culture),
                ValueText = _range == "month" || d.Net == 0 ? "" : Loc.Money(d.Net),
                // ≥ 4 px so an empty day still reads as a baseline, not a gap.
                Height    = max <= 0 ? 4 : Math.Max(4, (double)(d.Net / max) * ChartHeight),
                Tip       = d.Date.ToString("D", Loc.Culture) + "\n"
                            + Loc.Money(d.Net) + " · " + Loc.F("Dashboard.OrdersN", d.Orders),
                IsToday   = d.Date == today,
            }).ToList();

            var total = current.Sum(d => d.Net);
            ChartTotal = Loc.Money(total);

            // The same window width, ended at the same time of day as now, so the
            // comparison is like-for-like.
            var now          = DateTime.Now;
            // Unlike prev, this total stops at the current time of day, days ago. So partial-today
            // is compared with a partial matching day, not with a full day.
            var prevTotal    = services.Sales.Totals(new SaleQuery
            {
                From = from.AddDays(-days), To = now.AddDays(-days), Limit = 0,
            }).Net;
            // Growth is hidden when the previous window had no activity at all, so there is no
            // division against an empty baseline.
            ChartGrowth = prev.Any(d => d.Orders > 0 || d.Net != 0)
                ? DashboardStats.Growth(total, prevTotal) : (decimal?)null;

            RaisePropertyChanged("Bars");
            RaisePropertyChanged("ChartTotal");
            RaisePropertyChanged("ChartGrowth");
        }

        #endregion
    }
}
