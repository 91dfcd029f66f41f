/*
 * Scans one file and returns a hit, or null; the mode defaults to "any".
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services.HostScan;

public interface IHostScanEngine
{
    Task<HostScanFileHit?> ScanFileAsync(string filePath, string mode = "any", CancellationToken ct = default);
    HostScanEngineInfoDto GetEngineInfo();
}
