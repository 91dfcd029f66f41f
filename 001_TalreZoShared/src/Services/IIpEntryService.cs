/*
 * Manages IP list entries: local reports, admin additions, removals, whitelist overrides, paged
 * listing and lookup, and bulk upserts from public feeds and the central blocklist.
 * GetActiveBlockIpsAsync yields plain address strings, matching what
 * IFirewallEngine.ApplyBlocklistAsync takes. ReportAsync's forwardCentral flag decides whether a
 * report is also passed to the central service.
 */
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Entities;

namespace TalreZo.Shared.Services;

public interface IIpEntryService
{
    Task<IpEntry> ReportAsync(string ip, string? comment, string? reportedBy, bool forwardCentral, CancellationToken ct = default);
    /// <summary>
    /// Status defaults to Blocked, so leaving it out adds a block rather than a whitelist or
    /// pending entry.
    /// </summary>
    Task<IpEntry> AddLocalAsync(string ip, string? comment, string? adminUser, IpStatus status = IpStatus.Blocked, CancellationToken ct = default);
    Task<bool> RemoveAsync(string ip, string? adminUser, CancellationToken ct = default);
    Task<IpEntry> OverrideAsync(string ip, bool whitelist, string? adminUser, string? comment, CancellationToken ct = default);
    Task<PagedResult<IpEntryDto>> ListAsync(IpListQuery query, CancellationToken ct = default);
    Task<IReadOnlyList<IpEntryDto>> LookupAsync(string q, int take = 50, CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetActiveBlockIpsAsync(CancellationToken ct = default);
    Task UpsertPublicManyAsync(IEnumerable<string> ips, string feedName, CancellationToken ct = default);
    Task UpsertCentralManyAsync(IEnumerable<CentralIpItem> items, CancellationToken ct = default);
    Task<DashboardStatsDto> GetDashboardStatsAsync(CancellationToken ct = default);
}
