/*
 * Reads and writes JSON values by key in the settings table, and caches the store settings object.
 * Store loads and normalizes that object on first use and keeps it until Reload clears the cache.
 * SaveStore normalizes the settings, writes them, replaces the cache with the saved instance and
 * raises StoreSettingsChanged.
 */
using System;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services;

/// <summary>Key-value ayar tablosu; mağaza ayarları değişince bildirim verir.</summary>
public class SettingsService
{
    private readonly Database _db;
    private StoreSettings _store;

    public SettingsService(Database db) => _db = db;

    public event EventHandler StoreSettingsChanged;

    public T Get<T>(string key) where T : class
    {
        var json = _db.Run(cn => cn.QueryFirstOrDefault<string>(
            "SELECT SettingValue FROM settings WHERE SettingKey = @key", new { key }));
        if (json == null)
            return null;
        // Unreadable JSON is treated like a missing key, so Store falls back to new default
        // settings.
        try { return Json.Deserialize<T>(json); }
        catch (Exception) { return null; }
    }

    public void Set<T>(string key, T value)
    {
        var json = Json.Serialize(value);
        _db.InTransaction((cn, tx) =>
        {
            var updated = cn.Execute("UPDATE settings SET SettingValue = @json WHERE SettingKey = @key",
                new { key, json }, tx);
            if (updated == 0)
            {
                // Anahtar bu arada başka biri tarafından eklendiyse ekleme düşer; o durumda
                // güncelleme yeniden denenir.
                try
                {
                    cn.Execute("INSERT INTO settings (SettingKey, SettingValue) VALUES (@key, @json)",
                        new { key, json }, tx);
                }
                catch (System.Data.Common.DbException ex) when (!Database.IsRetryable(ex))
                {
                    // The insert failed with a non-retryable error, which is taken to mean the row
                    // now exists. The update is repeated, and the original error is rethrown only
                    // if the update still touches no row.
                    var fixedUp = cn.Execute("UPDATE settings SET SettingValue = @json WHERE SettingKey = @key",
                        new { key, json }, tx);
                    if (fixedUp == 0)
                        throw; // satır hâlâ yoksa gerçek bir hata
                }
            }
        });
    }

    public StoreSettings Store
    {
        get
        {
            // Later reads return the same cached instance until Reload or SaveStore replaces it.
            if (_store != null)
                return _store;
            _store = Get<StoreSettings>("store") ?? new StoreSettings();
            _store.NormalizeTaxRates();
            return _store;
        }
    }

    /// <summary>
    /// The next read of Store goes back to the database.
    /// </summary>
    public void Reload() => _store = null;

    public void SaveStore(StoreSettings settings)
    {
        settings.NormalizeTaxRates();
        settings.OrderNumberFormat = SalesService.NormalizeOrderNumberFormat(settings.OrderNumberFormat);
        Set("store", settings);
        // The cache now holds the caller's own object, not a copy.
        _store = settings;
        StoreSettingsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// True once at least one user row exists.
    /// </summary>
    public bool IsInitialized => _db.Run(cn => cn.ExecuteScalar<long>("SELECT COUNT(*) FROM users")) > 0;
}
