/*
 * Backs the settings page for signed-in users. Each POST handler performs one action through the
 * control client or key store, sets Message or Error, then calls LoadAsync so the returned page
 * shows fresh runtime state, firewall configuration, service-lock status, readiness and recent
 * audit entries. GET runs the same load and then applies any pending update notice. Handlers
 * return Page() instead of redirecting, so result text lives only in that response.
 */
namespace TalreZo.Web.Pages;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using TalreZo.Web.Services;
using TalreZo.Shared.Configuration;
using TalreZo.Shared.Data;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Services;

[Authorize]
public sealed partial class SettingsModel : PageModel
{
    private readonly TalreZoControlClient _client;
    private readonly IUpdateNotificationReader _updateNotification;
    private readonly IpeirosReadinessService _readiness;
    private readonly TalreZoServiceLockReader _serviceLock;
    private readonly IOptionsSnapshot<TalreZoConfiguration> _options;
    private readonly ICentralApiKeyStore _centralApiKeyStore;
    private readonly OwnerBindingStore _ownerBindingStore;
    private readonly TalreZoDbContext _db;

    public SettingsModel(
        TalreZoControlClient client,
        IUpdateNotificationReader updateNotification,
        IpeirosReadinessService readiness,
        TalreZoServiceLockReader serviceLock,
        IOptionsSnapshot<TalreZoConfiguration> options,
        ICentralApiKeyStore centralApiKeyStore,
        OwnerBindingStore ownerBindingStore,
        TalreZoDbContext db)
    {
        _client = client;
        _updateNotification = updateNotification;
        _readiness = readiness;
        _serviceLock = serviceLock;
        _options = options;
        _centralApiKeyStore = centralApiKeyStore;
        _ownerBindingStore = ownerBindingStore;
        _db = db;
    }

    public TalreZoRuntimeState? State { get; private set; }

    public TalreZoFirewallConfiguration? FirewallSettings { get; private set; }

    /// <summary>
    /// Starts empty so the audit table renders with no rows if loading fails before the query runs.
    /// </summary>
    public IReadOnlyList<AuditLogEntry> Audit { get; private set; } = [];

    public string? Message { get; private set; }

    public string? Error { get; private set; }

    /// <summary>
    /// Whether To refresh should surface the "Update available" notice or only an
    /// "up to date" confirmation.
    /// </summary>
    public bool MessageIsUpdateAvailable { get; private set; }

    public IpeirosReadinessSnapshot? Readiness { get; private set; }

    public TalreZoServiceStatus ServiceLock { get; private set; } = TalreZoServiceStatus.Unknown;

    /// <summary>
    /// Public feed browse links from condensed readiness (refresh after sync).
    /// </summary>
    public IReadOnlyList<IpeirosPublicFeedLink> PublicFeedLinks =>
        Readiness?.PublicFeeds.EnabledPublicFeeds ?? [];

    /// <summary>
    /// Shows Integrate when runtime state has not loaded.
    /// </summary>
    public string CurrentFirewallMode => State?.FirewallState.FirewallMode ?? FirewallMode.Integrate;

    public string InstalledVersion => RuntimeUpdatabilityCheck.CurrentVersion;

    /// <summary>
    /// Trimming and then appending guarantees exactly one trailing slash, so "base//" and "base"
    /// both become "base/".
    /// </summary>
    public string CentralApiBaseUrl =>
        _options.Value.CentralApiBaseUrl.TrimEnd('/') + "/";

    public bool HasCentralApiKey => _centralApiKeyStore.HasKey();

    /// <summary>
    /// Calls TryLoad on every access, so the value reflects the store at render time rather than at
    /// LoadAsync time.
    /// </summary>
    public bool HasOwnerBind => _ownerBindingStore.TryLoad() is not null;

    public async Task OnGetAsync()
    {
        await LoadAsync().ConfigureAwait(false);
        // The update notice is applied after LoadAsync, so it is not lost when the load finishes.
        await TryApplyUpdateNoticeAsync().ConfigureAwait(false);
    }

