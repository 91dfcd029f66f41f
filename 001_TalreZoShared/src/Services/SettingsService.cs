/*
 * Reads and writes string settings by key in the database, with boolean helpers built on top.
 * Every lookup passes the key through SanitizeSettingKey first, so reads and writes agree on the
 * stored form.
 */
using Microsoft.EntityFrameworkCore;
using TalreZo.Shared.Data;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services;

public sealed class SettingsService : ISettingsService
{
    private readonly TalreZoDbContext _db;

    public SettingsService(TalreZoDbContext db) => _db = db;

    public async Task<string?> GetAsync(string key, CancellationToken ct = default)
    {
        var k = InputSanitizer.SanitizeSettingKey(key);
        // A key that sanitizes to null or empty is treated as absent on read but rejected with
        // ArgumentException on write.
        if (string.IsNullOrEmpty(k))
            return null;

        var row = await _db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == k, ct);
        return row?.Value;
    }

    public async Task SetAsync(string key, string value, CancellationToken ct = default)
    {
        var k = InputSanitizer.SanitizeSettingKey(key);
        if (string.IsNullOrEmpty(k))
            throw new ArgumentException("Invalid setting key.");
        var v = value ?? "";
        // Null becomes an empty string, and values over 4000 characters keep only their first
        // 4000.
        if (v.Length > 4000)
            v = v[..4000];

        // The lookup is tracked so an existing row is updated in place; otherwise a new row is
        // added.
        var row = await _db.Settings.FirstOrDefaultAsync(x => x.Key == k, ct);
        if (row is null)
        {
            _db.Settings.Add(new AppSetting { Key = k, Value = v });
        }
        else
        {
            row.Value = v;
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task<bool> GetBoolAsync(string key, bool defaultValue, CancellationToken ct = default)
    {
        var raw = await GetAsync(key, ct);
        if (raw is null)
            return defaultValue;
        // A missing key and unparsable text such as "yes" both fall back to defaultValue.
        return bool.TryParse(raw, out var b) ? b : defaultValue;
    }

    public Task SetBoolAsync(string key, bool value, CancellationToken ct = default)
        => SetAsync(key, value ? "true" : "false", ct);
}
