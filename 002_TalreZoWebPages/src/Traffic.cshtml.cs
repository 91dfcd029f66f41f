/*
 * Backs the live traffic page. The GET handler shows the paranoid mode and emergency port, and the
 * Snapshot handler returns traffic data as JSON. The Override POST whitelists or blocks an IP from
 * this view, records "traffic monitor" as the reason and calls ApplyFromDatabaseAsync.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Pages;

[Authorize]
public sealed class TrafficModel : PageModel
{
    private readonly ITrafficMonitorService _traffic;
    private readonly IIpEntryService _ips;
    private readonly IFirewallApplyService _apply;
    private readonly IParanoidModeService _paranoid;

    public TrafficModel(
        ITrafficMonitorService traffic,
        IIpEntryService ips,
        IFirewallApplyService apply,
        IParanoidModeService paranoid)
    {
        _traffic = traffic;
        _ips = ips;
        _apply = apply;
        _paranoid = paranoid;
        ParanoidMode = Shared.Enums.ParanoidMode.Off.ToString();
        // This default is shown only until OnGetAsync reads the port from the service.
        EmergencyPort = 5088;
    }

    public string ParanoidMode { get; private set; }
    public int EmergencyPort { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var mode = await _paranoid.GetModeAsync(ct);
        ParanoidMode = mode.ToString();
        EmergencyPort = await _paranoid.GetEmergencyPortAsync(ct);
    }

    public async Task<IActionResult> OnGetSnapshotAsync(CancellationToken ct)
    {
        // 120 is passed to the monitor service unchanged, and the snapshot is serialized exactly
        // as returned.
        var snap = await _traffic.GetSnapshotAsync(120, ct);
        return new JsonResult(snap);
    }

    public async Task<IActionResult> OnPostOverrideAsync(string ip, string mode, CancellationToken ct)
    {
        // Only "whitelist" (any case) whitelists; any other value is passed as false.
        var whitelist = string.Equals(mode, "whitelist", StringComparison.OrdinalIgnoreCase);
        await _ips.OverrideAsync(ip, whitelist, User.Identity?.Name, "traffic monitor", ct);
        await _apply.ApplyFromDatabaseAsync(ct);
        // Returns {ok:true} only after both calls complete; an exception propagates instead of
        // producing a false result.
        return new JsonResult(new { ok = true });
    }
}
