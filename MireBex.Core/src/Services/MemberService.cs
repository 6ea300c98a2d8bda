using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services;

public class MemberStats
{
    public long Total { get; set; }
    public long NewCount { get; set; }
    public double AveragePoints { get; set; }
}

public class MemberService
{
    private readonly Database _db;

    public MemberService(Database db) => _db = db;

    /// <summary>Ad, soyad, telefon, e-posta ve üye numarası üzerinden arama (boşsa tümü).</summary>
    public List<Member> Search(string text, int limit = 1000, int offset = 0)
    {
        // Id is the final sort key so paging stays stable when names repeat.
        var sql = "SELECT * FROM members" + SearchWhere(text)
                  + $" ORDER BY FirstName, LastName, Id LIMIT {System.Math.Max(1, limit)} OFFSET {System.Math.Max(0, offset)}";
        return _db.Run(cn => cn.Query<Member>(sql, new { like = text.ToLikePattern() }).AsList());
    }

    public int Count(string text) => _db.Run(cn =>
        cn.ExecuteScalar<int>("SELECT COUNT(*) FROM members" + SearchWhere(text), new { like = text.ToLikePattern() }));

    /// <summary>Search ile aynı eşleşme kriteri — böylece liste ve sayım her zaman uyumlu kalır.</summary>
    private static string SearchWhere(string text) => text.IsBlank()
        ? ""
        : " WHERE FirstName LIKE @like ESCAPE '!' OR LastName LIKE @like ESCAPE '!' "
          + "OR Phone LIKE @like ESCAPE '!' OR Email LIKE @like ESCAPE '!' OR Code LIKE @like ESCAPE '!'";

    /// <summary>
    /// COALESCE keeps NewCount and AveragePoints at 0 on an empty table instead of null.
    /// </summary>
    public MemberStats Stats(System.DateTime newSince) => _db.Run(cn => cn.QueryFirst<MemberStats>(
        "SELECT COUNT(*) AS Total, COALESCE(SUM(CASE WHEN CreatedAt >= @newSince THEN 1 ELSE 0 END), 0) AS NewCount, " +
        "COALESCE(AVG(Points), 0.0) AS AveragePoints FROM members", new { newSince }));

    public Member Get(string id) => _db.Run(cn => Crud.Get<Member>(cn, id));

    /// <param name="pointsWhenLoaded">Düzenleme başladığındaki puan. Verilirse, girilen değerle bu
    /// puan arasındaki fark veritabanındaki güncel bakiyeye uygulanır; böylece bu sırada kazanılan
    /// puanlar kaybolmaz. <see cref="Member.TotalSpent"/> formdan alınmaz, veritabanındaki değer
    /// korunur.</param>
    public void Save(Member m, decimal? pointsWhenLoaded = null)
    {
        m.FirstName = (m.FirstName ?? "").Trim();
        m.Phone = m.Phone.NullIfBlank();
        m.Code = m.Code.NullIfBlank();
        if (m.FirstName.Length == 0)
            throw new BusinessException("Error.FirstNameRequired");
        // Negative points are clamped to 0 before the delta below is computed.
        if (m.Points < 0)
            m.Points = 0;
        m.UpdatedAt = Clock.Now;
        // The given code is captured so a generated code is recomputed under the lock, not reused
        // from an earlier attempt.
        var givenCode = m.Code;
        // Requested points are captured before the transaction because m.Points is overwritten
        // below.
        var requestedPoints = m.Points;
        _db.InTransaction((cn, tx) =>
        {
            // Kontrol-yaz arasındaki penceredeki aynı numara/telefon yarışları için.
            SalesService.Lock(cn, tx, "members");
            // Phone and code uniqueness are checked under the table lock, so two saves cannot both
            // pass the check.
            if (m.Phone != null && cn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM members WHERE Phone = @Phone AND Id <> @Id", m, tx) > 0)
                throw new BusinessException("Error.PhoneExists", m.Phone);
            // True means the row does not exist yet; the insert path is taken.
            var isNew = Crud.Get<Member>(cn, m.Id, tx) == null;
            m.Code = givenCode ?? NextCode(cn, tx);
            // Girilmiş üye numarası da benzersiz olmalı.
            if (m.Code != null && cn.ExecuteScalar<long>(
                    "SELECT COUNT(*) FROM members WHERE Code = @Code AND Id <> @Id", m, tx) > 0)
                throw new BusinessException("Error.MemberCodeExists", m.Code);
            if (isNew)
            {
                Crud.Insert(cn, m, tx);
                return;
            }
            // Only Points and TotalSpent are read fresh; other fields come from the form.
            var current = cn.QueryFirst<Member>("SELECT Points, TotalSpent FROM members WHERE Id = @Id", m, tx);
            m.TotalSpent = current.TotalSpent;
            if (pointsWhenLoaded != null)
                m.Points = System.Math.Max(0, current.Points + (requestedPoints - pointsWhenLoaded.Value));
            Crud.Update(cn, m, tx);
        });
    }

    public void Delete(string id) => _db.Run(cn => Crud.Delete<Member>(cn, id));

    /// <summary>
    /// Üye numarası: "M" ile başlayan numaralardaki en büyük sayının bir fazlası (en az M10001);
    /// "M"den sonrası sayı olmayan numaralar atlanır.
    /// </summary>
    private static string NextCode(IDbConnection cn, IDbTransaction tx)
    {
        var max = 10000L;
        foreach (var code in cn.Query<string>(
                     "SELECT Code FROM members WHERE Code LIKE 'M%'", transaction: tx))
            if (long.TryParse(code.Substring(1), out var n) && n > max)
                max = n;
        // With no numeric codes this yields M10001.
        return "M" + (max + 1);
    }

    public int Count() => _db.Run(cn => cn.ExecuteScalar<int>("SELECT COUNT(*) FROM members"));
}
