/*
 * Records traffic events either from the system or one at a time, returns recent snapshots, and
 * prunes stored events.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services;

public interface ITrafficMonitorService
{
    Task IngestFromSystemAsync(CancellationToken ct = default);
    Task RecordAsync(string sourceIp, int destPort, string protocol, string action, CancellationToken ct = default);
    Task<TrafficSnapshotDto> GetSnapshotAsync(int take = 100, CancellationToken ct = default);
    Task PruneAsync(CancellationToken ct = default);
}
