/*
 * Reads, validates, stores, deletes and reorders product categories through the shared Database,
 * and every write runs inside a transaction. The public Save cleans its input and then calls the
 * static Save, which the CSV import also calls inside its own transaction. SortOrder sets the
 * listing order, and Move rewrites it for all rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services
{
    public class CategoryService
    {
        private readonly Database _db;
        public CategoryService(Database db) { _db = db; }

        public List<Category> GetAll(bool activeOnly = false)
        {
            // When activeOnly is false, @active is still passed but never referenced; categories
            // with the same SortOrder are ordered by Name.
            return _db.Run(cn => cn.Query<Category>("SELECT * FROM categories" +
                (activeOnly ? " WHERE Active = @active" : "") + " ORDER BY SortOrder, Name",
                new { active = true }).AsList());
        }

        public void Save(Category category)
        {
            category.Name = (category.Name ?? "").Trim();
            // MinAge is clamped before validation, so 150 becomes 99 and -1 becomes 0.
            category.MinAge = Math.Max(0, Math.Min(99, category.MinAge));
            if (category.Name.Length == 0) throw new BusinessException("Error.NameRequired");
            _db.InTransaction((cn, tx) => Save(cn, tx, category));
        }

        internal static void Save(IDbConnection cn, IDbTransaction tx, Category category)
        {
            if (Crud.Get<Category>(cn, category.Id, tx) == null)
            {
                // A new category goes to the end: with SortOrders 0..4 it gets 5, and on an empty
                // table MAX is null, so it gets 1.
                category.SortOrder = cn.ExecuteScalar<int?>("SELECT MAX(SortOrder) FROM categories", null,
                    tx).GetValueOrDefault() + 1;
                Crud.Insert(cn, category, tx);
            }
            else Crud.Update(cn, category, tx);
        }

        public void Delete(string id)
        {
            _db.InTransaction((cn, tx) =>
            {
                // Products are detached first so that none still points at the removed row.
                cn.Execute("UPDATE products SET CategoryId = NULL WHERE CategoryId = @id", new { id }, tx);
                Crud.Delete<Category>(cn, id, tx);
            });
        }

        /// <summary>Shifts a category up (-1) or down (+1) within the sort order.</summary>
        public void Move(string id, int direction)
        {
            var all = GetAll();
            // Example: for [A,B,C], Move(C,-1) gives index 2 and target 1, which yields [A,C,B];
            // then every row is rewritten with SortOrder 0,1,2, which also closes any gaps.
            int index = all.FindIndex(c => c.Id == id), target = index + direction;
            // An unknown id, or a move past either end, leaves everything unchanged.
            if (index < 0 || target < 0 || target >= all.Count) return;
            var moved = all[index];
            all.RemoveAt(index);
            all.Insert(target, moved);
            _db.InTransaction((cn, tx) =>
            {
                for (int i = 0; i < all.Count; i++)
                    cn.Execute("UPDATE categories SET SortOrder = @i WHERE Id = @Id", new { i, all[i].Id }, tx);
            });
        }
    }
}
