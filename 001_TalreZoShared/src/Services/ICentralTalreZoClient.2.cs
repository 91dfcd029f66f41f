/*
 * Talks to the central service: reports an IP, pages through the blocklist, optionally only
 * changes since a given time, and sends heartbeats.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services;

public interface ICentralTalreZoClient
{
    Task ReportAsync(string ip, string comment, CancellationToken ct = default);
    Task<CentralBlocklistResponse> GetBlocklistAsync(DateTime? sinceUtc, int page, int pageSize, CancellationToken ct = default);
    Task HeartbeatAsync(string appRole, string? productVersion = null, CancellationToken ct = default);
}
