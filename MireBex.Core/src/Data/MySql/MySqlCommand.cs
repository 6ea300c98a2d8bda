/*
 * Turns a command's SQL with named @parameters into a positional form that MySqlNative can run.
 * Bind walks the SQL text and replaces each known parameter reference with '?'. Encode packs the
 * matching values into a binary buffer. ExecuteNonQuery and ExecuteDbDataReader both bind and then
 * pass the SQL, the buffer and Connection.Handle to MySqlNative. Both need a Connection that is
 * set and open, and ExecuteScalar goes through the reader path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MireBex.Core.Data.MySql
{
    /// <summary>A MySQL command: the SQL is bound on the client and run through the native engine.</summary>
    public sealed class MySqlCommand : System.Data.Common.DbCommand
    {
        /// <summary>
        /// Bind looks names up here, and DbParameterCollection exposes this same instance, so
        /// parameters added through the base class are the ones bound.
        /// </summary>
        readonly MySqlParameterCollection _parameters = new MySqlParameterCollection();

        /// <summary>Creates an empty command.</summary>
        public MySqlCommand() { }
        /// <summary>Creates a command with an SQL statement and a connection.</summary>
        public MySqlCommand(string sql, MySqlConnection connection) { CommandText = sql; Connection = connection; }

        /// <inheritdoc/>
        public override string CommandText { get; set; }
        /// <inheritdoc/>
        public override int CommandTimeout { get; set; } = 30;
        /// <inheritdoc/>
        public override System.Data.CommandType CommandType { get; set; } = System.Data.CommandType.Text;
        /// <inheritdoc/>
        public override bool DesignTimeVisible { get; set; }
        /// <inheritdoc/>
        public override System.Data.UpdateRowSource UpdatedRowSource { get; set; }
        /// <summary>The connection the command runs on.</summary>
        public new MySqlConnection Connection { get; set; }
        /// <inheritdoc/>
        protected override System.Data.Common.DbConnection DbConnection
        {
            get { return Connection; }
            // The cast throws InvalidCastException for any DbConnection that is not a
            // MySqlConnection; null is accepted.
            set { Connection = (MySqlConnection)value; }
        }
        /// <inheritdoc/>
        protected override System.Data.Common.DbParameterCollection DbParameterCollection { get { return _parameters; } }
        /// <inheritdoc/>
        protected override System.Data.Common.DbTransaction DbTransaction { get; set; }

        /// <inheritdoc/>
        public override void Cancel() { }
        /// <inheritdoc/>
        public override void Prepare() { }
        /// <inheritdoc/>
        protected override System.Data.Common.DbParameter CreateDbParameter() => new MySqlParameter();

        internal static string Bind(string sql, MySqlParameterCollection parameters, out byte[] encoded)
        {
            var values = new List<object>();
            var sb = new StringBuilder(sql.Length);

            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];

                // Skip string literals and comments verbatim.
                if (c == '\'' || c == '"' || c == '`')
                {
                    char quote = c;
                    int start = i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == '\\' && quote != '`') { i += 2; continue; }
                        if (sql[i] == quote)
                        {
                            // A doubled quote character, such as '' or ``, is an escaped quote, so
                            // the literal continues past it.
                            if (i + 1 < sql.Length && sql[i + 1] == quote) { i += 2; continue; }
                            i++;
                            break;
                        }
                        i++;
                    }
                    // The Math.Min is needed because a backslash at the very end leaves i at
                    // sql.Length + 1. An unterminated literal is copied through to the end of the
                    // text.
                    sb.Append(sql, start, Math.Min(i, sql.Length) - start);
                    continue;
                }
                // "--" starts a comment only when whitespace follows it, while '#' always does.
                // The comment is copied up to the newline, and the newline itself goes through the
                // main loop.
                if ((c == '-' && i + 2 < sql.Length && sql[i + 1] == '-' && char.IsWhiteSpace(sql[i + 2])) || c == '#')
                {
                    int end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length : end;
                    sb.Append(sql, i, end - i);
                    i = end;
                    continue;
                }
                if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    // An unclosed block comment runs to the end of the text.
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length : end + 2;
                    sb.Append(sql, i, end - i);
                    i = end;
                    continue;
                }

                // The check that the previous character is not '@' leaves system variables such as
                // @@version untouched: neither '@' of them qualifies.
                if (c == '@' && i + 1 < sql.Length && IsNameChar(sql[i + 1]) &&
                    (i == 0 || sql[i - 1] != '@'))
                {
                    int j = i + 1;
                    while (j < sql.Length && IsNameChar(sql[j])) j++;
                    string name = sql.Substring(i + 1, j - i - 1);
                    // The name is looked up without its '@'. A name with no matching parameter,
                    // such as a user variable @x, stays in the SQL as written.
                    int index = parameters.IndexOf(name);
                    if (index >= 0)
                    {
                        sb.Append('?');
                        // The value is read at bind time, so changing a parameter between
                        // executions changes what is sent.
                        values.Add(((MySqlParameter)parameters[index]).Value);
                        i = j;
                        continue;
                    }
                }

                sb.Append(c);
                i++;
            }

            encoded = Encode(values);
            return sb.ToString();
        }

        /// <summary>
        /// char.IsLetterOrDigit also accepts non-ASCII letters, and any other character such as '$'
        /// or '.' ends the name.
        /// </summary>
        static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        /// <summary>Parameters: an ordered list of a type tag plus payload.</summary>
        static byte[] Encode(List<object> values)
        {
            // With no bound values, null is passed to the native call instead of a buffer.
            if (values.Count == 0) return null;
            if (values.Count > ushort.MaxValue) throw new ArgumentException("Too many parameters.");
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // The layout is a ushort count followed by one tag byte plus payload per value.
                // BinaryWriter writes little-endian, and the count being a ushort is why more than
                // 65535 values are rejected above.
                w.Write((ushort)values.Count);
                foreach (var v in values) EncodeValue(w, v);
                w.Flush();
                return ms.ToArray();
            }
        }

        static void EncodeValue(BinaryWriter w, object v)
        {
            // Tag 4 is a uint byte length followed by the raw bytes. It carries UTF-8 strings,
            // byte arrays, decimals, Guids and the text fallback.
            void Bytes(byte[] p) { w.Write((byte)4); w.Write((uint)p.Length); w.Write(p); }
            void Text(string s) => Bytes(Encoding.UTF8.GetBytes(s));

            // Null and DBNull both become tag 0 with no payload.
            if (v == null || v is DBNull) { w.Write((byte)0); return; }
            switch (v)
            {
                case string s: Text(s); break;
                // A bool is sent as an integer (tag 1) holding 0 or 1 as eight bytes.
                case bool b: w.Write((byte)1); w.Write(b ? 1L : 0L); break;
                // Tag 5 writes the calendar fields; Kind is not written and ticks below a
                // millisecond are dropped. For example, 12:30:45.123 gives 45 seconds and 123 *
                // 1000 = 123000 microseconds.
                case DateTime d:
                    w.Write((byte)5);
                    w.Write((ushort)d.Year); w.Write((byte)d.Month); w.Write((byte)d.Day);
                    w.Write((byte)d.Hour); w.Write((byte)d.Minute); w.Write((byte)d.Second);
                    w.Write((uint)(d.Millisecond * 1000));
                    break;
                // Tag 6 writes a sign byte and then the magnitude. For example, -1.02:03:04.5
                // gives sign 1, days 1, then 2, 3 and 4, and 5000000 leftover ticks / 10 = 500000
                // microseconds, since a tick is 100 ns. Duration throws OverflowException for
                // TimeSpan.MinValue.
                case TimeSpan t:
                    {
                        var a = t.Duration();
                        w.Write((byte)6);
                        w.Write((byte)(t < TimeSpan.Zero ? 1 : 0));
                        w.Write((uint)a.Days);
                        w.Write((byte)a.Hours); w.Write((byte)a.Minutes); w.Write((byte)a.Seconds);
                        w.Write((uint)((a.Ticks % TimeSpan.TicksPerSecond) / 10));
                    }
                    break;
                case byte[] p: Bytes(p); break;
                // A decimal goes as invariant text so that no digits are lost; 1234.50m is sent as
                // "1234.50".
                case decimal m: Text(m.ToString(CultureInfo.InvariantCulture)); break;
                // Tag 3 is an eight-byte double, and a float is widened to double first.
                case double db: w.Write((byte)3); w.Write(db); break;
                case float f: w.Write((byte)3); w.Write((double)f); break;
                // Enum is matched before the integer checks, so an enum is sent as its underlying
                // value converted to long (tag 1).
                case Enum e: w.Write((byte)1); w.Write(Convert.ToInt64(e, CultureInfo.InvariantCulture)); break;
                // ulong has its own tag 2 because its values can exceed long. Every other integer
                // type is widened to long under tag 1.
                case ulong u: w.Write((byte)2); w.Write(u); break;
                default:
                    // A Guid is sent as 32 hex digits without hyphens ("N" format), and any other
                    // type is sent as invariant-culture text.
                    if (v is sbyte || v is byte || v is short || v is ushort || v is int || v is uint || v is long)
                        { w.Write((byte)1); w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); }
                    else if (v is Guid g) Text(g.ToString("N"));
                    else Text(Convert.ToString(v, CultureInfo.InvariantCulture));
                    break;
            }
        }

        /// <inheritdoc/>
        public override int ExecuteNonQuery()
        {
            // When Connection is null the check on the next line throws. When it is set but
            // closed, EnsureOpen throws first.
            Connection?.EnsureOpen();
            if (Connection == null) throw new InvalidOperationException("Connection is not set.");
            string sql = Bind(CommandText ?? "", _parameters, out var encoded);
            // The affected-row count is clamped to int.MaxValue before the cast, so a larger count
            // cannot wrap to a negative number.
            return (int)Math.Min(int.MaxValue, MySqlNative.Execute(Connection.Handle, sql, encoded));
        }

        /// <inheritdoc/>
        public override object ExecuteScalar()
        {
            // Returns the first column of the first row, or null when there are no rows or no
            // columns; the reader is disposed either way.
            using (var r = ExecuteDbDataReader(System.Data.CommandBehavior.Default))
                return r.Read() && r.FieldCount > 0 ? r.GetValue(0) : null;
        }

        /// <inheritdoc/>
        protected override System.Data.Common.DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior)
        {
            if (Connection == null) throw new InvalidOperationException("Connection is not set.");
            Connection.EnsureOpen();
            string sql = Bind(CommandText ?? "", _parameters, out var encoded);
            // The whole result comes back as one packet, and MySqlDataReader reads it. The
            // CloseConnection bit is passed on to the reader.
            byte[] packet = MySqlNative.Query(Connection.Handle, sql, encoded);
            return new MySqlDataReader(Connection, packet,
                (behavior & System.Data.CommandBehavior.CloseConnection) != 0);
        }
    }
}
