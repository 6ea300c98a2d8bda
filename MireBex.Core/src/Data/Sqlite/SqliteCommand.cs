/*
 * Runs SQL text against an open SQLite handle, one statement at a time. SqliteCommand creates a
 * SqliteStatements walker over a UTF-8 copy of the text. ExecuteNonQuery drives the walker itself,
 * stepping each statement to completion and summing row changes. ExecuteDbDataReader instead hands
 * the walker to a SqliteDataReader, which then owns and disposes it. For each statement, the
 * walker finalizes the previous one, prepares the next part of the text and binds every parameter
 * whose name occurs in it, so only one native statement exists at a time. The connection's handle
 * must be open before any execute call.
 */
#nullable disable
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace MireBex.Core.Data.Sqlite
{
    /// <summary>
    /// ADO.NET command over SQLite. The text may hold several statements; each is prepared,
    /// bound and stepped in turn.
    /// </summary>
    public sealed class SqliteCommand : DbCommand
    {
        private readonly SqliteParameterCollection _parameters = new SqliteParameterCollection();

        public SqliteCommand()
        {
        }

        public SqliteCommand(string sql, SqliteConnection connection)
        {
            CommandText = sql;
            Connection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        /// <summary>
        /// This typed property hides the base Connection; DbConnection below maps onto it, and its
        /// cast throws when given a connection of another provider.
        /// </summary>
        public new SqliteConnection Connection { get; set; }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqliteConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection => _parameters;
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// sqlite3_interrupt makes a step that is running on this handle fail, and Step turns that
        /// failure into an exception; without an open handle, nothing happens.
        /// </summary>
        public override void Cancel()
        {
            if (Connection != null && Connection.Handle != IntPtr.Zero)
                SqliteNative.sqlite3_interrupt(Connection.Handle);
        }

        /// <summary>
        /// Statements are prepared one by one as MoveNext reaches them, so there is no work to do
        /// in advance.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new SqliteParameter();

        public override int ExecuteNonQuery()
        {
            // The using block finalizes the last statement and frees the text buffer even when a
            // step throws partway through.
            using (var statements = Start())
            {
                var changes = 0;
                while (statements.MoveNext())
                {
                    // Rows are stepped over and dropped (PRAGMA journal_mode returns one).
                    while (statements.Step() == SqliteNative.ROW)
                    {
                    }
                    // Changes is 0 for a statement that changed nothing, so an INSERT of 2 rows
                    // followed by a SELECT returns 2.
                    changes += statements.Changes;
                }
                return changes;
            }
        }

        public override object ExecuteScalar()
        {
            // Disposing the reader finalizes its statements. No row or no columns gives null,
            // while a NULL first value gives DBNull.
            using (var r = ExecuteReader())
                return r.Read() && r.FieldCount > 0 ? r.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The reader's constructor already runs statements up to the first one with columns.
            // The walker is disposed here only if that constructor throws; after success, the
            // reader owns it.
            var statements = Start();
            try
            {
                return new SqliteDataReader(Connection, statements, (behavior & CommandBehavior.CloseConnection) != 0);
            }
            catch
            {
                statements.Dispose();
                throw;
            }
        }

        private SqliteStatements Start()
        {
            if (Connection == null || Connection.Handle == IntPtr.Zero)
                throw new InvalidOperationException("Connection is not open.");
            // The collection is passed by reference, so parameter values are read when each
            // statement is bound, not at this point.
            return new SqliteStatements(Connection.Handle, CommandText ?? "", _parameters);
        }
    }

    /// <summary>Walks the statements of one SQL text: prepares, binds and finalizes them in order.</summary>
    internal sealed class SqliteStatements : IDisposable
    {
        private readonly IntPtr _db;
        private readonly SqliteParameterCollection _parameters;
        /// <summary>
        /// _buffer holds the NUL-terminated UTF-8 copy of the text, _position is where the next
        /// prepare starts, and _end points at the terminator.
        /// </summary>
        private IntPtr _buffer, _position, _end;
        /// <summary>
        /// This holds sqlite3_total_changes taken just after binding. If the total has not moved,
        /// Changes reports 0 instead of sqlite3_changes, which would still hold the count from an
        /// earlier statement.
        /// </summary>
        private int _totalBefore;

        internal SqliteStatements(IntPtr db, string sql, SqliteParameterCollection parameters)
        {
            _db = db;
            _parameters = parameters;
            var bytes = Encoding.UTF8.GetBytes(sql);
            // The text is copied to unmanaged memory so that the tail pointers returned by prepare
            // stay valid between calls; Dispose frees it.
            _buffer = Marshal.AllocHGlobal(bytes.Length + 1);
            Marshal.Copy(bytes, 0, _buffer, bytes.Length);
            Marshal.WriteByte(_buffer, bytes.Length, 0);
            _position = _buffer;
            _end = _buffer + bytes.Length;
        }

        /// <summary>The prepared statement being run, or zero.</summary>
        internal IntPtr Current { get; private set; }

        /// <summary>Rows changed directly by the current statement (0 for anything but INSERT/UPDATE/DELETE).</summary>
        internal int Changes =>
            SqliteNative.sqlite3_total_changes(_db) != _totalBefore ? SqliteNative.sqlite3_changes(_db) : 0;

        /// <summary>Finalizes the current statement and prepares the next one; false at the end of the text.</summary>
        internal bool MoveNext()
        {
            Release();
            // A zero _buffer means the walker has been disposed, so MoveNext returns false.
            while (_buffer != IntPtr.Zero && _position.ToInt64() < _end.ToInt64())
            {
                // The length passed is the bytes that remain. Prepare compiles only the first
                // statement and sets tail to where the next begins: for "SELECT 1; SELECT 2", tail
                // points just past the semicolon.
                var rc = SqliteNative.sqlite3_prepare_v2(_db, _position,
                    (int)(_end.ToInt64() - _position.ToInt64()), out var stmt, out var tail);
                // A syntax error in a later statement throws here, after the earlier statements of
                // the text have already run.
                SqliteException.Check(_db, rc);
                _position = tail;
                // Only whitespace or a comment was left.
                if (stmt == IntPtr.Zero) continue;
                Current = stmt;
                Bind();
                // The total is recorded after binding and before the first step, so Changes counts
                // only this statement's work.
                _totalBefore = SqliteNative.sqlite3_total_changes(_db);
                return true;
            }
            return false;
        }

        /// <summary>Steps the current statement: ROW or DONE, anything else throws.</summary>
        internal int Step()
        {
            var rc = SqliteNative.sqlite3_step(Current);
            SqliteException.Check(_db, rc);
            return rc;
        }

        private void Bind()
        {
            // Every parameter is tried against every statement; one that does not occur in a
            // statement gets index 0 and is skipped.
            foreach (SqliteParameter p in _parameters)
            {
                var name = p.ParameterName ?? "";
                // Dapper gives bare names; the SQL spells them with "@".
                if (name.Length == 0 || "@:$".IndexOf(name[0]) < 0) name = "@" + name;
                var index = SqliteNative.sqlite3_bind_parameter_index(Current, SqliteNative.Utf8Z(name));
                if (index > 0)
                    SqliteException.Check(_db, BindValue(index, p.Value));
            }
        }

        private int BindValue(int i, object v)
        {
            var stmt = Current;
            // Order matters here: bool and Enum are matched before the integer cases, and an enum
            // goes through Convert.ToInt64 to bind its underlying number.
            switch (v)
            {
                case null:
                case DBNull _:
                    return SqliteNative.sqlite3_bind_null(stmt, i);
                case string s:
                    return BindText(i, s);
                case bool b:
                    return SqliteNative.sqlite3_bind_int64(stmt, i, b ? 1 : 0);
                case Enum e:
                    return SqliteNative.sqlite3_bind_int64(stmt, i, Convert.ToInt64(e, CultureInfo.InvariantCulture));
                case double d:
                    return SqliteNative.sqlite3_bind_double(stmt, i, d);
                case float f:
                    return SqliteNative.sqlite3_bind_double(stmt, i, f);
                case decimal m:
                    // A decimal is bound as invariant text so that its digits are kept exactly
                    // instead of being rounded through a double.
                    return BindText(i, m.ToString(CultureInfo.InvariantCulture));
                case DateTime dt:
                    return BindText(i, dt.ToString(SqliteConnection.DateTimeFormat, CultureInfo.InvariantCulture));
                case byte[] blob:
                    return SqliteNative.sqlite3_bind_blob(stmt, i, blob, blob.Length, SqliteNative.Transient);
                case Guid g:
                    // The "N" format gives 32 hex digits without hyphens.
                    return BindText(i, g.ToString("N"));
                case ulong u:
                    // unchecked keeps the bits, so a value above long.MaxValue is stored as a
                    // negative 64-bit integer.
                    return SqliteNative.sqlite3_bind_int64(stmt, i, unchecked((long)u));
                case sbyte _: case byte _: case short _: case ushort _: case int _: case uint _: case long _:
                    return SqliteNative.sqlite3_bind_int64(stmt, i, Convert.ToInt64(v, CultureInfo.InvariantCulture));
                default:
                    // Any other type is stored as its invariant string form, for example a char or
                    // a TimeSpan.
                    return BindText(i, Convert.ToString(v, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// The length is in bytes of UTF-16, two per char.
        /// </summary>
        private int BindText(int i, string s) =>
            SqliteNative.sqlite3_bind_text16(Current, i, s, s.Length * 2, SqliteNative.Transient);

        /// <summary>
        /// The finalize result is ignored, and Current is reset so that a second Release or Dispose
        /// does nothing.
        /// </summary>
        private void Release()
        {
            if (Current == IntPtr.Zero) return;
            SqliteNative.sqlite3_finalize(Current);
            Current = IntPtr.Zero;
        }

        /// <summary>
        /// Both Current and _buffer are zeroed after being released, so a second Dispose frees
        /// nothing again.
        /// </summary>
        public void Dispose()
        {
            Release();
            if (_buffer != IntPtr.Zero) Marshal.FreeHGlobal(_buffer);
            _buffer = IntPtr.Zero;
        }
    }
}
