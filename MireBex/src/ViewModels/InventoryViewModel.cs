/*
 * Builds the stock screen in three steps. Load refreshes the KPI strip from the product service's
 * stock stats for the current filter, sets the paging total from a count under that same filter,
 * then fetches one page of rows. The shared Paging object calls back into LoadPage when the page
 * or page size changes, so paging re-fetches rows without recomputing the KPIs. Changing Filter or
 * CategoryId returns to page one and runs a full Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    /// <summary>One row of the stock view.</summary>
    public class StockRow
    {
        public Product Product { get; set; }
        /// <summary>"ok" · "low" · "out" · "untracked" — drives the badge colour.</summary>
        public string State { get; set; }
    }

    /// <summary>Stock on hand: KPI strip and a filterable list of every product.</summary>
    public class InventoryViewModel : BindableBase
    {
        public Paging Paging { get; } = new Paging();

        /// <summary>
        /// Subscribes for the object's lifetime. Reset does not raise Changed, so a filter change
        /// loads rows only once, through Load.
        /// </summary>
        public InventoryViewModel() { Paging.Changed += LoadPage; }

        public List<StockRow> Rows { get; private set; } = new List<StockRow>();

        string _search = "", _filter = "all", _categoryId = "";
        public string Search
        {
            get { return _search; }
            // Null becomes empty. Setting the text alone does not re-query; the list follows on
            // the next Load.
            set { SetProperty(ref _search, value ?? ""); }
        }

        /// <summary>"all" · "low" · "out".</summary>
        public string Filter
        {
            get { return _filter; }
            // Reset comes first so that SetTotal in Load clamps from page one rather than from a
            // page the new filter may not reach.
            set { if (SetProperty(ref _filter, value)) { Paging.Reset(); Load(); } }
        }

        /// <summary>Empty = every category.</summary>
        public string CategoryId
        {
            get { return _categoryId; }
            set { if (SetProperty(ref _categoryId, value)) { Paging.Reset(); Load(); } }
        }
        public List<KeyValuePair<string, string>> CategoryOptions { get; private set; }

        public string TrackedCount { get; private set; }
        public string LowCount { get; private set; }
        public string OutCount { get; private set; }
        public string StockValue { get; private set; }
        public string ThresholdText { get; private set; }

        public void LoadCategories()
        {
            CategoryOptions = new List<KeyValuePair<string, string>>
            { new KeyValuePair<string, string>("", Loc.T("Products.AllCategories")) };
            CategoryOptions.AddRange(AppHost.Services.Categories.GetAll(false)
                .Select(c => new KeyValuePair<string, string>(c.Id, c.Name)));
            RaisePropertyChanged("CategoryOptions");
        }

        public void Load()
        {
            // Reloads settings so a changed low-stock threshold applies to the stats, the query
            // and the row states.
            AppHost.Services.Settings.Reload();
            var threshold = AppHost.Store.LowStockThreshold;
            var q         = Query();
            var stats     = AppHost.Services.Products.StockStats(q, threshold);

            TrackedCount  = stats.Tracked.ToString(Loc.Culture);
            LowCount      = stats.Low.ToString(Loc.Culture);
            OutCount      = stats.OutOfStock.ToString(Loc.Culture);
            StockValue    = Loc.Money(stats.StockValue);
            ThresholdText = Loc.F("Inventory.ThresholdN", Loc.Qty(threshold));

            // Set before LoadPage so the page index is clamped to the new page count before the
            // offset is used.
            Paging.SetTotal(AppHost.Services.Products.Count(q));
            LoadPage();
        }

        /// <summary>The current filter/search — one source for the stats, Count and Find
        /// so a filtered view can't page or total against a different data set.</summary>
        ProductQuery Query() => new ProductQuery
        {
            Search           = _search,
            CategoryId       = _categoryId,
            LowStockOnly     = _filter == "low",
            LowStockThreshold = Math.Max(0, AppHost.Store.LowStockThreshold),
            OutOfStockOnly   = _filter == "out",
        };

        void LoadPage()
        {
            var threshold = AppHost.Store.LowStockThreshold;
            var q         = Query();
            q.Limit       = Paging.PageSize;
            q.Offset      = Paging.Offset;
            // Untracked is checked first, so an untracked product never shows as out or low. With
            // threshold 5, stock 0 is out, 5 is low and 6 is ok.
            Rows = AppHost.Services.Products.Find(q)
                .Select(p => new StockRow { Product = p, State =
                    !p.TrackInventory ? "untracked"
                        : p.Stock <= 0 ? "out"
                        : p.Stock <= threshold ? "low" : "ok" })
                .ToList();
            // Null raises change for every property, so the KPI strings set in Load refresh here
            // too.
            RaisePropertyChanged(null);
        }
    }
}
