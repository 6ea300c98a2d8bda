/*
 * Settings page for the data folder and for file backups: it shows where data and backups live,
 * whether backups are password-protected and when the last automatic backup ran. Refresh copies
 * the current BackupService state into the labels, badges and buttons, and each handler that
 * changes that state calls it afterwards. Restore works out a password first: it tries the saved
 * one, then asks the user, then asks for confirmation before restoring and reloading settings and
 * open pages. When the database provider is MySql, the backup and restore cards are hidden.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Infrastructure;
using MireBex.Pro;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Settings
{
    public partial class DataSection
    {
        public DataSection()
        {
            InitializeComponent();
            // Shows the application data directory, which OnOpenFolder opens.
            FolderText.Text = AppHost.DataDirectory;
            // Only the backup button is gated by availability; restore is not disabled here.
            BackupButton.IsEnabled = BackupService.IsAvailable;
            // Fills the backup labels before the page is first shown.
            Refresh();

            // The data format and server settings sit at the top of this page.
            Heading.SetResourceReference(TextBlock.TextProperty, "Settings.Nav.NetworkData");
            // Server settings are hosted as a nested section inside this page.
            ServerHost.Content = new ServerSection();

            // File backup / restore don't apply to a shared database.
            if (AppHost.Services.Db.Provider == MireBex.Core.Data.DbProvider.MySql)
            {
                // Collapsed rather than Hidden, so the four elements take no layout space.
                foreach (var element in new FrameworkElement[] { BackupTitle, BackupCard, RestoreTitle, RestoreCard })
                    element.Visibility = Visibility.Collapsed;
            }
        }

        void Refresh()
        {
            var last = BackupService.LastBackupTime();
            // Left empty when no backup time is recorded; "g" gives short date and time in the
            // app's culture.
            AutoBackupText.Text = last.HasValue
                ? Loc.F("Data.LastAutoBackup", last.Value.ToString("g", Loc.Culture)) : "";

            var folder = BackupService.Folder;
            var oneDrive = BackupService.OneDriveFolder();
            FolderPathText.Text = folder;
            OneDriveBadge.Visibility = oneDrive != null && folder.StartsWith(oneDrive, StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
            // The hint depends only on whether a OneDrive folder was found at all, not on whether
            // the backup folder lies inside it.
            FolderHintText.Text = Loc.T(oneDrive == null ? "Data.FolderNoOneDrive" : "Data.FolderHint");
            // The reset button appears only while a custom folder is set.
            DefaultFolderButton.Visibility = BackupService.IsDefaultFolder ? Visibility.Collapsed : Visibility.Visible;

            var protectedFiles = BackupService.HasPassword;
            // All five controls switch together on HasPassword, so the button reads Change or Set
            // and Remove appears only when a password exists.
            PasswordBadge.Style = (Style)FindResource(protectedFiles ? "Badge.Success" : "Badge");
            PasswordBadgeText.Text = Loc.T(protectedFiles ? "Data.PasswordOnBadge" : "Data.PasswordOffBadge");
            PasswordHintText.Text = Loc.T(protectedFiles ? "Data.PasswordOn" : "Data.PasswordOff");
            SetPasswordButton.Content = Loc.T(protectedFiles ? "Data.PasswordChange" : "Data.PasswordSet");
            RemovePasswordButton.Visibility = protectedFiles ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnBackup(object sender, RoutedEventArgs e)
        {
            // Assigned inside the lambda; if Prompt.Try reports failure the method returns before
            // file is used.
            string file = null;
            // The wait cursor covers only the backup itself; the finally block clears it on return
            // or exception.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (!Prompt.Try(() => file = BackupService.BackupNow())) return;
            }
            finally { Mouse.OverrideCursor = null; }

            Toast.Success(Loc.F("Common.Saved", Path.GetFileName(file)));
            // A file written outside the configured folder means the backup went elsewhere, so the
            // user is told the directory actually used.
            if (!file.StartsWith(BackupService.Folder, StringComparison.OrdinalIgnoreCase))
                Prompt.Info(Loc.F("Data.FolderFallback", Path.GetDirectoryName(file)));
            // Refresh so the last-backup text reflects the new backup.
            Refresh();
        }

        void OnChangeFolder(object sender, RoutedEventArgs e)
        {
            var folder = FileDialogs.PickFolder(Loc.T("Data.FolderPick"), BackupService.Folder);
            // Null means the picker was cancelled and nothing changes.
            if (folder == null) return;
            BackupService.SetFolder(folder);
            Log.Info("Backup folder: " + folder);
            Refresh();
        }

        void OnDefaultFolder(object sender, RoutedEventArgs e)
        {
            // Null selects the default folder; Refresh then hides the default-folder button once
            // IsDefaultFolder is true.
            BackupService.SetFolder(null);
            Refresh();
        }

        void OnSetPassword(object sender, RoutedEventArgs e)
        {
            var dialog = new BackupPasswordDialog();
            // A false result means the dialog was cancelled.
            if (!dialog.ShowModal()) return;
            if (!Prompt.Try(() => BackupService.SetPassword(dialog.Password))) return;
            // With no signed-in user, ?. yields null and the log line ends with an empty name.
            Log.Info("Backup password set by " + AppHost.CurrentUser?.Username);
            Toast.Success(Loc.T("Data.PasswordSaved"));
            Refresh();
        }

        void OnRemovePassword(object sender, RoutedEventArgs e)
        {
            if (!Prompt.Confirm(Loc.T("Data.PasswordRemoveConfirm"), Loc.T("Data.PasswordRemove"), destructive: false)) return;
            // Null passed to SetPassword removes the password; unlike setting one, no toast is
            // shown.
            if (!Prompt.Try(() => BackupService.SetPassword(null))) return;
            Log.Info("Backup password removed by " + AppHost.CurrentUser?.Username);
            Refresh();
        }

        void OnRestore(object sender, RoutedEventArgs e)
        {
            // The filter accepts both .zip and .db backup files.
            var file = FileDialogs.OpenFile(Loc.T("Data.BackupFilter") + "|*.zip;*.db");
            if (file == null) return;

            // The saved password can't open every backup file.
            string password = null;
            // The probe runs inside Prompt.Try, so an error while reading the file aborts the
            // restore. The password stays null when the file needs none or the saved one fails its
            // check.
            if (!Prompt.Try(() =>
            {
                if (!BackupService.NeedsPassword(file)) return;
                var saved = BackupService.Password;
                if (saved != null && BackupService.CheckPassword(file, saved)) password = saved;
            })) return;

            // NeedsPassword is called again here; when it is true and the saved password did not
            // fit, the dialog is given a check against this specific file.
            if (password == null && BackupService.NeedsPassword(file))
            {
                var ask = new BackupPasswordDialog(Path.GetFileName(file),
                    p => BackupService.CheckPassword(file, p));
                if (!ask.ShowModal()) return;
                password = ask.Password;
            }

            // Confirmation comes only after the password is settled; declining leaves the data
            // untouched.
            if (!Prompt.Confirm(Loc.F("Data.RestoreConfirm", Path.GetFileName(file)), Loc.T("Data.RestoreTitle"))) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                if (!Prompt.Try(() =>
                {
                    // The settings reload shares the same Try, so a failure there also skips the
                    // log entry and the done message.
                    BackupService.Restore(file, password);
                    AppHost.Services.Settings.Reload();
                })) return;
            }
            finally { Mouse.OverrideCursor = null; }

            Log.Info("Restored from " + file);
            Prompt.Info(Loc.T("Data.RestoreDone"));
            // Open pages are rebuilt so they show the restored data.
            MainWindow.Current?.ReloadPages();
        }

        void OnOpenBackups(object sender, RoutedEventArgs e) { Open(BackupService.Folder); }
        void OnOpenFolder(object sender, RoutedEventArgs e) { Open(AppHost.DataDirectory); }

        /// <summary>
        /// The folder is created first so Explorer opens an existing path; if creation fails, the
        /// error is shown and Explorer is not started.
        /// </summary>
        static void Open(string folder)
        {
            try { Directory.CreateDirectory(folder); } catch (Exception ex) { Prompt.Error(ex); return; }
            // The path is quoted so a folder with spaces stays one argument.
            System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
        }
    }
}
