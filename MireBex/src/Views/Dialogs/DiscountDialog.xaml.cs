/*
 * Collects a discount choice for the current subtotal, either a percentage or a fixed amount.
 * Callers read Type and Value once the dialog is accepted. Typed values and preset buttons both go
 * through OnOk, which rejects missing or negative input and caps the value so the discount never
 * exceeds the subtotal. Remove sets the result to no discount.
 */
using System;
using System.Windows;
using MireBex.Core.Pricing;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class DiscountDialog
    {
        private readonly decimal _subtotal;

        public DiscountDialog(DiscountType type, decimal value, decimal subtotal)
        {
            InitializeComponent();
            _subtotal = subtotal;
            // Sets the initial option from the passed type; any type other than Amount starts as
            // Percent.
            if (type == DiscountType.Amount) AmountOption.IsChecked = true; else PercentOption.IsChecked = true;
            // A value of zero or below leaves the box empty instead of showing 0.
            ValueBox.Value = value > 0 ? value : null;
        }

        public DiscountType Type { get; private set; }
        public decimal Value { get; private set; }

        private void OnTypeChanged(object sender, RoutedEventArgs e)
        {
            // Guards against the handler running before the named elements are connected.
            if (PresetPanel == null) return;
            var isPercent = PercentOption.IsChecked == true;
            PresetPanel.Visibility = isPercent ? Visibility.Visible : Visibility.Collapsed;
            HintText.Text = isPercent ? Loc.T("Discount.PercentHint") : Loc.F("Discount.AmountHint", Loc.Money(_subtotal));
        }

        private void OnPreset(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the preset as invariant text, so "10" parses as 10 under any
            // UI culture; OnOk then applies the same checks as typed input.
            ValueBox.Value = decimal.Parse((string)((System.Windows.Controls.Button)sender).Tag, System.Globalization.CultureInfo.InvariantCulture);
            OnOk(sender, e);
        }

        private void OnRemove(object sender, RoutedEventArgs e)
        {
            Type = DiscountType.None;
            Value = 0;
            Accept();
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            if (!(ValueBox.Value is decimal value) || value < 0)
            {
                Prompt.Error(Loc.T("Error.InvalidNumber"));
                return;
            }
            Type = PercentOption.IsChecked == true ? DiscountType.Percent : DiscountType.Amount;
            // Clamps the value, for example 150 percent becomes 100, and an amount of 80 on a 50
            // subtotal becomes 50.
            if (Type == DiscountType.Percent && value > 100) value = 100;
            if (Type == DiscountType.Amount && value > _subtotal) value = _subtotal;
            Value = value;
            Accept();
        }
    }
}
