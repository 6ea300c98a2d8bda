#nullable disable
using System;
using System.Data.Common;
using System.Globalization;
using System.Runtime.InteropServices;

namespace MireBex.Core.Data.Sqlite
{
    /// <summary>
    /// Forward-only reader over the statements of a <see cref="SqliteCommand"/>. A column's type
    /// comes from its declared type; GetValue always returns that type, as Dapper requires.
    /// </summary>
    public sealed class SqliteDataReader : DbValueReader
    {
        private readonly SqliteConnection _connection;
        private readonly bool _closeConnection;
        private SqliteStatements _statements;
        private Type[] _types = new Type[0];
        private bool _pending, _onRow, _hasRows;
        private int _changes;

        internal SqliteDataReader(SqliteConnection connection, SqliteStatements statements, bool closeConnection)
        {
            _connection = connection;
            _statements = statements;
            _closeConnection = closeConnection;
            NextResult();
        }

        private IntPtr Stmt => _statements.Current;

        /// <summary>
        /// Moves to the next statement that returns columns, running the ones in between. Its first
        /// row is stepped at once, so column types of expressions are known before Read.
        /// </summary>
        public override bool NextResult()
        {
            _types = new Type[0];
            _pending = _onRow = _hasRows = false;
            while (_statements != null && _statements.MoveNext())
            {
                var rc = _statements.Step();
                var count = SqliteNative.sqlite3_column_count(Stmt);
                if (count > 0)
                {
                    _types = new Type[count];
                    _pending = _hasRows = rc == SqliteNative.ROW;
                    return true;
                }
                _changes += _statements.Changes;
            }
            return false;
        }

        public override bool Read()
        {
            if (_pending)
            {
                _pending = false;
                return _onRow = true;
            }
            // Stepping a finished statement again would run it again.
            if (!_onRow) return false;
            return _onRow = _statements.Step() == SqliteNative.ROW;
        }

        public override int FieldCount => _types.Length;
        public override bool HasRows => _hasRows;
        public override bool IsClosed => _statements == null;
        public override int RecordsAffected => _changes;

        public override string GetName(int ordinal) => SqliteNative.Uni(SqliteNative.sqlite3_column_name16(Stmt, ordinal));

        public override string GetDataTypeName(int ordinal) =>
            SqliteNative.Uni(SqliteNative.sqlite3_column_decltype16(Stmt, ordinal)) ?? GetFieldType(ordinal).Name;

        /// <summary>
        /// By declared type; an expression has none and goes by the storage class of its first
        /// row's value, with numbers as decimal (SUM over DECIMAL columns is INTEGER in one row and
        /// REAL in the next) and NULL as string. The type stays fixed for the result.
        /// </summary>
        public override Type GetFieldType(int ordinal)
        {
            var type = _types[ordinal];
            if (type != null) return type;
            var decl = SqliteNative.Uni(SqliteNative.sqlite3_column_decltype16(Stmt, ordinal))?.ToUpperInvariant();
            if (decl == null)
            {
                var storage = _hasRows ? SqliteNative.sqlite3_column_type(Stmt, ordinal) : SqliteNative.TYPE_NULL;
                type = storage == SqliteNative.TYPE_INTEGER || storage == SqliteNative.TYPE_FLOAT ? typeof(decimal)
                    : storage == SqliteNative.TYPE_BLOB ? typeof(byte[]) : typeof(string);
            }
            else if (decl.StartsWith("DATE")) type = typeof(DateTime);
            else if (decl.StartsWith("DECIMAL") || decl.StartsWith("NUMERIC")) type = typeof(decimal);
            else if (decl.StartsWith("BOOL")) type = typeof(bool);
            else if (decl.Contains("INT")) type = typeof(long);
            else if (decl.Contains("REAL") || decl.Contains("FLOA") || decl.Contains("DOUB")) type = typeof(double);
            else if (decl.Contains("BLOB")) type = typeof(byte[]);
            else type = typeof(string);
            return _types[ordinal] = type;
        }

        public override object GetValue(int ordinal)
        {
            object raw;
            switch (SqliteNative.sqlite3_column_type(Stmt, ordinal))
            {
                case SqliteNative.TYPE_NULL:
                    return DBNull.Value;
                case SqliteNative.TYPE_INTEGER:
                    raw = SqliteNative.sqlite3_column_int64(Stmt, ordinal);
                    break;
                case SqliteNative.TYPE_FLOAT:
                    raw = SqliteNative.sqlite3_column_double(Stmt, ordinal);
                    break;
                case SqliteNative.TYPE_BLOB:
                    var p = SqliteNative.sqlite3_column_blob(Stmt, ordinal);
                    var blob = new byte[SqliteNative.sqlite3_column_bytes(Stmt, ordinal)];
                    if (blob.Length > 0) Marshal.Copy(p, blob, 0, blob.Length);
                    raw = blob;
                    break;
                default:
                    var text = SqliteNative.sqlite3_column_text16(Stmt, ordinal);
                    raw = Marshal.PtrToStringUni(text, SqliteNative.sqlite3_column_bytes16(Stmt, ordinal) / 2);
                    break;
            }
            var type = GetFieldType(ordinal);
            // A REAL (a SUM of DECIMAL(18,8) values) is rounded to the schema's 8 places, so float
            // dust such as 1.1e-16 reads as 0.
            if (raw is double real && type == typeof(decimal)) return Math.Round((decimal)real, 8);
            if (raw.GetType() == type) return raw;
            // DateTime text is in SqliteConnection.DateTimeFormat, which invariant parsing reads.
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }

        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        public override bool IsDBNull(int ordinal) => SqliteNative.sqlite3_column_type(Stmt, ordinal) == SqliteNative.TYPE_NULL;


        public override void Close()
        {
            if (_statements == null) return;
            _statements.Dispose();
            _statements = null;
            _types = new Type[0];
            if (_closeConnection) _connection.Close();
        }
    }
}
