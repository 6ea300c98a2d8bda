/*
 * Queries and maintains the products table through the shared Database, joining the category name
 * and minimum age into every full product read. Lists, counts and stock statistics share one WHERE
 * builder and one parameter object, so a filter added there applies to all of them. The static
 * Save cleans fields, rejects duplicate barcodes or codes, and keeps the stored Stock and
 * SaleCount on update. The CSV import calls it once per row inside a single transaction, and CSV
 * export and import share the column list in CsvColumns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;
using MireBex.Core.Pricing;

namespace MireBex.Core.Services
{
    /// <summary>Ürün sorgulama/kaydetme (products)</summary>
    public class ProductService
    {
        private readonly Database _db;
        public ProductService(Database db) { _db = db; }

        /// <summary>
        /// The LEFT JOIN keeps products without a category, and COALESCE gives them a
        /// CategoryMinAge of 0 instead of null.
        /// </summary>
        private const string SelectWithCategory =
            "SELECT p.*, c.Name AS CategoryName, "
            + "COALESCE(c.MinAge, 0) AS CategoryMinAge "
            + "FROM products p LEFT JOIN categories c ON c.Id = p.CategoryId";

        public List<Product> Find(ProductQuery q)
        {
            // p.Id breaks ties between products with the same name, so pages keep a fixed order.
            var sql = SelectWithCategory + " WHERE " + WhereOf(q) + " ORDER BY p.Name, p.Id";
            // Example: Limit 50 with Offset -10 appends "LIMIT 50 OFFSET 0"; Limit 0 returns every
            // matching row.
            if (q.Limit > 0) sql += " LIMIT " + q.Limit + " OFFSET " + Math.Max(0, q.Offset);
            return _db.Run(cn => cn.Query<Product>(sql, ParamsOf(q)).AsList());
        }

        public int Count(ProductQuery q)
        {
            // Omits the category join because WhereOf refers only to p columns, and ignores Limit
            // and Offset, so it returns the full total for paging.
            return _db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM products p WHERE " + WhereOf(q), ParamsOf(q)));
        }

        /// <summary>
        /// Envanter ekranındaki istatistik kartları. Daraltıcılar filtrelerle aynı; ama "düşük/tükenen"
        /// filtreleri kartlara uygulanmaz.
        /// </summary>
        public StockStats StockStats(ProductQuery q, decimal lowStockThreshold)
        {
            // Copies only the search, category and active filters, so LowStockOnly and
            // OutOfStockOnly never narrow the cards, and then adds the tracked-inventory condition
            // itself.
            var where = WhereOf(new ProductQuery { Search = q.Search, CategoryId = q.CategoryId, ActiveOnly = q.ActiveOnly })
                        + " AND p.TrackInventory = @active";
            // Example with threshold 5: stock 3 or 5 counts as Low, 0 or -2 counts as OutOfStock,
            // and stock 8 at cost 2 adds 16 to StockValue. Low and OutOfStock never overlap, and
            // COALESCE keeps each sum at 0 when no rows match.
            var s = _db.Run(cn => cn.QueryFirst<StockStats>(
                "SELECT COUNT(*) AS Tracked, "
                + "COALESCE(SUM(CASE WHEN p.Stock > 0 AND p.Stock <= @threshold THEN 1 ELSE 0 END), 0) AS Low, "
                + "COALESCE(SUM(CASE WHEN p.Stock <= 0 THEN 1 ELSE 0 END), 0) AS OutOfStock, "
                // Negatif stok değerden düşmez.
                + "COALESCE(SUM(CASE WHEN p.Stock > 0 THEN p.Stock * p.CostPrice ELSE 0 END), 0) AS StockValue "
                + "FROM products p WHERE " + where,
                new { like = q.Search.ToLikePattern(), q.CategoryId, active = true, threshold = lowStockThreshold }));
            // The value is rounded once, after the sum.
            s.StockValue = Money.Round(s.StockValue);
            return s;
        }

        private static string WhereOf(ProductQuery q)
        {
            // Starting from "1 = 1" lets every condition be appended with AND, and leaves a valid
            // clause when no filter applies.
            var where = "1 = 1";
            // All three columns share the single @like pattern, which is read with '!' as the
            // escape character.
            if (!q.Search.IsBlank()) where += " AND (p.Name LIKE @like ESCAPE '!' OR p.Code LIKE @like ESCAPE '!' OR p.Barcode LIKE @like ESCAPE '!')";
            if (!q.CategoryId.IsBlank()) where += " AND p.CategoryId = @CategoryId";
            if (q.ActiveOnly) where += " AND p.Active = @active";
            // Both stock filters also require TrackInventory, so untracked products never appear
            // as low or out of stock; if both flags are set, the conditions are combined with AND.
            if (q.LowStockOnly) where += " AND p.TrackInventory = @active AND p.Stock <= @LowStockThreshold";
            if (q.OutOfStockOnly) where += " AND p.TrackInventory = @active AND p.Stock <= 0";
            return where;
        }

        /// <summary>
        /// One parameter object serves every WHERE variant, including values for clauses that were
        /// not appended.
        /// </summary>
        private static object ParamsOf(ProductQuery q) => new
        {
            like = q.Search.ToLikePattern(), q.CategoryId, active = true, q.LowStockThreshold,
        };

        /// <summary>
        /// Returns null when no product has this id.
        /// </summary>
        public Product Get(string id) => _db.Run(cn =>
            cn.QueryFirstOrDefault<Product>(
                SelectWithCategory + " WHERE p.Id = @id", new { id }));

        public List<Product> GetMany(IEnumerable<string> ids)
        {
            // Blank ids are dropped and duplicates collapsed before any query; a null or empty
            // input returns an empty list without touching the database.
            var list = (ids ?? Enumerable.Empty<string>()).Where(id => !id.IsBlank()).Distinct().ToList();
            var result = new List<Product>();
            if (list.Count == 0) return result;
            _db.Run(cn =>
            {
                // Parametre sayısını SQLite'ın sınırının altında tut.
                for (var i = 0; i < list.Count; i += 500)
                {
                    // Example: 1,200 ids run three queries of 500, 500 and 200. There is no ORDER
                    // BY, and unknown ids return no row, so the result can differ from the input
                    // in order and count.
                    result.AddRange(cn.Query<Product>(
                        SelectWithCategory + " WHERE p.Id IN @ids", new { ids = list.Skip(i).Take(500).ToList() }));
                }
            });
            return result;
        }

        /// <summary>
        /// Tartı etiketindeki PLU'dan ürünü bulur (tartı mağazaları). Tüm adaylar çekilip
        /// ScaleBarcode.Matches ile asıl eşleşen aranır.
        /// </summary>
        public Product FindByScaleLabel(ScaleBarcodeResult label)
        {
            if (label == null) return null;
            // Example: ItemCode "00123" gives the PLU "123".
            var plu = label.ItemCode.TrimStart('0');
            // Candidates are active products whose barcode equals the stem or the stem minus its
            // first two characters, or whose code ends with the PLU, so "%123" also matches
            // "4123". ScaleBarcode.Matches then picks the first real match, and null is returned
            // if none matches.
            var candidates = _db.Run(cn => cn.Query<Product>(
                SelectWithCategory + " WHERE p.Active = @active "
                + "AND (p.Barcode = @stem OR p.Barcode = @short OR p.Code LIKE @like)",
                new { active = true, stem = label.BarcodeStem, @short = label.BarcodeStem.Substring(2), like = "%" + plu }).AsList());
            return candidates.FirstOrDefault(p => ScaleBarcode.Matches(p, label));
        }

        public Product FindByScan(string code, bool includeInactive = false)
        {
            // Null or whitespace-only input returns null without a query.
            code = code == null ? "" : code.Trim();
            if (code.Length == 0) return null;
            // Barkod eşleşmesi Code eşleşmesinden önce gelir.
            string activeFilter = includeInactive ? "" : "p.Active = @active AND ";
            // Example: if product A has Barcode "123" and product B has Code "123", scanning "123"
            // returns A. With includeInactive the active condition is left out and @active goes
            // unused.
            return _db.Run(cn => cn.QueryFirstOrDefault<Product>(
                SelectWithCategory + " WHERE " + activeFilter + "(p.Barcode = @code OR p.Code = @code) " +
                "ORDER BY CASE WHEN p.Barcode = @code THEN 0 ELSE 1 END LIMIT 1",
                new { code, active = true }));
        }

        /// <summary>
        /// This public entry opens its own transaction; ImportRow calls the static Save inside the
        /// import transaction instead.
        /// </summary>
        public void Save(Product p) => _db.InTransaction((cn, tx) => Save(cn, tx, p));

        private static void Save(IDbConnection cn, IDbTransaction tx, Product p)
        {
            p.Name = (p.Name ?? "").Trim();
            // After NullIfBlank, a null Barcode or Code skips its duplicate check and, if both are
            // null, the lock below.
            p.Barcode = p.Barcode.NullIfBlank();
            p.Code = p.Code.NullIfBlank();
            p.CategoryId = p.CategoryId.NullIfBlank();
            p.TaxRateIds = p.TaxRateIds.NullIfBlank();
            p.MinAge = Math.Max(0, Math.Min(99, p.MinAge));
            if (p.Name.Length == 0) throw new BusinessException("Error.NameRequired");
            // The checks run on the raw values, before rounding.
            if (p.Price < 0 || p.CostPrice < 0 || p.DepositAmount < 0) throw new BusinessException("Error.InvalidPrice");
            p.Price = Money.Round(p.Price);
            p.DepositAmount = Money.Round(p.DepositAmount);
            p.CostPrice = Money.Round(p.CostPrice);
            // UpdatedAt is stamped on inserts as well as on updates.
            p.UpdatedAt = Clock.Now;

            // The lock is taken before the duplicate counts, so both checks and the write happen
            // after it.
            if (p.Barcode != null || p.Code != null) SalesService.Lock(cn, tx, "products");
            // Id <> @Id excludes the product's own row, so saving a product again with its
            // unchanged barcode or code passes.
            if (p.Barcode != null && cn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM products WHERE Barcode = @Barcode AND Id <> @Id", p, tx) > 0)
                throw new BusinessException("Error.BarcodeExists", p.Barcode);
            // PLU çakışması.
            if (p.Code != null && cn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM products WHERE Code = @Code AND Id <> @Id", p, tx) > 0)
                throw new BusinessException("Error.CodeExists", p.Code);

            // Only Stock and SaleCount are read. A null result means the Id is not stored yet, and
            // the new row is then inserted with the Stock and SaleCount the caller set.
            var existing = cn.QueryFirstOrDefault<Product>("SELECT Stock, SaleCount FROM products WHERE Id = @Id", p, tx);
            if (existing == null)
            {
                Crud.Insert(cn, p, tx);
            }
            else
            {
                // Bilerek yok: SaleCount satış/iade akışına, Stock InventoryService'e aittir — yoksa yarışan satışın eklediği sayı ezilirdi.
                p.Stock = existing.Stock;
                p.SaleCount = existing.SaleCount;
                Crud.Update(cn, p, tx);
            }
        }

        /// <summary>
        /// Writes directly, without the validation in Save, and changes no other column.
        /// </summary>
        public void SetActive(string id, bool active) => _db.Run(cn =>
            cn.Execute("UPDATE products SET Active = @active, UpdatedAt = @now WHERE Id = @id",
                new { id, active, now = Clock.Now }));

        /// <summary>
        /// Removes only the product row, outside any transaction.
        /// </summary>
        public void Delete(string id) => _db.Run(cn => Crud.Delete<Product>(cn, id));

        /// <summary>
        /// Counts every product with no filter, unlike Count(ProductQuery).
        /// </summary>
        public int Count() => _db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM products"));

        /// <summary>POS'taki depozito butonları için aktif ürünlerin kullandığı ayrı tutar listesi (sıralı).</summary>
        public List<decimal> DepositAmounts() => _db.Run(cn => cn.Query<decimal>(
            "SELECT DISTINCT DepositAmount FROM products WHERE Active = @t AND DepositAmount > 0",
            new { t = true })).Select(a => Money.Round(a)).Distinct().OrderBy(a => a).ToList();

        // ---------------------------------------------------------------- Import / Export (CSV)

        /// <summary>Vergi oranları ";" ile ayrılmış oran listesi olarak yazılır/okunur (ör. "0;1;10").</summary>
        private static string TaxRatesText(Product p, IList<TaxRate> rates)
        {
            // Returns empty text when the product has no ids or no rate list was given.
            if (p.TaxRateIds.IsBlank() || rates == null) return "";
            var ids = p.TaxRateIds.Split(',');
            // Output follows the order of the rate list, not of TaxRateIds, and drops ids without
            // a matching rate; e.g. ids "b,a" with rates a=0 and b=10 give "0;10".
            return string.Join(";", rates.Where(r => ids.Contains(r.Id)).Select(r => Csv.Num(r.Rate)));
        }

        private static string TaxRateIdsOf(string text, IList<TaxRate> rates)
        {
            if (text.IsBlank()) return null;
            var ids = new List<string>();
            // ";" asıl ayırıcı; "|" de kabul edilir.
            foreach (var part in text.Split(new[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A trailing percent sign is allowed, so "10%" and "10" both parse to 10.
                var r = Csv.ParseDecimal(part.Trim().TrimEnd('%'));
                // Rates are matched by exact decimal equality; an unknown rate, or any rate when
                // no list was given, fails the row with a BusinessException.
                var match = rates == null ? null : rates.FirstOrDefault(x => x.Rate == r);
                if (match == null) throw new BusinessException("Error.CsvUnknownTaxRate", part.Trim());
                // A repeated rate such as "10;10" adds its id only once.
                if (!ids.Contains(match.Id)) ids.Add(match.Id);
            }
            // Varsayılan oranlarla aynı kümeyse hiç yazma: sonradan eklenen oranlar bu ürüne sessizce sızmamalı.
            var defaults = rates.Where(r => r.IsDefault).Select(r => r.Id).ToList();
            // Compares the sets without regard to order: with defaults {a,b}, "10;0" maps to {b,a}
            // and returns null, while "10" alone returns "b".
            bool sameAsDefaults = ids.Count == defaults.Count && ids.All(defaults.Contains);
            return sameAsDefaults ? null : string.Join(",", ids);
        }

        public string ExportCsv(string categoryId = null, IList<TaxRate> taxRates = null)
        {
            // No Active filter and no Limit are set, so inactive products are exported too, in
            // Find's name order.
            var rows = Find(new ProductQuery { CategoryId = categoryId });
            var lines = new List<string> { string.Join(",", CsvColumns) };
            // Values must stay in CsvColumns order, because the header line is written from that
            // array.
            lines.AddRange(rows.Select(p => Csv.Join(
                p.Name, p.Code, p.Barcode, Csv.Num(p.Price), Csv.Num(p.CostPrice), Csv.Num(p.Stock),
                p.CategoryName, p.Unit,
                p.TaxExempt ? "true" : "false", TaxRatesText(p, taxRates),
                p.TrackInventory ? "true" : "false", p.Active ? "true" : "false",
                p.MinAge.ToString(),
                p.Favorite ? "true" : "false", p.SoldByWeight ? "true" : "false",
                Csv.Num(p.DepositAmount))));
            // Lines end with CRLF, and a line break follows the last row.
            return string.Join("\r\n", lines) + "\r\n";
        }

        /// <summary>
        /// Import matches these names without regard to case, because both the header cells and the
        /// looked-up names are lowercased.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        { "name", "code", "barcode", "price", "costPrice", "stock", "category", "unit", "taxExempt",
          "taxRates", "trackInventory", "active", "minAge", "favorite", "soldByWeight", "deposit" };

        /// <summary>
        /// CSV içeri aktarma. Kısmi başarı küçük firmalarda gerçek ihtiyaç: bir hatalı satır
        /// 400 ürünü iptal etmemeli. Her satır SAVEPOINT içinde: hatalı satır yalnız kendini geri alır,
        /// hata dosyadaki satır numarasıyla (başlık 1. satır) kaydedilir.
        /// </summary>
        public ImportResult ImportCsv(string csvText, bool updateExisting, InventoryService inventory,
                                      User operatorUser, IList<TaxRate> taxRates = null)
        {
            var result = new ImportResult();
            var table = Csv.Parse(csvText);
            // Empty input returns a result with every count at zero.
            if (table.Count == 0) return result;
            var header = table[0].Select(h => h.Trim().ToLowerInvariant()).ToList();
            int Idx(string name) => header.IndexOf(name.ToLowerInvariant());
            // A file without a name column is rejected as a whole, before any transaction starts.
            if (Idx("name") < 0) throw new BusinessException("Error.CsvMissingName");

            // Kategori önbelleği satır içinde yeniden okunmasın: var olmayan "Gıda" 400 satırda
            // dörtyüz kez sorgu demekti. Önbellek transaction'ın GÖRDÜĞÜ veri için; geri alınan satırın
            // girdisi çağıranda silinir.
            // Names that differ only in case are one category: the first one found.
            static Dictionary<string, Category> ByName(IEnumerable<Category> all) => all
                .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var categories = ByName(new CategoryService(_db).GetAll(false));

            _db.InTransaction((cn, tx) =>
            {
                // The counters and category cache are reset inside the lambda, so each run starts
                // from zero counts and from the categories seen through its own transaction.
                result = new ImportResult();
                categories = ByName(cn.Query<Category>("SELECT * FROM categories", transaction: tx));
                for (int r = 1; r < table.Count; r++)
                {
                    var row = table[r];
                    // Rows where every cell is blank are skipped and not counted in Total.
                    if (row.All(string.IsNullOrWhiteSpace)) continue;
                    result.Total++;
                    string newCategory = null;
                    // The savepoint is released on success or skip, and rolled back then released
                    // on failure, so the same name can be reused for the next row.
                    cn.Execute("SAVEPOINT import_row", transaction: tx);
                    try
                    {
                        if (!ImportRow(cn, tx, header, row, categories, updateExisting, taxRates, operatorUser,
                                       out bool created, out newCategory))
                        {
                            result.Skipped++;
                            cn.Execute("RELEASE SAVEPOINT import_row", transaction: tx);
                            continue;
                        }
                        if (created) result.Created++; else result.Updated++;
                        cn.Execute("RELEASE SAVEPOINT import_row", transaction: tx);
                    }
                    catch (Exception ex) when (!Database.IsRetryable(ex))
                    {
                        cn.Execute("ROLLBACK TO SAVEPOINT import_row", transaction: tx);
                        cn.Execute("RELEASE SAVEPOINT import_row", transaction: tx);
                        // The rolled-back row's new category no longer exists, so its cache entry
                        // is removed; otherwise a later row could link a product to a missing
                        // category id.
                        if (newCategory != null) categories.Remove(newCategory);
                        result.Failed++;
                        // r + 1 turns the table index into the file row number: the third data
                        // row, at index 3, is reported as row 4.
                        result.Errors.Add(new ImportRowError { Row = r + 1, Error = ex });
                    }
                }
            });

            return result;
        }

        /// <summary>Satırı işler; created=true yeni ürün. updateExisting=false ve barkod/kod eşleşirse satır atlanır (false döner).</summary>
        private static bool ImportRow(IDbConnection cn, IDbTransaction tx, List<string> header, List<string> row,
                                      Dictionary<string, Category> categories, bool updateExisting,
                                      IList<TaxRate> taxRates, User operatorUser,
                                      out bool created, out string newCategory)
        {
            created = false;
            newCategory = null;
            // Returns null when the column is missing or the row is shorter than the header; a
            // present but empty cell gives "" instead of null.
            string CellAt(string name)
            {
                int i = header.IndexOf(name.ToLowerInvariant());
                return i < 0 || i >= row.Count ? null : row[i].Trim();
            }
            var name = CellAt("name");
            var barcode = CellAt("barcode").NullIfBlank();
            var code = CellAt("code").NullIfBlank();
            // Barcode is looked up first and code second, so a barcode match wins even when the
            // code belongs to another product.
            Product existing =
                (barcode != null ? cn.QueryFirstOrDefault<Product>("SELECT * FROM products WHERE Barcode = @barcode", new { barcode }, tx) : null)
                ?? (code != null ? cn.QueryFirstOrDefault<Product>("SELECT * FROM products WHERE Code = @code", new { code }, tx) : null);

            if (existing != null && !updateExisting) return false;

            // An existing product is loaded with every column, so fields that are absent from the
            // file keep their stored values.
            var p = existing ?? new Product();
            // A blank name never overwrites a stored name.
            if (!name.IsBlank()) p.Name = name;
            // A present but empty barcode or code cell clears the field, because NullIfBlank
            // returned null above.
            if (CellAt("barcode") != null) p.Barcode = barcode;
            if (CellAt("code") != null) p.Code = code;
            if (CellAt("taxRates") != null) p.TaxRateIds = TaxRateIdsOf(CellAt("taxRates"), taxRates);
            if (CellAt("price") != null) p.Price = Csv.ParseDecimal(CellAt("price"));
            if (CellAt("costPrice") != null) p.CostPrice = Csv.ParseDecimal(CellAt("costPrice"));
            if (CellAt("unit") != null) p.Unit = CellAt("unit").NullIfBlank();
            if (CellAt("taxExempt") != null) p.TaxExempt = Csv.ParseBool(CellAt("taxExempt"), false);
            if (CellAt("trackInventory") != null) p.TrackInventory = Csv.ParseBool(CellAt("trackInventory"), true);
            if (CellAt("active") != null) p.Active = Csv.ParseBool(CellAt("active"), true);
            // minAge and deposit use IsBlank, so an empty cell leaves them unchanged. The cast
            // truncates, e.g. "17.9" becomes 17, and Save clamps the result later.
            if (!CellAt("minAge").IsBlank()) p.MinAge = (int)Csv.ParseDecimal(CellAt("minAge"));
            if (CellAt("favorite") != null) p.Favorite = Csv.ParseBool(CellAt("favorite"), false);
            if (!CellAt("deposit").IsBlank()) p.DepositAmount = Csv.ParseDecimal(CellAt("deposit"));
            if (CellAt("soldByWeight") != null) p.SoldByWeight = Csv.ParseBool(CellAt("soldByWeight"), false);

            var catName = CellAt("category").NullIfBlank();
            if (catName != null)
            {
                // The cache compares names without case, so "fruit" reuses an existing "Fruit".
                if (!categories.TryGetValue(catName, out var cat))
                {
                    cat = new Category { Name = catName };
                    // The new category is saved on the import's connection and transaction, so it
                    // takes the next SortOrder and is undone along with the row on rollback.
                    CategoryService.Save(cn, tx, cat);
                    categories[catName] = cat;
                    newCategory = catName;   // satır geri alınırsa önbellekten çıkar
                }
                p.CategoryId = cat.Id;
            }

            // Stock is set only after Save, because Save restores the stored Stock on update and
            // SetStock needs the product's Id.
            Save(cn, tx, p);

            var stockStr = CellAt("stock");
            if (!stockStr.IsBlank())
                InventoryService.SetStock(cn, tx, p.Id, Csv.ParseDecimal(stockStr), "count", "CSV import", operatorUser);
            created = existing == null;
            return true;
        }

        public class ImportResult
        {
            /// <summary>
            /// For each counted row exactly one of Created, Updated, Skipped or Failed is
            /// incremented.
            /// </summary>
            public int Total, Created, Updated, Skipped, Failed;
            public List<ImportRowError> Errors = new List<ImportRowError>();
        }

        public class ImportRowError
        {
            /// <summary>
            /// A 1-based file row, with the header as row 1.
            /// </summary>
            public int Row { get; set; }
            public Exception Error { get; set; }
            public override string ToString() => "Row " + Row + ": " + Error.Message;
        }

    }
}
