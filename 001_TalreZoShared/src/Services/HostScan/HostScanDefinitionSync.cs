/*
 * Keeps the signature store's local threat definition file current. RefreshAsync reloads the local
 * database when no download URL is set; otherwise it downloads JSON definitions, normalizes them,
 * writes them over the user database path through a temporary file and reloads the store. Each
 * successful refresh writes a UTC stamp file in the cache directory. SyncIfDueAsync reads that
 * stamp and skips refreshing until the configured interval has passed. Download, parse and write
 * failures come back as a result object carrying the store's current counts rather than as
 * exceptions.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services.HostScan;

public sealed class HostScanDefinitionSync : IHostScanDefinitionSync
{
    /// <summary>
    /// Name of the client created for downloads; it is public so the named client registration can
    /// use the same string.
    /// </summary>
    public const string HttpClientName = "HostScanDefinitionSync";
    private const string LastSyncSettingFile = "last-def-sync.json";

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHostScanSignatures _signatures;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<HostScanDefinitionSync> _logger;

    /// <summary>
    /// Case-insensitive matching lets the remote JSON use camel or Pascal case property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public HostScanDefinitionSync(
        IHttpClientFactory httpClientFactory,
        IHostScanSignatures signatures,
        IOptions<TalreZoOptions> options,
        ILogger<HostScanDefinitionSync> logger)
    {
        _httpClientFactory = httpClientFactory;
        _signatures = signatures;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns Ok only after a reload. Failure results carry the signature count and version
    /// currently loaded, except the directory failure, which carries none.
    /// </summary>
    public async Task<HostScanActionResultDto> RefreshAsync(CancellationToken ct = default)
    {
        var url = _signatures.ResolveThreatDefinitionsUrl();
        var userPath = _signatures.GetUserDbPath();
        try
        {
            // The user database's directory must exist before the temporary file is written beside
            // it.
            var dir = Path.GetDirectoryName(userPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }
        catch (Exception ex)
        {
            return new HostScanActionResultDto(false, null, $"Cannot create cache dir: {ex.Message}", null, null, null);
        }

        // With no URL, the store reloads from disk and this counts as synced, so SyncIfDueAsync
        // will not run again until the interval passes.
        if (string.IsNullOrWhiteSpace(url))
        {
            _signatures.Reload();
            var bundledStats = _signatures.GetStats();
            MarkSynced();
            return new HostScanActionResultDto(
                true,
                "Reloaded local threat database.",
                null,
                null,
                bundledStats.SignatureCount,
                bundledStats.Version);
        }

        try
        {
            var client = _httpClientFactory.CreateClient(HttpClientName);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Accept.ParseAdd("application/json");
            // The linked source adds a 45-second limit on top of the caller's token. Either one
            // cancelling throws, and the catch below turns that into a failed result carrying the
            // exception message.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(45));
            using var res = await client.SendAsync(req, cts.Token).ConfigureAwait(false);
            // A non-success status reports its numeric code, e.g. "download failed (404)", and
            // leaves the existing file untouched.
            if (!res.IsSuccessStatusCode)
            {
                var statsOnHttpError = _signatures.GetStats();
                return new HostScanActionResultDto(
                    false,
                    null,
                    $"Threat definitions download failed ({(int)res.StatusCode}).",
                    null,
                    statsOnHttpError.SignatureCount,
                    statsOnHttpError.Version);
            }

            await using var stream = await res.Content.ReadAsStreamAsync(cts.Token).ConfigureAwait(false);
            var remote = await JsonSerializer.DeserializeAsync<ThreatDbDocument>(stream, JsonOpts, cts.Token)
                .ConfigureAwait(false);
            // Anything NormalizeDb returns null for is rejected here, before any file is written.
            remote = HostScanSignatures.NormalizeDb(remote);
            if (remote is null)
            {
                var statsOnParseError = _signatures.GetStats();
                return new HostScanActionResultDto(
                    false,
                    null,
                    "Remote threat definitions are not valid.",
                    null,
                    statsOnParseError.SignatureCount,
                    statsOnParseError.Version);
            }

            // The normalized document is re-serialized into a sibling .tmp file and then moved
            // over the target, so the store never reads a half-written database; the move replaces
            // any existing file.
            var json = HostScanSignatures.SerializeDb(remote);
            var tmp = userPath + ".tmp";
            await File.WriteAllTextAsync(tmp, json, Encoding.UTF8, cts.Token).ConfigureAwait(false);
            File.Move(tmp, userPath, overwrite: true);
            // Reload must follow the move so the store reads the new file. MarkSynced runs only on
            // success, so a failed download is retried at the next due check.
            _signatures.Reload();
            MarkSynced();
            var stats = _signatures.GetStats();
            return new HostScanActionResultDto(
                true,
                "Threat definitions updated.",
                null,
                null,
                stats.SignatureCount,
                stats.Version);
        }
        catch (Exception ex)
        {
            // Also catches timeouts and caller cancellation, so the download steps never make this
            // method throw.
            _logger.LogWarning(ex, "Threat definition refresh failed");
            var statsOnEx = _signatures.GetStats();
            return new HostScanActionResultDto(
                false,
                null,
                ex.Message,
                null,
                statsOnEx.SignatureCount,
                statsOnEx.Version);
        }
    }

    public async Task<bool> SyncIfDueAsync(CancellationToken ct = default)
    {
        // The interval is at least one hour, so a configured 0 or -5 becomes 1. With a stamp 30
        // minutes old, the method then returns false without any network call.
        var hours = Math.Max(1, _options.Value.HostScan.DefinitionSyncIntervalHours);
        var lastSync = ReadLastSync();
        // A missing or unreadable stamp makes the sync due at once.
        if (lastSync is not null && DateTime.UtcNow - lastSync.Value < TimeSpan.FromHours(hours))
            return false;

        var result = await RefreshAsync(ct).ConfigureAwait(false);
        // False means either that no sync was due or that the refresh failed; the value alone does
        // not tell which.
        return result.Ok;
    }

    private string LastSyncPath =>
        Path.Combine(_options.Value.HostScan.CacheDirectory, LastSyncSettingFile);

    private DateTime? ReadLastSync()
    {
        try
        {
            var path = LastSyncPath;
            if (!File.Exists(path))
                return null;
            // Expects the utc property written by MarkSynced; the parsed value is converted to UTC
            // so the interval comparison uses the same clock as DateTime.UtcNow.
            using var doc = JsonDocument.Parse(File.ReadAllText(path, Encoding.UTF8));
            if (doc.RootElement.TryGetProperty("utc", out var el)
                && DateTime.TryParse(el.GetString(), out var t))
                return t.ToUniversalTime();
        }
        catch (Exception ex)
        {
            // Read errors are logged at debug level only and fall through to null.
            _logger.LogDebug(ex, "Could not read last def sync stamp.");
        }

        return null;
    }

    /// <summary>
    /// Writes the stamp through a temporary file and a move. Failures are logged and swallowed, so
    /// a refresh still reports success when the stamp can't be saved, and the next due check
    /// refreshes again.
    /// </summary>
    private void MarkSynced()
    {
        try
        {
            Directory.CreateDirectory(_options.Value.HostScan.CacheDirectory);
            // The round-trip "O" format keeps the UTC marker, so ReadLastSync can restore the
            // exact instant.
            var json = JsonSerializer.Serialize(new { utc = DateTime.UtcNow.ToString("O") });
            var path = LastSyncPath;
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, json + "\n", Encoding.UTF8);
            File.Move(tmp, path, overwrite: true);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not write last def sync stamp.");
        }
    }
}
