/*
 * Serves admin-only HTTP endpoints that report sync state and push changes into the blocklist and
 * firewall. Each POST action does its work, then reapplies firewall rules from the database, then
 * writes an audit entry naming the calling user. Sync status is the web control client's runtime
 * state.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services;
using TalreZo.Shared.Services.Feeds;
using TalreZo.Shared.Services.Firewall;
using TalreZo.Web.Services;

namespace TalreZo.Api.Controllers;

/// <summary>
/// The role list lets a user in either role reach every action here.
/// </summary>
[ApiController]
[Route("api/admin")]
[Authorize(Roles = "Admin,Administrator")]
public sealed class AdminController(
    IIpEntryService ips,
    ISettingsService settings,
    IPublicFeedSyncService feeds,
    ICentralTalreZoClient central,
    IFirewallEngine firewall,
    IFirewallApplyService firewallApply,
    IOptions<TalreZoOptions> options,
    IAuditService audit,
    TalreZoControlClient control) : ControllerBase
{
    [HttpGet("sync-status")]
    public async Task<IActionResult> SyncStatus(CancellationToken ct) =>
        Ok(await control.GetRuntimeStateAsync(ct));

    [HttpPost("sync/public")]
    public async Task<IActionResult> ForcePublicSync(CancellationToken ct)
    {
        var n = await feeds.SyncAllEnabledAsync(ct);
        await firewallApply.ApplyFromDatabaseAsync(ct);
        await audit.WriteAsync("sync-public", User.Identity?.Name, $"Synced {n} feed IPs", ct);
        return Ok(new { synced = n });
    }

    [HttpPost("sync/central")]
    public async Task<IActionResult> ForceCentralSync(CancellationToken ct)
    {
        // Pages are fetched 500 at a time until an empty batch arrives or the pages cover Total;
        // for example, with Total 1200, pages of 500, 500 and 200 are upserted and page 3 stops
        // the loop because 3*500 >= 1200.
        var page = 1;
        var totalUpserted = 0;
        while (true)
        {
            var batch = await central.GetBlocklistAsync(null, page, 500, ct);
            if (batch.Items.Count == 0)
                break;

            await ips.UpsertCentralManyAsync(batch.Items, ct);
            totalUpserted += batch.Items.Count;

            // The page size reported by the response is used here, not the requested 500.
            if (page * batch.PageSize >= batch.Total)
                break;
            page++;
        }

        // The timestamp is written in the round-trip "O" format, which TalreZoControlClient.ParseUtc reads back, and
        // only after every page is upserted.
        await settings.SetAsync("LastCentralSyncUtc", DateTime.UtcNow.ToString("O"), ct);
        await firewallApply.ApplyFromDatabaseAsync(ct);
        await audit.WriteAsync("sync-central", User.Identity?.Name, $"Synced {totalUpserted} central IPs", ct);
        return Ok(new { synced = totalUpserted });
    }

    [HttpPost("firewall-mode")]
    public async Task<IActionResult> SetFirewallMode([FromBody] FirewallModeRequest body, CancellationToken ct)
    {
        if (body is null)
            return BadRequest(new { error = "Body required." });

        if (!body.Confirm)
            return BadRequest(new { error = "Confirm must be true to change firewall mode." });

        // Any value other than "Sole" in any letter case, including null, selects Integrate.
        var mode = string.Equals(body.Mode, "Sole", StringComparison.OrdinalIgnoreCase)
            ? FirewallMode.Sole
            : FirewallMode.Integrate;

        if (mode == FirewallMode.Sole && !body.Confirm)
            return BadRequest(new { error = "Sole mode requires explicit confirmation." });

        // The engine is switched before the mode is stored, so a failed switch throws before
        // anything is persisted or audited.
        await firewall.SwitchModeAsync(mode, ct);
        await settings.SetAsync("FirewallMode", mode.ToString(), ct);
        options.Value.Firewall.Mode = mode.ToString();
        await firewallApply.ApplyFromDatabaseAsync(ct);
        await audit.WriteAsync("firewall-mode", User.Identity?.Name, $"Mode set to {mode}", ct);
        return Ok(new { mode = mode.ToString() });
    }

    [HttpGet("dashboard")]
    public async Task<IActionResult> Dashboard(CancellationToken ct)
    {
        var stats = await ips.GetDashboardStatsAsync(ct);
        return Ok(stats);
    }

    [HttpGet("dashboard/live")]
    public async Task<IActionResult> DashboardLive(
        [FromServices] IDashboardMetricsService metrics,
        [FromQuery] DateTime? sinceUtc,
        [FromQuery] long? sinceId,
        CancellationToken ct)
    {
        var data = await metrics.GetLiveAsync(sinceUtc, sinceId, ct);
        return Ok(data);
    }

    [HttpGet("audit")]
    public async Task<IActionResult> Audit([FromQuery] int take = 100, CancellationToken ct = default)
    {
        // The take value is forwarded unchanged, with 100 used when the query omits it.
        var rows = await audit.RecentAsync(take, ct);
        return Ok(rows);
    }
}