    public async Task<IActionResult> OnPostAutopilotAsync([FromForm] bool enabled)
    {
        Message = (await _client.SetAutopilotAsync(enabled).ConfigureAwait(false))
            ? $"Autopilot {(enabled ? "enabled" : "disabled")}."
            : "Could not update autopilot.";
        await LoadAsync().ConfigureAwait(false);
        return Page();
    }

    public async Task<IActionResult> OnPostModeAsync([FromForm] string mode, [FromForm] bool confirm)
    {
        // An unchecked checkbox is not posted, so confirm binds to false and no mode change is
        // sent to the client.
        if (!confirm)
        {
            Error = "Please confirm you understand the safety implications of changing firewall mode.";
            await LoadAsync().ConfigureAwait(false);
            return Page();
        }

        Message = (await _client.SetFirewallModeAsync(mode).ConfigureAwait(false))
            ? $"Firewall mode set to {mode}."
            : "Could not update firewall mode.";
        await LoadAsync().ConfigureAwait(false);
        return Page();
    }

    public async Task<IActionResult> OnPostSyncPublicAsync()
    {
        Message = (await _client.SyncPublicFeedsAsync().ConfigureAwait(false))
            ? "Public feed sync queued. Refresh in ~30–60 seconds."
            : "Could not queue feed sync.";
        await LoadAsync().ConfigureAwait(false);
        return Page();
    }

    public async Task<IActionResult> OnPostCheckUpdateAsync()
    {
        // Runs before TryLoad so that the notification read comes after the forced check.
        TryForceRuntimeUpdateCheckNow();

        var notification = _updateNotification.TryLoad();
        // The update text is used only when a notification exists, reports Available, and passes
        // CheckDescriptor. A null notification, or one that fails either test, shows the
        // up-to-date text.
        SetRefreshMessage(
            notification is { Available: true } d && RuntimeUpdatabilityCheck.CheckDescriptor(d)
                ? $"Update available: {d.InstalledVersion} → {d.AvailableVersion}. "
                  + "Check only — it does not install. Auto-updater runs within ~3 minutes. "
                  + "Or run: talrezo-update --apply"
                : "You are on the latest published version. "
                  + "Installs are applied within ~3 minutes by the root auto-updater, or run: "
                  + "talrezo-update --apply");

        await LoadAsync().ConfigureAwait(false);
        return Page();
    }

    public async Task<IActionResult> OnPostCentralApiKeyAsync(
        [FromForm] string email,
        [FromForm] string apiKey,
        CancellationToken cancellationToken)
    {
        // Clears earlier text so that only this bind attempt's outcome is shown.
        Message = null;
        Error = null;

        var result = await _centralApiKeyStore
            .SaveAndBindAsync(email, apiKey, cancellationToken)
            .ConfigureAwait(false);

        if (result.Ok)
        {
            Message = "API key saved and owner bound. All admin actions now use your GarneTra key.";
        }
        else
        {
            Error = result.Error;
        }

        // The key and owner-bind indicators read their stores directly. This reload refreshes the
        // rest of the page.
        await LoadAsync().ConfigureAwait(false);
        return Page();
    }

    /// <summary>
    /// Fills the page properties one after another, so a failure part-way leaves the earlier
    /// properties set and the later ones at their previous values.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            State = await _client.GetRuntimeStateAsync().ConfigureAwait(true);
            FirewallSettings = await _client.GetFirewallConfigurationAsync().ConfigureAwait(true);
            // Read before the readiness build because the build takes this status as input.
            ServiceLock = _serviceLock.Read();
            Readiness = await _readiness.BuildAsync(
                    ServiceLock,
                    HttpContext.RequestAborted)
                .ConfigureAwait(false);
            // Returns the 40 newest entries without change tracking, since the page only displays
            // them.
            Audit = await _db.AuditLog.AsNoTracking()
                .OrderByDescending(a => a.Timestamp)
                .Take(40)
                .ToListAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // Overwrites any Error a handler set earlier in the request, such as a failed key
            // bind.
            Error = ex.Message;
        }
    }
}
