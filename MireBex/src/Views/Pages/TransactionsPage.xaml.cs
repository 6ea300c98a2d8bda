/*
 * Transaction list backed by TransactionsViewModel. The list reloads on each visit, on Refresh and
 * after the detail dialog closes. Enter in the search box runs a search. Rows can be exported as
 * CSV, opened in a detail dialog or reprinted.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MireBex.Core.Models;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Pages
{
    public partial class TransactionsPage : PageBase
    {
        private readonly TransactionsViewModel _vm = new TransactionsViewModel();

        public TransactionsPage()
        {
            InitializeComponent();
            DataContext = _vm;
        }

        public override void OnNavigatedTo() => _vm.Load();

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) _vm.Search();
        }

        private void OnRefresh(object sender, RoutedEventArgs e) => _vm.Load();

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // The file name carries the current date and time to the minute, so exports in
            // different minutes get different names.
            FileDialogs.ExportCsv($"transactions_{DateTime.Now:yyyyMMdd_HHmm}.csv", _vm.ToCsv());
        }

        private void OnView(object sender, RoutedEventArgs e) => Open((Sale)((FrameworkElement)sender).DataContext);

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Uses the grid's current selection, so a double-click with no Sale selected does
            // nothing.
            if (Grid.SelectedItem is Sale sale) Open(sale);
        }

        private void Open(Sale sale)
        {
            // ShowModal blocks until the dialog closes, so the reload below sees any changes made
            // inside it.
            new SaleDetailDialog(sale.Id).ShowModal();
            _vm.Load();   // 返品が入ると状態が変わるので再取得する
        }

        private void OnReprint(object sender, RoutedEventArgs e)
        {
            var sale = (Sale)((FrameworkElement)sender).DataContext;
            // The list holds the header and payments only; the receipt needs the whole sale.
            ReceiptService.PrintSale(AppHost.Services.Sales.Get(sale.Id), reprint: true);
        }
    }
}
