/*
 * Signs users in to the central account API by posting JSON to fixed /Api/Auth paths under the
 * configured base URL, and turns replies, unreachable hosts and timeouts into result records
 * instead of exceptions. Login, MFA verify and MFA enroll confirm share one response parser, so
 * each can end in a session (token, user id, roles), an MFA challenge carrying an mfaTicket, an
 * enrollment demand carrying an enrollTicket, or a failure message. A challenge is answered with
 * MfaVerifyAsync; an enrollment demand is answered with MfaEnrollBeginAsync, which returns the
 * authenticator key, and then MfaEnrollConfirmAsync with a code. Registration is separate and
 * reports a status code with its message.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services;

public sealed class GarneTraAuthClient : IGarneTraAuthClient
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// The HttpClient is injected and never disposed here, so its lifetime belongs to whoever
    /// supplies it.
    /// </summary>
    private readonly HttpClient _http;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<GarneTraAuthClient> _logger;

    public GarneTraAuthClient(
        HttpClient http,
        IOptions<TalreZoOptions> options,
        ILogger<GarneTraAuthClient> logger)
    {
        _http = http;
        _options = options;
        _logger = logger;
    }

    public async Task<GarneTraLoginResult> LoginAsync(string emailOrUserName, string password, CancellationToken ct = default)
    {
        // Trailing slashes are stripped so the appended path gets exactly one slash: a base ending
        // in "/api/" becomes ".../api" before "/Api/Auth/Login" is added. A missing or blank base
        // fails without any request.
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return Fail("CentralApi:BaseUrl is not configured.");

        // The identifier goes through SanitizeComment with 256 as its length argument, while the
        // password is sent as given. Only a null or empty password is refused, so a
        // whitespace-only one is still sent; one longer than 256 characters is refused without a
        // request.
        var identifier = Security.InputSanitizer.SanitizeComment(emailOrUserName, 256);
        if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrEmpty(password) || password.Length > 256)
            return Fail("Email/username and password are required.");
        try
        {
            using var resp = await _http.PostAsJsonAsync(baseUrl + "/Api/Auth/Login", new { emailOrUserName = identifier, password }, ct);
            return await ParseLoginResponseAsync(resp, ct);
        }
        catch (HttpRequestException ex)
        {
            // Logs the base URL but not the identifier or password.
            _logger.LogWarning(ex, "Login unreachable at {BaseUrl}", baseUrl);
            return Fail($"Cannot reach GarneTraApi at {baseUrl}. Start the API (or set TalreZo:CentralApi:BaseUrl to a running instance).");
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Reached only when the caller's token was not cancelled, that is when the HttpClient
            // timeout fired; a cancellation by the caller, and any other exception type,
            // propagates to the caller.
            _logger.LogWarning(ex, "Login timed out at {BaseUrl}", baseUrl);
            return Fail($"Timed out contacting GarneTraApi at {baseUrl}.");
        }
    }

    public async Task<GarneTraLoginResult> MfaVerifyAsync(string mfaTicket, string code, CancellationToken ct = default)
    {
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return Fail("CentralApi:BaseUrl is not configured.");

        // Null inputs become empty strings and both are trimmed before the length checks: ticket 1
        // to 4096 characters, code 1 to 64. Outside those bounds the call fails locally with the
        // same message.
        var ticket = (mfaTicket ?? "").Trim();
        var otp = (code ?? "").Trim();
        if (ticket.Length == 0 || otp.Length == 0 || ticket.Length > 4096 || otp.Length > 64)
            return Fail("Authenticator code is required.");

        try
        {
            // A verified code yields the same outcomes as a login, because the reply goes through
            // ParseLoginResponseAsync.
            using var resp = await _http.PostAsJsonAsync(baseUrl + "/Api/Auth/MfaVerify", new { mfaTicket = ticket, code = otp }, ct);
            return await ParseLoginResponseAsync(resp, ct);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "MfaVerify unreachable at {BaseUrl}", baseUrl);
            return Fail($"Cannot reach GarneTraApi at {baseUrl}.");
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "MfaVerify timed out at {BaseUrl}", baseUrl);
            return Fail($"Timed out contacting GarneTraApi at {baseUrl}.");
        }
    }

    public async Task<GarneTraMfaEnrollBeginResult> MfaEnrollBeginAsync(string enrollTicket, CancellationToken ct = default)
    {
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return new GarneTraMfaEnrollBeginResult(false, "CentralApi:BaseUrl is not configured.", null, null, null);

        var ticket = (enrollTicket ?? "").Trim();
        if (ticket.Length == 0 || ticket.Length > 4096)
            return new GarneTraMfaEnrollBeginResult(false, "MFA enroll ticket is required.", null, null, null);

        try
        {
            using var resp = await _http.PostAsJsonAsync(baseUrl + "/Api/Auth/MfaEnrollBegin", new { enrollTicket = ticket }, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);
            // A blank body is parsed as "{}", so it reads as success false and ends in the failure
            // message instead of throwing.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            // Success needs the property to exist and be a JSON boolean true; GetBoolean throws on
            // any other kind.
            var success = root.TryGetProperty("success", out var ok) && ok.GetBoolean();
            // The message falls back to the HTTP reason phrase when the body has none.
            var message = root.TryGetProperty("message", out var msgEl)
                ? msgEl.GetString() ?? ""
                : resp.ReasonPhrase ?? "";

            // Both the body flag and a 2xx status are required: a 200 with success false, or a 400
            // with success true, both fail, using the server message when it is non-blank.
            if (!success || !resp.IsSuccessStatusCode)
                return new GarneTraMfaEnrollBeginResult(false, string.IsNullOrWhiteSpace(message) ? "MFA enrollment failed." : message, null, null, null);

            // Each enrollment field is optional and null when absent, so a success result may
            // carry a null key, URI or QR data.
            var sharedKey = root.TryGetProperty("sharedKey", out var sk) ? sk.GetString() : null;
            var uri = root.TryGetProperty("authenticatorUri", out var au) ? au.GetString() : null;
            var qr = root.TryGetProperty("qrCodeDataUrl", out var qrEl) ? qrEl.GetString() : null;
            return new GarneTraMfaEnrollBeginResult(true, message, sharedKey, uri, qr);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // This catch has no cancellation filter, so even a caller cancellation becomes a
            // failure result; JSON parse errors are caught here too.
            _logger.LogWarning(ex, "MfaEnrollBegin failed");
            return new GarneTraMfaEnrollBeginResult(false, "Cannot start MFA enrollment via GarneTraApi.", null, null, null);
        }
    }

    public async Task<GarneTraLoginResult> MfaEnrollConfirmAsync(string enrollTicket, string code, CancellationToken ct = default)
    {
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return Fail("CentralApi:BaseUrl is not configured.");

        var ticket = (enrollTicket ?? "").Trim();
        var otp = (code ?? "").Trim();
        if (ticket.Length == 0 || otp.Length == 0 || ticket.Length > 4096 || otp.Length > 64)
            return Fail("Authenticator code is required to finish MFA enrollment.");

        try
        {
            using var resp = await _http.PostAsJsonAsync(
                baseUrl + "/Api/Auth/MfaEnrollConfirm",
                new { enrollTicket = ticket, code = otp },
                ct);
            // Confirming enrollment is parsed as a login reply, so a confirmed code can return a
            // full session or another challenge.
            return await ParseLoginResponseAsync(resp, ct);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "MfaEnrollConfirm unreachable at {BaseUrl}", baseUrl);
            return Fail($"Cannot reach GarneTraApi at {baseUrl}.");
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "MfaEnrollConfirm timed out at {BaseUrl}", baseUrl);
            return Fail($"Timed out contacting GarneTraApi at {baseUrl}.");
        }
    }

    /// <summary>
    /// Reports an HTTP-like status with every result: 500 when the base URL is unset, 503 when
    /// unreachable, 504 on timeout, otherwise the real status of the reply.
    /// </summary>
    public async Task<GarneTraRegisterResult> RegisterAsync(GarneTraRegisterRequest request, CancellationToken ct = default)
    {
        var baseUrl = _options.Value.CentralApi.BaseUrl?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
            return new GarneTraRegisterResult(false, 500, "CentralApi:BaseUrl is not configured.");

        try
        {
            // Text fields pass through SanitizeComment with length arguments 128, 64, 256 and 32;
            // passwords and the three acceptance flags go unchanged, and clientHost is always
            // "talrezo". No local checks run, so empty fields reach the server.
            using var resp = await _http.PostAsJsonAsync(
                baseUrl + "/Api/Auth/Register",
                new
                {
                    realName = Security.InputSanitizer.SanitizeComment(request.RealName, 128),
                    userName = Security.InputSanitizer.SanitizeComment(request.UserName, 64),
                    email = Security.InputSanitizer.SanitizeComment(request.Email, 256),
                    mobile = Security.InputSanitizer.SanitizeComment(request.Mobile, 32),
                    password = request.Password,
                    confirmPassword = request.ConfirmPassword,
                    acceptTos = request.AcceptTos,
                    acceptRefund = request.AcceptRefund,
                    acceptPrivacy = request.AcceptPrivacy,
                    clientHost = "talrezo"
                },
                ct);

            var body = await resp.Content.ReadAsStringAsync(ct);
            try
            {
                // An empty body is not replaced with "{}" here, so it throws inside this try and
                // yields the unexpected-response result with the real status code.
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                var success = root.TryGetProperty("success", out var ok) && ok.GetBoolean();
                var message = root.TryGetProperty("message", out var msgEl)
                    ? msgEl.GetString() ?? ""
                    : resp.ReasonPhrase ?? "";
                // Success comes from the body alone; the status code is passed through for the
                // caller to judge.
                return new GarneTraRegisterResult(success, (int)resp.StatusCode, message);
            }
            catch
            {
                return new GarneTraRegisterResult(false, (int)resp.StatusCode, "Unexpected register response from GarneTraApi.");
            }
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Register unreachable at {BaseUrl}", baseUrl);
            return new GarneTraRegisterResult(false, 503, $"Cannot reach GarneTraApi at {baseUrl}.");
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Register timed out at {BaseUrl}", baseUrl);
            return new GarneTraRegisterResult(false, 504, $"Timed out contacting GarneTraApi at {baseUrl}.");
        }
    }

    private async Task<GarneTraLoginResult> ParseLoginResponseAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Reading the body sits outside the try, so an error while reading propagates to the
        // calling method's catch blocks.
        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            var success = root.TryGetProperty("success", out var ok) && ok.GetBoolean();
            var message = root.TryGetProperty("message", out var msgEl)
                ? msgEl.GetString() ?? ""
                : resp.ReasonPhrase ?? "";

            // Flags count only as the JSON literal true and tickets only as JSON strings, so a
            // string "true" or a numeric ticket is ignored.
            var requiresMfa =
                root.TryGetProperty("requiresMfa", out var reqMfa) && reqMfa.ValueKind == JsonValueKind.True;
            var requiresEnroll =
                root.TryGetProperty("requiresMfaEnrollment", out var reqEnroll) && reqEnroll.ValueKind == JsonValueKind.True;
            var mfaTicket = root.TryGetProperty("mfaTicket", out var ticketEl) && ticketEl.ValueKind == JsonValueKind.String
                ? ticketEl.GetString()
                : null;
            var enrollTicket = root.TryGetProperty("enrollTicket", out var enrollEl)
                               && enrollEl.ValueKind == JsonValueKind.String
                ? enrollEl.GetString()
                : null;

            // An MFA challenge is checked before an enrollment demand, and both before the status
            // check, so success true with a ticket is a challenge even on a non-2xx status. A flag
            // whose ticket is blank falls through to the session path below.
            if (success && requiresMfa && !string.IsNullOrWhiteSpace(mfaTicket))
            {
                return new GarneTraLoginResult(
                    true, string.IsNullOrWhiteSpace(message) ? "MFA required." : message,
                    null, null, null, null, Array.Empty<string>(),
                    RequiresMfa: true, MfaTicket: mfaTicket);
            }

            if (success && requiresEnroll && !string.IsNullOrWhiteSpace(enrollTicket))
            {
                return new GarneTraLoginResult(
                    true, string.IsNullOrWhiteSpace(message) ? "Authenticator MFA enrollment required." : message,
                    null, null, null, null, Array.Empty<string>(),
                    RequiresMfa: false, MfaTicket: null,
                    RequiresMfaEnrollment: true, EnrollTicket: enrollTicket);
            }

            // From here a session is expected; success false or a non-2xx status fails with the
            // server message or "Login failed.".
            if (!success || !resp.IsSuccessStatusCode)
                return Fail(string.IsNullOrWhiteSpace(message) ? "Login failed." : message);

            if (!root.TryGetProperty("data", out var data) || data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                // Only the body length is logged, not its content.
                _logger.LogWarning("Login succeeded without data payload ({Length} chars)", body.Length);
                return Fail("Unexpected login response from GarneTraApi.");
            }

            // GetString throws when a field is present but neither a string nor null, and the
            // outer catch turns that into the unexpected-response failure.
            var token = data.TryGetProperty("token", out var tok) ? tok.GetString() : null;
            var userId = data.TryGetProperty("userId", out var uid) ? uid.GetString() : null;
            var userName = data.TryGetProperty("userName", out var un) ? un.GetString() : null;
            var email = data.TryGetProperty("email", out var em) ? em.GetString() : null;
            // Roles keep only non-empty strings: ["admin", null, ""] becomes ["admin"]; a missing
            // or non-array roles value gives an empty array.
            var roles = data.TryGetProperty("roles", out var rolesEl) && rolesEl.ValueKind == JsonValueKind.Array
                ? rolesEl.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray()
                : Array.Empty<string>();

            // A session needs both a non-blank token and user id; user name and email may be null.
            if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(token))
            {
                _logger.LogWarning("Login data missing token/userId ({Length} chars)", body.Length);
                return Fail("Unexpected login response from GarneTraApi.");
            }

            return new GarneTraLoginResult(true, message, token, userId, userName, email, roles);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unexpected login response ({Length} chars)", body.Length);
            return Fail("Unexpected login response from GarneTraApi.");
        }
    }

    /// <summary>
    /// Every failure has null session fields, empty roles and both MFA flags false, so Roles can be
    /// read without a null check.
    /// </summary>
    private static GarneTraLoginResult Fail(string message) =>
        new(false, message, null, null, null, null, Array.Empty<string>(), false, null, false, null);
}
