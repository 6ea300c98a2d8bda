/*
 * Shows one member's details and their sale history, one page at a time. Load sets the member as
 * DataContext, uses the count of their sales as the paging total, and fetches the current page. A
 * page change from the pager refetches only the grid. After editing the member, or after closing a
 * sale's detail dialog, Load runs again so the details, count and page are refreshed.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;
using MireBex.ViewModels;

namespace MireBex.Views.Dialogs
{
    public partial class MemberDetailDialog
    {
        private readonly string _memberId;
        /// <summary>
        /// Paging starts with the first of the pager's page size options.
        /// </summary>
        private readonly Paging _paging = new Paging { PageSize = CustomControl.Pager.PageSizes[0] };

        public MemberDetailDialog(string memberId)
        {
            InitializeComponent();
            _memberId = memberId;
            PagerBar.DataContext = _paging;
            // Subscribed before Load, so later page changes refetch the grid.
            _paging.Changed += LoadPage;
            Load();
        }

        private void Load()
        {
            DataContext = AppHost.Services.Members.Get(_memberId);
            _paging.SetTotal(AppHost.Services.Sales
                .Totals(new SaleQuery { MemberId = _memberId }).Count);
            LoadPage();
        }

        private void LoadPage()
        {
            HistoryGrid.ItemsSource = AppHost.Services.Sales.Find(
                new SaleQuery { MemberId = _memberId, Limit = _paging.PageSize,
                                Offset = _paging.Offset });
            // The empty notice is based on the member's total sale count, not on the rows in the
            // current page.
            NoHistory.Visibility = _paging.TotalCount == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (new MemberDialog((Member)DataContext).ShowModal()) Load();
        }

        private void OnHistoryDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (((DataGrid)sender).SelectedItem is Sale sale)
            {
                new SaleDetailDialog(sale.Id).ShowModal();
                // Reloads however the detail dialog was closed.
                Load();
            }
        }
    }
}
