/*
 * Positional sealed records carry dashboard data with value equality and init-only properties.
 * DashboardLiveDto nests a DashboardKpisDto alongside the series, ranked lists and events, and
 * passes modes and sync times as plain strings.
 */
using System;
using System.Collections.Generic;

namespace TalreZo.Shared.Dtos;

/// <summary>
/// The record does no validation or calculation, so TodayVsYesterdayPct and BlockRatePct are not
/// derived from the counts it carries and must be supplied already computed.
/// </summary>
public sealed record DashboardKpisDto(
    int BlockedIps,
    int Pending,
    int Whitelisted,
    int AttacksToday,
    int AttacksYesterday,
    double TodayVsYesterdayPct,
    int BlockedHitsLastMinute,
    int AllowedHitsLastMinute,
    double BlockRatePct,
    int UniqueAttackersToday,
    int NewBlocksToday,
    int ThreatScore);

/// <summary>Compact heartbeat that refreshes the dashboard without reloading the whole view.</summary>
public sealed record DashboardLiveDto(
    DateTime GeneratedAtUtc,
    DashboardKpisDto Kpis,
    LiveTickDto Tick,
    IReadOnlyList<DailyTrafficDto> Last7Days,
    IReadOnlyList<HourlyTrafficDto> Last24Hours,
    IReadOnlyList<NamedCountDto> AttackTypes,
    IReadOnlyList<NamedCountDto> TopAttackers,
    IReadOnlyList<NamedCountDto> TopPorts,
    IReadOnlyList<TrafficEventDto> RecentAttacks,
    AttackProjectionDto Projection,
    string FirewallMode,
    string ParanoidMode,
    int EmergencyPort,
    string LastCentralSyncUtc,
    string LastPublicSyncUtc,
    bool Autopilot,
    bool TrafficTelemetryActive);
