/*
 * Reports runtime security events: a generic event with a severity and an optional hash, address
 * or detail object, plus shorthand calls for host-scan threats and IP threats.
 */
namespace TalreZo.Shared.Services;

public interface ISecChainRuntimeClient
{
    Task ReportEventAsync(
        string eventType,
        string severity,
        string? sha256 = null,
        string? ipAddress = null,
        object? detail = null,
        bool attachDeployEvidence = false,
        CancellationToken ct = default);

    Task ReportHostScanThreatAsync(string path, string reason, string kind, CancellationToken ct = default);

    Task ReportIpThreatAsync(string ipAddress, string comment, string? detailJson = null, CancellationToken ct = default);
}
