/*
 * Maintains the file paths excluded from host scanning, each with an optional reason.
 */
namespace TalreZo.Shared.Services.HostScan;

public interface IHostScanIgnore
{
    bool IsIgnored(string filePath);
    IReadOnlyList<HostScanIgnoredEntry> List();
    void Add(string filePath, string? reason = null);
    bool Remove(string filePath);
}
