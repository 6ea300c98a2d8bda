/*
 * A thin view over ReportsViewModel. The page refreshes the view model on each visit and scrolls
 * the product list to the top whenever its paging changes. It passes the summary, a shift's report
 * or CSV text to the printing and export helpers.
 */
using System.Windows;
using MireBex.Core.Models;
using MireBex.Infrastructure;
using MireBex.Pro;
using MireBex.ViewModels;

namespace MireBex.Views.Pages
{
    public partial class ReportsPage : PageBase
    {
        private readonly ReportsViewModel _vm = new ReportsViewModel();

        public ReportsPage()
        {
            InitializeComponent();
            DataContext = _vm;
            _vm.ProductPaging.Changed += () => ProductScroller.ScrollToTop();
        }

        public override void OnNavigatedTo() => _vm.Refresh();

        private void OnPrint(object sender, RoutedEventArgs e)
        {
            ReceiptService.PrintSummary(_vm.Summary, _vm.SummaryTitle);
        }

        private void OnPrintShift(object sender, RoutedEventArgs e)
        {
            var shift = (Shift)((FrameworkElement)sender).DataContext;
            // The shift comes from the row's DataContext. Its report is fetched fresh by Id before
            // printing.
            ReceiptService.PrintShift(AppHost.Services.Shifts.Report(shift.Id));
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // The name shows To minus one day: a To of the 8th puts the 7th in the name.
            var name = $"report_{_vm.Tab}_{_vm.From:yyyyMMdd}_{_vm.To.AddDays(-1):yyyyMMdd}.csv";
            FileDialogs.ExportCsv(name, _vm.ToCsv());
        }
    }
}
