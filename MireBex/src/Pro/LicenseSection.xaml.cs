/*
 * Shows the license state and lets the user activate or remove a license. Refresh reads
 * LicenseService and sets the badge, texts, panels and reset button from it; the constructor,
 * UseInDialog, a successful activation and a reset each call it again. OnActivate sends the form
 * to LicenseService.ActivateAsync, shows any returned error, and raises Activated on success,
 * which LicenseDialog uses to close itself.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core.Native;
using MireBex.Infrastructure;

namespace MireBex.Pro
{
    /// <summary>
    /// License page, also used inside LicenseDialog: trial status, activation form
    /// (name, e-mail and code) and the reset action. Inside the dialog the heading
    /// and the reset action are hidden.
    /// </summary>
    public partial class LicenseSection : UserControl
    {
        /// <summary>Raised after a license has been activated.</summary>
        public event EventHandler Activated;

        public LicenseSection()
        {
            InitializeComponent();
            // Fills the page at once, so the status is shown before any host adjusts it.
            Refresh();
        }

        /// <summary>
        /// Refresh reads this flag, so changing it has no visible effect until Refresh runs again.
        /// </summary>
        private bool _allowReset = true;

        /// <summary>Adjusts the page inside the dialog: no heading and no reset button.</summary>
        public void UseInDialog()
        {
            Heading.Visibility = Visibility.Collapsed;
            StatusTitle.Margin = new Thickness(4, 0, 0, 8);
            _allowReset = false;
            // The constructor's Refresh already showed the reset button while the flag was still
            // true, so this second call hides it.
            Refresh();
        }

        private void Refresh()
        {
            var s = LicenseService.GetStatus();
            bool registered = LicenseService.IsRegistered;

            string badgeStyle, badge, text, hint;
            // The order decides the case: a registered license wins over every trial state, and a
            // tampered trial is checked before an expired one, so it gets its own text even when
            // both flags are set.
            if (registered)
            {
                badgeStyle = "Badge.Success";
                badge = Loc.T("License.BadgeRegistered");
                text = Loc.T("License.StatusRegistered");
                hint = Loc.F("License.RegisteredTo", s.Email);
            }
            else if (s.TrialTampered)
            {
                badgeStyle = "Badge.Danger";
                badge = Loc.T("License.BadgeExpired");
                text = Loc.T("License.StatusTampered");
                hint = Loc.T("License.ExpiredHint");
            }
            else if (s.TrialExpired)
            {
                badgeStyle = "Badge.Danger";
                badge = Loc.T("License.BadgeExpired");
                text = Loc.T("License.StatusExpired");
                hint = Loc.T("License.ExpiredHint");
            }
            else if (!s.TrialStarted)
            {
                badgeStyle = "Badge.Info";
                badge = Loc.T("License.BadgeTrial");
                text = Loc.F("License.StatusNotStarted", s.TrialDaysTotal);
                hint = Loc.T("License.TrialHint");
            }
            else
            {
                badgeStyle = "Badge.Warning";
                badge = Loc.T("License.BadgeTrial");
                text = Loc.F("License.StatusTrial", s.TrialDaysLeft, s.TrialDaysTotal);
                hint = Loc.T("License.TrialHint");
            }

            // The status message is added only while unregistered, after passing through
            // LocalizeError.
            if (!registered && !string.IsNullOrEmpty(s.Message)) hint += "\n" + LocalizeError(s.Message);

            StatusBadge.Style = (Style)FindResource(badgeStyle);
            StatusBadgeText.Text = badge;
            StatusText.Text = text;
            StatusHint.Text = hint;
            // The icon is green when registered, red when the trial has expired, and amber in
            // every other case.
            StatusIcon.SetResourceReference(Control.ForegroundProperty,
                registered ? "Brush.Success" : s.TrialExpired ? "Brush.Danger" : "Brush.Warning");

            InfoPanel.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
            FormPanel.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
            ResetButton.Visibility = _allowReset ? Visibility.Visible : Visibility.Collapsed;

            if (registered)
            {
                EmailText.Text = s.Email;
                CodeText.Text = s.Code16;
                // A missing date, or a year of 2099 or later, counts as perpetual; a date such as
                // 1 May 2030 is shown in long form in Loc.Culture.
                ExpiryText.Text = s.ExpiryDate.HasValue && s.ExpiryDate.Value.Year < 2099
                    ? s.ExpiryDate.Value.ToString("D", Loc.Culture)
                    : Loc.T("License.Perpetual");
            }
        }

        /// <summary>Maps server-sent error text to the active language.</summary>
        private static string LocalizeError(string error)
        {
            string key = LicenseService.ActivationErrorKey(error);
            // Text with no known key is shown as the server sent it.
            return key != null ? Loc.T(key) : error;
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            // Null or empty text hides the error panel, which is how the next line clears an old
            // error.
            ErrorPanel.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            string name = NameBox.Text.Trim();
            string email = EmailBox.Text.Trim();
            string code = CodeBox.Text.Trim();
            // Fields are trimmed first, so a name of only spaces counts as missing.
            if (name.Length == 0 || email.Length == 0 || code.Length == 0)
            {
                ShowError(Loc.T("License.MissingFields"));
                return;
            }

            ShowError(null);
            // The button stays disabled during the await, so a second click cannot start another
            // activation.
            ActivateButton.IsEnabled = false;
            ActivateButton.Content = Loc.T("License.Activating");
            Mouse.OverrideCursor = Cursors.Wait;
            string error;
            try
            {
                error = await LicenseService.ActivateAsync(name, email, code);
            }
            finally
            {
                // This runs even if ActivateAsync throws, restoring the cursor and button before
                // the exception leaves the handler.
                Mouse.OverrideCursor = null;
                ActivateButton.IsEnabled = true;
                ActivateButton.SetResourceReference(ContentProperty, "License.Activate");
            }

            // A null error means success; any other string is a failure reason.
            if (error != null)
            {
                Log.Info("License activation failed: " + error);
                ShowError(LocalizeError(error));
                return;
            }

            Log.Info("License activated");
            Toast.Success(Loc.T("License.Activated"));
            // The page is refreshed before Activated is raised, so it already shows the registered
            // state when the dialog accepts.
            Refresh();
            Activated?.Invoke(this, EventArgs.Empty);
        }

        private void OnBuy(object sender, RoutedEventArgs e)
        {
            // A failure to open the purchase link is reported to the user, not thrown.
            try { Process.Start(LicenseService.BuyUrl); }
            catch (Exception ex) { Prompt.Error(ex); }
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            if (!Prompt.Confirm(Loc.T("License.ResetConfirm"))) return;
            // Runs only after confirmation; the Refresh below then shows the unregistered state
            // and the form again.
            LicenseService.Reset();
            Log.Info("License removed from this computer");
            Refresh();
        }
    }
}
