/*
 * Stores a cart as JSON together with its total, item count and operator name, and hands it back
 * once. Take reads and deletes the row in one transaction, and it returns the cart only when its
 * own delete removed a row.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;
using MireBex.Core.Pricing;

namespace MireBex.Core.Services;

public class HeldOrderService
{
    private readonly Database _db;

    public HeldOrderService(Database db) => _db = db;

    /// <summary>
    /// Sepeti askıya alır. <paramref name="total"/> verilmezse satır toplamlarının toplamı kaydedilir.
    /// </summary>
    public void Hold(Cart cart, User operatorUser, decimal? total = null)
    {
        // A total passed by the caller is stored as given; otherwise the line totals are summed.
        var totals = total ?? cart.Lines.Sum(l => l.LineTotal);
        _db.Run(cn => Crud.Insert(cn, new HeldOrder
        {
            CartJson = cart.ToJson(),
            Total = totals,
            ItemCount = cart.ItemCount,
            OperatorName = operatorUser?.Name
        }));
    }

    public List<HeldOrder> GetAll() => _db.Run(cn => Crud.All<HeldOrder>(cn, "CreatedAt"));

    public int Count() => _db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM held_orders"));

    /// <summary>Askıya alınmış sepeti getirir ve kaydı siler; aynı askılı sepet iki kez
    /// alınamaz.</summary>
    public Cart Take(string id)
    {
        return _db.InTransaction((cn, tx) =>
        {
            var held = Crud.Get<HeldOrder>(cn, id, tx);
            if (held == null) return null;
            // Zero deleted rows means another call removed the row after it was read. This call
            // then gets null, so the cart is handed out only once.
            return cn.Execute("DELETE FROM held_orders WHERE Id = @id", new { id }, tx) == 0
                ? null
                : Cart.FromJson(held.CartJson);
        });
    }

    public void Delete(string id) => _db.Run(cn => Crud.Delete<HeldOrder>(cn, id));
}
