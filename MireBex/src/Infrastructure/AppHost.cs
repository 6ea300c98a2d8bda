using System;
using System.Configuration;
using System.IO;
using MireBex.Core.Data;
using MireBex.Core.Models;
using MireBex.Core.Services;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// The program's shared state: the data folder, this computer's settings, the open database
    /// with its services, and the signed-in user.
    /// </summary>
    public static class AppHost
    {
        /// <summary>
        /// The DataDirectory entry of ElmeRen.exe.config when set, else LocalApplicationData\ELLETOR Retail
        /// (the same rule the reset tool follows).
        /// </summary>
        public static string DataDirectory { get; private set; }
        public static string DatabaseFile => Path.Combine(DataDirectory, "elletor.retail.db");
        public static DeviceSettingsStore Device { get; private set; }

        /// <summary>Null until <see cref="UseDatabase"/> has run.</summary>
        public static PosServices Services { get; private set; }
        public static StoreSettings Store => Services.Settings.Store;

        public static User CurrentUser { get; set; }

        public static void InitializeLocal()
        {
            var configured = ConfigurationManager.AppSettings["DataDirectory"];
            DataDirectory = string.IsNullOrWhiteSpace(configured)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELLETOR Retail")
                : Environment.ExpandEnvironmentVariables(configured);
            Directory.CreateDirectory(DataDirectory);
            Device = new DeviceSettingsStore(Path.Combine(DataDirectory, "device.json"));
        }

        /// <summary>Opens and upgrades the local database; a pre-upgrade copy goes to the backup folder.</summary>
        public static Database OpenLocalDatabase() => Pro.DataImport.OpenLocal();

        public static void UseDatabase(Database db)
        {
            Services = new PosServices(db);
        }

        public static bool IsAtLeast(UserRole role) => CurrentUser != null && CurrentUser.Role >= role;

        /// <summary>Every CSV export needs a signed-in user.</summary>
        public static bool CanExport => CurrentUser != null;
    }
}
