/*
 * Backs the settings page. OnGetAsync runs LoadAsync (Settings.RuntimeState.cshtml.cs), fills the view properties from
 * the settings store, falling back to the configured TalreZoOptions, and adds the 50 newest audit
 * entries and the installed package version. Each POST handler does one action: binding the central account, checking for
 * updates, toggling Autopilot, switching firewall mode or syncing public feeds. It then sets
 * Message or Error and either redirects or calls OnGetAsync again, so the rerendered page shows
 * fresh values next to the outcome. The mode and feed handlers call ApplyFromDatabaseAsync after
 * writing, and these two plus the account handler write an audit entry.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services;
using TalreZo.Shared.Services.Feeds;
using TalreZo.Shared.Services.Firewall;
using TalreZo.Web.Services;

namespace TalreZo.Web.Pages;

[Authorize]
public sealed partial class SettingsModel : PageModel
{
    private readonly ISettingsService _settings;
    private readonly IPublicFeedSyncService _feeds;
    private readonly IFirewallEngine _firewall;
    private readonly IFirewallApplyService _apply;
    private readonly IAuditService _audit;
    private readonly IGarneTraOwnerClient _owners;
    private readonly IPackageUpdateService _updates;
    private readonly IOptions<TalreZoOptions> _options;

    public SettingsModel(
        ISettingsService settings,
        IPublicFeedSyncService feeds,
        IFirewallEngine firewall,
        IFirewallApplyService apply,
        IAuditService audit,
        IGarneTraOwnerClient owners,
        IPackageUpdateService updates,
        IOptions<TalreZoOptions> options,
        TalreZoControlClient client,
        IpeirosReadinessService readiness,
        TalreZoServiceLockReader serviceLock)
    {
        _client = client;
        _readiness = readiness;
        _serviceLock = serviceLock;
        _settings = settings;
        _feeds = feeds;
        _firewall = firewall;
        _apply = apply;
        _audit = audit;
        _owners = owners;
        _updates = updates;
        _options = options;
        // Defaults keep the non-nullable view properties set until OnGetAsync overwrites them.
        CurrentFirewallMode = Shared.Enums.FirewallMode.Integrate.ToString();
        Audit = Array.Empty<AuditLogEntry>();
        Feeds = new PublicFeedsOptions();
        CentralApiBaseUrl = string.Empty;
        InstalledVersion = string.Empty;
    }

    public bool Autopilot { get; private set; }
    public string CurrentFirewallMode { get; private set; }
    public IReadOnlyList<AuditLogEntry> Audit { get; private set; }
    public PublicFeedsOptions Feeds { get; private set; }
    public string CentralApiBaseUrl { get; private set; }
    public bool HasCentralApiKey { get; private set; }
    public bool HasOwnerBind { get; private set; }
    public string InstalledVersion { get; private set; }
    public string? LatestVersion { get; private set; }
    public bool UpdateAvailable { get; private set; }
    public string? Message { get; private set; }
    public string? Error { get; private set; }
    public bool MessageIsUpdateAvailable { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        await LoadAsync();
        // The configured daemon Autopilot value is passed as the default for when no stored
        // setting exists.
        Autopilot = await _settings.GetBoolAsync("Autopilot", _options.Value.Daemon.Autopilot, ct);
        var dbMode = await _settings.GetAsync("FirewallMode", ct);
        // A stored FirewallMode takes precedence over the configured one; null here means no mode
        // has been saved through OnPostModeAsync yet.
        CurrentFirewallMode = dbMode ?? _options.Value.Firewall.Mode;
        Audit = await _audit.RecentAsync(50, ct);
        Feeds = _options.Value.PublicFeeds;
        CentralApiBaseUrl = _options.Value.CentralApi.BaseUrl;
        var key = await _settings.GetAsync("CentralApiKey", ct);
        // True when either the settings store or configuration holds a non-blank key; only this
        // flag reaches the page, never the key itself.
        HasCentralApiKey = !string.IsNullOrWhiteSpace(key) || !string.IsNullOrWhiteSpace(_options.Value.CentralApi.ApiKey);
        var ownerEmail = await _settings.GetAsync("OwnerEmail", ct);
        HasOwnerBind = !string.IsNullOrWhiteSpace(ownerEmail) || !string.IsNullOrWhiteSpace(_options.Value.CentralApi.OwnerEmail);
        InstalledVersion = _updates.GetInstalledVersion();
    }

    public async Task<IActionResult> OnPostCentralApiKeyAsync(string email, string apiKey, CancellationToken ct)
    {
        // Both fields are required together; the page is rerendered rather than redirected so that
        // Error stays visible.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(apiKey))
        {
            Error = "Enter the account email and My API Manager key together.";
            await OnGetAsync(ct);
            return Page();
        }

        // The trimmed pair is validated before anything is stored, so a rejected pair leaves the
        // existing binding untouched.
        var validated = await _owners.ValidateOwnerAsync(email.Trim(), apiKey.Trim(), ct);
        if (!validated.Ok)
        {
            Error = validated.Message;
            await OnGetAsync(ct);
            return Page();
        }

        await _settings.SetAsync("CentralApiKey", apiKey.Trim(), ct);
        // The email is stored trimmed and upper-cased, while the key keeps its case and is only
        // trimmed.
        await _settings.SetAsync("OwnerEmail", email.Trim().ToUpperInvariant(), ct);
        // OwnerUserId is written only when validation returned one, so a blank ID leaves any
        // previously stored value in place.
        if (!string.IsNullOrWhiteSpace(validated.OwnerUserId))
        {
            await _settings.SetAsync("OwnerUserId", validated.OwnerUserId, ct);
        }

        // The audit entry records who re-bound the instance, but not the email or the key.
        await _audit.WriteAsync("owner-bind", User.Identity?.Name, "re-bound", ct);
        Message = "Instance binding updated.";
        await OnGetAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostCheckUpdateAsync(CancellationToken ct)
    {
        // Called with apply: false; only the returned versions and message are used below.
        var result = await _updates.CheckAndApplyAsync(apply: false, ct);
        LatestVersion = result.LatestVersion;
        // An update counts only when the check succeeded, a latest version came back and it
        // compares higher than the installed one. A missing installed version is compared as "0".
        UpdateAvailable = result.Ok
            && !string.IsNullOrWhiteSpace(result.LatestVersion)
            && PackageUpdateService.CompareVersions(result.LatestVersion, result.CurrentVersion ?? "0") > 0;
        MessageIsUpdateAvailable = UpdateAvailable;
        // Without an update, the service message is followed by the versions. For example, message
        // M with installed 1.4.0 and no latest version gives "M (installed 1.4.0)".
        Message = UpdateAvailable
            ? $"Update available: {result.LatestVersion} (installed {result.CurrentVersion}, latest {result.LatestVersion})"
            : result.Message + " (installed "
              + result.CurrentVersion
              + (result.LatestVersion == null ? ")" : ", latest " + result.LatestVersion + ")");
        // A failed check is also shown as Error, in addition to Message.
        if (!result.Ok && !UpdateAvailable)
        {
            Error = result.Message;
        }
        await OnGetAsync(ct);
        // These are set again after the reload so the rendered page carries this check's result.
        LatestVersion = result.LatestVersion;
        UpdateAvailable = MessageIsUpdateAvailable;
        return Page();
    }

    public async Task<IActionResult> OnPostAutopilotAsync(bool enabled, CancellationToken ct)
    {
        // Redirects after saving; the following GET reads Autopilot back from the settings store.
        await _settings.SetBoolAsync("Autopilot", enabled, ct);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostModeAsync(string mode, bool confirm, CancellationToken ct)
    {
        // Without the confirm flag nothing changes and the page simply reloads.
        if (!confirm)
        {
            return RedirectToPage();
        }

        try
        {
            // Any value other than "Sole" (case-insensitive), including null, selects Integrate.
            var sole = string.Equals(mode, "Sole", StringComparison.OrdinalIgnoreCase);
            var target = sole ? FirewallMode.Sole : FirewallMode.Integrate;
            // The engine switch runs first; if it throws, the mode is not persisted and only Error
            // is set.
            await _firewall.SwitchModeAsync(target, ct);
            await _settings.SetAsync("FirewallMode", target.ToString(), ct);
            // Updates the shared options instance so code in this process that reads Firewall.Mode
            // sees the new mode; OnGetAsync still prefers the stored setting.
            _options.Value.Firewall.Mode = target.ToString();
            await _apply.ApplyFromDatabaseAsync(ct);
            await _audit.WriteAsync("firewall-mode", User.Identity?.Name, target.ToString(), ct);
            Message = sole
                ? "Sole mode saved. The daemon (root) will apply firewall changes shortly."
                : "Integrate mode saved. The daemon (root) will apply firewall changes shortly.";
        }
        catch (Exception ex)
        {
            Error = "Could not save firewall mode: " + ex.Message;
        }
        await OnGetAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostSyncPublicAsync(CancellationToken ct)
    {
        try
        {
            // A count of zero cannot tell "nothing new" apart from "feeds disabled", so the
            // message covers both.
            var count = await _feeds.SyncAllEnabledAsync(ct);
            await _apply.ApplyFromDatabaseAsync(ct);
            await _audit.WriteAsync("public-feed-sync", User.Identity?.Name, $"imported≈{count}", ct);
            Message = count == 0
                ? "Public feed sync finished (0 new/updated IPs, or feeds disabled). Firewall apply is handled by the daemon."
                : $"Public feed sync finished (~{count} IPs from enabled feeds). Daemon will apply the blocklist shortly.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including the request token firing, gets its own message; this catch
            // must precede the general one, which would otherwise match it.
            Error = "Public feed sync was cancelled or timed out. Try again, or wait for the daemon Autopilot cycle.";
        }
        catch (Exception ex)
        {
            Error = "Public feed sync failed: " + ex.Message;
        }
        await OnGetAsync(ct);
        return Page();
    }
}
