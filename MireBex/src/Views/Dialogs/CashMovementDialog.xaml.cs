/*
 * Collects an amount and a reason for a cash pay-in or pay-out, with the mode taken from the kind
 * string. The constructor sets the title and hint and adds preset reason buttons that copy their
 * localized text into ReasonBox. OnOk rounds and validates the amount and requires a reason only
 * for pay-out. It then exposes Amount and Reason.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Pricing;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class CashMovementDialog : DialogWindow
    {
        private readonly string _kind;

        public CashMovementDialog(string kind)
        {
            InitializeComponent();
            _kind = kind;
            // Any kind other than "pay_in" gets the pay-out texts and presets.
            var inMode = kind == "pay_in";

            Title = Loc.T(inMode ? "Shift.PayIn" : "Shift.PayOut");
            HintText.Text = Loc.T(inMode ? "Shift.PayInHint" : "Shift.PayOutHint");

            var reasons = inMode
                ? new[] { "Shift.Reason.Change" }
                : new[] { "Shift.Reason.Supplier", "Shift.Reason.Drop", "Shift.Reason.Expense" };

            foreach (var key in reasons)
            {
                var b = new Button
                {
                    Style = (Style)FindResource("Btn.Outline"),
                    Content = Loc.T(key),
                    Height = 30,
                    Padding = new Thickness(10, 0, 10, 0),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 8, 8),
                    Focusable = false,
                };
                // The preset's localized caption becomes the reason text and replaces anything
                // already typed.
                b.Click += (s, e) => ReasonBox.Text = (string)((Button)s).Content;
                Presets.Children.Add(b);
            }
        }

        public decimal Amount { get; private set; }
        public string Reason { get; private set; }

        private void OnKeypad(object sender, RoutedEventArgs e)
        {
            var v = NumberPadDialog.Ask(Title, AmountBox.Value ?? 0m, 2);
            if (v != null) AmountBox.Value = Money.Round(v.Value);
        }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            // An empty box counts as 0 and fails the positive check. Rounding happens before the
            // check, so the rounded value is what gets tested.
            var amount = Money.Round(AmountBox.Value ?? 0m);
            if (amount <= 0m)
            {
                Prompt.Error(Loc.T("Error.InvalidAmount"), null);
                AmountBox.Focus();
                return;
            }

            if (_kind == "pay_out" && string.IsNullOrWhiteSpace(ReasonBox.Text))
            {
                Prompt.Error(Loc.T("Error.ReasonRequired"), null);
                ReasonBox.Focus();
                return;
            }

            Amount = amount;
            // The reason is trimmed and may be empty for a pay-in.
            Reason = ReasonBox.Text.Trim();
            Accept();
        }
    }
}
