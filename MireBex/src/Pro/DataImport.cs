using Dapper;
using MireBex.Core.Data;
using MireBex.Infrastructure;

namespace MireBex.Pro
{
    /// <summary>
    /// Copies data from one database into another, in two steps:
    /// user accounts first, then everything else.
    /// </summary>
    public static class DataImport
    {
        /// <summary>The local SQLite database, opened in place.</summary>
        public static Database OpenLocal()
        {
            var db = Database.ForSqliteFile(AppHost.DatabaseFile);
            db.Migrate(BackupService.LocalFolder);
            return db;
        }

        /// <summary>
        /// Must run before CopyRest. Returns the user count in the target after the copy, not the
        /// number of rows copied.
        /// </summary>
        public static long CopyAccounts(Database source, Database target)
        {
            DataTransfer.Copy(source, target, LogTable, DataTransfer.AccountTables, null);

            long users = target.Run(cn => cn.ExecuteScalar<long>("SELECT COUNT(*) FROM users"));
            Log.Info($"Copied {users} user accounts and the store settings from {AppHost.DatabaseFile} into {target.ServerName}");
            return users;
        }

        public static long CopyRest(Database source, Database target)
        {
            // Copies every table except the account tables, the reverse of CopyAccounts.
            long n = DataTransfer.Copy(source, target, LogTable, null, DataTransfer.AccountTables);
            Log.Info($"Imported {n} rows from {AppHost.DatabaseFile} into {target.ServerName}");
            return n;
        }

        public static void Count(Database source, out long products, out long sales)
        {
            products = source.Run(cn => cn.ExecuteScalar<long>("SELECT COUNT(*) FROM products"));
            sales = source.Run(cn => cn.ExecuteScalar<long>("SELECT COUNT(*) FROM sales"));
        }

        /// <summary>Logs tables as each one finishes, so the log is not flooded while a large copy runs.</summary>
        private static void LogTable(string table, long done, long total)
        {
            // Logs only when a table is complete; a table with zero rows logs when done and total
            // are both 0.
            if (done == total) Log.Info($"Import {table}: {total} rows");
        }
    }
}
