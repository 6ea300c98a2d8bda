/*
 * Creates and migrates the program's database, either a local SQLite file or a shared MySQL
 * database, and runs work against it on a fresh connection each time. Migration scripts are
 * embedded resources, one set per provider, numbered 1, 2, 3 and so on. Migrate applies the
 * pending scripts in order, each one in its own transaction, and records each in
 * schema_migrations. Some versions also run a code step from CodeSteps. Version facts live in
 * db_info. A local file can be backed up before an upgrade, and it can be restored and then
 * upgraded.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Dapper;
using MireBex.Core.Data.MySql;
using MireBex.Core.Data.Sqlite;

namespace MireBex.Core.Data
{
    public class Database
    {
        /// <summary>
        /// Returns a new, unopened connection on every call, so each Open, Run and InTransaction
        /// call uses its own connection and no state is shared between calls.
        /// </summary>
        private readonly Func<DbConnection> _factory;

        /// <summary>Migration code steps for old databases where an ordinary SQL script cannot sort out
        /// the data first (a new unique index rejects duplicates rather than renumbering them).</summary>
        private static readonly Dictionary<int, Action<IDbConnection, IDbTransaction>> CodeSteps =
            new Dictionary<int, Action<IDbConnection, IDbTransaction>>
            {
                [3] = UniqueOrderNumbers
            };

        public Database(DbProvider provider, Func<DbConnection> connectionFactory)
        {
            Provider = provider;
            _factory = connectionFactory;
        }

        public DbProvider Provider { get; }

        /// <summary>The file path for a local SQLite database, null for a MySQL one.</summary>
        public string FilePath { get; private set; }

        /// <summary>Opens (creating if needed) a local SQLite database file.</summary>
        public static Database ForSqliteFile(string path)
        {
            // The path is made absolute so that FilePath and the -wal/-shm names derived from it
            // are absolute too. The folder is created first because opening the file creates the
            // file but not missing directories.
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var connectionString = "Data Source=" + path +
                ";Busy Timeout=5000;Foreign Keys=True";
            var db = new Database(DbProvider.Sqlite, () => new SqliteConnection(connectionString))
            {
                FilePath = path
            };
            // SQLite keeps WAL journal mode in the file itself, so setting it once here also
            // covers later connections.
            db.Run(cn => cn.Execute("PRAGMA journal_mode = WAL"));
            return db;
        }

        /// <summary>A shared MySQL database; <see cref="ServerName"/> is host:port/database.</summary>
        public static Database ForMySql(MySqlSettings settings)
            => new Database(DbProvider.MySql, () => new MySqlConnection(settings.ToString()))
            {
                // Only this factory sets ServerName, so it stays null for a SQLite database.
                ServerName = settings.Host + ":" + settings.Port + "/" + settings.Database
            };

        public string ServerName { get; private set; }

        /// <summary>Opens a new connection.</summary>
        public DbConnection Open()
        {
            // The caller owns the returned open connection and must dispose it.
            var cn = _factory();
            cn.Open();
            return cn;
        }

        /// <summary>Runs a function with a connection, disposing it afterwards.</summary>
        public T Run<T>(Func<IDbConnection, T> work)
        {
            using (var cn = Open())
                return work(cn);
        }

        public void Run(Action<IDbConnection> work)
        {
            using (var cn = Open())
                work(cn);
        }

        /// <summary>
        /// Runs a function inside a transaction, committing on success. A database error that
        /// <see cref="IsRetryable"/> accepts is retried.
        /// </summary>
        public T InTransaction<T>(Func<IDbConnection, IDbTransaction, T> work)
        {
            // The loop exits only by returning a committed result or by letting an exception
            // escape. The catch filter stops catching from attempt 6 onwards.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    using (var cn = Open())
                    using (var tx = cn.BeginTransaction())
                    {
                        // If work throws, disposing the transaction without a commit rolls it
                        // back, and nothing is committed.
                        var result = work(cn, tx);
                        tx.Commit();
                        return result;
                    }
                }
                catch (DbException ex) when (attempt < 6 && IsRetryable(ex))
                {
                    // The wait grows with the attempt number plus 0 to 29 ms of jitter. For
                    // example, attempt 2 waits between 20 and 49 ms.
                    Thread.Sleep(10 * attempt + new Random(Guid.NewGuid().GetHashCode()).Next(30));
                }
            }
        }

        internal static bool IsRetryable(Exception ex)
        {
            return false;
        }

        public void InTransaction(Action<IDbConnection, IDbTransaction> work)
        {
            // The non-generic form wraps work in the generic one and discards the null result.
            InTransaction<object>((cn, tx) => { work(cn, tx); return null; });
        }

        /// <summary>The schema version this program needs (the highest migration script available).</summary>
        public int SchemaVersion => LoadScripts().Select(s => s.Version).DefaultIfEmpty(0).Max();

        /// <summary>The program version.</summary>
        public static string AppVersion => typeof(Database).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Creates a fresh local database file with every migration applied. Any existing file and
        /// its WAL/SHM companions are removed first.
        /// </summary>
        public static void CreateFile(string path)
        {
            // Stale WAL/SHM files are deleted along with the main file so the new database cannot
            // pick up journal pages from an earlier file of the same name.
            path = Path.GetFullPath(path);
            foreach (var f in new[] { path, path + "-wal", path + "-shm" })
                if (File.Exists(f)) File.Delete(f);

            var db = ForSqliteFile(path);
            db.Migrate();
            // Leaving WAL mode folds the log back into the main file. VACUUM then compacts it, so
            // the result is a single self-contained file.
            db.Run(cn => cn.Execute("PRAGMA journal_mode = DELETE"));
            db.Run(cn => cn.Execute("VACUUM"));
        }

        /// <summary>The program version a database has (for the upgrade wizard).</summary>
        public string DatabaseAppVersion => GetInfo("AppVersion");

        private void EnsureInfoTable()
        {
            // The statement is idempotent, so GetInfo can call it every time. It also creates the
            // table before the first SetInfo in MigrateCore.
            Run(cn => cn.Execute(
                "CREATE TABLE IF NOT EXISTS db_info (InfoKey VARCHAR(100) NOT NULL PRIMARY KEY, InfoValue VARCHAR(200))"));
        }

        private string GetInfo(string key)
        {
            EnsureInfoTable();
            // Returns null when the key has no row.
            return Run(cn => cn.QueryFirstOrDefault<string>(
                "SELECT InfoValue FROM db_info WHERE InfoKey = @key", new { key }));
        }

        private static void SetInfo(IDbConnection cn, IDbTransaction tx, string key, string value,
            bool onlyIfMissing = false)
        {
            // Checks for the key first and then chooses INSERT or UPDATE. With onlyIfMissing, an
            // existing value is left as it is.
            var existing = cn.QueryFirstOrDefault<string>(
                "SELECT InfoKey FROM db_info WHERE InfoKey = @key", new { key }, tx);
            if (existing == null)
                cn.Execute("INSERT INTO db_info (InfoKey, InfoValue) VALUES (@key, @value)",
                    new { key, value }, tx);
            else if (!onlyIfMissing)
                cn.Execute("UPDATE db_info SET InfoValue = @value WHERE InfoKey = @key",
                    new { key, value }, tx);
        }

        /// <summary>
        /// Applies any pending migration scripts, in order. Returns the path of the pre-upgrade
        /// backup when one was taken (local database + real upgrade only).
        /// </summary>
        public string Migrate(string backupFolder = null)
        {
            // SQLite is not locked here; MySQL is locked because several registers can share one
            // database.
            if (Provider != DbProvider.MySql)
                return MigrateCore(backupFolder);

            // MySQL: one register migrates at a time
            using (var cn = Open())
            {
                // GET_LOCK waits up to 120 seconds. A result of 0 (timeout) or NULL (error) both
                // fail the check against 1. The lock belongs to this connection, which stays open
                // while MigrateCore uses its own connections.
                var locked = cn.ExecuteScalar<long?>("SELECT GET_LOCK('elletor_retail_migrate', 120)");
                if (locked != 1) throw new TimeoutException(
                    "Another register is upgrading the database. Please try again in a minute.");
                // The lock is released in finally, so a failed migration does not block other
                // registers.
                try { return MigrateCore(backupFolder); }
                finally { cn.Execute("SELECT RELEASE_LOCK('elletor_retail_migrate')"); }
            }
        }

        private string MigrateCore(string backupFolder)
        {
            Run(cn => cn.Execute(
                "CREATE TABLE IF NOT EXISTS schema_migrations (Version INTEGER NOT NULL PRIMARY KEY, Name VARCHAR(200) NOT NULL, AppliedAt VARCHAR(30) NOT NULL)"));

            var applied = new HashSet<int>(Run(cn => cn.Query<int>(
                "SELECT Version FROM schema_migrations")));

            var scripts = LoadScripts().ToList();
            var dbAppVersion = GetInfo("AppVersion");
            var needed = scripts.Select(s => s.Version).DefaultIfEmpty(0).Max();
            // The highest applied version, or 0 for a new database. For example, if the database
            // has 1 to 5 applied and this program ships scripts 1 to 4, the check below throws
            // instead of running with an unknown schema.
            var current = applied.DefaultIfEmpty(0).Max();
            if (current > needed)
                throw new DatabaseTooNewException(current, needed, dbAppVersion);

            // Scripts are chosen by membership rather than by being above current, so any version
            // missing from schema_migrations still runs.
            var pending = scripts.Where(s => !applied.Contains(s.Version)).OrderBy(s => s.Version).ToList();
            string backup = null;
            // the pre-upgrade backup is only for a real upgrade of a local database
            if (pending.Count > 0 && applied.Count > 0 && backupFolder != null &&
                Provider == DbProvider.Sqlite)
            {
                Directory.CreateDirectory(backupFolder);
                // The label uses the recorded program version if there is one, otherwise the
                // schema version, for example "v2".
                var from = dbAppVersion ?? "v" + current;
                backup = Path.Combine(backupFolder, $"elletor_{DateTime.Now:yyyyMMdd_HHmmss}_before-upgrade-{from}-to-{AppVersion}.db");
                BackupTo(backup);
            }

            foreach (var script in pending)
            {
                // Each script runs in its own transaction together with its schema_migrations row.
                // If a later script fails, the scripts before it stay recorded, and the failed one
                // runs again next time.
                InTransaction((cn, tx) =>
                {
                    foreach (var statement in SplitStatements(script.Sql))
                        cn.Execute(statement, transaction: tx);
                    // The code step runs after the script's SQL, inside the same transaction.
                    if (CodeSteps.TryGetValue(script.Version, out var step))
                        step(cn, tx);

                    cn.Execute(
                        "INSERT INTO schema_migrations (Version, Name, AppliedAt) VALUES (@Version, @Name, @AppliedAt)",
                        new
                        {
                            script.Version,
                            script.Name,
                            AppliedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        }, tx);
                });
            }

            // db_info is rewritten only when the program version changed or a script ran, so an
            // unchanged database is not written to on every start.
            if (dbAppVersion != AppVersion || pending.Count > 0)
                InTransaction((cn, tx) =>
                {
                    // A new database records this program version. An upgraded one records its
                    // earlier version, or "unknown". onlyIfMissing keeps the first value ever
                    // written.
                    SetInfo(cn, tx, "CreatedVersion", applied.Count == 0 ? AppVersion : dbAppVersion ?? "unknown", onlyIfMissing: true);
                    SetInfo(cn, tx, "AppVersion", AppVersion);
                    SetInfo(cn, tx, "UpgradedAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                });

            return backup;
        }

        /// <summary>
        /// Migration 3 brings the unique OrderNumber index: duplicate numbers are renumbered -2, -3 ...
        /// before the index is created, and the old non-unique index is dropped.
        /// </summary>
        private static void UniqueOrderNumbers(IDbConnection cn, IDbTransaction tx)
        {
            // Any connection that is not SqliteConnection is treated as MySQL, which picks the
            // index query and the DROP INDEX syntax.
            var mysql = !(cn is SqliteConnection);
            bool IndexExists(string index) => cn.ExecuteScalar<long>(
                mysql ? "SELECT COUNT(*) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = 'sales' AND INDEX_NAME = @index"
                      : "SELECT COUNT(*) FROM sqlite_master WHERE type = 'index' AND name = @index",
                new { index }, tx) > 0;

            // AsList reads the whole result before any row is updated inside the loop.
            foreach (var number in cn.Query<string>("SELECT OrderNumber FROM sales GROUP BY OrderNumber HAVING COUNT(*) > 1", transaction: tx).AsList())
            {
                // The earliest row by CreatedAt, then Id, keeps the original number.
                var ids = cn.Query<string>("SELECT Id FROM sales WHERE OrderNumber = @number ORDER BY CreatedAt, Id", new { number }, tx).AsList();
                // n carries on across the rows of one number. For example, three rows numbered "A"
                // become "A", "A-2" and "A-3".
                var n = 1;
                foreach (var id in ids.Skip(1))
                {
                    string candidate;
                    do
                    {
                        var suffix = "-" + (++n);
                        // The result is kept within 64 characters. For example, a 63-character
                        // number with "-2" would be 65, so the number is cut to 62 characters and
                        // then "-2" is added.
                        candidate = (number.Length + suffix.Length > 64 ? number.Substring(0, 64 - suffix.Length) : number) + suffix;
                    } while (cn.ExecuteScalar<long>("SELECT COUNT(*) FROM sales WHERE OrderNumber = @name", new { name = candidate }, tx) > 0);
                    cn.Execute("UPDATE sales SET OrderNumber = @name WHERE Id = @id", new { name = candidate, id }, tx);
                }
            }

            // The existence checks let this step run even where one of the indexes is already in
            // the state it needs.
            if (!IndexExists("ux_sales_order"))
                cn.Execute("CREATE UNIQUE INDEX ux_sales_order ON sales (OrderNumber)", transaction: tx);
            if (IndexExists("ix_sales_order"))
                cn.Execute(mysql ? "DROP INDEX ix_sales_order ON sales" : "DROP INDEX ix_sales_order", transaction: tx);
        }

        internal class Script
        {
            public int Version;
            public string Name;
            public string Sql;
        }

        private IEnumerable<Script> LoadScripts() => LoadScripts(Provider);

        internal static List<Script> LoadScripts(DbProvider provider)
        {
            var assembly = Assembly.GetExecutingAssembly();
            // For example, "MireBex.Core.Data.Migrations.Sqlite." when provider is Sqlite.
            var prefix = $"{typeof(Database).Namespace}.Migrations.{provider}.";
            var scripts = new List<Script>();
            foreach (var resourceName in assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith(prefix) && n.EndsWith(".sql")))
            {
                // Leading underscores are dropped, then the leading digits give the version. For
                // example, "_003_orders.sql" gives the name "003_orders.sql" and version 3. A name
                // without leading digits makes int.Parse throw.
                var name = resourceName.Substring(prefix.Length).TrimStart('_');
                var version = int.Parse(new string(name.TakeWhile(char.IsDigit).ToArray()));
                using (var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName)))
                    scripts.Add(new Script { Version = version, Name = name, Sql = reader.ReadToEnd() });
            }
            scripts.Sort((a, b) => a.Version.CompareTo(b.Version));

            // After sorting, the scripts must be exactly 1..n. For example, 1, 2, 4 fails at index
            // 2, and 1, 2, 2 fails the same way.
            for (var i = 0; i < scripts.Count; i++)
                if (scripts[i].Version != i + 1)
                    throw new InvalidOperationException(
                        $"{provider} migration scripts must be numbered 1, 2, 3... without gaps or duplicates: " +
                        string.Join(", ", scripts.Select(s => s.Name)));

            return scripts;
        }

        /// <summary>
        /// Splits an SQL script into statements at a semicolon at the end of a line (comment lines
        /// are skipped).
        /// </summary>
        internal static IEnumerable<string> SplitStatements(string sql)
        {
            // Only whole lines starting with "--" are removed. Comments at the end of a line stay
            // in the statement.
            var lines = sql.Replace("\r\n", "\n").Split('\n')
                .Where(l => !l.TrimStart().StartsWith("--"));
            var current = new System.Text.StringBuilder();
            foreach (var line in lines)
            {
                current.AppendLine(line);
                // A statement ends only when a line ends with a semicolon, so a semicolon in the
                // middle of a line does not split it.
                if (line.TrimEnd().EndsWith(";"))
                {
                    var statement = current.ToString().Trim().TrimEnd(';').Trim();
                    if (statement.Length > 0)
                        yield return statement;
                    current.Clear();
                }
            }
            // Text after the last semicolon is returned as a final statement.
            var rest = current.ToString().Trim();
            if (rest.Length > 0)
                yield return rest;
        }

        /// <summary>Online backup of the database to a file (local SQLite only).</summary>
        public void BackupTo(string destinationFile)
        {
            if (Provider != DbProvider.Sqlite)
                throw new NotSupportedException("Backup is only available for the local SQLite database.");
            // Any existing file at the destination is deleted so the copy does not start from old
            // content.
            if (File.Exists(destinationFile)) File.Delete(destinationFile);
            using (var source = (SqliteConnection)Open())
            using (var destination = new SqliteConnection("Data Source=" + destinationFile + ";Foreign Keys=False"))
            {
                destination.Open();
                source.BackupTo(destination);
            }
        }

        /// <summary>
        /// Replaces the database with a backup file (local SQLite only). The target database is
        /// upgraded afterwards if the backup came from an older version.
        /// </summary>
        public void RestoreFrom(string backupFile)
        {
            if (Provider != DbProvider.Sqlite)
                throw new NotSupportedException("Restore is only available for the local SQLite database.");

            // a backup taken by a newer version of the program cannot be restored
            using (var backup = new SqliteConnection("Data Source=" + backupFile + ";Read Only=True;Foreign Keys=False"))
            {
                backup.Open();
                // A backup without any recorded migration counts as version 0.
                var version = backup.Query<int?>("SELECT MAX(Version) FROM schema_migrations").FirstOrDefault() ?? 0;
                if (version > SchemaVersion)
                    throw new DatabaseTooNewException(version, SchemaVersion);

                // The backup's pages are copied over the live file through an open connection, not
                // by replacing the file on disk.
                using (var target = (SqliteConnection)Open())
                    backup.BackupTo(target);
            }

            // Migrate runs without a backup folder, so restoring never takes a pre-upgrade backup.
            Migrate();
        }
    }

    /// <summary>Raised when a database was created by a newer version of the program.</summary>
    public class DatabaseTooNewException : Exception
    {
        /// <summary>
        /// appVersion here is the highest schema version this program supports. The program version
        /// in the message comes from Database.AppVersion.
        /// </summary>
        public DatabaseTooNewException(int databaseVersion, int appVersion, string databaseAppVersion = null)
            : base((databaseAppVersion != null ? "The database was last used by ELLETOR Retail " + databaseAppVersion +
                   "; this is version " + Database.AppVersion + ". " : "") +
                   $"The database has schema version {databaseVersion}, but this version of the program only supports up to {appVersion}. " +
                   "Install the latest version of ELLETOR Retail.")
        {
            DatabaseVersion = databaseVersion;
            AppVersion = appVersion;
        }

        public int DatabaseVersion { get; }
        public int AppVersion { get; }
    }
}
