/*
 * Edits the store's checkout settings on a copy of AppHost.Store taken after a reload, and writes
 * that copy back only when Save passes validation. The constructor fills every control from the
 * copy. Built-in payment methods map to checkboxes by Tag, and any other stored method goes into
 * an editable custom list. Two live previews show a sample scale barcode parsed with the current
 * scale options and a sample order number built from the format text and digit count. OnSave
 * gathers the controls back into the copy in a fixed order, stopping at the first failed check.
 */
namespace MireBex.Views.Settings
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using MireBex.Core.Models;
    using MireBex.Core.Pricing;
    using MireBex.Core.Services;
    using MireBex.Infrastructure;

    public partial class CheckoutSection
    {
        /// <summary>
        /// These lowercase tags are compared against checkbox tags and used to keep custom entries
        /// from repeating a built-in.
        /// </summary>
        private static readonly string[] BuiltInMethods = { "cash", "card", "mobile", "other" };

        private readonly System.Collections.ObjectModel.ObservableCollection<string> _custom = new System.Collections.ObjectModel.ObservableCollection<string>();
        private readonly StoreSettings _edit;

        public CheckoutSection()
        {
            InitializeComponent();
            AppHost.Services.Settings.Reload();
            // The screen works on a copy, so leaving without saving doesn't touch AppHost.Store.
            _edit = SettingsCopy.Of(AppHost.Store);

            foreach (CheckBox box in BuiltIn.Children)
            {
                box.IsChecked = _edit.PaymentMethods.Contains((string)box.Tag);
            }

            foreach (var method in _edit.PaymentMethods.Where(m => !BuiltInMethods.Contains(m)))
            {
                _custom.Add(method);
            }

            CustomList.ItemsSource = _custom;
            PointsBox.Value = _edit.PointsPerCurrencyUnit;
            ThresholdBox.Value = _edit.LowStockThreshold;
            NegativeBox.IsChecked = _edit.AllowNegativeStock;
            DrawerBox.IsChecked = _edit.TrackCashDrawer;
            PriceChangeBox.IsChecked = _edit.CashierCanChangePrice;
            DepositTaxBox.IsChecked = _edit.DepositsTaxable;
            // The stored rounding step is appended if it is not one of the presets, so the combo
            // can still select it; for example, 0.25 becomes a sixth entry after 1.
            var roundingSteps = new List<decimal> { 0m, 0.05m, 0.10m, 0.50m, 1m };
            if (!roundingSteps.Contains(_edit.CashRounding))
            {
                roundingSteps.Add(_edit.CashRounding);
            }

            // Each step is paired with its label: zero shows the "no rounding" text and other
            // steps show as money.
            RoundingBox.ItemsSource = roundingSteps
                .Select(s => new KeyValuePair<decimal, string>(s, s == 0m ? Loc.T("Checkout.NoRounding") : Loc.Money(s)))
                .ToList();
            RoundingBox.SelectedValue = _edit.CashRounding;

            ScaleBox.IsChecked = _edit.ScaleBarcodes;
            PrefixBox.Text = _edit.ScaleBarcodePrefixes;
            (_edit.ScaleBarcodeContent == ScaleBarcodeContent.Weight ? WeightOption : PriceOption).IsChecked = true;
            // Only 4 digits maps to index 1; any other stored count shows as index 0, which
            // ReadScale saves back as 5.
            DigitsCombo.SelectedIndex = _edit.ScaleItemDigits == 4 ? 1 : 0;
            // The flag is set only after all scale controls are filled, so scale events raised
            // while they were being set do not run a preview on half-filled controls.
            _scaleReady = true;
            UpdateScale();

            FormatBox.Text = _edit.OrderNumberFormat;
            DigitsBox.Value = _edit.OrderNumberDigits;
        }

        /// <summary>
        /// This stays false until the constructor has filled the scale controls, and UpdateScale
        /// returns early until then.
        /// </summary>
        private bool _scaleReady;

        // Copy the scale-barcode controls into the given settings object; the
        // preview passes a throwaway one so it can reuse the real parser.
        private StoreSettings ReadScale(StoreSettings target)
        {
            target.ScaleBarcodes = ScaleBox.IsChecked.GetValueOrDefault();
            // Prefixes are parsed and re-joined with commas, so if the text yields no prefixes the
            // stored value is empty.
            target.ScaleBarcodePrefixes = string.Join(",", ScaleBarcode.ParsePrefixes(PrefixBox.Text));
            target.ScaleBarcodeContent = WeightOption.IsChecked.GetValueOrDefault() ? ScaleBarcodeContent.Weight : ScaleBarcodeContent.Price;
            target.ScaleItemDigits = DigitsCombo.SelectedIndex == 1 ? 4 : 5;
            return target;
        }

        private void UpdateScale()
        {
            if (!_scaleReady)
            {
                return;
            }

            ScalePanel.IsEnabled = ScaleBox.IsChecked.GetValueOrDefault();
            // The throwaway settings force ScaleBarcodes on, so the preview works even while the
            // feature is unchecked. A sample is built from them and parsed back, and a failed
            // parse shows the missing-prefix message.
            var settings = ReadScale(new StoreSettings { ScaleBarcodes = true });
            var sample = ScaleBarcode.Sample(settings);
            ScaleBarcodeResult result;
            if (!ScaleBarcode.TryParse(sample, settings, out result))
            {
                ScaleExample.Text = Loc.T("Scale.NoPrefix");
                return;
            }

            var value = result.IsWeight ? Loc.Qty(result.Value) + " kg / lb" : Loc.Money(result.Value);
            ScaleExample.Text = Loc.F("Scale.Example", sample, result.ItemCode, value);
        }

        private void OnScaleChanged(object sender, RoutedEventArgs e)
        {
            UpdateScale();
        }

        private void OnScaleTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateScale();
        }

        private void OnAddCustom(object sender, RoutedEventArgs e)
        {
            var value = CustomBox.Text.Trim();
            // Built-in methods are added from the checkboxes; duplicating one
            // as a custom entry would just leave a stray pill behind.
            if (value.Length == 0 || _custom.Contains(value) || BuiltInMethods.Contains(value.ToLowerInvariant()))
            {
                return;
            }

            _custom.Add(value);
            CustomBox.Clear();
        }

        private void OnCustomKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Enter in the text box adds an entry the same way the add button does.
                OnAddCustom(sender, e);
            }
        }

        private void OnRemoveCustom(object sender, RoutedEventArgs e)
        {
            _custom.Remove((string)((FrameworkElement)sender).DataContext);
        }

        private void OnPreset(object sender, RoutedEventArgs e)
        {
            FormatBox.Text = (string)((Button)sender).Content;
        }

        private void OnDigitsChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e)
        {
            // A digit change reuses the format preview, passing null args because OnFormatChanged
            // doesn't read them.
            OnFormatChanged(sender, null);
        }

        private void OnFormatChanged(object sender, TextChangedEventArgs e)
        {
            // Change events can fire while InitializeComponent is still creating controls, before
            // these fields are set.
            if (ExampleRun == null || DigitsBox == null || FormatBox == null)
            {
                return;
            }

            // An empty box falls back to 4 digits, and a value of zero or less also uses 4. The
            // preview formats sequence 1 with the current time.
            var digits = (int)(DigitsBox.Value ?? 4);
            ExampleRun.Text = SalesService.FormatOrderNumber(FormatBox.Text, digits <= 0 ? 4 : digits, System.DateTime.Now, 1);
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Checked built-ins come first in panel order, followed by custom entries in list
            // order.
            var methods = BuiltIn.Children.OfType<CheckBox>()
                .Where(b => b.IsChecked.GetValueOrDefault())
                .Select(b => (string)b.Tag)
                .Concat(_custom)
                .ToList();
            if (methods.Count == 0)
            {
                Prompt.Error(Loc.T("Checkout.NeedMethod"));
                return;
            }

            // All three numeric boxes must hold a value before anything is written to the copy.
            if (!(PointsBox.Value is decimal points) || !(ThresholdBox.Value is decimal threshold) ||
                !(DigitsBox.Value is decimal orderDigits))
            {
                Prompt.Error(Loc.T("Error.InvalidNumber"));
                return;
            }

            _edit.PaymentMethods = methods;
            _edit.PointsPerCurrencyUnit = points;
            _edit.LowStockThreshold = threshold;
            _edit.AllowNegativeStock = NegativeBox.IsChecked.GetValueOrDefault();
            _edit.TrackCashDrawer = DrawerBox.IsChecked.GetValueOrDefault();
            _edit.CashierCanChangePrice = PriceChangeBox.IsChecked.GetValueOrDefault();
            _edit.DepositsTaxable = DepositTaxBox.IsChecked.GetValueOrDefault();
            // If no rounding step is selected, the value becomes 0, which is the no-rounding
            // option.
            _edit.CashRounding = (RoundingBox.SelectedValue as decimal?).GetValueOrDefault();
            ReadScale(_edit);
            // This check runs after ReadScale because it tests the parsed prefixes, which may be
            // empty even when the text box isn't.
            if (_edit.ScaleBarcodes && _edit.ScaleBarcodePrefixes.Length == 0)
            {
                Prompt.Error(Loc.T("Scale.NoPrefix"));
                return;
            }

            _edit.OrderNumberFormat = SalesService.NormalizeOrderNumberFormat(FormatBox.Text);
            // The normalized format is written back into the box so the user sees the value that
            // will be stored.
            FormatBox.Text = _edit.OrderNumberFormat;
            _edit.OrderNumberDigits = (int)orderDigits;

            if (Prompt.Try(() => AppHost.Services.Settings.SaveStore(_edit)))
            {
                Toast.Success(Loc.T("Common.SavedOk"));
            }
        }
    }
}
