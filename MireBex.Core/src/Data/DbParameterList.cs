/*
 * Provides a base parameter that keeps every DbParameter property as a plain auto-property, and a
 * list of such parameters for provider collections to derive from, each passing its own prefix
 * characters. The list keeps parameters in insertion order in a private List<T>. Name lookups
 * strip leading prefix characters from the wanted name and from each stored name, then compare the
 * rest ordinally without case. In a collection built with '@' and ':', "@Id", ":id" and "id" all
 * find the same entry. Index-based members go straight to the list.
 */
#nullable disable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace MireBex.Core.Data
{
    /// <summary>A named value for a command; binding reads only the name and the value.</summary>
    public abstract class DbValueParameter : DbParameter
    {
        /// <summary>
        /// DbType starts as String, and ResetDbType puts it back to String instead of inferring a
        /// type from Value.
        /// </summary>
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }

        public override void ResetDbType()
        {
            DbType = DbType.String;
        }
    }

    /// <summary>The parameters of a command; names match without a leading prefix character and without case.</summary>
    public abstract class DbParameterList<T> : DbParameterCollection where T : DbParameter
    {
        private readonly List<T> _items = new List<T>();
        private readonly char[] _prefixes;

        protected DbParameterList(params char[] prefixes) => _prefixes = prefixes;

        public override int Count => _items.Count;
        public override object SyncRoot => ((ICollection)_items).SyncRoot;

        /// <summary>
        /// The cast to T throws InvalidCastException for a parameter of another type; the returned
        /// index is the new last position, the count minus one.
        /// </summary>
        public override int Add(object value)
        {
            _items.Add((T)value);
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values) Add(value);
        }

        public override void Clear() => _items.Clear();
        /// <summary>
        /// "value as T" turns a foreign object into null, so Contains, IndexOf and Remove search
        /// for a null entry instead of throwing.
        /// </summary>
        public override bool Contains(object value) => _items.Contains(value as T);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => _items.IndexOf(value as T);

        public override int IndexOf(string parameterName)
        {
            var name = Bare(parameterName);
            // FindIndex returns the first match, so when two names differ only in prefix or case,
            // the earlier one wins; the result is -1 when nothing matches.
            return _items.FindIndex(p => string.Equals(Bare(p.ParameterName), name, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) => _items.Insert(index, (T)value);
        public override void Remove(object value) => _items.Remove(value as T);
        public override void RemoveAt(int index) => _items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => RemoveAt(Checked(parameterName));
        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => _items[Checked(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => _items[index] = (T)value;
        protected override void SetParameter(string parameterName, DbParameter value) => _items[Checked(parameterName)] = (T)value;

        /// <summary>
        /// Name-based access and RemoveAt use this so that a missing name throws
        /// IndexOutOfRangeException instead of passing -1 on to the list.
        /// </summary>
        private int Checked(string parameterName)
        {
            var index = IndexOf(parameterName);
            if (index < 0) throw new IndexOutOfRangeException("No parameter named " + parameterName);
            return index;
        }

        private string Bare(string name) => (name ?? "").TrimStart(_prefixes);
    }
}
