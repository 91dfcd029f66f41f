/*
 * Pulls IP blocklists from configured public feeds and hands each feed's distinct addresses to the
 * IP entry store under that feed's name. SyncAllEnabledAsync runs every feed in a fixed order and
 * sums their counts, while SyncFeedAsync runs one feed chosen by key. Each feed method fetches
 * through the shared HttpClient, parses the response with a feed-specific parser and then calls
 * UpsertPublicManyAsync. A feed that is disabled, lacks a URL or key, or fails returns 0 after
 * logging, so it does not stop the feeds after it; a cancelled run is passed on to the caller. Only
 * the full run records a completion time in settings.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services.Feeds;

public sealed class PublicFeedSyncService : IPublicFeedSyncService
{
    private readonly HttpClient _http;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly IIpEntryService _ipEntries;
    private readonly ISettingsService _settings;
    private readonly ILogger<PublicFeedSyncService> _logger;

    /// <summary>
    /// Loose candidate finder that matches a dotted quad or a run of hex digits and colons that
    /// holds a colon, so bare numbers such as scores or years are no candidates; callers validate
    /// every match afterwards, so the pattern does not need to be exact.
    /// </summary>
    private static readonly Regex IpLine = new(
        @"\b((?:\d{1,3}\.){3}\d{1,3}|[0-9a-fA-F]*:[0-9a-fA-F:]+)\b",
        RegexOptions.Compiled);

    public PublicFeedSyncService(
        HttpClient http,
        IOptions<TalreZoOptions> options,
        IIpEntryService ipEntries,
        ISettingsService settings,
        ILogger<PublicFeedSyncService> logger)
    {
        _http = http;
        _options = options;
        _ipEntries = ipEntries;
        _settings = settings;
        _logger = logger;
    }

    public async Task<int> SyncAllEnabledAsync(CancellationToken ct = default)
    {
        // The master switch gates only this full run; SyncFeedAsync does not check it.
        if (!_options.Value.PublicFeeds.Enabled)
            return 0;

        try
        {
            var total = 0;
            total += await SyncNamedAsync("EmergingThreats", _options.Value.PublicFeeds.EmergingThreats, ct);
            total += await SyncNamedAsync("CinsArmy", _options.Value.PublicFeeds.CinsArmy, ct);
            total += await SyncNamedAsync("SpamhausDrop", _options.Value.PublicFeeds.SpamhausDrop, ParseSpamhaus, ct);
            total += await SyncNamedAsync("DShield", _options.Value.PublicFeeds.DShield, ParseDShield, ct);
            total += await SyncAbuseIpdbAsync(ct);
            total += await SyncReportedIpAsync(ct);
            total += await SyncGreyNoiseAsync(ct);

            // Written as a round-trip UTC string only when no exception escaped; a failing feed
            // does not prevent this because it returns 0 instead of throwing.
            await _settings.SetAsync("LastPublicSyncUtc", DateTime.UtcNow.ToString("O"), ct);
            return total;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Public feed sync aborted with unexpected error");
            throw;
        }
    }

    /// <summary>
    /// Keys match case-insensitively, so "DShield" and "dshield" run the same feed; an unknown key
    /// yields 0 without a request, and a single-feed run never updates LastPublicSyncUtc.
    /// </summary>
    public Task<int> SyncFeedAsync(string feedKey, CancellationToken ct = default)
        => feedKey.ToLowerInvariant() switch
        {
            "emergingthreats" => SyncNamedAsync("EmergingThreats", _options.Value.PublicFeeds.EmergingThreats, ct),
            "cinsarmy" => SyncNamedAsync("CinsArmy", _options.Value.PublicFeeds.CinsArmy, ct),
            "spamhausdrop" => SyncNamedAsync("SpamhausDrop", _options.Value.PublicFeeds.SpamhausDrop, ParseSpamhaus, ct),
            "dshield" => SyncNamedAsync("DShield", _options.Value.PublicFeeds.DShield, ParseDShield, ct),
            "abuseipdb" => SyncAbuseIpdbAsync(ct),
            "reportedip" => SyncReportedIpAsync(ct),
            "greynoise" => SyncGreyNoiseAsync(ct),
            _ => Task.FromResult(0)
        };

    private async Task<int> SyncNamedAsync(string name, FeedSourceOptions cfg, CancellationToken ct)
        => await SyncNamedAsync(name, cfg, ParseGeneric, ct);

    private async Task<int> SyncNamedAsync(
        string name,
        FeedSourceOptions cfg,
        Func<string, IEnumerable<string>> parser,
        CancellationToken ct)
    {
        // A feed without a URL is treated as disabled, not as an error.
        if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.Url))
            return 0;

        try
        {
            using var resp = await _http.GetAsync(cfg.Url, ct);
            // A non-success status throws here and lands in the catch below, so nothing is
            // upserted and the feed counts as 0.
            resp.EnsureSuccessStatusCode();
            var text = await resp.Content.ReadAsStringAsync(ct);
            // Duplicates within one download are removed before the upsert; the returned count is
            // the number of distinct addresses sent, not the number of rows changed in the store.
            var found = parser(text).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            await _ipEntries.UpsertPublicManyAsync(found, name, ct);
            _logger.LogInformation("Synced {Count} IPs from {Feed}", found.Count, name);
            return found.Count;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Public feed sync failed for {Feed}", name);
            return 0;
        }
    }

    /// <summary>
    /// Calls a fixed endpoint with the key from options in a Key header; without a key the feed is
    /// skipped even when it is enabled.
    /// </summary>
    private async Task<int> SyncAbuseIpdbAsync(CancellationToken ct)
    {
        var cfg = _options.Value.PublicFeeds.AbuseIPDB;
        if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.ApiKey))
            return 0;

        try
        {
            using var req = new HttpRequestMessage(
                HttpMethod.Get, "https://api.abuseipdb.com/api/v2/blacklist?confidenceMinimum=90&limit=10000");
            req.Headers.TryAddWithoutValidation("Key", cfg.ApiKey);
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            using var resp = await _http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            var text = await resp.Content.ReadAsStringAsync(ct);
            // The JSON body is not deserialized; ParseGeneric runs the candidate regex over the raw
            // text and keeps only routable addresses that InputSanitizer accepts.
            var found = ParseGeneric(text)
                .Distinct()
                .ToList();
            await _ipEntries.UpsertPublicManyAsync(found, "AbuseIPDB", ct);
            return found.Count;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "AbuseIPDB sync failed");
            return 0;
        }
    }

    private async Task<int> SyncReportedIpAsync(CancellationToken ct)
    {
        var cfg = _options.Value.PublicFeeds.ReportedIP;
        if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.Url))
            return 0;
        // Parsed with ParseGeneric, like the other plain list feeds.
        return await SyncNamedAsync("ReportedIP", cfg, ct);
    }

    private async Task<int> SyncGreyNoiseAsync(CancellationToken ct)
    {
        var cfg = _options.Value.PublicFeeds.GreyNoise;
        if (!cfg.Enabled)
            return 0;
        if (string.IsNullOrWhiteSpace(cfg.Url))
        {
            // Unlike the other URL feeds, an enabled feed with no URL is logged at debug level so
            // the skip is visible.
            _logger.LogDebug("GreyNoise enabled but Url not configured — skipped.");
            return 0;
        }

        return await SyncNamedAsync("GreyNoise", cfg, ct);
    }

    private static IEnumerable<string> ParseGeneric(string text)
    {
        foreach (Match m in IpLine.Matches(text))
        {
            if (InputSanitizer.TryNormalizeIp(m.Value, out var normalized, out _, out _)
                && !InputSanitizer.IsNonRoutable(normalized))
                yield return normalized;
        }
    }

    private static IEnumerable<string> ParseSpamhaus(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith(';') || trimmed.Length == 0)
                continue;
            var field = trimmed.Split(';')[0].Trim();
            var ipPart = field.Split('/')[0].Trim();
            if (InputSanitizer.TryNormalizeIp(ipPart, out var normalized, out _, out _)
                && !InputSanitizer.IsNonRoutable(normalized))
                yield return normalized;
        }
    }

    private static IEnumerable<string> ParseDShield(string text)
    {
        foreach (var line in text.Split('\n'))
        {
            var trimmed = line.Trim();
            if (trimmed.StartsWith('#') || trimmed.Length == 0)
                continue;
            var parts = trimmed.Split('\t', ' ');
            if (parts.Length == 0)
                continue;
            if (InputSanitizer.TryNormalizeIp(parts[0], out var normalized, out _, out _)
                && !InputSanitizer.IsNonRoutable(normalized))
                yield return normalized;
        }
    }
}
