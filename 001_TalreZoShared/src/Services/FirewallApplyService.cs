/*
 * Applies the firewall state kept in the database and settings to the firewall engine, but only
 * when the process runs as root. ApplyFromDatabaseAsync first resolves the firewall mode and the
 * protection mode. It then finishes any pending power-down restore, and after that either opens
 * the PowerDown policy or pushes a FirewallPolicyState built from active block IPs and enabled
 * port rules. The resolved mode label is written into options.Value.Firewall.Mode, so later
 * readers of that options instance see it. Restore failures are logged and swallowed, while policy
 * failures are logged and rethrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Runtime.InteropServices;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services.Firewall;

namespace TalreZo.Shared.Services;

/// <summary>
/// Reads block IPs and port rules from the DB and pushes a fresh policy to the
/// firewall engine. Engine errors are logged and rethrown.
/// </summary>
public sealed class FirewallApplyService : IFirewallApplyService
{
    private readonly IIpEntryService ips;
    private readonly IPortRuleService ports;
    private readonly IParanoidModeService paranoid;
    private readonly IFirewallEngine firewall;
    private readonly ISettingsService settings;
    private readonly IOptions<TalreZoOptions> options;
    private readonly ILogger<FirewallApplyService> logger;

    /// <summary>
    /// Binds libc's geteuid; if the call cannot be resolved at runtime, IsRootProcess falls back to
    /// a user-name check.
    /// </summary>
    [DllImport("libc", EntryPoint = "geteuid", SetLastError = true)]
    private static extern uint geteuid();

    public FirewallApplyService(
        IIpEntryService ips,
        IPortRuleService ports,
        IParanoidModeService paranoid,
        IFirewallEngine firewall,
        ISettingsService settings,
        IOptions<TalreZoOptions> options,
        ILogger<FirewallApplyService> logger)
    {
        this.ips = ips;
        this.ports = ports;
        this.paranoid = paranoid;
        this.firewall = firewall;
        this.settings = settings;
        this.options = options;
        this.logger = logger;
    }

    public async Task ApplyFromDatabaseAsync(CancellationToken ct = default)
    {
        // Live mutations require root.
        if (!IsRootProcess())
        {
            logger.LogInformation(
                "Firewall apply skipped (process user={User}); mode/DB changes will be applied by the root daemon.",
                Environment.UserName);
            return;
        }

        // The mode comes from the stored setting first, then the configured value, then
        // "Integrate"; with no setting and a null config value the label is "Integrate".
        var modeLabel = await settings.GetAsync("FirewallMode", ct)
            ?? options.Value.Firewall.Mode
            ?? "Integrate";
        options.Value.Firewall.Mode = modeLabel;
        var paranoidMode = await paranoid.GetModeAsync(ct);
        var emergency = await paranoid.GetEmergencyPortAsync(ct);

        if (await paranoid.IsPowerDownRestorePendingAsync(ct))
        {
            var snap = await paranoid.GetPowerDownBackupPathAsync(ct);
            try
            {
                if (!string.IsNullOrWhiteSpace(snap))
                    await firewall.RestorePowerDownBackupAsync(snap, ct);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "PowerDown restore failed from {Path}", snap);
            }
            finally
            {
                // The pending flag is cleared even when the path is blank or the restore throws,
                // so a failed restore is not attempted again on the next apply.
                await paranoid.ClearPowerDownRestorePendingAsync(ct);
            }
        }

        if (paranoidMode == ParanoidMode.PowerDown)
        {
            try
            {
                await firewall.ApplyPowerDownOpenAsync(ct);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to engage PowerDown open policy");
                throw;
            }
            // Returning here keeps PowerDown from also applying the block and port policy.
            return;
        }

        var blocked = await ips.GetActiveBlockIpsAsync(ct);
        // In Lockdown no port rules are sent, so the policy carries only blocks and the emergency
        // port.
        var portRules = paranoidMode == ParanoidMode.Lockdown
            ? Array.Empty<Entities.PortRule>()
            : await ports.GetEnabledAsync(ct);

        try
        {
            await firewall.ApplyPolicyAsync(new FirewallPolicyState(
                paranoidMode,
                blocked,
                portRules,
                emergency), ct);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to apply firewall policy (blocks={Count}, ports={Ports}, paranoid={Mode})",
                blocked.Count, portRules.Count, paranoidMode);
            throw;
        }
    }

    private static bool IsRootProcess()
    {
        if (OperatingSystem.IsWindows()) return false;
        // Any exception from the native call, such as a missing library, leads to an ordinal
        // comparison of the user name with "root".
        try { return geteuid() == 0; }
        catch { return string.Equals(Environment.UserName, "root", StringComparison.Ordinal); }
    }
}
