/*
 * Calls three endpoints on a central account service at the configured base address: checking an
 * e-mail and API key pair, approving a login for this installation, and fetching the latest stable
 * release. Each method first trims trailing slashes from the base URL and returns a failure result
 * without sending anything when it is unset. Each treats an empty response body as an empty JSON
 * object and reports success only when the HTTP status is a success and the body's "ok" is true.
 * Transport errors, timeouts or cancellation, and malformed JSON are logged as warnings and
 * returned as failure results instead of being thrown. Validation sends the key in the JSON body;
 * the other two send it in the X-GarneTra-Api-Key header.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services;

/// <summary>HTTP client for GarneTraApi secret-key endpoints (apiKey is the bound password).</summary>
public sealed class GarneTraOwnerClient : IGarneTraOwnerClient
{
    private readonly HttpClient _http;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<GarneTraOwnerClient> _logger;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public GarneTraOwnerClient(HttpClient http, IOptions<TalreZoOptions> options, ILogger<GarneTraOwnerClient> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    public async Task<OwnerValidateResult> ValidateOwnerAsync(string email, string apiKey, CancellationToken ct = default)
    {
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return new OwnerValidateResult(false, "CentralApi:BaseUrl is not configured.", null);

        // The e-mail passes through the sanitizer capped at 256 characters, while the key is only
        // trimmed so its exact value reaches the service.
        var body = new
        {
            email = InputSanitizer.SanitizeComment(email, maxLength: 256),
            apiKey = apiKey.Trim()
        };

        try
        {
            using var resp = await _http.PostAsJsonAsync($"{baseUrl}/api/talrezo/owner/validate", body, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            // Substituting "{}" for a blank body lets the lookups below find nothing instead of
            // Parse throwing on empty input.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            // A body without "message" falls back to the HTTP reason phrase, and a JSON null
            // message becomes an empty string.
            var message = root.TryGetProperty("message", out var msgEl)
                ? msgEl.GetString() ?? ""
                : resp.ReasonPhrase ?? "";
            string? ownerUserId = null;
            // The owner id is taken only when it is a JSON string; numbers or null leave it null.
            if (root.TryGetProperty("ownerUserId", out var idEl) &&
                idEl.ValueKind == JsonValueKind.String)
            {
                ownerUserId = idEl.GetString();
            }

            // Both checks must pass: a 200 with "ok": false fails, and so does "ok": true on a
            // 500, and in either case any owner id is dropped.
            if (!ok || !resp.IsSuccessStatusCode)
            {
                return new OwnerValidateResult(
                    false,
                    string.IsNullOrWhiteSpace(message)
                        ? "Email and API key do not match a valid account."
                        : message,
                    null);
            }

            return new OwnerValidateResult(true, message, ownerUserId);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Owner validate failed contacting GarneTraApi");
            return new OwnerValidateResult(false, "Cannot reach GarneTraApi to validate the API key.", null);
        }
    }

    public async Task<OwnerAuthorizeResult> AuthorizeLoginAsync(
        string apiKey,
        string loginUserId,
        string? loginEmail,
        string boundEmail,
        CancellationToken ct = default)
    {
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return new OwnerAuthorizeResult(false, "CentralApi:BaseUrl is not configured.");

        // The anonymous object serializes with these property names, and a null loginEmail is sent
        // as JSON null.
        var body = new { loginUserId, loginEmail, boundEmail };

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/talrezo/owner/authorize-login");
            // TryAddWithoutValidation adds the trimmed key without header-format checks.
            req.Headers.TryAddWithoutValidation("X-GarneTra-Api-Key", apiKey.Trim());
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Content = JsonContent.Create(body);

            using var resp = await _http.SendAsync(req, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            // The default text is used both when "message" is missing and when it is JSON null.
            var message = root.TryGetProperty("message", out var msgEl)
                ? msgEl.GetString() ?? "Not authorized for this instance."
                : "Not authorized for this instance.";

            if (!ok || !resp.IsSuccessStatusCode)
                return new OwnerAuthorizeResult(false, message);
            return new OwnerAuthorizeResult(true, message);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Authorize-login failed contacting GarneTraApi");
            return new OwnerAuthorizeResult(false, "Cannot reach GarneTraApi to authorize login.");
        }
    }

    public async Task<PackageReleaseInfo> GetLatestReleaseAsync(string apiKey, CancellationToken ct = default)
    {
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return new PackageReleaseInfo(false, null, null, null, null, "CentralApi:BaseUrl is not configured.");

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"{baseUrl}/api/talrezo/releases/latest?product=talrezo&channel=stable");
            req.Headers.TryAddWithoutValidation("X-GarneTra-Api-Key", apiKey.Trim());
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            using var resp = await _http.SendAsync(req, ct);
            var raw = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
            var root = doc.RootElement;
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean();
            if (!ok || !resp.IsSuccessStatusCode)
            {
                // A missing "message" yields the default text, while a JSON null message yields a
                // null message in the result.
                string? msg = root.TryGetProperty("message", out var m) ? m.GetString() : "No release available.";
                return new PackageReleaseInfo(false, null, null, null, null, msg);
            }

            // Each release field is null when the service omits it; the error slot is null on
            // success.
            return new PackageReleaseInfo(
                true,
                root.TryGetProperty("version", out var ver) ? ver.GetString() : null,
                root.TryGetProperty("url", out var url) ? url.GetString() : null,
                root.TryGetProperty("sha256", out var sha) ? sha.GetString() : null,
                root.TryGetProperty("signature", out var sig) ? sig.GetString() : null,
                null);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            _logger.LogWarning(ex, "Latest release check failed");
            return new PackageReleaseInfo(false, null, null, null, null, "Cannot reach GarneTraApi for updates.");
        }
    }
}
