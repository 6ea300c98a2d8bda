using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using MireBex.Core;
using MireBex.Core.Data;
using MireBex.Core.Data.MySql;
using MireBex.Core.Models;
using MireBex.Core.Native;
using MireBex.Infrastructure;

namespace MireBex.Pro
{
    /// <summary>
    /// MySQL connection for an installation that uses one database on a network server.
    /// The settings live in one file, mysql.json, in the data folder.
    /// </summary>
    public static class DatabaseConnector
    {
        /// <summary>
        /// Shape of mysql.json. Port and Ssl start with defaults so a file that omits them still
        /// deserializes to usable values.
        /// </summary>
        public class ConnectionFile
        {
            public string Host { get; set; }
            public int Port { get; set; } = 3306;
            public string Database { get; set; }
            public string User { get; set; }
            public string PasswordProtected { get; set; }
            public string Ssl { get; set; } = "preferred";
        }

        /// <summary>
        /// Must stay the same between Save and Unprotect, or passwords already saved can no longer
        /// be decrypted.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElmeRen MySQL password");

        public static string FilePath { get { return Path.Combine(AppHost.DataDirectory, "mysql.json"); } }

        /// <summary>The saved MySQL connection, or null if the installation uses SQLite.</summary>
        public static MySqlSettings Saved
        {
            get
            {
                var file = ReadFile();
                // An empty or whitespace host counts as no MySQL connection, so the caller stays
                // on SQLite.
                if (file == null || string.IsNullOrWhiteSpace(file.Host)) return null;
                return new MySqlSettings
                {
                    Host = file.Host.Trim(),
                    Port = file.Port > 0 ? file.Port : 3306,
                    Database = file.Database ?? "",
                    User = file.User ?? "",
                    Password = Unprotect(file.PasswordProtected),
                    Ssl = string.IsNullOrEmpty(file.Ssl) ? "preferred" : file.Ssl
                };
            }
        }

        /// <summary>
        /// Reads mysql.json, falling back to the connection kept in the device record by older
        /// versions when there is no file yet.
        /// </summary>
        private static ConnectionFile ReadFile()
        {
            // A file that is missing or cannot be read falls through to the device record instead
            // of failing.
            try
            {
                if (File.Exists(FilePath))
                    return Json.Deserialize<ConnectionFile>(File.ReadAllText(FilePath));
            }
            catch (Exception ex)
            {
                Log.Error("Read mysql.json", ex);
            }

            // Migration for installations updated before the file existed.
            var device = AppHost.Device.Current;
            // No host in the device record either means no saved connection.
            if (string.IsNullOrWhiteSpace(device.MySqlHost)) return null;
            return new ConnectionFile
            {
                Host = device.MySqlHost,
                Port = device.MySqlPort,
                Database = device.MySqlDatabase,
                User = device.MySqlUser,
                PasswordProtected = device.MySqlPasswordProtected,
                Ssl = device.MySqlSsl
            };
        }

