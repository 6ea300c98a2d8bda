/*
 * Offers one quick button per deposit amount from the product service, plus free entry for any
 * amount and a bottle count. A running total shows the refund as a negative amount. On OK both
 * values are checked and stored in DepositPerUnit and Count before the dialog accepts.
 */
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Pricing;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    /// <summary>
    /// Lets the cashier refund bottle deposits as a stand-alone line.
    /// Quick buttons for the deposit amounts the products use, free entry
    /// below for anything else.
    /// </summary>
    public partial class DepositReturnDialog
    {
        public DepositReturnDialog()
        {
            InitializeComponent();

            var presets = AppHost.Services.Products.DepositAmounts();
            foreach (var amount in presets)
            {
                var button = new Button
                {
                    Style = (Style)FindResource("Btn.Outline"),
                    Content = Loc.Money(amount),
                    Tag = amount,
                    Height = 40,
                    MinWidth = 80,
                    Margin = new Thickness(0, 0, 8, 8),
                    Focusable = false
                };
                // Each button's Tag holds its amount. A click copies that amount into the amount
                // box and moves focus to the count, since the buttons themselves cannot take
                // focus.
                button.Click += (s, e) =>
                {
                    AmountBox.Value = (decimal)((Button)s).Tag;
                    CountBox.Focus();
                };
                Presets.Children.Add(button);
            }

            // With no preset amounts the amount box starts empty and only free entry is left.
            if (presets.Count > 0) AmountBox.Value = presets[0];
            Update();
        }

        /// <summary>Deposit per bottle entered (positive).</summary>
        public decimal DepositPerUnit { get; private set; }

        /// <summary>Number of bottles being returned.</summary>
        public decimal Count { get; private set; }

        private void OnChanged(object? sender, RoutedPropertyChangedEventArgs<decimal?> e) => Update();

        private void Update()
        {
            if (TotalText is null) return;   // fires during InitializeComponent
            var amount = Money.Round(AmountBox.Value ?? 0m);
            var count = CountBox.Value ?? 0m;
            // Example: 0.25 per bottle times 12 bottles shows -3.00. A dash shows when either
            // value is missing or not above zero.
            TotalText.Text = amount > 0m && count > 0m ? Loc.Money(-amount * count) : "–";
        }

        private void OnKeypad(object sender, RoutedEventArgs e)
        {
            // Zero decimals on the keypad, so the count is entered in whole bottles.
            var entered = NumberPadDialog.Ask(Loc.T("Deposit.Count"), CountBox.Value ?? 0m, decimals: 0);
            if (entered != null) CountBox.Value = entered.Value;
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // Uses the same rounding as the running total, so the stored amount matches what was
            // shown.
            var amount = Money.Round(AmountBox.Value ?? 0m);
            if (amount <= 0m)
            {
                Prompt.Error(Loc.T("Error.InvalidAmount"));
                AmountBox.Focus();
                return;
            }

            var count = CountBox.Value ?? 0m;
            if (count <= 0m)
            {
                Prompt.Error(Loc.T("Error.QuantityPositive"));
                CountBox.Focus();
                return;
            }

            // The properties are set only on a valid OK; on cancel they keep their default of
            // zero.
            DepositPerUnit = amount;
            Count = count;
            Accept();
        }
    }
}
