/*
 * Loads block statistics, firewall mode, last-sync times and the host scan block for the first
 * render, and serves a JSON handler that the page polls for live metrics.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services;
using TalreZo.Shared.Services.HostScan;

namespace TalreZo.Web.Pages;

/// <summary>
/// Main dashboard.
/// </summary>
[Authorize]
public sealed class DashboardModel : PageModel
{
    private readonly IIpEntryService _ips;
    private readonly ISettingsService _settings;
    private readonly IDashboardMetricsService _metrics;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly IHostScanService _hostScan;

    public DashboardModel(
        IIpEntryService ips,
        ISettingsService settings,
        IDashboardMetricsService metrics,
        IOptions<TalreZoOptions> options,
        IHostScanService hostScan)
    {
        _ips = ips;
        _settings = settings;
        _metrics = metrics;
        _options = options;
        _hostScan = hostScan;
        // Zeroed statistics and an empty daily list keep the view renderable before OnGetAsync
        // fills them.
        Stats = new DashboardStatsDto(0, 0, 0, 0, 0, 0, Array.Empty<DailyCountDto>());
        FirewallMode = "Integrate";
    }

    public DashboardStatsDto Stats { get; private set; }
    public string FirewallMode { get; private set; }
    public string? LastCentral { get; private set; }
    public string? LastPublic { get; private set; }
    public object? HostScan { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Stats = await _ips.GetDashboardStatsAsync(ct).ConfigureAwait(false);
        var mode = await _settings.GetAsync("FirewallMode", ct).ConfigureAwait(false);
        // A missing FirewallMode setting shows as Integrate, matching the constructor default. The
        // two last-sync values stay null if never recorded.
        FirewallMode = mode ?? "Integrate";
        LastCentral = await _settings.GetAsync("LastCentralSyncUtc", ct).ConfigureAwait(false);
        LastPublic = await _settings.GetAsync("LastPublicSyncUtc", ct).ConfigureAwait(false);
        HostScan = TalreZoHspDashboardHostScan.Build(_options, _hostScan);
    }

    /// <summary>Live dashboard metrics (poll every few seconds).</summary>
    public async Task<IActionResult> OnGetLiveAsync(
        DateTime? sinceUtc,
        long? sinceId,
        CancellationToken ct)
    {
        // Reached with handler=Live. Both cursor arguments are optional query values passed
        // through unchanged, nulls included.
        var dto = await _metrics.GetLiveAsync(sinceUtc, sinceId, ct).ConfigureAwait(false);
        return new JsonResult(dto);
    }
}
