/*
 * State shared between the callers that request host scans and the code that runs them: one job
 * document, a cancel flag, the live status and the last result. TryEnqueueJob and ClearJobIfId
 * return bools so callers can tell whether they acted, and ClearJobIfId touches only a job with
 * the given id.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services.HostScan;

public interface IHostScanStateStore
{
    HostScanJobDocument? ReadJob();
    void WriteJob(HostScanJobDocument job);
    bool TryEnqueueJob(HostScanJobDocument job);
    bool ClearJob();
    bool ClearJobIfId(string? jobId);
    bool HasPendingJob();
    void RequestCancel();
    bool IsCancelRequested();
    void ClearCancel();
    HostScanStatusDocument ReadStatus();
    void WriteStatus(HostScanStatusDocument status);
    HostScanStatusDocument ReadLastResult();
    void WriteLastResult(HostScanStatusDocument result);
    void EnsureDirectories();
}
