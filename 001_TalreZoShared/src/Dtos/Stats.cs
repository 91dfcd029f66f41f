/*
 * Declares immutable positional records that carry traffic statistics; they hold no logic, and
 * record value equality compares every property.
 */
namespace TalreZo.Shared.Dtos;

/// <summary>
/// Parameters bind by position, so reordering Blocked and Allowed would silently swap the arguments
/// of every caller that builds this positionally.
/// </summary>
public sealed record LiveTickDto(
    string Label,
    int Blocked,
    int Allowed,
    long MaxEventId,
    int NewAttackEvents);

public sealed record DailyTrafficDto(
    DateTime Day,
    int BlockedHits,
    int AllowedHits,
    int NewBlockedIps);

public sealed record HourlyTrafficDto(
    DateTime HourUtc,
    int Blocked,
    int Allowed);

public sealed record NamedCountDto(string Name, int Count);

public sealed record AttackProjectionDto(
    int ProjectedTomorrow,
    int AvgDaily7,
    double TrendPct,
    string Method,
    string Summary);
