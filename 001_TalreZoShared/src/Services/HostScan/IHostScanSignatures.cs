/*
 * Exposes the compiled threat database, its statistics, reloading, and definition locations.
 */
namespace TalreZo.Shared.Services.HostScan;

public interface IHostScanSignatures
{
    CompiledThreatDb GetCompiled();
    HostScanSignatureStats GetStats();
    void Reload();
    string GetUserDbPath();
    string ResolveThreatDefinitionsUrl();
}
