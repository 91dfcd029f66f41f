/*
 * STAND-IN, not part of the product: one small local server that replaces the outside services
 * TalreZo calls, so the API, web pages and CLI can run on one machine.
 *   - central API: /api/talrezo/ip/report, /ip/blocklist, /nodes/heartbeat
 *   - sign-in service: /Api/Auth/Login, MfaVerify, MfaEnrollBegin, MfaEnrollConfirm, Register
 *     (accounts live in memory; TOTP codes are checked for real)
 *   - owner binding: /api/talrezo/owner/validate, /owner/authorize-login
 *   - package releases: /api/talrezo/releases/latest and /releases/{file}; it has no signing key,
 *     so its releases carry no signature and an apply is refused by the product's verifier
 *   - SecChain runtime: /api/secchain/runtime/event
 *   - public blocklist feeds: /feeds/{name}; host-scan definitions: /hostscan/threat-db.json
 * Every call that needs a key checks the X-GarneTra-Api-Key header against the accounts' keys.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using OtpNet;

namespace TalreZo.Stubs;

public static class StubServer
{
    /// <summary>Listens on http://localhost:5180 unless ASPNETCORE_URLS says otherwise.</summary>
    public static Task Main(string[] args) =>
        Build(args, Environment.GetEnvironmentVariable("ASPNETCORE_URLS") is null ? "http://localhost:5180" : null).RunAsync();

    public static WebApplication Build(string[] args, string? url = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "stubsettings.json"), optional: true);
        if (url is not null)
            builder.WebHost.UseUrls(url);
        builder.Services.AddSingleton(sp => new StubState(sp.GetRequiredService<IConfiguration>()));
        var app = builder.Build();
        MapCentral(app);
        MapAuth(app);
        MapOther(app);
        return app;
    }

    private static StubAccount? KeyOwner(HttpContext ctx, StubState s) =>
        s.Accounts.Values.FirstOrDefault(a => a.ApiKey == ctx.Request.Headers["X-GarneTra-Api-Key"].ToString().Trim());

    private static void MapCentral(WebApplication app)
    {
        app.MapPost("/api/talrezo/ip/report", (HttpContext ctx, StubState s, JsonElement body) =>
        {
            if (KeyOwner(ctx, s) is not { } owner)
                return Results.Json(new { message = "API key required." }, statusCode: 401);
            var ip = Str(body, "ip");
            if (!System.Net.IPAddress.TryParse(ip, out _))
                return Results.BadRequest(new { message = "Invalid IP." });
            s.Blocklist[ip!] = new CentralItem(ip!, "deny", Str(body, "comment"), DateTime.UtcNow,
                Str(body, "clientNodeId") ?? owner.UserName, "central");
            return Results.Ok(new { ok = true });
        });

        app.MapGet("/api/talrezo/ip/blocklist", (HttpContext ctx, StubState s, int? page, int? pageSize, DateTime? since) =>
        {
            if (KeyOwner(ctx, s) is null)
                return Results.Json(new { message = "API key required." }, statusCode: 401);
            var p = Math.Max(1, page ?? 1);
            var size = Math.Clamp(pageSize ?? 100, 1, 500);
            var all = s.Blocklist.Values
                .Where(i => since is null || i.UpdatedAt > since.Value.ToUniversalTime())
                .OrderBy(i => i.UpdatedAt).ToList();
            return Results.Ok(new
            {
                asOfUtc = DateTime.UtcNow, page = p, pageSize = size, total = all.Count,
                items = all.Skip((p - 1) * size).Take(size),
            });
        });

        app.MapPost("/api/talrezo/nodes/heartbeat", (HttpContext ctx, StubState s, JsonElement body) =>
        {
            if (KeyOwner(ctx, s) is null)
                return Results.Json(new { message = "API key required." }, statusCode: 401);
            s.Heartbeats[Str(body, "nodeId") ?? ""] = DateTime.UtcNow;
            return Results.Ok(new { ok = true });
        });

        app.MapPost("/api/secchain/runtime/event", (HttpContext ctx, StubState s, JsonElement body) =>
        {
            if (KeyOwner(ctx, s) is null)
                return Results.Json(new { message = "API key required." }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(Str(body, "eventType")))
                return Results.BadRequest(new { message = "eventType required." });
            s.SecChainEvents.Enqueue(body.Clone());
            return Results.Ok(new { ok = true });
        });
    }

    private static void MapAuth(WebApplication app)
    {
        app.MapPost("/Api/Auth/Login", (StubState s, JsonElement body) =>
        {
            var id = Str(body, "emailOrUserName") ?? "";
            var acct = s.Accounts.Values.FirstOrDefault(a =>
                string.Equals(a.Email, id, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(a.UserName, id, StringComparison.OrdinalIgnoreCase));
            if (acct is null || acct.Password != Str(body, "password"))
                return Results.Json(new { success = false, message = "Invalid credentials." }, statusCode: 401);
            var ticket = s.NewTicket(acct);
            if (acct.MfaSecret is not null)
                return Results.Ok(new { success = true, message = "MFA required.", requiresMfa = true, mfaTicket = ticket });
            if (acct.MfaEnrollmentRequired)
                return Results.Ok(new { success = true, requiresMfaEnrollment = true, enrollTicket = ticket });
            return Session(acct);
        });

        app.MapPost("/Api/Auth/MfaVerify", (StubState s, JsonElement body) =>
        {
            var acct = s.TakeTicket(Str(body, "mfaTicket"));
            if (acct?.MfaSecret is null || !CodeMatches(acct.MfaSecret, Str(body, "code")))
                return Results.Json(new { success = false, message = "Invalid or expired code." }, statusCode: 401);
            return Session(acct);
        });

        app.MapPost("/Api/Auth/MfaEnrollBegin", (StubState s, JsonElement body) =>
        {
            var ticket = Str(body, "enrollTicket");
            if (ticket is null || !s.Tickets.TryGetValue(ticket, out var acct))
                return Results.Json(new { success = false, message = "Enrollment ticket expired." }, statusCode: 401);
            acct.PendingSecret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
            return Results.Ok(new
            {
                success = true,
                sharedKey = acct.PendingSecret,
                authenticatorUri = $"otpauth://totp/TalreZo:{Uri.EscapeDataString(acct.Email)}?secret={acct.PendingSecret}&issuer=TalreZo",
            });
        });

        app.MapPost("/Api/Auth/MfaEnrollConfirm", (StubState s, JsonElement body) =>
        {
            var ticket = Str(body, "enrollTicket");
            if (ticket is null || !s.Tickets.TryGetValue(ticket, out var acct) || acct.PendingSecret is null
                || !CodeMatches(acct.PendingSecret, Str(body, "code")))
                return Results.Json(new { success = false, message = "Invalid authenticator code." }, statusCode: 400);
            s.Tickets.TryRemove(ticket, out _);
            acct.MfaSecret = acct.PendingSecret;
            acct.MfaEnrollmentRequired = false;
            return Session(acct);
        });

        app.MapPost("/Api/Auth/Register", (StubState s, JsonElement body) =>
        {
            var email = Str(body, "email") ?? "";
            var userName = Str(body, "userName") ?? "";
            var password = Str(body, "password") ?? "";
            string? error =
                !email.Contains('@') || userName.Length == 0 ? "User name and a valid e-mail are required." :
                password.Length < 8 ? "Password must be at least 8 characters." :
                password != Str(body, "confirmPassword") ? "Passwords do not match." :
                !(Bool(body, "acceptTos") && Bool(body, "acceptRefund") && Bool(body, "acceptPrivacy"))
                    ? "All terms must be accepted." : null;
            if (error is not null)
                return Results.BadRequest(new { success = false, message = error });
            var acct = new StubAccount(Guid.NewGuid().ToString("N"), userName, email, password,
                Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), new[] { "User" })
            {
                MfaEnrollmentRequired = true,
            };
            if (!s.TryAdd(acct))
                return Results.Conflict(new { success = false, message = "E-mail or user name already registered." });
            return Results.Ok(new { success = true, message = "Account created." });
        });

        app.MapPost("/api/talrezo/owner/validate", (StubState s, JsonElement body) =>
        {
            var acct = s.Accounts.Values.FirstOrDefault(a =>
                string.Equals(a.Email, Str(body, "email"), StringComparison.OrdinalIgnoreCase) && a.ApiKey == Str(body, "apiKey"));
            return acct is null
                ? Results.Json(new { ok = false, message = "Email and API key do not match a valid account." }, statusCode: 403)
                : Results.Ok(new { ok = true, message = "Owner verified.", ownerUserId = acct.Id });
        });

        app.MapPost("/api/talrezo/owner/authorize-login", (HttpContext ctx, StubState s, JsonElement body) =>
        {
            var owner = KeyOwner(ctx, s);
            var allowed = owner is not null
                && string.Equals(owner.Email, Str(body, "boundEmail"), StringComparison.OrdinalIgnoreCase)
                && (owner.Id == Str(body, "loginUserId")
                    || string.Equals(owner.Email, Str(body, "loginEmail"), StringComparison.OrdinalIgnoreCase));
            return allowed
                ? Results.Ok(new { ok = true, message = "Authorized." })
                : Results.Json(new { ok = false, message = "Not authorized for this instance." }, statusCode: 403);
        });
    }

    private static void MapOther(WebApplication app)
    {
        app.MapGet("/api/talrezo/releases/latest", (HttpContext ctx, StubState s) =>
        {
            if (KeyOwner(ctx, s) is null)
                return Results.Json(new { ok = false, message = "API key required." }, statusCode: 401);
            var file = $"talrezo_{s.ReleaseVersion}_all.deb";
            var bytes = s.ReleasePackage();
            return Results.Ok(new
            {
                ok = true,
                version = s.ReleaseVersion,
                url = $"{ctx.Request.Scheme}://{ctx.Request.Host}/releases/{file}",
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
                signature = "",
            });
        });
        app.MapGet("/releases/{file}", (StubState s) => Results.File(s.ReleasePackage(), "application/vnd.debian.binary-package"));

        app.MapGet("/feeds/{name}", (string name, StubState s) =>
            s.Feeds.TryGetValue(name, out var text) ? Results.Text(text) : Results.NotFound());

        app.MapGet("/hostscan/threat-db.json", (StubState s) => Results.Text(s.ThreatDbJson, "application/json"));
    }

    private static IResult Session(StubAccount acct) => Results.Ok(new
    {
        success = true,
        message = "Signed in.",
        data = new
        {
            token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
            userId = acct.Id,
            userName = acct.UserName,
            email = acct.Email,
            roles = acct.Roles,
        },
    });

    private static bool CodeMatches(string secret, string? code) =>
        code is not null && new Totp(Base32Encoding.ToBytes(secret))
            .VerifyTotp(code.Trim(), out _, new VerificationWindow(1, 1));

    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    private static bool Bool(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}

public sealed record CentralItem(string Ip, string Action, string? Comment, DateTime UpdatedAt, string? ReportedBy, string Source);

public sealed class StubAccount(string id, string userName, string email, string password, string apiKey, string[] roles)
{
    public string Id { get; } = id;
    public string UserName { get; } = userName;
    public string Email { get; } = email;
    public string Password { get; } = password;
    public string ApiKey { get; } = apiKey;
    public string[] Roles { get; } = roles;
    public string? MfaSecret { get; set; }
    public string? PendingSecret { get; set; }
    public bool MfaEnrollmentRequired { get; set; }
}

/// <summary>In-memory data of the stand-in; tests may read and change it.</summary>
public sealed class StubState
{
    public ConcurrentDictionary<string, StubAccount> Accounts { get; } = new();
    public ConcurrentDictionary<string, StubAccount> Tickets { get; } = new();
    public ConcurrentDictionary<string, CentralItem> Blocklist { get; } = new();
    public ConcurrentDictionary<string, DateTime> Heartbeats { get; } = new();
    public ConcurrentQueue<JsonElement> SecChainEvents { get; } = new();
    public ConcurrentDictionary<string, string> Feeds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string ReleaseVersion { get; set; }
    public string ThreatDbJson { get; set; }

    public StubState(IConfiguration cfg)
    {
        var s = cfg.GetSection("Stub");
        TryAdd(new StubAccount("admin-0001", s["AdminUserName"] ?? "admin", s["AdminEmail"] ?? "admin@talrezo.local",
            s["AdminPassword"] ?? "admin-password", s["ApiKey"] ?? "stub-api-key", new[] { "Admin" })
        {
            MfaSecret = string.IsNullOrWhiteSpace(s["AdminMfaSecret"]) ? null : s["AdminMfaSecret"],
        });
        ReleaseVersion = s["ReleaseVersion"] ?? "99.0.0";
        Feeds["emerging-block-ips.txt"] = "# Emerging Threats block list\n203.0.113.10\n203.0.113.11\n";
        Feeds["ci-badguys.txt"] = "198.51.100.20\n198.51.100.21\n";
        Feeds["drop.txt"] = "; Spamhaus DROP\n192.0.2.0/24 ; SBL000001\n";
        Feeds["block.txt"] = "# DShield\n203.0.113.128\t203.0.113.255\t25\n";
        ThreatDbJson = JsonSerializer.Serialize(new
        {
            version = "stub-2026.12",
            updatedAt = "2026-12-01T00:00:00Z",
            signatures = new object[]
            {
                new { name = "EICAR test file", kind = "virus", type = "string", pattern = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE" },
                new { name = "PHP web shell", kind = "malware", type = "string", pattern = @"eval\(base64_decode\(", extensions = new[] { ".php" } },
                new { name = "Miner dropper name", kind = "malware", type = "filename", pattern = @"^xmrig(\.exe)?$" },
                new { name = "ELF in upload folder", kind = "malware", type = "magic", pattern = "7f454c46", offset = 0, extensions = new[] { ".jpg", ".png" } },
            },
        });
    }

    public bool TryAdd(StubAccount acct) =>
        !Accounts.Values.Any(a => string.Equals(a.Email, acct.Email, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(a.UserName, acct.UserName, StringComparison.OrdinalIgnoreCase))
        && Accounts.TryAdd(acct.Id, acct);

    public string NewTicket(StubAccount acct)
    {
        var t = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        Tickets[t] = acct;
        return t;
    }

    public StubAccount? TakeTicket(string? ticket) =>
        ticket is not null && Tickets.TryRemove(ticket, out var acct) ? acct : null;

    public byte[] ReleasePackage() => System.Text.Encoding.UTF8.GetBytes($"!<arch>\ntalrezo {ReleaseVersion} stand-in package\n");
}
