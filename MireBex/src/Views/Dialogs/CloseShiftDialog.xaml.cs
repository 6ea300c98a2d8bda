/*
 * Shows a summary of the open shift, takes the counted drawer cash and closes the shift through
 * the shift service. The constructor fills the figures from the given report and picks what to
 * show by role. Each change to the count reruns UpdateDifference against the report's expected
 * cash. OnClose validates and confirms the count, then closes the shift, logs it and prints it if
 * receipts are configured. It then shows a toast and accepts, leaving the service's new report in
 * ClosedReport for the caller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    /// <summary>
    /// Count the drawer down and close the shift. Users below manager count
    /// blind, without seeing the expected figures or the difference.
    /// </summary>
    public partial class CloseShiftDialog
    {
        private readonly ShiftReport _report;
        /// <summary>
        /// The role check runs once, when the dialog is built, so the dialog's visibility choices
        /// come from the role at that moment.
        /// </summary>
        private readonly bool _canSeeExpected = AppHost.IsAtLeast(Core.Models.UserRole.Manager);

        public CloseShiftDialog(ShiftReport report)
        {
            InitializeComponent();
            _report = report;

            var shift = report.Shift;
            PeriodText.Text = Loc.F("Shift.OpenedBy", shift.OpenedAt.ToString("g", Loc.Culture), shift.OpenedByName);
            OrdersText.Text = report.Sales.SaleCount.ToString(Loc.Culture);
            NetText.Text = Loc.Money(report.Sales.NetSales);
            FloatText.Text = Loc.Money(shift.OpeningFloat);
            CashSalesText.Text = Loc.Money(report.CashSales);
            CashRefundsText.Text = Loc.Money(report.CashRefunds);
            PayInsText.Text = Loc.Money(report.PayIns);
            // Pay-outs are negated for display, so 20 paid out reads as -20 next to the positive
            // cash lines.
            PayOutsText.Text = Loc.Money(-report.PayOuts);
            ExpectedText.Text = Loc.Money(report.ExpectedCash);

            CashPanel.Visibility = _canSeeExpected ? Visibility.Visible : Visibility.Collapsed;
            BlindText.Visibility = _canSeeExpected ? Visibility.Collapsed : Visibility.Visible;
            // Sets the starting state of the difference box; with no count entered yet it stays
            // collapsed.
            UpdateDifference();
        }

        /// <summary>The closed shift's report, for the dialog that follows.</summary>
        public ShiftReport? ClosedReport { get; private set; }

        // ----------------------------------------------------------------- events

        private void OnKeypad(object sender, RoutedEventArgs e)
        {
            var entered = NumberPadDialog.Ask(Loc.T("Shift.CountedLabel"), CountedBox.Value ?? 0m, decimals: 2);
            if (entered != null) CountedBox.Value = Core.Pricing.Money.Round(entered.Value);
        }

        private void OnCountChanged(object? sender, RoutedPropertyChangedEventArgs<decimal?> e) => UpdateDifference();

        private void UpdateDifference()
        {
            if (DiffBox is null) return;   // fires during InitializeComponent
            var hasCount = CountedBox.Value.HasValue;
            // The box appears only for managers with a count entered. For other users the texts
            // below are still filled but stay hidden.
            DiffBox.Visibility = _canSeeExpected && hasCount ? Visibility.Visible : Visibility.Collapsed;
            if (!hasCount) return;

            // Example: expected 250.00 and counted 245.50 give -4.50, labelled Short and drawn
            // with danger brushes. Only an exact 0 gets the success brushes.
            var diff = Core.Pricing.Money.Round(CountedBox.Value!.Value) - _report.ExpectedCash;
            DiffLabel.Text = Loc.T(diff == 0 ? "Shift.Balanced" : diff > 0 ? "Shift.Over" : "Shift.Short");
            DiffText.Text = Loc.Money(diff);
            var brush = (Brush)FindResource(diff == 0 ? "Brush.SuccessText" : "Brush.Danger");
            DiffText.Foreground = DiffLabel.Foreground = brush;
            DiffBox.Background = (Brush)FindResource(diff == 0 ? "Brush.SuccessSoft" : "Brush.DangerSoft");
        }

        // --------------------------------------------------------------------- close

        private void OnClose(object sender, RoutedEventArgs e)
        {
            // Rejects an empty or negative count; zero is accepted, for an empty drawer.
            if (CountedBox.Value is null or < 0)
            {
                Prompt.Error(Loc.T("Error.InvalidAmount"));
                CountedBox.Focus();
                return;
            }

            var counted = Core.Pricing.Money.Round(CountedBox.Value.Value);
            // Declining the confirmation leaves the shift open and the dialog showing.
            if (!Prompt.Confirm(Loc.F("Shift.CloseConfirm", Loc.Money(counted)), Loc.T("Shift.Close"), destructive: false))
                return;

            ShiftReport? report = null;
            // If Prompt.Try returns false, the method exits early, so ClosedReport stays null and
            // the dialog stays open.
            if (!Prompt.Try(() => report = AppHost.Services.Shifts.Close(_report.Shift.Id, counted, NotesBox.Text, AppHost.CurrentUser)))
                return;

            // Logs the figures from the report the service returned, not the on-screen preview.
            Log.Info(
                $"Shift closed by {AppHost.CurrentUser?.Username}: expected {report!.Shift.ExpectedCash}, counted {report.Shift.CountedCash}");
            ClosedReport = report;

            if (ReceiptService.IsConfigured)
                ReceiptService.PrintShift(report);

            // Takes the difference from the closed shift. Math.Abs gives a signless amount after
            // the word, e.g. "Short 4.50".
            var diff = report.Shift.Difference;
            var outcome = diff == 0
                ? Loc.T("Shift.Balanced")
                : Loc.T(diff > 0 ? "Shift.Over" : "Shift.Short") + " " + Loc.Money(Math.Abs(diff));

            Toast.Success(_canSeeExpected
                ? Loc.F("Shift.ClosedWithDiff", outcome)
                : Loc.T("Shift.ClosedOk"));

            // Accept comes last, after ClosedReport is set, so the caller reads the new report.
            Accept();
        }
    }
}
