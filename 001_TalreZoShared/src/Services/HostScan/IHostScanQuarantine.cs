/*
 * Moves flagged files into quarantine and manages those entries by id, listing, restoring and
 * deleting them. RestoreAll returns both the restored count and each failing id with its error.
 */
using TalreZo.Shared.Dtos;

namespace TalreZo.Shared.Services.HostScan;

public interface IHostScanQuarantine
{
    IReadOnlyList<HostScanQuarantineEntryDto> List();
    int Count();
    HostScanQuarantineEntryDto QuarantineFile(string filePath, string reason, string kind);
    HostScanActionResultDto Restore(string id);
    (bool Ok, int Restored, IReadOnlyList<(string Id, string Error)> Failed) RestoreAll();
    bool Delete(string id);
}
