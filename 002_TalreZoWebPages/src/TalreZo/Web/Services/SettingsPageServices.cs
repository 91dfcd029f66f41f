/*
 * The settings page's read-only sources: the control client reads runtime state and firewall
 * configuration from the shared stores, the service-lock reader reports whether a package update
 * holds its lock, and the readiness service lists the enabled public feeds with their links.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Services;

public sealed class TalreZoControlClient(IIpEntryService ips, ISettingsService settings, IOptions<TalreZoOptions> options)
{
    /// <summary>
    /// Combines dashboard counts with timestamps and flags from the settings store, and uses
    /// configured options when a setting is missing; the API's sync status returns it as is.
    /// </summary>
    public async Task<SyncStatusDto> GetRuntimeStateAsync(CancellationToken ct = default)
    {
        var stats = await ips.GetDashboardStatsAsync(ct);
        var lastCentral = await settings.GetAsync("LastCentralSyncUtc", ct);
        var lastPublic = await settings.GetAsync("LastPublicSyncUtc", ct);
        // The configured daemon autopilot value is passed as the default for when no stored flag
        // exists.
        var autopilot = await settings.GetBoolAsync("Autopilot", options.Value.Daemon.Autopilot, ct);
        // The configured mode is used only when the stored setting is null.
        var mode = await settings.GetAsync("FirewallMode", ct) ?? options.Value.Firewall.Mode;
        return new SyncStatusDto(
            ParseUtc(lastCentral),
            ParseUtc(lastPublic),
            autopilot,
            mode,
            stats.Blocked,
            "ok");
    }

    public Task<FirewallOptions> GetFirewallConfigurationAsync() => Task.FromResult(options.Value.Firewall);

    private static DateTime? ParseUtc(string? s)
    {
        // Null or unparsable text yields null, so the status shows no sync time instead of
        // failing.
        if (!DateTime.TryParse(s, out var dt))
            return null;
        // An "O" string ending in Z parses as local time and converts back to the same UTC
        // instant, while text without an offset is treated as local time.
        return dt.ToUniversalTime();
    }
}

public enum TalreZoServiceStatus
{
    Unknown,
    Idle,
    Updating,
}

public sealed class TalreZoServiceLockReader
{
    public TalreZoServiceStatus Read() =>
        File.Exists(PackageUpdateService.LockPath) ? TalreZoServiceStatus.Updating : TalreZoServiceStatus.Idle;
}

public sealed record IpeirosPublicFeedLink(string Name, string Url);

public sealed record IpeirosPublicFeeds(IReadOnlyList<IpeirosPublicFeedLink> EnabledPublicFeeds);

public sealed record IpeirosReadinessSnapshot(TalreZoServiceStatus Service, IpeirosPublicFeeds PublicFeeds);

public sealed class IpeirosReadinessService(IOptions<TalreZoOptions> options)
{
    public Task<IpeirosReadinessSnapshot> BuildAsync(TalreZoServiceStatus service, CancellationToken ct)
    {
        var f = options.Value.PublicFeeds;
        var feeds = new (string Name, FeedSourceOptions Source)[]
        {
            ("Emerging Threats", f.EmergingThreats), ("CINS Army", f.CinsArmy), ("Spamhaus DROP", f.SpamhausDrop),
            ("DShield", f.DShield), ("AbuseIPDB", f.AbuseIPDB), ("GreyNoise", f.GreyNoise), ("ReportedIP", f.ReportedIP),
        };
        var links = new List<IpeirosPublicFeedLink>();
        foreach (var (name, source) in feeds)
        {
            if (f.Enabled && source.Enabled && !string.IsNullOrWhiteSpace(source.Url))
            {
                links.Add(new IpeirosPublicFeedLink(name, source.Url));
            }
        }

        return Task.FromResult(new IpeirosReadinessSnapshot(service, new IpeirosPublicFeeds(links)));
    }
}
