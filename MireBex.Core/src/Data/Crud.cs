/*
 * Maps an attributed class to table SQL and runs it through Dapper extension methods on
 * IDbConnection. GetMap reflects over a type on first use and keeps its table name, column list
 * and INSERT/UPDATE text in a concurrent cache shared by all callers. Every public method goes
 * through GetMap, so a class without [Table] fails on first use with InvalidOperationException.
 * All checks caller ORDER BY text against the cached columns before appending it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Dapper;

namespace MireBex.Core.Data
{
    /// <summary>
    /// Required on every mapped class; Name is used verbatim as the table name in all generated
    /// SQL.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public TableAttribute(string name) => Name = name;
        public string Name { get; }
    }

    /// <summary>
    /// Marks a read-write property to leave out of the column list, the INSERT and the UPDATE.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NotMappedAttribute : Attribute { }

    /// <summary>
    /// SQL for a POCO, built once per type from reflection and cached.
    /// Names here are code constants ([Table], [NotMapped], public properties),
    /// never user input, so they are safe to concatenate into SQL.
    /// </summary>
    public static class Crud
    {
        private static readonly ConcurrentDictionary<Type, Map> Maps = new ConcurrentDictionary<Type, Map>();

        private class Map
        {
            public string Table;
            public string[] Columns;     // all mapped properties, Id included
            public string Insert;        // every column, Id included
            public string Update;        // by Id
        }

        private static Map GetMap(Type type) => Maps.GetOrAdd(type, t =>
        {
            var table = t.GetCustomAttribute<TableAttribute>()?.Name
                ?? throw new InvalidOperationException(t.Name + " has no [Table] attribute.");
            // Only public instance properties with both a getter and a setter become columns, in
            // reflection order; e.g. Id, Name, Price on [Table("items")] give INSERT INTO items
            // (Id, Name, Price) VALUES (@Id, @Name, @Price).
            var columns = t.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<NotMappedAttribute>() == null)
                .Select(p => p.Name)
                .ToArray();
            // The SET list drops the property named exactly "Id" (case-sensitive), which keys the
            // WHERE instead: UPDATE items SET Name = @Name, Price = @Price WHERE Id = @Id.
            var without = columns.Where(c => c != "Id").ToArray();
            return new Map
            {
                Table = table,
                Columns = columns,
                Insert = $"INSERT INTO {table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", columns.Select(c => "@" + c))})",
                Update = $"UPDATE {table} SET {string.Join(", ", without.Select(c => c + " = @" + c))} WHERE Id = @Id",
            };
        });

        public static string TableOf<T>() => GetMap(typeof(T)).Table;

        public static void Insert<T>(this IDbConnection cn, T entity, IDbTransaction tx = null)
            => cn.Execute(GetMap(typeof(T)).Insert, entity, tx);

        /// <summary>
        /// Dapper runs the single INSERT once per element when the parameter is a sequence.
        /// </summary>
        public static void InsertMany<T>(this IDbConnection cn, IEnumerable<T> entities, IDbTransaction tx = null)
            => cn.Execute(GetMap(typeof(T)).Insert, entities, tx);

        /// <summary>
        /// Returns the affected row count, which is 0 when no row has that Id.
        /// </summary>
        public static int Update<T>(this IDbConnection cn, T entity, IDbTransaction tx = null)
            => cn.Execute(GetMap(typeof(T)).Update, entity, tx);

        public static int Delete<T>(this IDbConnection cn, string id, IDbTransaction tx = null)
            => cn.Execute($"DELETE FROM {GetMap(typeof(T)).Table} WHERE Id = @id", new { id }, tx);

        /// <summary>
        /// Yields default(T), null for classes, when no row matches; SELECT * relies on Dapper
        /// matching result columns to property names.
        /// </summary>
        public static T Get<T>(this IDbConnection cn, string id, IDbTransaction tx = null)
            => cn.QueryFirstOrDefault<T>($"SELECT * FROM {GetMap(typeof(T)).Table} WHERE Id = @id", new { id }, tx);

        public static List<T> All<T>(this IDbConnection cn, string orderBy = null)
        {
            var map = GetMap(typeof(T));
            return cn.Query<T>($"SELECT * FROM {map.Table}" + OrderByClause(map, orderBy)).AsList();
        }

        /// <summary>Accepts only mapped columns, each optionally followed by ASC or DESC.</summary>
        private static string OrderByClause(Map map, string orderBy)
        {
            if (orderBy == null) return "";
            // Each comma-separated item must be a mapped column (case-insensitive) plus at most
            // one ASC or DESC; an empty string or a trailing comma yields an empty item and
            // throws. E.g. "Name desc, Price" passes and returns " ORDER BY Name desc, Price".
            foreach (var part in orderBy.Split(','))
            {
                var words = part.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                var ok = words.Length >= 1 && words.Length <= 2
                    && map.Columns.Contains(words[0], StringComparer.OrdinalIgnoreCase)
                    && (words.Length == 1
                        || string.Equals(words[1], "ASC", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(words[1], "DESC", StringComparison.OrdinalIgnoreCase));
                if (!ok) throw new ArgumentException("Invalid ORDER BY item: " + part.Trim(), nameof(orderBy));
            }
            return " ORDER BY " + orderBy;
        }
    }
}
