/*
 * Calls the central HTTP service to report an address, page through the block list and send
 * heartbeats. All three calls do nothing when no base URL is configured. Each request gets its API
 * key from stored settings first, falling back to configuration. Report and block-list failures
 * throw after logging, while heartbeat failures are only logged.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services;

public sealed class CentralTalreZoClient(
    HttpClient http,
    IOptions<TalreZoOptions> options,
    ISettingsService settings,
    INodeIdentityService nodeIdentity,
    ILogger<CentralTalreZoClient> logger)
    : ICentralTalreZoClient
{
    public async Task ReportAsync(string ip, string comment, CancellationToken ct = default)
    {
        var cfg = options.Value.CentralApi;
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl))
            return;

        using var req = new HttpRequestMessage(HttpMethod.Post, Combine(cfg.BaseUrl, "/api/talrezo/ip/report"));
        await ApplyAuthAsync(req, cfg, ct);
        // The comment is sanitized to at most 512 characters, and the body carries this node's id
        // so the server can tell which node reported the address.
        req.Content = JsonContent.Create(new
        {
            ip,
            comment = InputSanitizer.SanitizeComment(comment, 512),
            clientNodeId = nodeIdentity.GetOrCreateNodeId()
        });
        using var resp = await http.SendAsync(req, ct);
        // The response body is logged before EnsureSuccessStatusCode throws, so the server's error
        // text is kept even though the caller gets an HttpRequestException.
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            logger.LogWarning("Central report failed ({Status}): {Body}", (int)resp.StatusCode, body);
            resp.EnsureSuccessStatusCode();
        }
    }

    public async Task<CentralBlocklistResponse> GetBlocklistAsync(
        DateTime? sinceUtc,
        int page,
        int pageSize,
        CancellationToken ct = default)
    {
        var cfg = options.Value.CentralApi;
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl))
            return new CentralBlocklistResponse { Page = page, PageSize = pageSize };

        // Bounds are enforced locally: page -3 becomes 1, pageSize 0 becomes 1, and pageSize 1000
        // becomes 500.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 500);
        var query = $"page={page}&pageSize={pageSize}";
        if (sinceUtc.HasValue)
            query += "&since=" + Uri.EscapeDataString(sinceUtc.Value.ToUniversalTime().ToString("O"));

        using var req = new HttpRequestMessage(
            HttpMethod.Get,
            Combine(cfg.BaseUrl, $"/api/talrezo/ip/blocklist?{query}"));
        await ApplyAuthAsync(req, cfg, ct);

        using var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        // A JSON null body yields an empty page rather than a null result.
        return await resp.Content.ReadFromJsonAsync<CentralBlocklistResponse>(JsonOpts, ct)
               ?? new CentralBlocklistResponse { Page = page, PageSize = pageSize };
    }

    public async Task HeartbeatAsync(string appRole, string? productVersion = null, CancellationToken ct = default)
    {
        var cfg = options.Value.CentralApi;
        if (string.IsNullOrWhiteSpace(cfg.BaseUrl))
            return;

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Combine(cfg.BaseUrl, "/api/talrezo/nodes/heartbeat"));
            await ApplyAuthAsync(req, cfg, ct);
            req.Content = JsonContent.Create(new
            {
                nodeId = nodeIdentity.GetOrCreateNodeId(),
                hostname = nodeIdentity.GetHostname(),
                productVersion = string.IsNullOrWhiteSpace(productVersion) ? null : productVersion.Trim(),
                appRole
            });
            using var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                logger.LogWarning(
                    "Central heartbeat failed ({Status}): {Body}",
                    (int)resp.StatusCode,
                    body);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException
                                       or InvalidOperationException)
        {
            logger.LogWarning(ex, "Central heartbeat failed");
        }
    }

    private async Task ApplyAuthAsync(HttpRequestMessage req, CentralApiOptions cfg, CancellationToken ct)
    {
        // The stored setting takes precedence over configuration, so a key saved at runtime
        // replaces the configured one without a restart.
        var key = await settings.GetAsync("CentralApiKey", ct);
        if (string.IsNullOrWhiteSpace(key))
            key = cfg.ApiKey;

        if (!string.IsNullOrWhiteSpace(key))
            req.Headers.TryAddWithoutValidation("X-GarneTra-Api-Key", key.Trim());

        req.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
    }

    /// <summary>
    /// Exactly one slash joins the parts: "a/" with "/b" gives "a/b".
    /// </summary>
    private static string Combine(string baseUrl, string path) =>
        baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON properties bind to the response record's
    /// PascalCase members.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
