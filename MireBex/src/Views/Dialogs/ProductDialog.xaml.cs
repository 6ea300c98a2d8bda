/*
 * Edits a product in a dialog and writes it back through the product service on save. The
 * constructor decides whether the product is new, fills the category list, then Bind loads the
 * object returned by Clone into the controls, the tax checkboxes and the image preview. Image
 * state lives in _pendingImage and _autoImage: picking a file sets the first, while removing the
 * image or having no usable upload sets the second. Save stores whichever image applies, saves the
 * row, and only then deletes the old file and books opening stock. Save-and-new calls Bind again
 * with a fresh product that keeps the commonly reused fields.
 */
using Microsoft.Win32;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.CustomControl;
using MireBex.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace MireBex.Views.Dialogs
{
    public partial class ProductDialog
    {
        /// <summary>
        /// Set once in the constructor and reused when Save-and-new rebinds, which fits because
        /// that button is shown only for new products.
        /// </summary>
        private readonly bool _isNew;
        private Product _edit;
        private BitmapSource _pendingImage;
        /// <summary>
        /// True while the preview shows generated initials rather than a loaded or picked picture;
        /// while it is true, typing in NameBox redraws the preview.
        /// </summary>
        private bool _autoImage;

        public ProductDialog(Product product)
        {
            InitializeComponent();
            // A product counts as new when the service returns no row for its id.
            _isNew = AppHost.Services.Products.Get(product.Id) == null;
            Title = Loc.T(_isNew ? "Products.New" : "Products.Edit");
            SaveNewButton.Visibility = _isNew ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // The empty-string key stands for no category; Bind selects it when CategoryId is
            // null.
            var categories = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", Loc.T("Products.Uncategorized")) };
            categories.AddRange(AppHost.Services.Categories.GetAll().Select(c => new KeyValuePair<string, string>(c.Id, c.Name)));
            CategoryBox.ItemsSource = categories;

            Bind(product.Clone());
            NameBox.TextChanged += (s, e) =>
            {
                if (_autoImage) ShowAutoPreview();
            };
        }

        private void Bind(Product product)
        {
            _edit = product;
            DataContext = _edit;
            // A zero price shows as blank only for new products, so Save's null check makes the
            // user enter one; an existing product keeps its 0.
            PriceBox.Value = _isNew && _edit.Price == 0 ? (decimal?)null : _edit.Price;
            CostBox.Value = _edit.CostPrice == 0 ? (decimal?)null : _edit.CostPrice;
            DepositBox.Value = _edit.DepositAmount == 0 ? (decimal?)null : _edit.DepositAmount;
            CategoryBox.SelectedValue = _edit.CategoryId ?? "";
            // Reset on every bind, so Save-and-new never carries the previous opening stock over.
            OpeningStockBox.Value = 0;
            AgeBox.ItemsSource = CategoryDialog.AgeOptions(_edit.MinAge);
            AgeBox.SelectedValue = _edit.MinAge;
            BindTaxes();

            _pendingImage = null;
            BitmapSource uploaded = null;
            if (ProductImages.HasInvalidPathChars(_edit.ImagePath))
            {
                // An unusable stored path is dropped; the product gets a generated mark.
                Toast.Error(Loc.T("Products.ImagePathInvalid"));
                _edit.ImagePath = null;
            }
            else if (!ProductImages.IsAuto(_edit.ImagePath))
            {
                // "auto" marks the generated image; any other path is loaded from disk.
                uploaded = new ImagePathConverter().Convert(_edit.ImagePath, null, "240", null) as BitmapSource;
            }
            // Falls back to the generated image whenever nothing was loaded: an "auto" path, a
            // dropped invalid path, or a path the converter could not turn into a bitmap.
            _autoImage = uploaded == null;
            if (_autoImage) ShowAutoPreview();
            else ShowImage(uploaded);

            UpdateOpeningStock();
        }

        /// <summary>One checkbox per configured tax; checked = levied on this item.</summary>
        private void BindTaxes()
        {
            var rates = AppHost.Store.TaxRates;
            TaxSection.Visibility = rates.Count == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            TaxPanel.Children.Clear();
            // A rate's box starts checked when it appears in the set that RatesFor returns for
            // this item's exemption flag and rate list.
            var selected = Core.Pricing.CartCalculator.RatesFor(_edit.TaxExempt, _edit.TaxRateIds, rates);
            for (var i = 0; i < rates.Count; i++)
            {
                var rate = rates[i];
                // The label joins the rate's code, its name and its percentage with up to three
                // decimals, so a rate of 7.5 shows as "7.5%".
                TaxPanel.Children.Add(new CheckBox
                {
                    Content = StoreSettings.CodeAt(i) + " · " + rate.Name + " " + rate.Rate.ToString("0.###", Loc.Culture) + "%",
                    Tag = rate,
                    IsChecked = selected.Contains(rate),
                    Margin = new System.Windows.Thickness(0, 0, 16, 6)
                });
            }
        }

        /// <summary>Writes the levied taxes back: none checked makes the item exempt,
        /// exactly the default set stores no list (so later changes to the defaults apply).</summary>
        private void ReadTaxes()
        {
            var rates = AppHost.Store.TaxRates;
            if (rates.Count == 0) return;

            var checkedRates = TaxPanel.Children.OfType<CheckBox>().Where(b => b.IsChecked == true)
                .Select(b => (TaxRate)b.Tag).ToList();
            _edit.TaxExempt = checkedRates.Count == 0;

            var defaults = rates.Where(r => r.IsDefault).ToList();
            // With defaults {A, B}, checking B and A stores null, while checking only A stores A's
            // id. Checking nothing makes the item exempt and also stores null.
            _edit.TaxRateIds = checkedRates.Count == 0 || (checkedRates.Count == defaults.Count
                && checkedRates.All(defaults.Contains))
                    ? null
                    : string.Join(",", checkedRates.Select(r => r.Id));
        }

        private void ShowImage(BitmapSource image)
        {
            Preview.Source = image;
            PickHint.Visibility = image == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            RemoveImageButton.Visibility = image == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        }

        private void ShowAutoPreview()
        {
            // A blank name shows the pick hint with no image.
            if (string.IsNullOrWhiteSpace(NameBox.Text)) ShowImage(null);
            else ShowImage(ProductImages.CreateInitials(NameBox.Text, _edit.Id));
            // A generated image cannot be removed, so the remove button stays hidden even when
            // initials are shown.
            RemoveImageButton.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void UpdateOpeningStock()
        {
            OpeningStockPanel.Visibility = _isNew && TrackBox.IsChecked == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        private void OnTrackChanged(object sender, System.Windows.RoutedEventArgs e) { UpdateOpeningStock(); }

        private void OnPickImage(object sender, System.Windows.RoutedEventArgs e)
        {
            var path = FileDialogs.OpenFile(ProductImages.FileFilter);
            if (path == null) return;
            try
            {
                // If Process throws, the state below is never assigned, so the earlier preview and
                // pending image stay as they were.
                var img = ProductImages.Process(path);
                ShowImage(img);
                _pendingImage = img;
                _autoImage = false;
            }
            catch (Exception ex)
            {
                Log.Error("Product image load failed: " + path, ex);
                Prompt.Error(ProductImages.ErrorMessage(ex));
            }
        }

        private void OnRemoveImage(object sender, System.Windows.RoutedEventArgs e)
        {
            _pendingImage = null;
            _autoImage = true;
            ShowAutoPreview();
        }

        private void OnGenerateBarcode(object sender, System.Windows.RoutedEventArgs e)
        {
            // Internal EAN-13 code (20 prefix + 10 digits + check digit) from the in-store number range.
            var rnd = new Random();
            // Produces 12 digits: the "20" prefix plus 10 random ones.
            var body = "20" + string.Concat(Enumerable.Range(0, 10).Select(_ => rnd.Next(10)));
            // Weights alternate 1, 3, 1, ... starting from the first digit. A sum of 87 gives a
            // check digit of 3, and a sum of 90 gives 0 through the outer modulo.
            var sum = body.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            _edit.Barcode = body + ((10 - sum % 10) % 10);
            BarcodeBox.Text = _edit.Barcode;
        }

        private void OnSave(object sender, System.Windows.RoutedEventArgs e) { if (Save()) Accept(); }

        private void OnSaveAndNew(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!Save()) return;
            // Reached only after a successful save.
            Toast.Success(Loc.F("Products.Saved", _edit.Name));
            // Keep commonly reused fields, start a fresh one.
            var next = new Product { CategoryId = _edit.CategoryId, Unit = _edit.Unit, TaxExempt = _edit.TaxExempt,
                TaxRateIds = _edit.TaxRateIds, MinAge = _edit.MinAge,
                SoldByWeight = _edit.SoldByWeight, DepositAmount = _edit.DepositAmount,
                TrackInventory = _edit.TrackInventory };
            // The fresh product has a null ImagePath, so Bind switches to the auto image and
            // clears any pending upload.
            Bind(next);
            NameBox.Focus();
        }

        private bool Save()
        {
            var price = PriceBox.Value;
            // Rejecting here happens before any field is written back to _edit.
            if (price == null || price < 0)
            {
                Prompt.Error(Loc.T("Error.InvalidPrice"));
                PriceBox.Focus();
                return false;
            }
            _edit.Price = Money.Round(price.Value);
            _edit.CostPrice = Money.Round(CostBox.Value ?? 0);
            _edit.DepositAmount = Money.Round(DepositBox.Value ?? 0);
            _edit.CategoryId = CategoryBox.SelectedValue as string;
            // A selection that is not an int becomes 0.
            _edit.MinAge = AgeBox.SelectedValue as int? ?? 0;
            ReadTaxes();

            // Opening stock applies only to new products that track inventory; it is 0 otherwise.
            var opening = _isNew && _edit.TrackInventory ? (OpeningStockBox.Value ?? 0) : 0;
            // The image, save and stock steps run inside Prompt.Try, and Save returns its result.
            return Prompt.Try(() =>
            {
                // Captured before the image is stored so the old file can be compared with the new
                // path afterwards.
                var oldPath = _edit.ImagePath;

                // When neither flag is set, the existing uploaded path is kept unchanged.
                if (_pendingImage != null)
                    _edit.ImagePath = ProductImages.Store(_pendingImage, _edit.Id, false);
                else if (_autoImage)
                    _edit.ImagePath = ProductImages.Store(ProductImages.CreateInitials(_edit.Name, _edit.Id), _edit.Id, true);

                // The row is saved before the old file is deleted, so it never points at a file
                // that is gone.
                AppHost.Services.Products.Save(_edit);

                // Once the row points at the new file, the previous one is dead weight.
                if (oldPath != null && !string.Equals(oldPath, _edit.ImagePath, StringComparison.OrdinalIgnoreCase))
                    ProductImages.Delete(oldPath);

                // Booked as a purchase after the product exists, under the current user.
                if (opening != 0)
                    AppHost.Services.Inventory.Adjust(_edit.Id, opening, "purchase", Loc.T("Products.OpeningStock"), AppHost.CurrentUser);
            });
        }
    }
}