        /// <summary>Saves the connection and removes the copy in the device record.</summary>
        public static void Save(MySqlSettings s)
        {
            // The password is encrypted for the current Windows user, so the file cannot be read
            // back by another account or machine. An empty password is stored as null.
            var file = new ConnectionFile
            {
                Host = s.Host,
                Port = s.Port,
                Database = s.Database,
                User = s.User,
                PasswordProtected = string.IsNullOrEmpty(s.Password) ? null
                    : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(s.Password), Entropy, DataProtectionScope.CurrentUser)),
                Ssl = s.Ssl
            };
            Directory.CreateDirectory(AppHost.DataDirectory);
            File.WriteAllText(FilePath, Json.Serialize(file));
            // Runs only after the file is written, so a failed write leaves the device record copy
            // in place.
            ClearLegacy();
        }

        /// <summary>Removes the saved connection, back to SQLite.</summary>
        public static void Clear()
        {
            // Only IOException is caught here; any other exception propagates and ClearLegacy does
            // not run.
            try { File.Delete(FilePath); }
            catch (IOException ex) { Log.Error("Delete mysql.json", ex); }
            ClearLegacy();
        }

        /// <summary>Removes the copy of the connection left in the device record by older versions.</summary>
        private static void ClearLegacy()
        {
            var device = AppHost.Device.Current;
            // Skips the device save when there is nothing to clear. Port and Ssl are left as they
            // are and do not count as a saved connection on their own.
            if (string.IsNullOrWhiteSpace(device.MySqlHost) && device.MySqlPasswordProtected == null) return;
            device.MySqlHost = null;
            device.MySqlDatabase = null;
            device.MySqlUser = null;
            device.MySqlPasswordProtected = null;
            AppHost.Device.Save();
        }

        private static string Unprotect(string stored)
        {
            // A missing password and one that fails to decrypt both come back as an empty string,
            // so the connection attempt reports an access error instead of throwing here.
            if (string.IsNullOrEmpty(stored)) return "";
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception ex)
            {
                Log.Error("Read MySQL password", ex);
                return "";
            }
        }

        /// <summary>Turns a connection error into something understandable.</summary>
        public static string Describe(Exception ex)
        {
            if (ex is LicenseRequiredException) return Loc.T("Error.LicenseRequired");

            if (ex is MySqlException mx)
            {
                // MySQL error numbers: 1045 access denied, 1044 no rights on the database, 1049
                // unknown database. Number 0 covers failures to reach the server, where the
                // message itself is shown.
                switch (mx.Number)
                {
                    case 1045: return Loc.T("Db.ErrAccess");
                    case 1044: return Loc.T("Db.ErrNoRights");
                    case 1049: return Loc.T("Db.ErrNoDatabase");
                    case 0: return Loc.F("Db.ErrConnect", mx.Message);
                }
            }
            return Loc.F("Db.ErrOther", ex.Message);
        }

        /// <summary>
        /// Tries to open the saved connection. Returns null if there is none or it fails.
        /// A failed connection is logged and described in <paramref name="error"/>, not thrown.
        /// A valid license is required; if it is missing, the dialog is shown so it can be
        /// activated here and the connection tried again.
        /// </summary>
        public static Database TryOpenSaved(out string error)
        {
            error = null;
            var settings = Saved;
            if (settings == null) return null;
            try
            {
                var db = Open(settings);

                // A connection found only in the device record is written to mysql.json.
                if (!File.Exists(FilePath))
                {
                    try { Save(settings); }
                    catch (Exception ex) { Log.Error("Write mysql.json", ex); }
                }

                return db;
            }
            catch (DatabaseTooNewException) { throw; }
            catch (LicenseRequiredException)
            {
                // The dialog gives one chance to activate; Open checks the license again on the
                // retry.
                if (LicenseGate.ShowDialog())
                {
                    try { return Open(settings); }
                    catch (DatabaseTooNewException) { throw; }
                    catch (Exception ex2) { Log.Error("Connect to MySQL", ex2); error = Describe(ex2); return null; }
                }
                error = Describe(new LicenseRequiredException());
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("Connect to MySQL", ex);
                error = Describe(ex);
                return null;
            }
        }

        /// <summary>Opens the MySQL database, applies the schema and returns it. Throws if it cannot connect.</summary>
        public static Database Open(MySqlSettings settings)
        {
            // Throws before any connection, so an unlicensed installation never touches the
            // server.
            if (!LicenseGate.EnsureMySqlAllowed()) throw new LicenseRequiredException();
            var db = Initialize(settings);
            Log.Info("Connected to MySQL " + db.ServerName);
            return db;
        }

        /// <summary>Connects and applies the schema, without checking the license.</summary>
        public static Database Initialize(MySqlSettings settings)
        {
            var db = Database.ForMySql(settings);
            // Applies the schema on every open, so the returned database is always migrated.
            db.Migrate();
            return db;
        }
    }
}
