/*
 * Sends security events as a JSON POST to the central API's runtime event endpoint. The host-scan
 * and IP helpers build a detail object and pass it to ReportEventAsync. That method returns
 * without sending when SecChain is disabled or no base URL is configured, resolves an API key, and
 * serializes the detail into a JSON string field. Failed responses and the listed exception types
 * are logged and swallowed, so callers are not interrupted by reporting failures.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services;

/// <summary>
/// Sends SecChain runtime signals (/api/secchain/runtime/event).
/// </summary>
public sealed class SecChainRuntimeClient(
    HttpClient http,
    IOptions<TalreZoOptions> options,
    ISettingsService settings,
    INodeIdentityService nodeIdentity,
    ILogger<SecChainRuntimeClient> logger) : ISecChainRuntimeClient
{
    /// <summary>
    /// WhenWritingNull drops null fields from the request body, such as sha256, ipAddress, siteId
    /// or secretKey.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public const string ApiKeyHeaderName = "X-GarneTra-Api-Key";

    public Task ReportHostScanThreatAsync(string path, string reason, string kind, CancellationToken ct = default)
    {
        // The hash is null when the file cannot be read, and the event is still sent.
        var sha256 = TrySha256File(path);
        var detail = new
        {
            source = "talrezo-hostscan",
            path,
            reason,
            kind,
            nodeId = nodeIdentity.GetOrCreateNodeId(),
            hostname = nodeIdentity.GetHostname(),
        };
        // Only kind "virus", in any letter case, is Critical and uses the virus event type. Any
        // other kind is High and is reported as malware.
        var severity = string.Equals(kind, "virus", StringComparison.OrdinalIgnoreCase)
            ? "Critical"
            : "High";
        var eventType = string.Equals(kind, "virus", StringComparison.OrdinalIgnoreCase)
            ? "talrezo.hostscan.virus"
            : "talrezo.hostscan.malware";
        return ReportEventAsync(eventType, severity, sha256, null, detail, true, ct);
    }

    public Task ReportIpThreatAsync(
        string ipAddress,
        string comment,
        string? detailJson = null,
        CancellationToken ct = default)
    {
        object detail;
        if (detailJson is null)
        {
            detail = new
            {
                source = "talrezo-ip",
                comment,
                nodeId = nodeIdentity.GetOrCreateNodeId(),
                hostname = nodeIdentity.GetHostname(),
            };
        }
        else
        {
            // Valid JSON in detailJson is embedded as is; anything else is kept as the raw string.
            try
            {
                using var parsed = JsonDocument.Parse(detailJson);
                // Clone copies the root element so it stays usable after the using statement
                // disposes the parsed document.
                detail = parsed.RootElement.Clone();
            }
            catch (JsonException)
            {
                detail = new { source = "talrezo-ip", comment, rawDetail = detailJson };
            }
        }
        // IP events carry no file hash and never attach the deploy evidence id.
        return ReportEventAsync("talrezo.ip.threat", "High", null, ipAddress, detail, false, ct);
    }

    public async Task ReportEventAsync(
        string eventType,
        string severity,
        string? sha256 = null,
        string? ipAddress = null,
        object? detail = null,
        bool attachDeployEvidence = false,
        CancellationToken ct = default)
    {
        // Options are read once per call, so one event is sent with one consistent configuration.
        var snapshot = options.Value;
        var sec = snapshot.SecChain;
        if (!sec.Enabled)
            return;

        var baseUrl = (snapshot.CentralApi.BaseUrl ?? "").Trim();
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return;
        }

        try
        {
            var apiKey = await ResolveApiKeyAsync(sec, ct).ConfigureAwait(false);
            var secretKey = string.IsNullOrWhiteSpace(sec.SecretKey) ? null : sec.SecretKey.Trim();
            var siteId = string.IsNullOrWhiteSpace(sec.SiteId) ? null : sec.SiteId.Trim();
            // The evidence id is sent only when the caller asked for it and one is configured.
            var evidenceId = attachDeployEvidence && !string.IsNullOrWhiteSpace(sec.DeployEvidenceId)
                ? sec.DeployEvidenceId.Trim()
                : null;
            // A string detail is passed through unchanged, and any other object is serialized. A
            // JsonElement from ReportIpThreatAsync becomes its JSON text again.
            var detailJson = detail is null
                ? null
                : detail is string s
                    ? s
                    : JsonSerializer.Serialize(detail, JsonOpts);

            using var req = new HttpRequestMessage(
                HttpMethod.Post,
                Combine(baseUrl, "/api/secchain/runtime/event"));
            // The key goes in the header whenever one was found. It is also put in the body, but
            // only when a secret key is set.
            if (!string.IsNullOrWhiteSpace(apiKey))
                req.Headers.TryAddWithoutValidation(ApiKeyHeaderName, apiKey);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Content = JsonContent.Create(
                new
                {
                    apiKey = string.IsNullOrWhiteSpace(secretKey) ? null : apiKey,
                    secretKey,
                    siteId,
                    deployEvidenceId = evidenceId,
                    eventType,
                    severity,
                    sha256,
                    ipAddress,
                    detailJson,
                },
                options: JsonOpts);

            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            // A non-success status is logged with its code and response body, and no exception is
            // thrown.
            if (!resp.IsSuccessStatusCode)
            {
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                logger.LogWarning(
                    "SecChain runtime event failed ({Status}) type={EventType}: {Body}",
                    (int)resp.StatusCode,
                    eventType,
                    body);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or IOException or InvalidOperationException)
        {
            logger.LogWarning(ex, "SecChain runtime event failed type={EventType}", eventType);
        }
    }

    /// <summary>
    /// Looks up the key in order: SecChain.ApiKey first, then the stored "CentralApiKey" setting,
    /// then CentralApi.ApiKey. The first non-blank value is returned trimmed, or null if all are
    /// blank.
    /// </summary>
    private async Task<string?> ResolveApiKeyAsync(SecChainOptions sec, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(sec.ApiKey))
            return sec.ApiKey.Trim();
        var stored = await settings.GetAsync("CentralApiKey", ct).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(stored))
            return stored.Trim();
        var env = options.Value.CentralApi.ApiKey;
        return string.IsNullOrWhiteSpace(env) ? null : env.Trim();
    }

    /// <summary>
    /// Returns a lowercase hex SHA-256, or null for a missing, empty or unreadable file, or one
    /// over 64 MiB (67,108,864 bytes). The share flags let other processes write or delete the file
    /// while it is hashed.
    /// </summary>
    private static string? TrySha256File(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return null;
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length <= 0 || fi.Length > 64L * 1024 * 1024)
                return null;
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    private static string Combine(string baseUrl, string path) =>
        baseUrl.TrimEnd('/') + "/" + path.TrimStart('/');
}
