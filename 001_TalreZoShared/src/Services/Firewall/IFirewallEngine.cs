/*
 * Turns blocklists and per-port policy into live host firewall rules. The power-down pair is a
 * round trip: rules are opened for emergency access and later restored from an iptables-save file
 * that must have been captured before that. The remaining members prepare ipset, report the
 * detected backend as a string, switch between integrate and sole modes, and remove rules.
 */
using TalreZo.Shared.Enums;

namespace TalreZo.Shared.Services.Firewall;

public interface IFirewallEngine
{
    /// <summary>
    /// Receives plain address strings, the same shape that IIpEntryService.GetActiveBlockIpsAsync
    /// returns.
    /// </summary>
    Task ApplyBlocklistAsync(IReadOnlyList<string> blockedIps, CancellationToken ct = default);

    /// <summary>Full host policy: per-port/port-range allow/deny rules + mode (integrate / sole firewall).</summary>
    Task ApplyPolicyAsync(FirewallPolicyState state, CancellationToken ct = default);

    /// <summary>Emergency: lab/temp public access (dangerous — database/SSH may be exposed).</summary>
    Task ApplyPowerDownOpenAsync(CancellationToken ct = default);

    /// <summary>Restore iptables-save output captured before power_down.</summary>
    Task RestorePowerDownBackupAsync(string iptablesSavePath, CancellationToken ct = default);

    Task EnsureIpsetAsync(CancellationToken ct = default);
    Task<string> DetectBackendAsync(CancellationToken ct = default);

    Task SwitchModeAsync(FirewallMode mode, CancellationToken ct = default);
    Task CleanupAsync(CancellationToken ct = default);
}
