/*
 * Shows stock per product through InventoryViewModel and opens a stock adjustment dialog for a row
 * chosen by its button, by double click, or by a search that matches exactly one product.
 * Adjusting is refused with a warning for products that do not track inventory, and a confirmed
 * dialog reloads the list. The log buttons open the inventory log page as a sub page under the
 * inventory key, either for all products or for one row's product.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Pages
{
    /// <summary>
    /// 库存盘点 。
    /// 按商品查看现有库存，单独调整某个商品的数量。
    /// </summary>
    public partial class InventoryPage : PageBase
    {
        private readonly InventoryViewModel _vm = new InventoryViewModel();

        public InventoryPage()
        {
            InitializeComponent();
            DataContext = _vm;
        }

        public override void OnNavigatedTo()
        {
            _vm.LoadCategories();
            _vm.Load();
        }

        /// <summary>
        /// 回车直接按查询条件过滤；扫码枪只会这一键。
        /// 恰好命中一件商品时，顺手把调整窗打开 。
        /// </summary>
        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            // Resetting to the first page before loading keeps a new search from landing on a page
            // beyond its results.
            _vm.Paging.Reset();
            _vm.Load();

            // The search text must be non-blank, so pressing Enter on an empty box in a store with
            // a single product does not open the dialog; with TotalCount at 1, Rows[0] is the only
            // match.
            if (_vm.Paging.TotalCount == 1 && !string.IsNullOrWhiteSpace(_vm.Search))
            {
                Adjust(_vm.Rows[0]);
            }
        }

        /// <summary>
        /// The clicked element's DataContext is cast to StockRow, so any other context throws
        /// InvalidCastException.
        /// </summary>
        private static StockRow RowOf(object sender) => (StockRow)((FrameworkElement)sender).DataContext;

        private void OnAdjust(object sender, RoutedEventArgs e) => Adjust(RowOf(sender));

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (((DataGrid)sender).SelectedItem is StockRow row)
            {
                Adjust(row);
            }
        }

        private void Adjust(StockRow row)
        {
            if (!row.Product.TrackInventory)
            {
                Toast.Warning(Loc.T("Inventory.NotTracked"));
                return;
            }

            if (new StockAdjustDialog(row.Product).ShowModal())
            {
                _vm.Load();
            }

            // The search text is selected after every adjustment, including a cancelled one, so
            // the next scan or typed text replaces it.
            SearchBox.SelectAll();
        }

        private void OnLogs(object sender, RoutedEventArgs e)
        {
            MainWindow.Current.ShowSubPage(new InventoryLogPage(null), "inventory");
        }

        private void OnProductLogs(object sender, RoutedEventArgs e)
        {
            MainWindow.Current.ShowSubPage(new InventoryLogPage(RowOf(sender).Product), "inventory");
        }
    }
}
