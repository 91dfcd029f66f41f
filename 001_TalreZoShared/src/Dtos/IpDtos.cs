/*
 * Immutable positional records carrying request and response data with no logic of their own; as
 * records, two instances are equal when all their properties are equal.
 */
namespace TalreZo.Shared.Dtos;

public sealed record ReportIpRequest(string Ip, string Comment);

public sealed record AddIpRequest(string Ip, string Comment, string Status);

public sealed record OverrideIpRequest(string Ip, string Mode, string Comment);

public sealed record FirewallModeRequest(string Mode, bool Confirm);

public sealed record SyncStatusDto(
    DateTime? LastCentralSyncUtc,
    DateTime? LastPublicSyncUtc,
    bool Autopilot,
    string FirewallMode,
    int BlockedCount,
    string DaemonHealth);

public sealed record DailyCountDto(DateTime Day, int Count);

/// <summary>
/// Nothing here checks that Last7Days holds seven entries or that counts are non-negative.
/// </summary>
public sealed record DashboardStatsDto(
    int Blocked,
    int Pending,
    int Whitelisted,
    int PublicBlocklist,
    int CentralBlocklist,
    int UserReports,
    IReadOnlyList<DailyCountDto> Last7Days);
