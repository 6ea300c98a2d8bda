/*
 * Starts the point-of-sale desktop program and runs its screens in order: data folder and
 * settings, native engine, theme and language, the database, backup, devices, then setup or login.
 * Each failing step shows a message and shuts down with code 1 before any later step runs. The
 * database comes from a saved server connection when there is one, with an ask-again loop, and
 * from the local file otherwise. After startup, control moves between windows through their Closed
 * handlers. The login, main and setup windows are each made MainWindow in turn, and any close that
 * has no follow-up window ends the program.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using MireBex.Core.Data;
using MireBex.Core.Native;
using MireBex.Devices;
using MireBex.Infrastructure;
using MireBex.Pro;
using MireBex.Views;

namespace MireBex
{
    public partial class App : Application
    {
        /// <summary>
        /// Held from startup until exit. It is created already owned, so a second launch gets
        /// createdNew false. Restart releases and disposes it so the new process can take it.
        /// </summary>
        private Mutex _singleInstance;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Maintenance mode: only create the database file, then exit.
            if (e.Args.Length == 2 && e.Args[0] == "--create-db")
            {
                // Runs only with exactly two arguments, the flag then a file path. Exit code 0 or
                // 1 reports the result, and no window, mutex or device is touched.
                try { Database.CreateFile(e.Args[1]); Shutdown(0); }
                catch (Exception ex) { Console.Error.WriteLine(ex); Shutdown(1); }
                return;
            }

            // Only one running copy of the program
            _singleInstance = new Mutex(true, @"ELLETOR.Retail.SingleInstance", out var createdNew);
            // A second copy stops here, before it opens the data folder, the engine or the
            // database.
            if (!createdNew)
            {
                MessageBox.Show("ElmeRen is already running.", "ElmeRen", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // UI-thread exceptions are caught and shown so the program keeps running. Exceptions
            // on other threads are only logged.
            DispatcherUnhandledException += OnUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, args) => Log.Error("Fatal", args.ExceptionObject as Exception);
            // Stop elastic bounce on the display
            EventManager.RegisterClassHandler(typeof(Window), UIElement.ManipulationBoundaryFeedbackEvent,
                new EventHandler<ManipulationBoundaryFeedbackEventArgs>((s, args) => args.Handled = true));

            // Folder and settings from this computer
            try { AppHost.InitializeLocal(); }
            catch (Exception ex)
            {
                // Nothing after this step can run without the data folder, so startup ends with
                // code 1.
                MessageBox.Show("Cannot open the data folder:\n\n" + ex.Message,
                    "ElmeRen Pro", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // Without the native engine the program cannot run, so we say so before stopping.
            if (!NativeEngine.Init())
            {
                Log.Error("Startup failed: " + NativeEngine.LoadError);
                MessageBox.Show("Some program files of ElmeRen Pro are missing or damaged. "
                        + "Please reinstall ElmeRen Pro.\n\n" + NativeEngine.LoadError,
                    "ElmeRen Pro", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            // First run: take the language from Windows
            if (AppHost.Device.IsFirstRun)
            {
                // The detected language is kept in memory even if saving fails, because the save
                // error is only logged.
                AppHost.Device.Current.Language = Loc.DetectSystemLanguage();
                try { AppHost.Device.Save(null); }
                catch (Exception ex) { Log.Error("Save device settings", ex); }
                Log.Info("First run: UI culture " + CultureInfo.CurrentUICulture.Name
                    + ", language " + AppHost.Device.Current.Language);
            }

            // Settings
            ThemeManager.Apply(AppHost.Device.Current.Theme);
            // Theme and language are applied before the database opens, so the dialogs in
            // OpenDatabase already use the chosen language.
            Loc.SetLanguage(AppHost.Device.Current.Language);

            // A MySQL database when the owner saved one, a local file otherwise
            var database = OpenDatabase();
            // A null result means Shutdown was already requested or the user cancelled, so no
            // window is opened.
            if (database == null) return;

            AppHost.UseDatabase(database);
            Log.Info("Started (ElmeRen Pro, " + AppHost.Services.Db.Provider + ")");

            // The automatic backup, then the devices
            if (AppHost.Services.Settings.IsInitialized) BackupService.AutoBackup();
            // Device errors are logged but do not stop startup. The automatic backup above runs
            // only for a store that has finished setup.
            try
            {
                DeviceManager.Start();
                DeviceManager.CheckAfterStartup();
            }
            catch (Exception ex) { Log.Error("Start devices", ex); }

            // The Closed handler checks setup again, so closing the setup window without finishing
            // it ends the program.
            if (!AppHost.Services.Settings.IsInitialized)
            {
                var setup = new SetupWindow();
                MainWindow = setup;
                setup.Closed += (s, args) =>
                {
                    if (AppHost.Services.Settings.IsInitialized) ShowLogin();
                    else Shutdown();
                };
                setup.Show();
            }
            else
            {
                ShowLogin();
            }
        }

        // ------------------------------------------------------------------
        // Opening the database

        /// <summary>
        /// A MySQL database when the owner saved one, a local file otherwise.
        /// </summary>
        private Database OpenDatabase()
        {
            // Only the existence of a saved connection decides the choice. A saved server that
            // fails never falls back to the local file unless the user asks for it.
            if (DatabaseConnector.Saved != null) return OpenServerDatabase();

            return OpenLocalDatabase();
        }

        // No server saved: open the local database
        private Database OpenLocalDatabase()
        {
            try
            {
                return AppHost.OpenLocalDatabase();
            }
            catch (DatabaseTooNewException ex)
            {
                // Opening it with an old program could harm it, so we do not touch it
                Log.Error("Startup failed", ex);
                MessageBox.Show("This database was created by a newer version of ElmeRen.\n\n"
                                + ex.Message + "\n\nYour data has not been changed.",
                    "ElmeRen Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returns null after Shutdown(1), and OnStartup then stops without opening any
                // window.
                Shutdown(1);
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Startup failed", ex);
                MessageBox.Show("Cannot open the database:\n\n" + ex.Message, "ElmeRen Pro",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return null;
            }
        }

        // Open the chosen MySQL server. When it cannot be opened, say why and choose again
        private Database OpenServerDatabase()
        {
            // That dialog can be closed, and then this must not shut the program down
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The normal close mode comes back on any database, including the local fallback. On
            // null, Shutdown has already been called.
            var database = AskUntilConnected();
            if (database != null) ShutdownMode = ShutdownMode.OnMainWindowClose;
            return database;
        }

        // Try the chosen server until it opens, asking to try again or to forget it
        private Database AskUntilConnected()
        {
            // The loop only ends through a return: an open server, a newer database, the user
            // choosing the local file, or cancel.
            while (true)
            {
                Database database;
                string error;
                try
                {
                    database = DatabaseConnector.TryOpenSaved(out error);
                }
                catch (DatabaseTooNewException ex)
                {
                    // A server from a newer version: stop rather than fall back silently.
                    Log.Error("Startup failed", ex);
                    MessageBox.Show(Loc.T("Db.TooNew") + "\n\n" + ex.Message,
                        "ElmeRen Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown(1);
                    return null;
                }
                if (database != null) return database;

                var result = MessageBox.Show(
                    Loc.F("Db.StartupFailed", DatabaseConnector.Saved?.Host, error),
                    "ElmeRen Pro", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

                // Yes tries the same saved connection again and fills the error with the new
                // failure.
                if (result == MessageBoxResult.Yes) continue;

                if (result == MessageBoxResult.No)
                {
                    // No forgets the saved server, so later starts go straight to the local file.
                    DatabaseConnector.Clear();
                    Log.Info("MySQL connection removed at startup, using the local database");
                    return OpenLocalDatabase();
                }

                // Cancel, or closing the message box, ends the program with no database open.
                Shutdown(); return null;
            }
        }

        /// <summary>
        /// Start a new process and exit this one.
        /// </summary>
        public void Restart()
        {
            try
            {
                // ReleaseMutex throws ApplicationException when this thread does not own the
                // mutex. That case is ignored so the restart still goes ahead.
                _singleInstance?.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _singleInstance?.Dispose();
            _singleInstance = null;

            var path = System.Reflection.Assembly.GetEntryAssembly().Location;
            // The mutex is already freed above, so the new process does not see itself as a second
            // copy and stop.
            System.Diagnostics.Process.Start(path);
            Shutdown();
        }

        public void ShowLogin()
        {
            // Because the user is cleared first, closing the login window shuts down unless a user
            // was set while it was open.
            AppHost.CurrentUser = null;
            var login = new LoginWindow();
            MainWindow = login;
            login.Closed += (s, e) => { if (AppHost.CurrentUser == null) Shutdown(); };
            login.Show();
        }

        public void ShowMain()
        {
            var main = new MainWindow();
            MainWindow = main;
            // The license reminder is shown only for a MySQL database, and only after the main
            // window has first rendered.
            if (AppHost.Services.Db.Provider == DbProvider.MySql)
                main.ContentRendered += (s, e) => LicenseGate.RemindAtStartup();
            // Logging out returns to the login window. Any other close ends the program.
            main.Closed += (s, e) => { if (main.IsLoggingOut) ShowLogin(); else Shutdown(); };
            main.Show();
        }

        private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("Unhandled UI exception", e.Exception);
            // Marking the exception handled keeps the program running after the message.
            e.Handled = true;
            try { Prompt.Error(e.Exception); }
            catch (Exception)
            {
                // This path runs when Prompt itself throws. The plain box is owned by the main
                // window only when that window is visible.
                var owner = MainWindow != null && MainWindow.IsVisible ? MainWindow : null;
                if (owner != null)
                    MessageBox.Show(owner, e.Exception.Message, "ElmeRen",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                else
                    MessageBox.Show(e.Exception.Message, "ElmeRen",
                        MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            Log.Info("Exit");
            // A failure to stop devices is logged, so the mutex is still disposed and base exit
            // still runs.
            try { DeviceManager.Stop(); }
            catch (Exception ex) { Log.Error("Stop devices", ex); }
            _singleInstance?.Dispose();
            base.OnExit(e);
        }
    }
}
