/*
 * Drives the cash drawer panel for the register's current shift. Refresh reads the shift only when
 * drawer tracking is on, stores it in _shift, and sets which cards and buttons are shown or
 * enabled. Handlers that change state call Refresh afterwards. Pay-in and pay-out take an amount
 * and reason from CashMovementDialog, record a movement on the shift, open the drawer and show a
 * toast. No sale records a zero movement when a shift exists and opens the drawer whenever the
 * printer allows, whether or not tracking is on.
 */
using System.Windows;
using MireBex.Core.Models;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class CashDrawerDialog : DialogWindow
    {
        /// <summary>
        /// This is null when tracking is off or no shift is open. Buttons that need it are disabled
        /// then, and the other handlers check it themselves.
        /// </summary>
        private Shift _shift;

        public CashDrawerDialog()
        {
            InitializeComponent();
            Refresh();
        }

        private void Refresh()
        {
            _shift = Register.TrackCashDrawer ? Register.CurrentShift : null;
            bool track = Register.TrackCashDrawer;
            bool open = _shift != null;

            ShiftCard.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            // With tracking on and no shift, the start-shift card appears. With tracking off, both
            // cards and the shift buttons are hidden.
            NoShiftCard.Visibility = track && !open ? Visibility.Visible : Visibility.Collapsed;
            PayInButton.IsEnabled = PayOutButton.IsEnabled = XReportButton.IsEnabled = CloseShiftButton.IsEnabled = open;
            PayInButton.Visibility = PayOutButton.Visibility = XReportButton.Visibility = CloseShiftButton.Visibility =
                track ? Visibility.Visible : Visibility.Collapsed;

            if (!open) return;

            TerminalText.Text = _shift.TerminalName ?? Register.TerminalName;
            OpenedText.Text = Loc.F("Shift.OpenedBy", _shift.OpenedAt.ToString("g", Loc.Culture), _shift.OpenedByName);
            FloatText.Text = Loc.F("Shift.FloatIs", Loc.Money(_shift.OpeningFloat));

            // «Ожидается в кассе» — только управляющему и выше.
            bool showExpected = AppHost.IsAtLeast(UserRole.Manager);
            ExpectedPanel.Visibility = showExpected ? Visibility.Visible : Visibility.Collapsed;
            if (showExpected) ExpectedText.Text = Loc.Money(AppHost.Services.Shifts.Report(_shift.Id).ExpectedCash);
        }

        private void OnStartShift(object sender, RoutedEventArgs e)
        {
            Register.OpenShift();
            Refresh();
        }

        private void OnPayIn(object sender, RoutedEventArgs e) => Move("pay_in");
        private void OnPayOut(object sender, RoutedEventArgs e) => Move("pay_out");

        private void Move(string kind)
        {
            var dlg = new CashMovementDialog(kind);
            if (!dlg.ShowModal()) return;

            // When Prompt.Try returns false, the method stops before logging, opening the drawer
            // or refreshing.
            if (!Prompt.Try(() => AppHost.Services.Shifts.AddMovement(_shift.Id, kind, dlg.Amount, dlg.Reason, AppHost.CurrentUser))) return;

            Log.Info($"{kind} {dlg.Amount} ({dlg.Reason}) by {AppHost.CurrentUser?.Username}");
            ReceiptService.OpenDrawer(true);
            Toast.Success(Loc.F(kind == "pay_in" ? "Shift.PaidIn" : "Shift.PaidOut", Loc.Money(dlg.Amount)));
            Refresh();
        }

        private void OnNoSale(object sender, RoutedEventArgs e)
        {
            if (_shift != null) Prompt.Try(() => AppHost.Services.Shifts.AddMovement(_shift.Id, "no_sale", 0m, null, AppHost.CurrentUser));
            Log.Info("No sale by " + AppHost.CurrentUser?.Username);

            // Whether the drawer opens here depends only on the printer setup, not on _shift.
            if (ReceiptService.CanOpenDrawer) ReceiptService.OpenDrawer(false);
            else Toast.Warning(Loc.T("Printer.NotConfigured"));
        }

        private void OnPrintX(object sender, RoutedEventArgs e)
        {
            if (_shift == null) return;
            ReceiptService.PrintShift(AppHost.Services.Shifts.Report(_shift.Id));
        }

        private void OnCloseShift(object sender, RoutedEventArgs e)
        {
            if (_shift == null) return;
            var dlg = new CloseShiftDialog(AppHost.Services.Shifts.Report(_shift.Id));
            if (!dlg.ShowModal()) return;

            // Accept is reached only after the close-shift dialog confirms, and Refresh is not
            // called on this path.
            Accept();
        }
    }
}
