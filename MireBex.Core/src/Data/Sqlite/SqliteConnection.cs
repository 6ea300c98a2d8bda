/*
 * Implements a minimal ADO.NET connection and transaction over the native SQLite library through
 * SqliteNative. The connection string is parsed into a file path, a read-only flag, a busy timeout
 * and a foreign-key switch, which Open applies to a native handle. A transaction is just BEGIN
 * IMMEDIATE plus COMMIT or ROLLBACK. The connection tracks its single active transaction, so Close
 * can roll it back. BackupTo copies a whole database into another open connection using SQLite's
 * online backup API.
 */
#nullable disable
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;

namespace MireBex.Core.Data.Sqlite
{
    /// <summary>
    /// ADO.NET connection over SQLite.
    /// </summary>
    public sealed class SqliteConnection : DbConnection
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.fff";

        private string _connectionString;
        private ConnectionState _state;
        internal IntPtr Handle { get; private set; }
        internal SqliteTransaction CurrentTransaction { get; set; }

        public SqliteConnection()
        {
        }

        public SqliteConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return _connectionString; }
            set
            {
                // Changes are refused while open because Open has already used the parsed
                // settings.
                if (_state != ConnectionState.Closed)
                    throw new InvalidOperationException("Connection is open.");
                _connectionString = value ?? "";
                foreach (var part in _connectionString.Split(';'))
                {
                    var i = part.IndexOf('=');
                    if (i <= 0) continue;
                    // Keys are matched without case or spaces, so "Data Source" and "datasource"
                    // are the same key. Parts without a key before "=" and unknown keys are
                    // ignored.
                    var key = part.Substring(0, i).Trim().ToLowerInvariant().Replace(" ", "");
                    var partValue = part.Substring(i + 1).Trim();
                    switch (key)
                    {
                        case "datasource":
                        case "filename":
                            _dataSource = partValue;
                            break;
                        case "readonly":
                            // bool.Parse accepts only "True" or "False" in any case and throws on
                            // anything else.
                            _readOnly = bool.Parse(partValue);
                            break;
                        case "busytimeout":
                            _busyTimeout = int.Parse(partValue, CultureInfo.InvariantCulture);
                            break;
                        case "foreignkeys":
                            _foreignKeys = bool.Parse(partValue);
                            break;
                    }
                }
            }
        }

        public override string Database => "main";
        public override string DataSource => _dataSource;
        public override string ServerVersion =>
            Marshal.PtrToStringAnsi(SqliteNative.sqlite3_libversion());
        public override ConnectionState State => _state;

        public override void Open()
        {
            if (_state == ConnectionState.Open) return;
            SqliteNative.EnsureLoaded();

            var flags = _readOnly
                ? SqliteNative.SQLITE_OPEN_READONLY
                : SqliteNative.SQLITE_OPEN_READWRITE | SqliteNative.SQLITE_OPEN_CREATE;
            // Full-mutex (serialized) mode lets the native handle be used from more than one
            // thread.
            flags |= SqliteNative.OPEN_FULLMUTEX;

            var errCode = SqliteNative.sqlite3_open_v2(SqliteNative.Utf8Z(_dataSource), out var db,
                flags, IntPtr.Zero);
            if (errCode != SqliteNative.SQLITE_OK)
            {
                var message = SqliteNative.ErrorMessage(db, errCode);
                // A handle returned on failure is still closed.
                if (db != IntPtr.Zero) SqliteNative.sqlite3_close_v2(db);
                throw new SqliteException("Cannot open database '" + _dataSource + "': " + message, errCode);
            }
            Handle = db;
            _state = ConnectionState.Open;

            // While another connection holds a lock, SQLite retries for up to this many
            // milliseconds instead of failing at once.
            SqliteNative.sqlite3_busy_timeout(db, _busyTimeout);
            // SQLite sets foreign key enforcement per connection, so it is switched on after every
            // open.
            if (_foreignKeys)
                Execute("PRAGMA foreign_keys = ON");
        }

        public override void Close()
        {
            if (_state == ConnectionState.Closed) return;
            // The transaction is disposed while the state is still Open, so its Dispose can roll
            // back before the handle is closed.
            CurrentTransaction?.Dispose();
            SqliteNative.sqlite3_close_v2(Handle);
            Handle = IntPtr.Zero;
            _state = ConnectionState.Closed;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Only one transaction at a time is tracked per connection.
            if (CurrentTransaction != null)
                throw new InvalidOperationException("SQLite does not support nested transactions.");
            // IMMEDIATE takes the write lock at the start, so a conflicting writer is met here,
            // within the busy timeout, rather than partway through. The requested isolation level
            // is ignored.
            Execute("BEGIN IMMEDIATE");
            return CurrentTransaction = new SqliteTransaction(this);
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqliteCommand { Connection = this };
        }

        internal void Execute(string sql)
        {
            using (var cmd = new SqliteCommand(sql, this))
                cmd.ExecuteNonQuery();
        }

        /// <summary>Copies the whole database into another connection (used by online backup).</summary>
        public void BackupTo(SqliteConnection destination)
        {
            var main = SqliteNative.Utf8Z("main");
            // Both sides use their "main" schema, and the destination must already be open.
            var backup = SqliteNative.sqlite3_backup_init(destination.Handle, main, Handle, main);
            if (backup == IntPtr.Zero)
                SqliteException.Check(destination.Handle, SqliteNative.SQLITE_ERROR);
            int step;
            var busy = 0;
            // A step count of -1 copies all pages in one step. BUSY or LOCKED is retried up to 50
            // times, 100 ms apart, which is about 5 seconds.
            while (((step = SqliteNative.sqlite3_backup_step(backup, -1)) == SqliteNative.SQLITE_BUSY ||
                   step == SqliteNative.SQLITE_LOCKED) && ++busy <= 50)
                System.Threading.Thread.Sleep(100);
            // finish runs before any check, so the native backup object is always released.
            var finish = SqliteNative.sqlite3_backup_finish(backup);
            if (step != SqliteNative.SQLITE_DONE)
                throw new SqliteException(
                    $"SQLite backup did not complete (error {step})", step);
            SqliteException.Check(destination.Handle, finish);
        }

        private string _dataSource;
        private bool _readOnly;
        /// <summary>
        /// Defaults that apply when the connection string does not set them: a 5000 ms busy
        /// timeout, foreign keys on, and read-write.
        /// </summary>
        private int _busyTimeout = 5000;
        private bool _foreignKeys = true;
    }

    public sealed class SqliteTransaction : DbTransaction
    {
        private SqliteConnection _connection;

        internal SqliteTransaction(SqliteConnection connection)
        {
            _connection = connection;
        }

        protected override DbConnection DbConnection => _connection;
        public override IsolationLevel IsolationLevel => IsolationLevel.Serializable;

        public override void Commit()
        {
            End("COMMIT");
        }

        public override void Rollback()
        {
            End("ROLLBACK");
        }

        private void End(string sql)
        {
            if (_connection == null) throw new InvalidOperationException("Transaction already completed.");
            var cn = _connection;
            // The connection links are cleared before the SQL runs, so a second Commit or Rollback
            // throws, and the connection can begin again even if COMMIT fails.
            _connection = null;
            cn.CurrentTransaction = null;
            cn.Execute(sql);
        }

        protected override void Dispose(bool disposing)
        {
            // Only a transaction that was not completed is rolled back, and only while its
            // connection is still open.
            if (disposing && _connection != null && _connection.State == ConnectionState.Open)
                Rollback();
            base.Dispose(disposing);
        }
    }
}
