/*
 * Manages port allow/deny firewall rules stored in the database, and writes an audit entry after
 * each successful change. Add, toggle and remove validate their input, save to the database, then
 * audit. Any path that would add or enable an Allow rule first checks the "ParanoidMode" setting
 * and refuses while it reads Lockdown. Suspend and restore are used as a pair: suspend saves every
 * enabled Allow rule as JSON under a settings key and disables it, and restore reads that JSON
 * back, re-enables or re-creates each rule, and clears the backup to "[]".
 */
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TalreZo.Shared.Data;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Security;
using TalreZo.Shared.Services;

namespace TalreZo.Shared.Services;

public sealed class PortRuleService(
    TalreZoDbContext db,
    IAuditService audit,
    ISettingsService settings,
    ILogger<PortRuleService> logger) : IPortRuleService
{
    /// <summary>
    /// Settings key for the lockdown backup. It holds a JSON array of LockdownAllowRuleSnapshot, or
    /// "[]" once a restore has run.
    /// </summary>
    public const string LockdownBackupSettingKey = "LockdownAllowRulesJson";

    /// <summary>
    /// The same camelCase options are used to write and read the backup, so property names
    /// round-trip between suspend and restore.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    /// <summary>
    /// Puts enabled rules first, because descending on a bool puts true before false. It then sorts
    /// by start port, and by Id so rows with the same port keep a stable order.
    /// </summary>
    public async Task<IReadOnlyList<PortRuleDto>> ListAsync(CancellationToken ct = default)
    {
        var rows = await db.PortRules.AsNoTracking()
            .OrderByDescending(x => x.Enabled)
            .ThenBy(x => x.PortStart)
            .ThenBy(x => x.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return rows.Select(ToDto).ToList();
    }

    /// <summary>
    /// Returns untracked entities rather than DTOs, ordered by the numeric value of Action and then
    /// by start port.
    /// </summary>
    public async Task<IReadOnlyList<PortRule>> GetEnabledAsync(CancellationToken ct = default)
    {
        return await db.PortRules.AsNoTracking()
            .Where(x => x.Enabled)
            .OrderBy(x => x.Action)
            .ThenBy(x => x.PortStart)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task<PortRuleDto> AddAsync(
        string protocol,
        int portStart,
        int? portEnd,
        string action,
        string? sourceCidr,
        string? comment,
        string? adminUser,
        CancellationToken ct = default)
    {
        // The lockdown check runs before any parsing. In Lockdown an Allow request is rejected
        // even if its other fields are invalid, while Deny requests always get past this check.
        await EnsureNotLockdownMutatingAllowsAsync(action, enabling: true, ct).ConfigureAwait(false);

        if (!Enum.TryParse<PortProtocol>(protocol, true, out var proto))
            throw new ArgumentException("Protocol must be Tcp, Udp, or Both.");
        if (!Enum.TryParse<PortAction>(action, true, out var act))
            throw new ArgumentException("Action must be Allow or Deny.");
        if (portStart is < 1 or > 65535)
            throw new ArgumentException("Port must be 1–65535.");

        // A missing end port makes a single-port rule. For example, portStart 443 with portEnd
        // null is stored as 443-443.
        var end = portEnd ?? portStart;
        // Rejects reversed or oversized ranges. For example, 100-90 and 60000-70000 both throw.
        if (end < portStart || end > 65535)
            throw new ArgumentException("Invalid port range.");

        string? src = null;
        if (!string.IsNullOrWhiteSpace(sourceCidr))
        {
            var cidr = sourceCidr.Trim();
            // Input with a slash is checked as a CIDR block and stored trimmed as typed. Input
            // without one is treated as a single address and stored in the form InputSanitizer
            // returns.
            if (cidr.Contains('/'))
            {
                if (!System.Net.IPNetwork.TryParse(cidr, out _))
                    throw new ArgumentException("Invalid source CIDR.");
                src = cidr;
            }
            else if (InputSanitizer.TryNormalizeIp(cidr, out var ip, out _, out var err))
            {
                src = ip;
            }
            else
            {
                throw new ArgumentException(err ?? "Invalid source IP.");
            }
        }

        // The comment is sanitized with a limit of 256 and the creator name with a limit of 128. A
        // new rule is always enabled.
        var row = new PortRule
        {
            Protocol = proto,
            PortStart = portStart,
            PortEnd = end,
            Action = act,
            SourceCidr = src,
            Comment = InputSanitizer.SanitizeComment(comment, 256),
            Enabled = true,
            CreatedBy = InputSanitizer.SanitizeComment(adminUser, 128),
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        db.PortRules.Add(row);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // The audit text records the parsed enum names, the full range and the source. When no
        // source was given it reads "src=any".
        await audit.WriteAsync(
            "port-rule-add",
            adminUser,
            $"{act} {proto} {portStart}-{end} src={src ?? "any"}",
            ct).ConfigureAwait(false);
        return ToDto(row);
    }

    public async Task<bool> SetEnabledAsync(long id, bool enabled, string? adminUser, CancellationToken ct = default)
    {
        var row = await db.PortRules.FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
        if (row is null)
            return false;
        // Only enabling an Allow rule is gated by lockdown. Disabling any rule, or enabling a Deny
        // rule, always goes through.
        if (enabled && row.Action == PortAction.Allow)
            await EnsureNotLockdownMutatingAllowsAsync("Allow", enabling: true, ct).ConfigureAwait(false);

        row.Enabled = enabled;
        row.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await audit.WriteAsync("port-rule-toggle", adminUser, $"id={id} enabled={enabled}", ct).ConfigureAwait(false);
        return true;
    }

    public async Task<bool> RemoveAsync(long id, string? adminUser, CancellationToken ct = default)
    {
        var row = await db.PortRules.FirstOrDefaultAsync(x => x.Id == id, ct).ConfigureAwait(false);
        if (row is null)
            return false;
        db.PortRules.Remove(row);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        // The audit text uses the removed entity's in-memory values, which are still readable
        // after the delete is saved.
        await audit.WriteAsync("port-rule-remove", adminUser, $"id={id} {row.Action} {row.PortStart}", ct).ConfigureAwait(false);
        return true;
    }

    public async Task<int> SuspendAllowRulesForLockdownAsync(string? adminUser, CancellationToken ct = default)
    {
        // The query is tracked, unlike the list queries, so the Enabled changes below are saved by
        // SaveChangesAsync.
        var enabledAllows = await db.PortRules
            .Where(x => x.Enabled && x.Action == PortAction.Allow)
            .OrderBy(x => x.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Action is not stored in the snapshot because every entry is an Allow rule. The Id is
        // kept so restore can re-enable the same row.
        var snapshots = enabledAllows.Select(x => new LockdownAllowRuleSnapshot(
            x.Id,
            x.Protocol.ToString(),
            x.PortStart,
            x.PortEnd,
            x.SourceCidr,
            x.Comment)).ToList();

        // The backup is written before the rules are disabled, so a failed save below still leaves
        // the snapshot in settings. Each call replaces whatever backup was stored before.
        await settings.SetAsync(
            LockdownBackupSettingKey,
            JsonSerializer.Serialize(snapshots, JsonOpts),
            ct).ConfigureAwait(false);

        foreach (var row in enabledAllows)
        {
            row.Enabled = false;
            row.UpdatedAt = DateTime.UtcNow;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await audit.WriteAsync("lockdown-suspend-allows", adminUser, $"suspended={snapshots.Count}", ct).ConfigureAwait(false);
        logger.LogWarning("Lockdown suspended {Count} Allow port rule(s)", snapshots.Count);
        return snapshots.Count;
    }

    public async Task<int> RestoreAllowRulesAfterLockdownAsync(string? adminUser, CancellationToken ct = default)
    {
        var raw = await settings.GetAsync(LockdownBackupSettingKey, ct).ConfigureAwait(false);
        // A missing or blank backup is treated as nothing to restore and is left unchanged.
        if (string.IsNullOrWhiteSpace(raw))
        {
            logger.LogInformation("No Lockdown Allow-rule backup to restore");
            return 0;
        }

        List<LockdownAllowRuleSnapshot>? snapshots;
        try
        {
            snapshots = JsonSerializer.Deserialize<List<LockdownAllowRuleSnapshot>>(raw, JsonOpts);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Corrupt Lockdown Allow-rule backup");
            throw new InvalidOperationException("Lockdown backup is corrupt; Allow rules were not restored.", ex);
        }

        // A JSON "null" or an empty array restores nothing, and the key is reset to "[]".
        if (snapshots is null || snapshots.Count == 0)
        {
            await settings.SetAsync(LockdownBackupSettingKey, "[]", ct).ConfigureAwait(false);
            return 0;
        }

        var restored = 0;
        foreach (var snap in snapshots)
        {
            // A rule that still exists is overwritten from the snapshot and forced back to an
            // enabled Allow. An unknown protocol name falls back to Tcp.
            var existing = await db.PortRules.FirstOrDefaultAsync(x => x.Id == snap.Id, ct).ConfigureAwait(false);
            if (existing is not null)
            {
                existing.Protocol = Enum.TryParse<PortProtocol>(snap.Protocol, true, out var pr)
                    ? pr
                    : PortProtocol.Tcp;
                existing.PortStart = snap.PortStart;
                existing.PortEnd = snap.PortEnd;
                existing.SourceCidr = snap.SourceCidr;
                existing.Comment = snap.Comment;
                existing.Action = PortAction.Allow;
                existing.Enabled = true;
                existing.UpdatedAt = DateTime.UtcNow;
                restored++;
                continue;
            }

            // A rule deleted during lockdown is re-created as a new row, credited to the admin
            // doing the restore. An end port of 0 or less is replaced by the start port.
            db.PortRules.Add(new PortRule
            {
                Protocol = Enum.TryParse<PortProtocol>(snap.Protocol, true, out var proto) ? proto : PortProtocol.Tcp,
                PortStart = snap.PortStart,
                PortEnd = snap.PortEnd <= 0 ? snap.PortStart : snap.PortEnd,
                Action = PortAction.Allow,
                SourceCidr = snap.SourceCidr,
                Comment = snap.Comment,
                Enabled = true,
                CreatedBy = InputSanitizer.SanitizeComment(adminUser, 128),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            });
            restored++;
        }

        // All updates and inserts are saved in one call. The backup is cleared only afterwards, so
        // a failed save leaves it in place to retry.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await settings.SetAsync(LockdownBackupSettingKey, "[]", ct).ConfigureAwait(false);
        await audit.WriteAsync("lockdown-restore-allows", adminUser, $"restored={restored}", ct).ConfigureAwait(false);
        logger.LogWarning("Lockdown restored {Count} Allow port rule(s)", restored);
        return restored;
    }

    /// <summary>
    /// Throws only when enabling is true, the action text equals "Allow" ignoring case, and the
    /// ParanoidMode setting equals "Lockdown" ignoring case. Every other case returns without
    /// error.
    /// </summary>
    private async Task EnsureNotLockdownMutatingAllowsAsync(string action, bool enabling, CancellationToken ct)
    {
        if (!enabling)
            return;
        if (!string.Equals(action, nameof(PortAction.Allow), StringComparison.OrdinalIgnoreCase))
            return;

        var mode = await settings.GetAsync(ParanoidModeService.SettingKey, ct).ConfigureAwait(false);
        if (!string.Equals(mode, "Lockdown", StringComparison.OrdinalIgnoreCase))
            return;

        throw new InvalidOperationException(
            "Lockdown is active: Allow rules cannot be added or enabled. Switch mode first.");
    }

    /// <summary>
    /// Protocol and Action are exposed as their enum names, such as "Tcp" or "Allow".
    /// </summary>
    private static PortRuleDto ToDto(PortRule x) => new(
        x.Id,
        x.Protocol.ToString(),
        x.PortStart,
        x.PortEnd,
        x.Action.ToString(),
        x.SourceCidr,
        x.Comment,
        x.Enabled,
        x.UpdatedAt);
}
