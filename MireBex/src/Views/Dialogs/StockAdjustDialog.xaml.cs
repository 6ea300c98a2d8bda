/*
 * Lets the user change one product's stock in one of three modes chosen by radio buttons: stock
 * in, stock out, or setting a counted quantity. The constructor reloads the product, fills the
 * name, code, barcode, current stock and photo, and then runs OnModeChanged so the labels, the
 * default quantity and the preview match the checked mode. Changes to the mode and to the quantity
 * both rebuild the "old → new" preview through NewStock. OnSave checks the quantity and sends it
 * to the inventory service as a count, a purchase or a negative adjustment.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class StockAdjustDialog
    {
        private readonly Product _product;

        public StockAdjustDialog(Product product)
        {
            InitializeComponent();
            // Reloading by Id gives the stored stock; if Get returns null, the product passed in
            // is used as it is.
            _product = AppHost.Services.Products.Get(product.Id) ?? product;

            NameText.Text = _product.Name;
            CodeText.Text = string.IsNullOrEmpty(_product.Code) ? "" : Loc.T("Products.Code") + ": " + _product.Code;
            BarcodeText.Text = _product.Barcode;
            CurrentText.Text = Loc.Qty(_product.Stock) + (string.IsNullOrEmpty(_product.Unit) ? "" : " " + _product.Unit);
            var photo = new ImagePathConverter().Convert(_product.ImagePath, null, "192", null) as BitmapSource;
            Photo.Source = photo;
            NoPhoto.Visibility = photo == null ? Visibility.Visible : Visibility.Collapsed;
            QuantityBox.Value = 1;
            // Called directly with null args so the first display matches whichever mode is
            // checked.
            OnModeChanged(this, null);
        }

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            // Returns early while QuantityLabel is still null, so the handler does nothing until
            // the named controls exist.
            if (QuantityLabel == null) { return; }
            var count = CountOption.IsChecked == true;
            QuantityLabel.Text = Loc.T(count ? "Adjust.CountedQuantity" : "Adjust.Quantity");
            ModeHint.Text = Loc.T(InOption.IsChecked == true ? "Adjust.StockInHint"
                : (OutOption.IsChecked == true ? "Adjust.StockOutHint" : "Adjust.CountHint"));
            // Count mode prefills the current stock, floored at zero: a stock of -3 shows 0.
            if (count) { QuantityBox.Value = Math.Max(0, _product.Stock); }
            UpdatePreview();
        }

        private void OnQuantityChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e) { UpdatePreview(); }

        private decimal NewStock()
        {
            var q = QuantityBox.Value ?? 0;
            if (CountOption.IsChecked == true) { return q; }
            // Example with stock 10 and quantity 4: in gives 14, out gives 6, and count gives 4.
            return InOption.IsChecked == true ? _product.Stock + q : _product.Stock - q;
        }

        private void UpdatePreview()
        {
            if (PreviewText != null) { PreviewText.Text = Loc.Qty(_product.Stock) + " → " + Loc.Qty(NewStock()); }
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var q = QuantityBox.Value ?? 0;
            // A missing or negative value is refused; zero is allowed only in count mode, where it
            // sets the stock to empty.
            if (QuantityBox.Value == null || q < 0 || (q == 0 && CountOption.IsChecked != true))
            {
                Prompt.Error(Loc.T("Error.QuantityPositive"));
                QuantityBox.Focus();
                return;
            }
            var notes = NotesBox.Text;
            // If Prompt.Try returns false, the method returns before the toast and Accept, so the
            // dialog stays open.
            if (!Prompt.Try(delegate
            {
                if (CountOption.IsChecked == true)
                {
                    AppHost.Services.Inventory.SetStock(_product.Id, q, "count", notes, AppHost.CurrentUser);
                }
                else if (InOption.IsChecked == true)
                {
                    AppHost.Services.Inventory.Adjust(_product.Id, q, "purchase", notes, AppHost.CurrentUser);
                }
                else
                {
                    // Stock out is sent as a negative delta through the same Adjust call as stock
                    // in.
                    AppHost.Services.Inventory.Adjust(_product.Id, -q, "adjustment", notes, AppHost.CurrentUser);
                }
            })) { return; }
            // NewStock still uses the stock loaded when the dialog opened, so the message shows
            // the figure from the preview.
            Toast.Success(Loc.F("Adjust.Saved", _product.Name, Loc.Qty(NewStock())));
            Accept();
        }
    }
}
