using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MireBex.Core;
using MireBex.Core.Common;
using MireBex.Core.Data;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// Copies of the local database: zipped (with a password when one is set) into the backup
    /// folder, at most one automatic copy a day. The folder and the password (protected for the
    /// Windows user) are kept per computer in backup.json in the data folder.
    /// </summary>
    public static class BackupService
    {
        private const string DatabaseEntry = "elletor.retail.db";
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElmeRen backup password");

        /// <summary>Shape of backup.json.</summary>
        public class BackupSettings
        {
            public string Folder { get; set; }
            public string PasswordProtected { get; set; }
        }

        private static string SettingsFile => Path.Combine(AppHost.DataDirectory, "backup.json");

        private static BackupSettings Settings =>
            File.Exists(SettingsFile) ? Json.Deserialize<BackupSettings>(File.ReadAllText(SettingsFile)) ?? new BackupSettings() : new BackupSettings();

        private static void Save(BackupSettings settings) => File.WriteAllText(SettingsFile, Json.Serialize(settings));

        /// <summary>Only the local SQLite database is backed up as a file.</summary>
        public static bool IsAvailable => AppHost.Services?.Db.Provider == DbProvider.Sqlite;

        /// <summary>The default folder, also where pre-upgrade copies go.</summary>
        public static string LocalFolder => Path.Combine(AppHost.DataDirectory, "backups");

        public static string Folder => Settings.Folder ?? LocalFolder;

        public static bool IsDefaultFolder => Settings.Folder == null;

        /// <summary>Null (default folder) or the chosen folder.</summary>
        public static void SetFolder(string folder)
        {
            var settings = Settings;
            settings.Folder = string.IsNullOrWhiteSpace(folder) ? null : folder;
            Save(settings);
        }

        /// <summary>The user's OneDrive folder, or null when there is none.</summary>
        public static string OneDriveFolder()
        {
            var folder = Environment.GetEnvironmentVariable("OneDrive");
            return !string.IsNullOrEmpty(folder) && Directory.Exists(folder) ? folder : null;
        }

        public static bool HasPassword => Settings.PasswordProtected != null;

        /// <summary>The saved password, or null.</summary>
        public static string Password
        {
            get
            {
                var stored = Settings.PasswordProtected;
                return stored == null ? null
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));
            }
        }

        /// <summary>Null or empty removes the password.</summary>
        public static void SetPassword(string password)
        {
            var settings = Settings;
            settings.PasswordProtected = string.IsNullOrEmpty(password) ? null
                : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser));
            Save(settings);
        }

        /// <summary>Time of the newest copy in the backup folder or the default one; null when there is none.</summary>
        public static DateTime? LastBackupTime()
        {
            var times = new[] { Folder, LocalFolder }.Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(Directory.Exists)
                .SelectMany(f => Directory.GetFiles(f, "elletor_*"))
                .Select(File.GetLastWriteTime)
                .ToList();
            return times.Count == 0 ? (DateTime?)null : times.Max();
        }

        /// <summary>The day's automatic copy, when there is none yet. Failures are only logged.</summary>
        public static void AutoBackup()
        {
            try
            {
                if (!IsAvailable || LastBackupTime()?.Date == DateTime.Today) return;
                Log.Info("Automatic backup: " + BackupNow());
            }
            catch (Exception ex)
            {
                Log.Error("Automatic backup", ex);
            }
        }

        /// <summary>
        /// Writes a zipped copy and returns its path. When the chosen folder cannot be written,
        /// the copy goes to the default folder.
        /// </summary>
        public static string BackupNow()
        {
            var name = "elletor_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip";
            try
            {
                return WriteBackup(Path.Combine(Folder, name));
            }
            catch (Exception ex) when (!IsDefaultFolder && (ex is IOException || ex is UnauthorizedAccessException))
            {
                Log.Error("Backup folder " + Folder + " not writable, using " + LocalFolder, ex);
                return WriteBackup(Path.Combine(LocalFolder, name));
            }
        }

        private static string WriteBackup(string zip)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            var copy = Path.Combine(Path.GetTempPath(), "elletor_" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                AppHost.Services.Db.BackupTo(copy);
                using (var output = File.Create(zip))
                using (var writer = new ZipWriter(output, Password))
                {
                    writer.AddFile(DatabaseEntry, copy);
                    writer.Finish();
                }
                return zip;
            }
            finally
            {
                File.Delete(copy);
            }
        }

        /// <summary>Whether the file is a zip whose contents are password protected.</summary>
        public static bool NeedsPassword(string file)
        {
            if (!IsZip(file)) return false;
            using (var input = File.OpenRead(file))
            using (var reader = new ZipReader(input))
                return reader.IsEncrypted;
        }

        public static bool CheckPassword(string file, string password)
        {
            using (var input = File.OpenRead(file))
            using (var reader = new ZipReader(input))
                return reader.CheckPassword(password);
        }

        /// <summary>Replaces the local database with a backup (.zip or .db).</summary>
        public static void Restore(string file, string password)
        {
            if (!IsZip(file))
            {
                AppHost.Services.Db.RestoreFrom(file);
                return;
            }
            var copy = Path.Combine(Path.GetTempPath(), "elletor_" + Guid.NewGuid().ToString("N") + ".db");
            try
            {
                using (var input = File.OpenRead(file))
                using (var reader = new ZipReader(input))
                {
                    var entry = reader.Entries.FirstOrDefault(e => e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                                ?? throw new InvalidDataException("The backup file holds no database.");
                    reader.ExtractToFile(entry, copy, password);
                }
                AppHost.Services.Db.RestoreFrom(copy);
            }
            finally
            {
                File.Delete(copy);
            }
        }

        private static bool IsZip(string file) => string.Equals(Path.GetExtension(file), ".zip", StringComparison.OrdinalIgnoreCase);
    }
}
