/*
 * Immutable records carry scanner data as plain values: the status record nests a list of threat
 * records and repeats the engine name and signature count kept in the engine info record, and
 * every timestamp is a string.
 */
using System.Collections.Generic;

namespace TalreZo.Shared.Dtos;

public sealed record HostScanQuarantineEntryDto(
    string Id,
    string OriginalPath,
    string QuarantinePath,
    string Reason,
    string Kind,
    string QuarantinedAt);

public sealed record HostScanEngineInfoDto(
    string Engine,
    string EngineVersion,
    int SignatureCount,
    string ThreatDbVersion,
    string ThreatDbUpdatedAt,
    bool DeepScanAvailable);

/// <summary>
/// The queued-job and cancel fields come last with defaults, so callers that report only progress
/// can leave them out.
/// </summary>
public sealed record HostScanStatusDto(
    bool Running,
    string Phase,
    int Percent,
    string Headline,
    string CurrentItem,
    int ThreatsFound,
    IReadOnlyList<HostScanThreatDto> Threats,
    string Engine,
    string Version,
    int SignatureCount,
    string LastError,
    string UpdatedUtc,
    string LastCompletedUtc,
    bool Queued = false,
    string? JobType = null,
    string? JobMode = null,
    string? JobRequestedUtc = null,
    bool CancelRequested = false);

public sealed record HostScanStartRequest(string Mode);
