/*
 * Refreshes threat definitions on demand, or only when due, and reports the outcome.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services.HostScan;

public interface IHostScanDefinitionSync
{
    Task<HostScanActionResultDto> RefreshAsync(CancellationToken ct = default);
    Task<bool> SyncIfDueAsync(CancellationToken ct = default);
}
