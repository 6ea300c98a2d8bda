using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Dapper;

namespace MireBex.Core.Data
{
    /// <summary>Raised when a copy cannot be completed.</summary>
    public class DataTransferException : Exception
    {
        /// <summary>Creates the exception with a message.</summary>
        public DataTransferException(string message) : base(message) { }
    }

    /// <summary>Copies the data of one database into another - how live data moves from SQLite to MySQL.</summary>
    public static class DataTransfer
    {
        /// <summary>Bookkeeping tables that are never copied.</summary>
        static readonly HashSet<string> Skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "schema_migrations", "db_info",
        };

        /// <summary>
        /// Tables whose rows are the database's login accounts and configuration
        /// (connection details included).
        /// </summary>
        public static readonly string[] AccountTables = { "settings", "users" };

        // 200 rows x ~21 columns stays comfortably below the 65535-parameter limit.
        const int BatchRows = 200;

        /// <summary>
        /// Copies every table of <paramref name="source"/> into <paramref name="target"/>.
        /// Everything runs in a single transaction, so the copy is atomic.
        /// </summary>
        /// <param name="progress">Reports the current table and the number of rows written so far.</param>
        /// <returns>The total number of rows written.</returns>
        public static long Copy(Database source, Database target, Action<string, long, long> progress = null,
            ICollection<string> only = null, ICollection<string> except = null)
        {
            if (source.Provider != DbProvider.Sqlite || target.Provider != DbProvider.MySql)
                throw new ArgumentException("Copies a SQLite database into a MySQL database.");
            // The copy maps columns by name, so mismatched schema versions could drop or misplace
            // data without any error.
            if (source.SchemaVersion != target.SchemaVersion)
                throw new DataTransferException($"Schema versions differ ({source.SchemaVersion} / {target.SchemaVersion}).");

            var tables = source.Run(c => c.Query<string>(
                    "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY rowid").AsList())
                .Where(t => !Skip.Contains(t))
                // rowid order, NOT alphabetical: the schema is written in dependency order
                // (customer_categories before customers, users before shifts), and
                // SQLite has no DEFERRABLE constraints, so an alphabetical copy breaks
                // foreign keys.
                .Where(t => only == null || only.Contains(t, StringComparer.OrdinalIgnoreCase))
                .Where(t => except == null || !except.Contains(t, StringComparer.OrdinalIgnoreCase))
                .ToList();

            // Checks run before the transaction opens; a row added to the target between the check
            // and the insert is not detected.
            using (var src = source.Open())
            using (var dst = target.Open())
            {
                // The target must be empty: importing on top of an existing account
                // would overwrite it silently.
                var dstTables = new HashSet<string>(
                    dst.Query<string>("SELECT TABLE_NAME FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE()"),
                    StringComparer.OrdinalIgnoreCase);
                foreach (var table in tables)
                {
                    if (!dstTables.Contains(table))
                        throw new DataTransferException($"Table {table} is missing on the server.");
                    // Any non-empty copied table aborts the whole copy, even if every other table
                    // is empty.
                    if (dst.ExecuteScalar<long>($"SELECT COUNT(*) FROM `{table}`") > 0)
                        throw new DataTransferException("The server database already contains data.");
                }

                long total = 0;
                var counts = new Dictionary<string, long>();

                // ONE transaction for everything: the copy is atomic end to end.
                using (var tx = dst.BeginTransaction())
                {
                    foreach (var table in tables)
                    {
                        // Only the columns that exist on both sides are copied.
                        var columns = dst.Query<string>(
                                "SELECT COLUMN_NAME FROM information_schema.COLUMNS " +
                                "WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table " +
                                "ORDER BY ORDINAL_POSITION", new { table }, transaction: tx).AsList();
                        var sqliteColumns = new HashSet<string>(ColumnsOf(src, table), StringComparer.OrdinalIgnoreCase);
                        // The target's column order is kept; columns that exist only in SQLite are
                        // dropped, and columns that exist only in MySQL take their defaults.
                        columns = columns.Where(sqliteColumns.Contains).ToList();

                        // The count is read before streaming; it drives both the progress total
                        // and the final verification.
                        var rows = src.ExecuteScalar<long>($"SELECT COUNT(*) FROM \"{table}\"");
                        counts[table] = rows;
                        long copied = 0;
                        progress?.Invoke(table, 0, rows);

                        using (var cmd = src.CreateCommand())
                        {
                            // With an empty column list this SQL is invalid, so a table that
                            // shares no columns with the server makes the copy fail.
                            cmd.CommandText = "SELECT " + string.Join(", ", columns.Select(c => $"\"{c}\"")) + $" FROM \"{table}\"";
                            using (var r = cmd.ExecuteReader())
                            {
                                var batch = new List<object[]>();
                                while (r.Read())
                                {
                                    // GetValues keeps every SQLite scalar intact: integers, doubles, text and blobs alike.
                                    var row = new object[columns.Count];
                                    r.GetValues(row);
                                    batch.Add(row);
                                    // Each batch binds rows x columns parameters; 200 rows of 21
                                    // columns is 4200, far under the ushort cap that Encode
                                    // enforces.
                                    if (batch.Count == BatchRows)
                                    {
                                        Insert(dst, tx, table, columns, batch);
                                        copied += batch.Count;
                                        batch.Clear();
                                        progress?.Invoke(table, copied, rows);
                                    }
                                }
                                // The trailing partial batch; an empty table never issues an
                                // INSERT.
                                if (batch.Count > 0)
                                {
                                    Insert(dst, tx, table, columns, batch);
                                    copied += batch.Count;
                                    progress?.Invoke(table, copied, rows);
                                }
                            }
                        }
                        total += copied;
                    }

                    // This re-counts inside the transaction, so the check sees only uncommitted
                    // writes. A mismatch throws before Commit, and disposing the transaction rolls
                    // everything back.
                    foreach (var kv in counts)
                    {
                        var written = dst.ExecuteScalar<long>($"SELECT COUNT(*) FROM `{kv.Key}`", transaction: tx);
                        if (written != kv.Value)
                            throw new DataTransferException($"Table {kv.Key}: copied {written} of {kv.Value} rows.");
                    }
                    tx.Commit();
                }
                return total;
            }
        }

        /// <summary>
        /// Returns the names of the SQLite table's columns, in declaration order.
        /// </summary>
        static IEnumerable<string> ColumnsOf(IDbConnection sqlite, string table)
            => sqlite.Query<string>("SELECT name FROM pragma_table_info(@table)", new { table });

        static void Insert(IDbConnection dst, IDbTransaction tx, string table, List<string> columns, List<object[]> rows)
        {
            using (var cmd = dst.CreateCommand())
            {
                cmd.Transaction = tx;
                var values = new List<string>(rows.Count);
                for (var i = 0; i < rows.Count; i++)
                {
                    var names = new string[columns.Count];
                    for (var j = 0; j < columns.Count; j++)
                    {
                        // Names are unique across the batch: row 2, column 5 becomes @p2_5. Bind
                        // replaces each with "?" in the order it appears in the text.
                        names[j] = $"@p{i}_{j}";
                        var p = cmd.CreateParameter();
                        p.ParameterName = names[j];
                        p.Value = rows[i][j];
                        cmd.Parameters.Add(p);
                    }
                    values.Add("(" + string.Join(", ", names) + ")");
                }
                // Table and column names are inlined inside backticks; only the values are bound.
                cmd.CommandText = $"INSERT INTO `{table}` (" + string.Join(", ", columns.Select(c => $"`{c}`")) +
                                  ") VALUES " + string.Join(", ", values);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
