/*
 * Changes product stock, records each change as an inventory log row, and pages and counts those
 * logs with shared filters. The public Adjust and SetStock each open a transaction and delegate to
 * internal static versions that take an existing connection and transaction. Callers already
 * inside a transaction can therefore move stock as part of a larger write. SetStock turns a target
 * stock into a delta and goes through Adjust, so both paths write the log the same way.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services;

/// <summary>
/// Stok hareketleri. Her düzeltme bir <see cref="InventoryLog"/> kaydı düşer.
/// </summary>
public class InventoryService
{
    private readonly Database _db;

    public InventoryService(Database db) => _db = db;

    /// <summary>Stoğu verilen miktar kadar artırır (negatif değer azaltır).</summary>
    public Product Adjust(string productId, decimal delta, string source, string notes, User operatorUser)
    {
        // A zero change is refused here. SetStock with an unchanged value instead returns the
        // product without writing a log.
        if (delta == 0)
            throw new BusinessException("Error.QuantityPositive");
        return _db.InTransaction((cn, tx) =>
            Adjust(cn, tx, productId, delta, source, notes, null, operatorUser));
    }

    public Product SetStock(string productId, decimal newStock, string source, string notes, User operatorUser)
    {
        return _db.InTransaction((cn, tx) => SetStock(cn, tx, productId, newStock, source, notes, operatorUser));
    }

    /// <summary>Mevcut işlem içinde stoğu yeni değere çeker; aradaki farkı hareket olarak düşer.</summary>
    internal static Product SetStock(
        IDbConnection cn, IDbTransaction tx, string productId, decimal newStock, string source, string notes, User operatorUser)
    {
        // Mevcut değeri kilit altında okumak için sıfır farklı artırımı kullan.
        cn.Execute("UPDATE products SET Stock = Stock WHERE Id = @productId", new { productId }, tx);
        var current = Crud.Get<Product>(cn, productId, tx) ?? throw new BusinessException("Error.ProductNotFound");
        // Example: a stock of 12 and a newStock of 10 give a delta of -2, which Adjust applies and
        // logs.
        var delta = newStock - current.Stock;
        if (delta == 0)
            return current;
        return Adjust(cn, tx, productId, delta, source, notes, null, operatorUser);
    }

    /// <summary>
    /// ROUND(Stock + delta, 3): ondalıklı miktarlarda art arda yapılan eklemelerde birikebilecek
    /// küçük farkları üç haneye yuvarlayarak temizler.
    /// </summary>
    internal static Product Adjust(
        IDbConnection cn, IDbTransaction tx, string productId, decimal delta, string source, string notes, string saleId,
        User operatorUser, decimal sold = 0)
    {
        var changed = cn.Execute(
            "UPDATE products SET Stock = ROUND(Stock + @delta, 3), SaleCount = SaleCount + @sold, " +
            "UpdatedAt = @now WHERE Id = @productId",
            new { delta, sold, productId, now = Clock.Now }, tx);
        // No row matched, so nothing is logged and null goes back to the caller.
        if (changed == 0)
            return null; // ürün bu sırada silinmiş
        var p = Crud.Get<Product>(cn, productId, tx);
        // The previous stock is derived from the stored, rounded value. For example, a stock of
        // 5.25 after a delta of -0.75 gives a previous stock of 6.00.
        var prev = p.Stock - delta;
        Crud.Insert(cn, new InventoryLog
        {
            ProductId = p.Id,
            ProductName = p.Name,
            Quantity = delta,
            PreviousStock = prev,
            CurrentStock = p.Stock,
            Source = source,
            Notes = notes.NullIfBlank(),
            SaleId = saleId,
            OperatorId = operatorUser?.Id,
            OperatorName = operatorUser?.Name
        }, tx);
        return p;
    }

    public List<InventoryLog> GetLogs(InventoryLogQuery q)
    {
        // Limit and Offset are clamped before they go into the SQL text. A Limit of 0 becomes 1
        // and an Offset of -5 becomes 0.
        var sql = "SELECT * FROM inventory_logs WHERE " + LogWhere(q)
                  + $" ORDER BY CreatedAt DESC LIMIT {Math.Max(1, q.Limit)} OFFSET {Math.Max(0, q.Offset)}";
        return _db.Run(cn => cn.Query<InventoryLog>(sql, LogParams(q)).AsList());
    }

    /// <summary>
    /// Uses the same WHERE text and parameters as GetLogs, so the count matches the pages.
    /// </summary>
    public int CountLogs(InventoryLogQuery q) =>
        _db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM inventory_logs WHERE " + LogWhere(q), LogParams(q)));

    private static string LogWhere(InventoryLogQuery q)
    {
        // The always-true start lets each filter be appended with AND. With no filters, every log
        // matches.
        var sql = "1 = 1";
        if (!q.Search.IsBlank()) sql += " AND (ProductName LIKE @like ESCAPE '!' OR Notes LIKE @like ESCAPE '!')";
        if (!q.ProductId.IsBlank()) sql += " AND ProductId = @ProductId";
        // From is inclusive and To is exclusive.
        if (q.From != null) sql += " AND CreatedAt >= @From";
        if (q.To != null) sql += " AND CreatedAt < @To";
        return sql;
    }

    private static object LogParams(InventoryLogQuery q) =>
        new { like = q.Search.ToLikePattern(), q.ProductId, q.From, q.To };

    /// <summary>
    /// A single parameter t set to true serves both flag columns. Products at or below the
    /// threshold count as low.
    /// </summary>
    public int CountLowStock(decimal threshold) => _db.Run(cn =>
        cn.ExecuteScalar<int>("SELECT COUNT(*) FROM products WHERE Active = @t AND TrackInventory = @t " +
                              "AND Stock <= @threshold", new { t = true, threshold }));
}
