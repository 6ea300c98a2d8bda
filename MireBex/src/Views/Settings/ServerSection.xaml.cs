/*
 * Lets a user choose between the local database file and a MySQL server. The constructor shows the
 * current mode and fills the form from the saved connection. Read turns the form into settings and
 * runs first in every server action. Test connects off the UI thread and offers a copy only while
 * the server is empty and the program runs locally. Copy moves local accounts and then the other
 * data. Use and Use local save or clear the connection and restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core.Data;
using MireBex.Core.Data.MySql;
using MireBex.Infrastructure;
using MireBex.Pro;

namespace MireBex.Views.Settings
{
    /// <summary>
    /// Where the data lives: the local file or a shared MySQL server. Tests a server, copies the
    /// local data onto an empty one and switches (the program restarts).
    /// </summary>
    public partial class ServerSection : UserControl
    {
        /// <summary>
        /// The stored SSL values; each also names its label through the "Server.Ssl." text key.
        /// </summary>
        private static readonly string[] SslModes = { "none", "preferred", "required", "verify" };

        /// <summary>
        /// Set once from the provider in use; it decides whether the local-file button shows and
        /// whether a copy is offered.
        /// </summary>
        private readonly bool _onServer;

        public ServerSection()
        {
            InitializeComponent();
            var db = AppHost.Services.Db;
            _onServer = db.Provider == DbProvider.MySql;
            ModeText.Text = _onServer
                ? Loc.T("Data.ModeNetwork") + "  ·  " + db.ServerName
                : Loc.T("Data.ModeLocal") + "  ·  " + AppHost.DatabaseFile;
            LocalButton.Visibility = _onServer ? Visibility.Visible : Visibility.Collapsed;

            var saved = DatabaseConnector.Saved ?? new MySqlSettings { Host = "" };
            HostBox.Text = saved.Host;
            PortBox.Text = saved.Port.ToString(CultureInfo.InvariantCulture);
            DatabaseBox.Text = saved.Database;
            UserBox.Text = saved.User;
            PasswordBox.Password = saved.Password;
            SslBox.ItemsSource = Array.ConvertAll(SslModes, m => new KeyValuePair<string, string>(m, Loc.T("Server.Ssl." + m)));
            // A saved SSL value outside the list, or none, falls back to "preferred".
            SslBox.SelectedValue = Array.IndexOf(SslModes, saved.Ssl) >= 0 ? saved.Ssl : "preferred";
        }

        /// <summary>The form as settings, or null after telling what is missing.</summary>
        private MySqlSettings Read()
        {
            // Host and database are required; user and password may be left blank.
            if (string.IsNullOrWhiteSpace(HostBox.Text) || string.IsNullOrWhiteSpace(DatabaseBox.Text))
            {
                Prompt.Error(Loc.T("Error.Required"));
                return null;
            }
            // NumberStyles.None takes digits only after trimming: "3306" passes, "+3306" or
            // "3,306" fail, and 0 or anything above 65535 is refused.
            if (!int.TryParse(PortBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port <= 0 || port > 65535)
            {
                Prompt.Error(Loc.T("Error.InvalidNumber"));
                return null;
            }
            return new MySqlSettings
            {
                Host = HostBox.Text.Trim(),
                Port = port,
                Database = DatabaseBox.Text.Trim(),
                User = UserBox.Text.Trim(),
                Password = PasswordBox.Password,
                Ssl = (string)SslBox.SelectedValue
            };
        }

        private void ShowResult(string text)
        {
            ResultText.Text = text;
            ResultText.Visibility = Visibility.Visible;
        }

        /// <summary>Connects and applies the schema (no licence check); offers the copy while the server is empty.</summary>
        private async void OnTest(object sender, RoutedEventArgs e)
        {
            var settings = Read();
            if (settings == null) return;
            // The copy offer is hidden before each test so an earlier result can't leave it
            // showing.
            CopyButton.Visibility = Visibility.Collapsed;
            ShowResult(Loc.T("Server.Testing"));
            TestButton.IsEnabled = false;
            try
            {
                // Connecting and applying the schema run off the UI thread; the server counts as
                // empty only with no products and no sales.
                bool empty = await Task.Run(() =>
                {
                    var target = DatabaseConnector.Initialize(settings);
                    DataImport.Count(target, out var products, out var sales);
                    return products == 0 && sales == 0;
                });
                ShowResult(Loc.F("Server.TestOk", settings.Host));
                // Copying makes sense only from the local file onto an empty server.
                CopyButton.Visibility = empty && !_onServer ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Log.Error("Test MySQL connection", ex);
                // The failure is logged and shown in the result line as the text Describe makes
                // from it.
                ShowResult(DatabaseConnector.Describe(ex));
            }
            finally { TestButton.IsEnabled = true; }
        }

        /// <summary>Copies the user accounts, then everything else, from the local file to the server.</summary>
        private async void OnCopy(object sender, RoutedEventArgs e)
        {
            var settings = Read();
            if (settings == null) return;
            Database source;
            long products, sales;
            try
            {
                // The local file is opened and counted first so the confirmation can state how
                // many products and sales will be copied; a failure here ends the handler before
                // anything is sent.
                source = DataImport.OpenLocal();
                DataImport.Count(source, out products, out sales);
            }
            catch (Exception ex)
            {
                Prompt.Error(ex);
                return;
            }
            if (!Prompt.Confirm(Loc.F("Server.CopyConfirm", products, sales, settings.Host), Loc.T("Server.CopyLocal"))) return;

            // The whole section is disabled and the wait cursor shown until the finally block
            // restores both, whatever the outcome.
            IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                await Task.Run(() =>
                {
                    // The server in the form now is initialised again, even if fields changed
                    // after the test; accounts are copied before the rest.
                    var target = DatabaseConnector.Initialize(settings);
                    DataImport.CopyAccounts(source, target);
                    DataImport.CopyRest(source, target);
                });
                CopyButton.Visibility = Visibility.Collapsed;
                Prompt.Info(Loc.T("Server.CopyDone"), Loc.T("Server.CopyLocal"));
            }
            catch (DataTransferException ex)
            {
                // A transfer error's own message is shown; other errors go through Describe like a
                // failed test.
                Log.Error("Copy local data", ex);
                Prompt.Error(ex.Message, Loc.T("Server.CopyLocal"));
            }
            catch (Exception ex)
            {
                Log.Error("Copy local data", ex);
                Prompt.Error(DatabaseConnector.Describe(ex), Loc.T("Server.CopyLocal"));
            }
            finally
            {
                Mouse.OverrideCursor = null;
                IsEnabled = true;
            }
        }

        /// <summary>Saves the server (licence permitting) and restarts on it.</summary>
        private void OnUse(object sender, RoutedEventArgs e)
        {
            var settings = Read();
            if (settings == null) return;
            // The licence is checked before anything is saved; a refusal leaves the current
            // connection in place.
            if (!LicenseGate.EnsureMySqlAllowed()) return;
            // A failed save is shown by Prompt.Try and stops here, so the program restarts only
            // once the settings are stored.
            if (!Prompt.Try(() => DatabaseConnector.Save(settings))) return;
            Log.Info("MySQL connection saved by " + AppHost.CurrentUser?.Username + ": " + settings.Host);
            ((App)Application.Current).Restart();
        }

        /// <summary>Forgets the server and restarts on the local file.</summary>
        private void OnUseLocal(object sender, RoutedEventArgs e)
        {
            if (!Prompt.Confirm(Loc.T("Server.UseLocalConfirm"), Loc.T("Server.UseLocal"))) return;
            // Clearing happens only after the user confirms; a failure is shown and the program
            // keeps running on the server.
            if (!Prompt.Try(DatabaseConnector.Clear)) return;
            Log.Info("MySQL connection removed by " + AppHost.CurrentUser?.Username);
            ((App)Application.Current).Restart();
        }
    }
}
