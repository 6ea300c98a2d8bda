/*
 * Resets one account in the MySQL users table to username admin with a hash of password 1234, and
 * makes it an active administrator. Main finds the data directory, loads the device settings and
 * overlays the connection fields from mysql.json when that file exists. It then decrypts the saved
 * database password, asks for typed confirmation and runs the lookup and updates in one
 * transaction. Every return goes through Exit, so the exit codes are 0 done, 1 cancelled, 2 no
 * server configured, 3 no suitable account, and 4 for an unreadable password or a failed reset.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using MireBex.Core;
using MireBex.Core.Data;
using MireBex.Core.Data.MySql;
using MireBex.Core.Models;
using MireBex.Core.Services;

namespace MireBex.ResetAdmin
{
    /// <summary>
    /// Offline safety tool: resets the administrator account's username and password to
    /// admin / 1234 when the administrator can no longer sign in.
    /// </summary>
    internal static class Program
    {
        private const string DatabaseFileName = "elletor.retail.db";
        /// <summary>
        /// Used both to choose the account to reset and to detect another account that already
        /// holds the name.
        /// </summary>
        private const string AdminUsername = "admin";
        private const string DefaultPassword = "1234";

        private static int Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;

            var dataDirectory = ResolveDataDirectory(args);
            var device = new DeviceSettingsStore(Path.Combine(dataDirectory, "device.json")).Current;
            // The application keeps the server in mysql.json; the device record holds it only
            // on installations that have not saved it since.
            var connectionFile = Path.Combine(dataDirectory, "mysql.json");
            if (File.Exists(connectionFile))
            {
                // Each field from the file replaces the device value even when it is null, so a
                // mysql.json without Host ends at the exit-2 check below even if device.json had
                // one.
                var saved = Json.Deserialize<ConnectionFile>(File.ReadAllText(connectionFile));
                device.MySqlHost = saved.Host;
                // A missing or zero port deserializes as 0 and falls back to 3306, the standard
                // MySQL port.
                device.MySqlPort = saved.Port > 0 ? saved.Port : 3306;
                device.MySqlDatabase = saved.Database;
                device.MySqlUser = saved.User;
                device.MySqlPasswordProtected = saved.PasswordProtected;
                device.MySqlSsl = saved.Ssl;
            }
            if (string.IsNullOrWhiteSpace(device.MySqlHost))
            {
                Console.WriteLine("This register has not been connected to a database server yet. Start ELLETOR Retail Pro first.");
                return Exit(2);
            }

            MySqlSettings mySqlSettings;
            try
            {
                // With no protected value the password is empty. Otherwise the value is
                // Base64-decoded and DPAPI-unprotected in CurrentUser scope with fixed entropy
                // bytes, so a different Windows user gets a CryptographicException and exit code
                // 4.
                mySqlSettings = new MySqlSettings
                {
                    Host = device.MySqlHost!,
                    Port = device.MySqlPort,
                    Database = device.MySqlDatabase!,
                    User = device.MySqlUser!,
                    Ssl = device.MySqlSsl ?? "preferred",
                    Password = string.IsNullOrEmpty(device.MySqlPasswordProtected) ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(device.MySqlPasswordProtected!),
                        Encoding.UTF8.GetBytes("ElmeRen MySQL password"),
                        DataProtectionScope.CurrentUser)),
                };
            }
            catch (CryptographicException ex)
            {
                Console.WriteLine("The saved database password cannot be read by this Windows user: " + ex.Message);
                return Exit(4);
            }

            Console.WriteLine($"Database: MySQL {mySqlSettings.Host}:{mySqlSettings.Port}/{mySqlSettings.Database}");

            Console.Write("Reset the administrator account to username 'admin' with password '1234'? Type yes to confirm: ");
            // ReadLine returns null when input has ended; that becomes an empty answer and
            // cancels.
            var answer = (Console.ReadLine() ?? "").Trim();
            // Only the full word counts, in any case: "YES" proceeds, "y" cancels.
            if (!string.Equals(answer, "yes", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("Cancelled. Nothing was changed.");
                return Exit(1);
            }

            try
            {
                var database = Database.ForMySql(mySqlSettings);
                // Hashed once outside the transaction so the lambda only runs SQL.
                var hash = PasswordHasher.Hash(DefaultPassword);
                string? oldName = null;
                string? renamedOther = null;
                // The lambda's bool becomes changed, and it also fills oldName and renamedOther
                // for the messages after the commit.
                var changed = database.InTransaction((cn, tx) =>
                {
                    var all = cn.Query<User>("SELECT * FROM users", transaction: tx).ToList();
                    // The preference order is: an Admin-role account already named admin, then the
                    // earliest-created Admin, then any account named admin whatever its role. For
                    // example, with Admins "boss" (older) and "mgr" and a Cashier "admin", "boss"
                    // is chosen and the cashier is renamed.
                    var target = all.FirstOrDefault(u => u.Role == UserRole.Admin && u.Username == AdminUsername)
                        ?? all.Where(u => u.Role == UserRole.Admin).OrderBy(u => u.CreatedAt).FirstOrDefault()
                        ?? all.FirstOrDefault(u => u.Username == AdminUsername);
                    if (target == null) return false;

                    oldName = target.Username;
                    // A conflict only exists when the chosen account is not itself the one named
                    // admin.
                    var conflicting = all.FirstOrDefault(u => u.Id != target.Id && u.Username == AdminUsername);
                    if (conflicting != null)
                    {
                        // Move the name out of the way first so there is never a moment with
                        // two accounts answering to 'admin'.
                        renamedOther = "admin_old";
                        // The suffix starts at 2: if admin_old and admin_old2 are taken, the name
                        // becomes admin_old3. Names are checked against the rows read at the start
                        // of the transaction.
                        var n = 2;
                        while (all.Any(u => u.Username == renamedOther)) renamedOther = $"admin_old{n++}";
                        cn.Execute("UPDATE users SET Username = @name WHERE Id = @id",
                            new { name = renamedOther, id = conflicting.Id }, tx);
                    }

                    // Active and Role are also forced, so a disabled account or a non-admin picked
                    // by the last fallback becomes a working administrator.
                    cn.Execute(
                        "UPDATE users SET Username = @name, PasswordHash = @hash, Active = @t, Role = @role WHERE Id = @id",
                        new { name = AdminUsername, hash, t = true, role = (int)UserRole.Admin, id = target.Id },
                        tx);
                    return true;
                });
                // False means no account had the Admin role or the name admin, including an empty
                // table; nothing was written.
                if (!changed)
                {
                    Console.WriteLine("No administrator account exists in the database. Nothing was changed.");
                    return Exit(3);
                }

                // When the account was already named admin, only its password, Active and Role
                // were changed, so no rename is reported.
                if (oldName != AdminUsername)
                {
                    Console.WriteLine($"The administrator account '{oldName}' has been renamed to 'admin'.");
                }
                if (renamedOther != null)
                {
                    Console.WriteLine($"Another account that was already named 'admin' has been renamed to '{renamedOther}'.");
                }
                Console.WriteLine("Done. The administrator account is now 'admin' and its password is '1234'. Please change it after signing in.");
                return Exit(0);
            }
            catch (Exception ex)
            {
                // Any failure, from the connection or from inside the transaction, lands here with
                // exit code 4.
                Console.WriteLine("Reset failed (is ELLETOR Retail still running?): " + ex.Message);
                return Exit(4);
            }
        }

        /// <summary>The data directory: the path given as the sole argument wins; otherwise
        /// the application's <c>DataDirectory</c> setting from <c>ElmeRen.exe.config</c>
        /// next to this tool (the normal flat-folder layout); otherwise the per-machine
        /// default the application itself uses when that setting is empty.</summary>
        private static string ResolveDataDirectory(string[] args)
        {
            // Only the first argument is read. Surrounding quotes are trimmed and %VAR% references
            // are expanded.
            if (args.Length > 0 && !string.IsNullOrWhiteSpace(args[0]))
            {
                return Environment.ExpandEnvironmentVariables(args[0].Trim('"'));
            }
            try
            {
                var config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElmeRen.exe.config");
                if (File.Exists(config))
                {
                    // Takes the first add element anywhere in the config whose key is
                    // DataDirectory; an element without a value attribute yields null and is
                    // skipped.
                    var dataDirectory = (from e in System.Xml.Linq.XDocument.Load(config).Descendants("add")
                                  where (string)e.Attribute("key") == "DataDirectory"
                                  select (string)e.Attribute("value")).FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(dataDirectory))
                    {
                        return Environment.ExpandEnvironmentVariables(dataDirectory);
                    }
                }
            }
            catch (Exception)
            {
                // Fall through to the per-machine default.
            }
            // Reached when there is no argument, no config file, no usable setting, or the config
            // could not be parsed.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ELLETOR Retail");
        }

        /// <summary>Shape of the application's mysql.json.</summary>
        [DataContract]
        private sealed class ConnectionFile
        {
            [DataMember] public string? Host { get; set; }
            /// <summary>
            /// An int rather than a nullable, so an absent Port reads as 0 and triggers the
            /// fallback in Main.
            /// </summary>
            [DataMember] public int Port { get; set; }
            [DataMember] public string? Database { get; set; }
            [DataMember] public string? User { get; set; }
            [DataMember] public string? PasswordProtected { get; set; }
            [DataMember] public string? Ssl { get; set; }
        }

        /// <summary>The reset tool is usually started by double-clicking it, which would otherwise open
        /// and close a console window. Always let the person read the outcome.</summary>
        private static int Exit(int code)
        {
            Console.WriteLine();
            Console.WriteLine("Press any key to exit...");
            try
            {
                // intercept keeps the pressed key from being echoed. ReadKey throws
                // InvalidOperationException when input is redirected.
                Console.ReadKey(intercept: true);
            }
            catch (InvalidOperationException)
            {
                // Console input is redirected; read a line instead.
                Console.ReadLine();
            }
            // The code passes through unchanged, so callers still receive the real outcome after
            // the pause.
            return code;
        }
    }
}
