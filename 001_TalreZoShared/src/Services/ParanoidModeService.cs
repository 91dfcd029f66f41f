/*
 * Keeps the firewall hardening mode as a settings string and runs side effects whenever it
 * changes. SetModeAsync reads the current mode, then, depending on the old and new values,
 * snapshots live rules, records PowerDown bookkeeping keys, flags a pending restore, or asks the
 * port rule service to suspend or restore allow rules. Only after those steps does it persist the
 * new mode and write an audit entry. Backups run iptables-save, nft and ufw and turn tool failures
 * into comment lines instead of exceptions, and Parse maps stored text back to the enum, falling
 * back to Off.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services;

/// <summary>
/// Operates on the firewall <b>Mode</b> setting.
/// <para>
/// <b>PowerDown</b> is for end-of-day: it <i>snapshots</i> the live rule set first so that
/// all traffic can be allowed until TalreZo exits. On exit the snapshot is restored.
/// </para>
/// </summary>
public sealed class ParanoidModeService : IParanoidModeService
{
    private readonly ISettingsService _settings;
    private readonly IAuditService _audit;
    private readonly IPortRuleService _ports;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<ParanoidModeService> _logger;

    /// <summary>
    /// Settings keys plus the fixed restore file name; because the name never varies, each
    /// PowerDown backup overwrites the previous restore file in the backup directory.
    /// </summary>
    public const string SettingKey = "ParanoidMode";
    public const string PowerDownBackupPathKey = "PowerDownBackupPath";
    public const string PowerDownPreviousModeKey = "PowerDownPreviousMode";
    public const string PowerDownRestorePendingKey = "PowerDownRestorePending";
    public const string PowerDownIptablesFileName = "powerdown-active.iptables";

    public ParanoidModeService(
        ISettingsService settings,
        IAuditService audit,
        IPortRuleService ports,
        IOptions<TalreZoOptions> options,
        ILogger<ParanoidModeService> logger)
    {
        _settings = settings;
        _audit = audit;
        _ports = ports;
        _options = options;
        _logger = logger;
    }

    public async Task<ParanoidMode> GetModeAsync(CancellationToken ct = default)
        => Parse(await _settings.GetAsync(SettingKey, ct));

    public async Task<int> GetEmergencyPortAsync(CancellationToken ct = default)
    {
        var raw = await _settings.GetAsync("EmergencyPort", ct);
        // The stored setting wins only if it parses to a port from 1 to 65535; "0", "70000" or
        // blank fall through to options, and an out-of-range option falls through to 5088.
        if (int.TryParse(raw, out var p) && p is >= 1 and <= 65535) return p;
        var fromOptions = _options.Value.Firewall.EmergencyPort;
        return fromOptions is >= 1 and <= 65535 ? fromOptions : 5088;
    }

    public async Task SetModeAsync(ParanoidMode mode, string adminUser, CancellationToken ct = default)
    {
        var current = await GetModeAsync(ct);

        // Off to Watchful, Paranoid or Lockdown takes a plain backup; PowerDown is excluded
        // because the next block takes its own snapshot. A failed backup yields null and does not
        // stop the mode change.
        if (current == ParanoidMode.Off && mode != ParanoidMode.Off && mode != ParanoidMode.PowerDown)
        {
            var backup = await BackupLiveRulesAsync(ct);
            _logger.LogWarning(
                "Hardening mode engaging ({Mode}). Firewall backup: {Path}",
                mode,
                backup ?? "(none)");
        }

        if (mode == ParanoidMode.PowerDown && current != ParanoidMode.PowerDown)
        {
            var backupPath = await BackupLiveRulesAsync(ct, forPowerDown: true);
            // The backup call already stored the restore path under this key; on failure it
            // returns null and this writes an empty string, which GetPowerDownBackupPathAsync
            // reports as null.
            await _settings.SetAsync(PowerDownBackupPathKey, backupPath ?? "", ct);
            await _settings.SetAsync(PowerDownPreviousModeKey, current.ToString(), ct);
            // While PowerDown is active the pending flag is false; it only turns true when
            // PowerDown is left.
            await _settings.SetAsync(PowerDownRestorePendingKey, "false", ct);
            _logger.LogWarning(
                "PowerDown engaged (was {Previous}). Live rules backed up to {Path}. All traffic will be allowed until exit.",
                current,
                backupPath ?? "(none)");
        }

        if (current == ParanoidMode.PowerDown && mode != ParanoidMode.PowerDown)
        {
            // No snapshot is restored here; the method only records that one is pending, read
            // through IsPowerDownRestorePendingAsync and reset through
            // ClearPowerDownRestorePendingAsync.
            await _settings.SetAsync(PowerDownRestorePendingKey, "true", ct);
            _logger.LogWarning("Leaving PowerDown → {Next}. Will restore snapshot then apply new mode.", mode);
        }

        // Both lockdown blocks require a real change, so setting Lockdown twice does not suspend
        // rules again. Going from PowerDown to Lockdown runs both the pending-restore step and
        // this suspension.
        if (mode == ParanoidMode.Lockdown && current != ParanoidMode.Lockdown)
        {
            var suspended = await _ports.SuspendAllowRulesForLockdownAsync(adminUser, ct);
            _logger.LogWarning("Lockdown engaged; suspended {Count} Allow rule(s). Emergency port only.", suspended);
        }

        if (current == ParanoidMode.Lockdown && mode != ParanoidMode.Lockdown)
        {
            var restored = await _ports.RestoreAllowRulesAfterLockdownAsync(adminUser, ct);
            _logger.LogWarning("Lockdown lifted; restored {Count} Allow rule(s).", restored);
        }

        // The mode is saved last, so if a settings or port call above throws, the stored mode
        // stays at the old value and a retry sees the same transition.
        await _settings.SetAsync(SettingKey, mode.ToString(), ct);
        // Audit detail reads like "Off → Lockdown".
        await _audit.WriteAsync("paranoid-mode", adminUser, $"{current} → {mode}", ct);
    }

    public Task<bool> IsPowerDownRestorePendingAsync(CancellationToken ct = default)
        => _settings.GetBoolAsync(PowerDownRestorePendingKey, false, ct);

    public async Task<string?> GetPowerDownBackupPathAsync(CancellationToken ct = default)
    {
        var path = await _settings.GetAsync(PowerDownBackupPathKey, ct);
        // Empty or whitespace-only values become null; anything else is returned trimmed.
        return string.IsNullOrWhiteSpace(path) ? null : path.Trim();
    }

    public async Task ClearPowerDownRestorePendingAsync(CancellationToken ct = default)
        => await _settings.SetAsync(PowerDownRestorePendingKey, "false", ct);

    public async Task<string?> BackupLiveRulesAsync(CancellationToken ct = default)
        => await BackupLiveRulesAsync(ct, forPowerDown: false);

    /// <summary>
    /// Writes a .bak file holding all three tool outputs, and for PowerDown also writes the raw
    /// iptables-save text to the fixed restore file. Returns the restore file path for PowerDown
    /// and the .bak path otherwise, or null if any step throws.
    /// </summary>
    private async Task<string?> BackupLiveRulesAsync(CancellationToken ct, bool forPowerDown)
    {
        var dir = _options.Value.Firewall.BackupDirectory;
        try
        {
            Directory.CreateDirectory(dir);
            // The UTC stamp has one-second resolution, so two backups with the same prefix in the
            // same second share a file name and the later one overwrites.
            var stamp = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
            var prefix = forPowerDown ? "powerdown-" : "firewall-";
            var path = Path.Combine(dir, $"{prefix}{stamp}.bak");
            var iptables = await CaptureAsync("iptables-save", [], ct);
            var iptablesOnly = iptables;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"# TalreZo firewall backup {stamp}");
            if (forPowerDown)
                sb.AppendLine("# Purpose: PowerDown snapshot (restored on exit)");
            sb.AppendLine("# iptables-save");
            sb.AppendLine(iptablesOnly);
            sb.AppendLine("# nft list ruleset");
            sb.AppendLine(await CaptureAsync("nft", ["list", "ruleset"], ct));
            sb.AppendLine("# ufw status numbered");
            sb.AppendLine(await CaptureAsync("ufw", ["status", "numbered"], ct));

            await File.WriteAllTextAsync(path, sb.ToString(), ct);

            var restorePath = Path.Combine(dir, PowerDownIptablesFileName);
            if (forPowerDown)
            {
                await File.WriteAllTextAsync(restorePath, iptablesOnly, ct);
                await _settings.SetAsync(PowerDownBackupPathKey, restorePath, ct);
            }

            // This key always receives the .bak path, even for PowerDown, where the method returns
            // the restore file path instead.
            await _settings.SetAsync("LastFirewallBackupPath", path, ct);
            return forPowerDown ? restorePath : path;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Firewall backup failed");
            return null;
        }
    }

    public static ParanoidMode Parse(string? raw)
    {
        // Blank or null text and any unrecognised word all map to Off; matching ignores case and
        // surrounding spaces, so " power_down " gives PowerDown.
        if (string.IsNullOrWhiteSpace(raw)) return ParanoidMode.Off;
        var normalized = raw.Trim();

        if (string.Equals(normalized, "PowerDown", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "Power-Down", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(normalized, "Power_Down", StringComparison.OrdinalIgnoreCase))
            return ParanoidMode.PowerDown;

        if (string.Equals(normalized, "Lockdown", StringComparison.OrdinalIgnoreCase))
            return ParanoidMode.Lockdown;
        if (string.Equals(normalized, "Paranoid", StringComparison.OrdinalIgnoreCase))
            return ParanoidMode.Paranoid;
        if (string.Equals(normalized, "Watchful", StringComparison.OrdinalIgnoreCase))
            return ParanoidMode.Watchful;

        return ParanoidMode.Off;
    }

    private static async Task<string> CaptureAsync(
        string file,
        IEnumerable<string> args,
        CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = file,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);

            using var proc = Process.Start(psi);
            // Process.Start can return null when no new process was started; the caller still gets
            // text rather than an exception.
            if (proc is null) return $"# failed to start {file}";
            // Standard output is read to the end first, then standard error, then the exit is
            // awaited.
            var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
            var stderr = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            // A non-zero exit returns a line like "# nft exit 1: <stderr>", keeping the failure as
            // a comment inside the backup text.
            return proc.ExitCode == 0 ? stdout : $"# {file} exit {proc.ExitCode}: {stderr.Trim()}";
        }
        catch (Exception ex)
        {
            // Any exception here, including a missing executable or cancellation, becomes a
            // comment line, so one unavailable tool does not abort the whole backup.
            return $"# {file} unavailable: {ex.Message}";
        }
    }
}
