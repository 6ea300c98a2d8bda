/*
 * Pages through inventory change logs, optionally narrowed to one product, with a search box and a
 * period choice. Query builds the filter from the current period, search text and product. Load
 * counts the matching logs to set the pager total, then LoadPage fetches only the current page.
 * The pager's Changed event calls LoadPage alone when the page switches. Search resets the pager
 * before reloading, and export repeats the same filter without a page limit and writes every row
 * as CSV.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Pages
{
    /// <summary>
    /// 库存变动记录
    /// </summary>
    public partial class InventoryLogPage : PageBase
    {
        private Product _product;

        public InventoryLogPage(Product product)
        {
            InitializeComponent();
            PagerBar.DataContext = _paging;
            // A page switch only refetches rows, and the total stays as the last Load set it.
            _paging.Changed += LoadPage;

            _product = product;
            ProductFilter.Visibility = product == null ? Visibility.Collapsed : Visibility.Visible;
            ProductFilterText.Text = product?.Name;
        }
        /// <summary>
        /// Field initializers run before the constructor body, so _paging already exists when the
        /// constructor binds and subscribes to it, even though it is declared below.
        /// </summary>
        private string _period = "last30";
        private readonly Paging _paging = new Paging();

        public override void OnNavigatedTo() => Load();

        // ================== 查询 ==================

        private InventoryLogQuery Query()
        {
            // Both reference dates are today, so the range comes from the period key alone.
            Periods.Resolve(_period, DateTime.Today, DateTime.Today, out var from, out var to);
            return new InventoryLogQuery
            {
                Search = SearchBox.Text,
                ProductId = _product?.Id,
                From = from, To = to,
            };
        }

        private void Load()
        {
            // The count uses the same filter as the page fetch, so the pager total and the listed
            // rows agree.
            _paging.SetTotal(AppHost.Services.Inventory.CountLogs(Query()));
            LoadPage();
        }

        private void LoadPage()
        {
            var q = Query();
            // Offset and limit are set on a fresh query each time, so Query itself never carries
            // paging and can be reused by the count and the export.
            q.Offset = _paging.Offset;
            q.Limit = _paging.PageSize;

            Grid.ItemsSource = AppHost.Services.Inventory.GetLogs(q)
                                      .Select(l => new Row { Log = l })
                                      .ToList();
        }

        private void Search() { _paging.Reset(); Load(); }

        private void OnPeriod(object sender, RoutedEventArgs e)
        {
            _period = (string)((RadioButton)sender).Tag;
            // Checked events can fire while the XAML is still initializing, before the page has
            // loaded; the IsLoaded guard then only records the period and leaves the first query
            // to OnNavigatedTo.
            if (IsLoaded) Search();
        }

        private void OnSearchKey(object sender, KeyEventArgs e) { if (e.Key == Key.Return) Search(); }
        private void OnRefresh(object sender, RoutedEventArgs e) => Load();

        private void OnClearProduct(object sender, RoutedEventArgs e)
        {
            _product = null;
            ProductFilter.Visibility = Visibility.Collapsed;
            // Search resets to page one, because the unfiltered result set has a different size.
            Search();
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            var q = Query();
            // Offset is left unset and the limit is raised to int.MaxValue, so the export takes
            // every matching log instead of only the visible page.
            q.Limit = int.MaxValue;
            var logs = AppHost.Services.Inventory.GetLogs(q).Select(l => new Row { Log = l }).ToList();

            var sb = new StringBuilder();
            // The header order matches the values joined below; the source column writes the raw
            // Log.Source value, not the localized SourceName shown in the grid.
            sb.AppendLine("date,product,change,before,after,source,notes,operator");
            foreach (var r in logs)
                sb.AppendLine(Csv.Join(r.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), r.ProductName,
                                       Csv.Num(r.Quantity), Csv.Num(r.PreviousStock), Csv.Num(r.CurrentStock),
                                       r.Log.Source, r.Notes, r.OperatorName));

            FileDialogs.ExportCsv($"inventory_log_{DateTime.Now:yyyyMMdd}.csv", sb.ToString());
        }

        /// <summary>
        /// 网格行模型
        /// </summary>
        public class Row
        {
            /// <summary>
            /// Each Row wraps one log and exposes read-only pass-through properties for binding;
            /// IsOut is true only for a negative quantity, so zero counts as not out.
            /// </summary>
            public InventoryLog Log { get; set; }
            public DateTime CreatedAt => Log.CreatedAt;
            public string ProductName => Log.ProductName;
            public decimal Quantity => Log.Quantity;
            public bool IsOut => Log.Quantity < 0;
            public decimal PreviousStock => Log.PreviousStock;
            public decimal CurrentStock => Log.CurrentStock;
            /// <summary>
            /// The localization key is built by prefixing "InventorySource." to the raw source
            /// value.
            /// </summary>
            public string SourceName => Loc.T("InventorySource." + Log.Source);
            public string Notes => Log.Notes;
            public string OperatorName => Log.OperatorName;
        }
    }
}
