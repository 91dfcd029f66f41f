/*
 * Immutable result of a host scan action: a required success flag and optional detail fields.
 */
namespace TalreZo.Shared.Dtos;

public sealed record HostScanActionResultDto(
    bool Ok,
    string? Message = null,
    string? Error = null,
    string? RestoredPath = null,
    int? SignatureCount = null,
    string? Version = null);
