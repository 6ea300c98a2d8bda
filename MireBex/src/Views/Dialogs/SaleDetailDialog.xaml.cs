/*
 * Shows one saved sale with its lines, payments, taxes and discount breakdown, and links it to
 * related sales: a refund shows its original sale, and a sale shows its refunds. Load reads the
 * sale by id and fills every list. It runs from the constructor and again after a refund made
 * through RefundDialog, so refunded quantities stay current.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class SaleDetailDialog : DialogWindow
    {
        private readonly string _saleId;
        private Sale _sale;

        public SaleDetailDialog(string saleId)
        {
            InitializeComponent();
            _saleId = saleId;
            Load();
        }

        private void Load()
        {
            _sale = AppHost.Services.Sales.Get(_saleId);
            if (_sale == null)
            {
                // Load runs inside the constructor, so the error and Close are deferred to the
                // Loaded event instead of happening before the window is shown.
                Loaded += (s, e) =>
                {
                    Toast.Error(Loc.T("Error.SaleNotFound"));
                    Close();
                };
                return;
            }

            DataContext = _sale;
            ItemsList.ItemsSource = _sale.Items;
            PaymentsList.ItemsSource = _sale.Payments;
            TaxLabel.Text = Loc.T(_sale.TaxIncluded ? "Pos.TaxIncluded" : "Pos.Tax");
            // The per-tax breakdown is bound only when there is more than one tax; with one or
            // none the list gets null.
            TaxList.ItemsSource = _sale.Taxes.Count > 1 ? _sale.Taxes : null;
            DiscountList.ItemsSource = DiscountRows(_sale);
            // Refund is offered only when the service allows it for this sale and the user's role
            // is at least Cashier.
            RefundButton.Visibility = SalesService.CanRefund(_sale)
                                      && AppHost.IsAtLeast(Core.Models.UserRole.Cashier)
                ? Visibility.Visible : Visibility.Collapsed;

            //  لفاتورة الإرجاع: فاتورة البيع الأصلية — ولفاتورة البيع: كل مرتجعاتها.
            //  هذا هو الرابط الورقي الذي تطلبه المحاسبة: من البيع إلى إرجاعه ومتى.
            List<Sale> related = _sale.IsRefund
                ? new[] { AppHost.Services.Sales.Get(_sale.OriginalSaleId) }
                    .Where(s => s != null).ToList()
                : AppHost.Services.Sales.GetRefundsOf(_sale.Id);
            // The related section is hidden when a refund's original sale is not found or a sale
            // has no refunds.
            RelatedBox.Visibility = related.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            RelatedTitle.Text = Loc.T(_sale.IsRefund ? "SaleDetail.OriginalSale"
                                                     : "SaleDetail.RefundHistory");
            RelatedList.ItemsSource = related;
        }

        private static List<SummaryRow> DiscountRows(Sale sale)
        {
            var rows = new List<SummaryRow>();
            // TryFindResource gives null for a missing key instead of throwing, so a row may end
            // up with no brush.
            object promoBrush = Application.Current.TryFindResource("Brush.SuccessText");
            object discountBrush = Application.Current.TryFindResource("Brush.Danger");

            // Refund sales, and sales with no promotion entries, fall back to one combined
            // promotion row when PromotionAmount is not zero.
            if (!sale.IsRefund && sale.Promotions.Count > 0)
            {
                rows.AddRange(sale.Promotions.Select(p => new SummaryRow
                {
                    Label = p.Name, Amount = -p.Amount, Brush = promoBrush
                }));
            }
            else if (sale.PromotionAmount != 0)
            {
                rows.Add(new SummaryRow
                {
                    Label = Loc.T("Promo.Title"), Amount = -sale.PromotionAmount, Brush = promoBrush
                });
            }

            // The manual discount is the part of DiscountAmount not covered by promotions, so
            // DiscountAmount 15 with PromotionAmount 10 adds a row of -5.
            decimal manual = sale.DiscountAmount - sale.PromotionAmount;
            if (manual != 0)
            {
                rows.Add(new SummaryRow
                {
                    Label = Loc.T("Pos.Discount"), Amount = -manual, Brush = discountBrush
                });
            }
            return rows;
        }

        public class SummaryRow
        {
            public string Label { get; set; }
            public decimal Amount { get; set; }
            public object Brush { get; set; }
        }

        private void OnPrint(object sender, RoutedEventArgs e)
        {
            ReceiptService.PrintSale(_sale, reprint: true, silent: false);
        }

        private void OnRefund(object sender, RoutedEventArgs e)
        {
            var dialog = new RefundDialog(_sale);
            if (!dialog.ShowModal())
                return;

            // The message shows the refund's TotalAmount negated.
            Toast.Success(Loc.F("Refund.Done", Loc.Money(-dialog.Result.TotalAmount)));
            // Auto-printing the refund receipt is silent and not marked as a reprint, unlike the
            // manual print in OnPrint.
            if (ReceiptService.AutoPrint)
                ReceiptService.PrintSale(dialog.Result, reprint: false, silent: true);
            Load();   //  refresh the refunded quantities
        }
    }
}
