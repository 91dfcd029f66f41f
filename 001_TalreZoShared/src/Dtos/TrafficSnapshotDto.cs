/*
 * Snapshot pairing recent events and per-source traffic summaries with the current lockdown mode
 * and emergency port.
 */
using System.Collections.Generic;

namespace TalreZo.Shared.Dtos;

public sealed record TrafficSnapshotDto(
    IReadOnlyList<TrafficEventDto> Recent,
    IReadOnlyList<TrafficSourceSummaryDto> TopSources,
    string ParanoidMode,
    int EmergencyPort);

public sealed record TrafficSourceSummaryDto(
    string SourceIp,
    int Connections,
    int Blocked,
    int Allowed);
