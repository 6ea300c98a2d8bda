using System.Windows;
using System.Windows.Threading;
using MireBex.Core.Native;

namespace MireBex.Pro
{
    /// <summary>
    /// Central point for license checks.
    ///
    /// UI layer only: opens the license dialog. Pure license logic lives in
    /// Core.Native.LicenseService.
    /// </summary>
    public static class LicenseGate
    {
        private static bool _reminded;

        /// <summary>Shows the modal license dialog. Returns true when a valid license is registered.</summary>
        public static bool ShowDialog()
        {
            return new LicenseDialog().ShowModal();
        }

        /// <summary>
        /// MySQL check - allowed while the trial has not expired; otherwise the license
        /// dialog is shown and decides.
        /// </summary>
        public static bool EnsureMySqlAllowed()
        {
            // While the trial is running, MySQL is allowed without asking.
            if (!LicenseService.IsTrialExpired) return true;
            return ShowDialog();
        }

        /// <summary>
        /// Startup reminder for an unregistered installation. Shown at most once.
        /// </summary>
        public static void RemindAtStartup()
        {
            if (_reminded) return;
            // Set before the nag check, so later calls do nothing even when no reminder was
            // needed.
            _reminded = true;
            if (!LicenseService.ShouldNagUnregistered) return;

            // Deferred until the application is idle.
            Application.Current.Dispatcher.BeginInvoke(new System.Action(() => { ShowDialog(); }),
                                                       DispatcherPriority.ApplicationIdle);
        }
    }
}
