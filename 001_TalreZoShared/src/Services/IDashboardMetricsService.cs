/*
 * Returns live dashboard data, optionally limited to entries newer than a given time or id.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services;

public interface IDashboardMetricsService
{
    Task<DashboardLiveDto> GetLiveAsync(DateTime? sinceUtc, long? sinceId, CancellationToken ct = default);
}
