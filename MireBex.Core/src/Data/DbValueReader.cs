/*
 * Gives provider readers one shared set of typed getters. A derived reader supplies GetValue,
 * GetName and FieldCount, and every getter here converts the boxed value with Convert under the
 * invariant culture. So a long value read through GetInt32 is narrowed, throwing OverflowException
 * if it does not fit, and a text value read through GetDecimal is parsed. The indexers, name
 * lookup and enumeration are built on the same few members.
 */
#nullable disable
using System;
using System.Collections;
using System.Data.Common;
using System.Globalization;

namespace MireBex.Core.Data
{
    /// <summary>The typed getters both providers' readers share, all read through GetValue.</summary>
    public abstract class DbValueReader : DbDataReader
    {
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => 0;

        /// <summary>The exact name first, then one that differs only in case.</summary>
        public override int GetOrdinal(string name)
        {
            // Two passes: an exact match anywhere wins, so "Id" finds the column "Id" even when an
            // earlier column is named "ID". Only when no exact match exists does the first
            // case-insensitive one count; no match at all throws instead of returning -1.
            for (var i = 0; i < FieldCount; i++)
                if (GetName(i) == name) return i;
            for (var i = 0; i < FieldCount; i++)
                if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException(name);
        }

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal), CultureInfo.InvariantCulture);
        /// <summary>
        /// Takes the first character of the string form, so an empty string throws
        /// IndexOutOfRangeException.
        /// </summary>
        public override char GetChar(int ordinal) => GetString(ordinal)[0];
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal), CultureInfo.InvariantCulture);
        /// <summary>
        /// Parsed from the text that GetString gives, so only values whose string form the
        /// Guid(string) constructor accepts convert.
        /// </summary>
        public override Guid GetGuid(int ordinal) => new Guid(GetString(ordinal));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal), CultureInfo.InvariantCulture);
        public override string GetString(int ordinal) => Convert.ToString(GetValue(ordinal), CultureInfo.InvariantCulture);

        /// <summary>
        /// With a null buffer it returns the whole length, so callers can size a buffer first.
        /// Otherwise it copies at most length bytes from dataOffset: with 10 bytes of data,
        /// dataOffset 8 and length 4, it copies 2 and returns 2. The value must be a byte[], or the
        /// cast throws.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var data = (byte[])GetValue(ordinal);
            if (buffer == null) return data.Length;
            var n = Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        /// <summary>
        /// Same pattern as GetBytes, applied to the string form and counted in chars rather than
        /// bytes.
        /// </summary>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var data = GetString(ordinal);
            if (buffer == null) return data.Length;
            var n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}
