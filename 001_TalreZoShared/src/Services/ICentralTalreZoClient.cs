/*
 * Declares the calls a node makes to the central service: reporting an address, paging through the
 * block list, and sending a heartbeat.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services;

public interface ICentralTalreZoClient
{
    Task ReportAsync(string ip, string comment, CancellationToken ct = default);
    Task<CentralBlocklistResponse> GetBlocklistAsync(DateTime? sinceUtc, int page, int pageSize, CancellationToken ct = default);
    /// <summary>Lightweight heartbeat so Central APIs can show online nodes.</summary>
    Task HeartbeatAsync(string appRole, string? productVersion = null, CancellationToken ct = default);
}
