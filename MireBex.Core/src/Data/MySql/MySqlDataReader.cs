/*
 * Decodes one response packet completely in the constructor, then serves it as a forward-only
 * reader. BinaryReader reads the packet little-endian: a 16-bit column count, then each column's
 * UTF-8 name and type tag, then rows each introduced by a marker byte, and finally a 64-bit
 * affected-row count. Each value carries its own tag; tag 0 means NULL, and any other tag must
 * equal its column's tag. Read only moves an index through the buffered rows. Close also closes
 * the connection when the reader was created with closeConnection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;

namespace MireBex.Core.Data.MySql
{
    /// <summary>
    /// Reader over a fully buffered Query packet: column count, names and type tags, the rows
    /// (each value a tag plus payload) and the affected-row count.
    /// </summary>
    public sealed class MySqlDataReader : DbValueReader
    {
        /// <summary>
        /// Indexed by type tag. Slot 0 stands for NULL and has no type, so the constructor accepts
        /// only tags 1 to 10 for columns, and GetFieldType relies on that check.
        /// </summary>
        static readonly Type[] TagTypes =
        {
            null, typeof(long), typeof(ulong), typeof(double), typeof(byte[]), typeof(DateTime),
            typeof(TimeSpan), typeof(string), typeof(decimal), typeof(int), typeof(bool),
        };

        readonly MySqlConnection _connection;
        readonly bool _closeConnection;
        readonly string[] _names;
        readonly byte[] _tags;
        readonly List<object[]> _rows = new List<object[]>();
        readonly long _recordsAffected;
        int _row = -1;
        bool _closed;

        internal MySqlDataReader(MySqlConnection connection, byte[] packet, bool closeConnection)
        {
            _connection = connection;
            _closeConnection = closeConnection;
            // A fixed-size read past the end of the packet throws EndOfStreamException, so a
            // truncated packet fails while the reader is being built.
            using (var r = new BinaryReader(new MemoryStream(packet), Encoding.UTF8))
            {
                int count = r.ReadUInt16();
                _names = new string[count];
                _tags = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    _names[i] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
                    _tags[i] = r.ReadByte();
                    if (_tags[i] == 0 || _tags[i] >= TagTypes.Length) throw new InvalidDataException("Unknown column type tag " + _tags[i] + ".");
                }
                // Each row starts with a marker byte of 1; the first byte of any other value ends
                // the rows, and the affected-row count follows it.
                while (r.ReadByte() == 1)
                {
                    var row = new object[count];
                    for (int i = 0; i < count; i++)
                    {
                        byte tag = r.ReadByte();
                        // A value tag of 0 is allowed in any column and becomes DBNull; every
                        // other tag must equal the column's, so a string value cannot sit in a
                        // column tagged 1.
                        if (tag != 0 && tag != _tags[i]) throw new InvalidDataException("Value tag " + tag + " in a column of tag " + _tags[i] + ".");
                        row[i] = tag == 0 ? DBNull.Value : ReadValue(r, tag);
                    }
                    _rows.Add(row);
                }
                _recordsAffected = r.ReadInt64();
            }
        }

        static object ReadValue(BinaryReader r, byte tag)
        {
            switch (tag)
            {
                case 1: return r.ReadInt64();
                case 2: return r.ReadUInt64();
                case 3: return r.ReadDouble();
                case 4: return r.ReadBytes((int)r.ReadUInt32());
                // The layout is year (16 bits), then month, day, hour, minute and second bytes.
                // The final 32-bit microseconds are multiplied by 10 to get 100 ns ticks, so
                // 250000 adds 0.25 s.
                case 5:
                    return new DateTime(r.ReadUInt16(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte())
                        .AddTicks(r.ReadUInt32() * 10L);
                // A sign byte, then days (32 bits), hours, minutes, seconds and microseconds; the
                // span is built positive and negated at the end when the sign byte is set.
                case 6:
                    {
                        bool negative = r.ReadByte() != 0;
                        var t = new TimeSpan((int)r.ReadUInt32(), r.ReadByte(), r.ReadByte(), r.ReadByte()) +
                                TimeSpan.FromTicks(r.ReadUInt32() * 10L);
                        return negative ? t.Negate() : t;
                    }
                case 7: return Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt32()));
                // Decimals arrive as invariant text, so their digits are kept exactly instead of
                // passing through a binary floating-point value.
                case 8: return decimal.Parse(Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt32())), NumberStyles.Float, CultureInfo.InvariantCulture);
                case 9: return r.ReadInt32();
                // Only tag 10 (bool) can reach this point, because the constructor has already
                // checked every value tag against the table.
                default: return r.ReadByte() != 0;
            }
        }

        /// <summary>
        /// Before the first Read, or after Read has moved past the last row, there is no current
        /// row, and every value getter throws.
        /// </summary>
        object[] Row
        {
            get
            {
                if (_row < 0 || _row >= _rows.Count) throw new InvalidOperationException("No current row.");
                return _rows[_row];
            }
        }

        /// <summary>
        /// The index moves even past the end, so once Read has returned false it keeps returning
        /// false; a closed reader returns false without moving.
        /// </summary>
        public override bool Read() => !_closed && ++_row < _rows.Count;
        public override bool NextResult() => false;
        public override int FieldCount => _names.Length;
        public override bool HasRows => _rows.Count > 0;
        public override bool IsClosed => _closed;
        /// <summary>
        /// The count is clamped so that a value above int.MaxValue does not wrap to a negative
        /// number.
        /// </summary>
        public override int RecordsAffected => (int)Math.Min(int.MaxValue, _recordsAffected);

        public override string GetName(int ordinal) => _names[ordinal];

        public override Type GetFieldType(int ordinal) => TagTypes[_tags[ordinal]];
        public override string GetDataTypeName(int ordinal) => GetFieldType(ordinal).Name;
        public override object GetValue(int ordinal) => Row[ordinal];

        /// <summary>
        /// Copies as many values as both the array and the row can hold.
        /// </summary>
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(Row, values, n);
            return n;
        }

        public override bool IsDBNull(int ordinal) => Row[ordinal] is DBNull;

        /// <summary>
        /// A second call returns early, so the owned connection is closed at most once.
        /// </summary>
        public override void Close()
        {
            if (_closed) return;
            _closed = true;
            if (_closeConnection) _connection.Close();
        }
    }
}
