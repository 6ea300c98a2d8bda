/*
 * Code-behind for the dashboard page. It binds a DashboardViewModel as the data context and calls
 * its Load when the page is navigated to, and again after a sale detail dialog closes. While the
 * page is loaded, a timer calls the view model's Tick every ten seconds. Quick-action buttons
 * navigate the main window to other pages by key, and the hero area is clipped to a rounded
 * rectangle whenever it resizes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Pages
{
    /// <summary>
    /// 首页仪表盘
    /// </summary>
    public partial class DashboardPage : PageBase
    {
        private readonly DashboardViewModel _vm = new DashboardViewModel();
        /// <summary>
        /// This DispatcherTimer belongs to the dispatcher of the thread that built the page, so
        /// Tick runs on the UI thread and can call the view model directly.
        /// </summary>
        private readonly DispatcherTimer _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };

        public DashboardPage()
        {
            InitializeComponent();
            DataContext = _vm;

            _clock.Tick += (s, e) => _vm.Tick();
            // Starting on Loaded and stopping on Unloaded keeps ticks off while the page is not
            // shown, and the timer restarts if the page loads again.
            Loaded += (s, e) => _clock.Start();
            Unloaded += (s, e) => _clock.Stop();
        }

        public override void OnNavigatedTo() => _vm.Load();

        /// <summary>海报跟随容器圆角裁剪，避免图片方角露出。</summary>
        private void OnHeroSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A new clip is built on each resize from the grid's new size, with corner radii of 11
            // on both axes, so the clip always covers the current bounds.
            HeroGrid.Clip = new System.Windows.Media.RectangleGeometry(new Rect(e.NewSize), 11, 11);
        }

        private static void Go(string key) => MainWindow.Current.Navigate(key);

        // ================== 快捷操作路由 ==================

        private void OnNewSale(object sender, RoutedEventArgs e) => Go("pos");
        private void OnReports(object sender, RoutedEventArgs e) => Go("reports");
        private void OnTransactions(object sender, RoutedEventArgs e) => Go("transactions");
        private void OnProducts(object sender, RoutedEventArgs e) => Go("products");
        private void OnMembers(object sender, RoutedEventArgs e) => Go("members");
        private void OnInventory(object sender, RoutedEventArgs e) => Go("inventory");

        // ================== 明细 ==================

        private void OnSaleDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (((DataGrid)sender).SelectedItem is Core.Models.Sale sale)
            {
                new SaleDetailDialog(sale.Id).ShowModal();
                // Load runs after the modal returns, whatever its result, so the dashboard figures
                // are read again once the dialog closes.
                _vm.Load();
            }
        }
    }
}
