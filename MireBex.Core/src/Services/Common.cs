/*
 * Holds helpers shared by the services: an exception that carries a message key and its arguments,
 * string extensions for trimming and building LIKE patterns, and the promotion service.
 * PromotionService.Save normalizes a promotion's name, amounts, id lists and dates, and checks
 * them against the rules for its kind. It then inserts or updates the promotion in one
 * transaction. A new promotion is placed after every existing one in sort order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using MireBex.Core.Pricing;

namespace MireBex.Core.Services;

/// <summary>Düzeltilebilir, ekranda gösterilen hatalar; mesaj bir anahtardır.</summary>
public class BusinessException : Exception
{
    /// <summary>
    /// Values passed along with the message key, such as the duplicate phone number or member code
    /// raised by MemberService.
    /// </summary>
    public object[] Args { get; }

    public BusinessException(string messageKey, params object[] args) : base(messageKey)
    {
        Args = args;
    }
}

public static class StringExtensions
{
    public static bool IsBlank(this string s) => string.IsNullOrWhiteSpace(s);
    /// <summary>
    /// Returns the trimmed text. Null, empty or whitespace-only input gives null, so optional
    /// fields are stored as null instead of blanks.
    /// </summary>
    public static string NullIfBlank(this string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Escapes the escape character first, then percent and underscore, all with '!', and wraps the
    /// result in wildcards; callers pair it with ESCAPE '!'. Example: " 50%_off " becomes
    /// "%50!%!_off%". Null gives "%%".
    /// </summary>
    public static string ToLikePattern(this string s) =>
        "%" + (s ?? "").Trim().Replace("!", "!!").Replace("%", "!%").Replace("_", "!_") + "%";

    public static bool ContainsIgnoreCase(this string s, string part) =>
        s != null && part != null && s.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

    public static string Truncate(this string s, int max) => s != null && s.Length > max ? s.Substring(0, max) : s;

    /// <summary>Değerlerden biriyle harfe duyarsız birebir eşitlik.</summary>
    public static bool AnyIgnoreCase(this string s, params string[] values) =>
        values.Any(v => string.Equals(s, v, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Kampanyalar (çoklu alım, al-öde, yüzde indirim, tutar eşiği): listeleme, doğrulama ve kayıt.
/// </summary>
public class PromotionService
{
    private readonly Data.Database _db;
    public PromotionService(Data.Database db) => _db = db;

    public List<Models.Promotion> GetAll() => _db.Run(cn => Data.Crud.All<Models.Promotion>(cn, "SortOrder, CreatedAt"));

    public List<Models.Promotion> GetRunning(DateTime now) => GetAll().Where(p => p.IsRunningOn(now)).ToList();

    public void Save(Models.Promotion p)
    {
        p.Name = (p.Name ?? "").Trim();
        if (p.Name.Length == 0)
            throw new BusinessException("Error.NameRequired");
        p.Value = Money.Round(p.Value);
        p.MinAmount = Money.Round(p.MinAmount);
        // Collapsing a blank list to null is what lets the scope check in Validate detect a
        // promotion with no categories and no products.
        p.CategoryIds = Join(p.CategoryIds);
        p.ProductIds = Join(p.ProductIds);
        if (p.StartDate != null) p.StartDate = p.StartDate.Value.Date;
        if (p.EndDate != null) p.EndDate = p.EndDate.Value.Date;
        Validate(p);
        _db.InTransaction((cn, tx) =>
        {
            // A missing row for this Id means a new promotion; the lookup runs in the same
            // transaction as the write.
            if (Data.Crud.Get<Models.Promotion>(cn, p.Id, tx) == null)
            {
                // MAX over an empty table is null, null + 1 stays null, and ?? gives 1. With a
                // current maximum of 4, the new promotion gets 5.
                p.SortOrder = cn.ExecuteScalar<int?>("SELECT MAX(SortOrder) FROM promotions", null, tx) + 1 ?? 1;
                Data.Crud.Insert(cn, p, tx);
            }
            else
                Data.Crud.Update(cn, p, tx);
        });
    }

    /// <summary>Kampanya türüne göre miktar, değer, kapsam ve tarihlerin anlamlı olduğunu
    /// denetler.</summary>
    private static void Validate(Models.Promotion p)
    {
        switch (p.Kind)
        {
            case "multi_buy":
                if (p.Quantity < 2 || p.Value <= 0)
                    throw new BusinessException("Error.PromoMultiBuy");
                break;
            case "buy_get":
                if (p.Quantity < 1 || p.Value <= 0 || p.Value > 100)
                    throw new BusinessException("Error.PromoBuyGet");
                break;
            case "percent_off":
                if (p.Value <= 0 || p.Value > 100)
                    throw new BusinessException("Error.PromoPercent");
                break;
            case "threshold":
                if (p.Value <= 0 || p.MinAmount <= 0)
                    throw new BusinessException("Error.PromoThreshold");
                break;
            default:
                throw new BusinessException("Error.PromoKind");
        }
        // Threshold promotions are exempt from scope. Every other kind needs AppliesToAll or at
        // least one category or product id.
        if (p.Kind != "threshold" && !p.AppliesToAll
            && p.CategoryIds == null && p.ProductIds == null)
            throw new BusinessException("Error.PromoScope");
        if (p.StartDate != null && p.EndDate != null && p.EndDate < p.StartDate)
            throw new BusinessException("Error.PromoDates");
    }

    /// <summary>Virgüllü listeyi kırpar, boş ve yinelenen öğeleri atar; liste boşsa null.</summary>
    private static string Join(string csv)
    {
        // Example: " 3, ,3,5 " becomes "3,5"; null or " , " gives null.
        var items = (csv ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
        return items.Count == 0 ? null : string.Join(",", items);
    }

    public void SetActive(string id, bool active) => _db.Run(cn => cn.Execute(
        "UPDATE promotions SET Active = @active WHERE Id = @id", new { id, active }));

    public void Delete(string id) => _db.Run(cn => Data.Crud.Delete<Models.Promotion>(cn, id));
}
