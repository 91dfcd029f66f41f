/*
 * The rest of the settings page: LoadAsync fills the runtime state, firewall configuration,
 * service-lock status and readiness, and OnGetAsync runs it first. The audit entries are the
 * 50 that OnGetAsync loads.
 */
namespace TalreZo.Web.Pages;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;
using TalreZo.Web.Services;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;

[Authorize]
public sealed partial class SettingsModel : PageModel
{
    private readonly TalreZoControlClient _client;
    private readonly IpeirosReadinessService _readiness;
    private readonly TalreZoServiceLockReader _serviceLock;

    public SyncStatusDto? State { get; private set; }

    public FirewallOptions? FirewallSettings { get; private set; }

    public IpeirosReadinessSnapshot? Readiness { get; private set; }

    public TalreZoServiceStatus ServiceLock { get; private set; } = TalreZoServiceStatus.Unknown;

    /// <summary>
    /// Public feed browse links from condensed readiness (refresh after sync).
    /// </summary>
    public IReadOnlyList<IpeirosPublicFeedLink> PublicFeedLinks =>
        Readiness?.PublicFeeds.EnabledPublicFeeds ?? [];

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
        }
        catch (Exception ex)
        {
            // Overwrites any Error a handler set earlier in the request.
            Error = ex.Message;
        }
    }
}
