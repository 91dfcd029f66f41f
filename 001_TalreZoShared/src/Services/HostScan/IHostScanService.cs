/*
 * Entry point for host scanning. The Request methods are synchronous and return a result object
 * immediately, while ProcessPendingJobsAsync does the queued work later. Status, engine info and
 * quarantine listings are read through the same service, and a scheduled scan is enqueued only
 * when one is due.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services.HostScan;

public interface IHostScanService
{
    HostScanActionResultDto RequestStart(string? mode);
    HostScanActionResultDto RequestCancel();
    HostScanActionResultDto RequestClearQueue();
    HostScanActionResultDto RequestRestore(string quarantineId);
    HostScanActionResultDto RequestDelete(string quarantineId);
    HostScanActionResultDto RequestRefreshDefinitions();
    HostScanStatusDto GetStatus();
    HostScanEngineInfoDto GetEngineInfo();
    IReadOnlyList<HostScanQuarantineEntryDto> ListQuarantine();
    Task ProcessPendingJobsAsync(CancellationToken ct = default);
    bool TryEnqueueScheduledScanIfDue();
}
