/*
 * One threat found when scanning the host: its path, reason and kind.
 */
namespace TalreZo.Shared.Dtos;

public sealed record HostScanThreatDto(string Path, string Reason, string Kind);
