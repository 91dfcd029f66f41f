/*
 * Builds one snapshot of dashboard figures on each call. It reads protection mode and settings,
 * counts address-list entries in the database, and loads every traffic event from the last seven
 * UTC days into memory once. Every traffic figure is then computed in memory from that single
 * list, so totals, trends, rankings, the tick and the threat score all share one reading of the
 * clock. The static helpers get the rows and time bounds as arguments and keep no state. Any
 * failure is logged and rethrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TalreZo.Shared.Data;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Enums;

namespace TalreZo.Shared.Services;

public sealed class DashboardMetricsService : IDashboardMetricsService
{
    private readonly TalreZoDbContext _db;
    private readonly ISettingsService _settings;
    private readonly IParanoidModeService _paranoid;
    private readonly ILogger<DashboardMetricsService> _logger;

    public DashboardMetricsService(
        TalreZoDbContext db,
        ISettingsService settings,
        IParanoidModeService paranoid,
        ILogger<DashboardMetricsService> logger)
    {
        _db = db;
        _settings = settings;
        _paranoid = paranoid;
        _logger = logger;
    }

    /// <summary>
    /// sinceUtc and sinceId only narrow the tick figures; every other value is recomputed over
    /// fixed windows ending at now.
    /// </summary>
    public async Task<DashboardLiveDto> GetLiveAsync(DateTime? sinceUtc, long? sinceId, CancellationToken ct = default)
    {
        try
        {
            var now = DateTime.UtcNow;
            // Date keeps the Utc kind, so days are UTC calendar days; day7Start lies six days back
            // so today is the seventh day of the chart.
            var todayStart = now.Date;
            var yesterdayStart = todayStart.AddDays(-1);
            var day7Start = todayStart.AddDays(-6);
            var hours24Start = now.AddHours(-24);
            var minuteAgo = now.AddMinutes(-1);
            // A missing sinceUtc, or one five or more minutes old, falls back to the last two
            // seconds; e.g. since ten minutes ago gives now minus 2 s.
            var tickWindowStart = sinceUtc is { } since && since > now.AddMinutes(-5)
                ? since
                : now.AddSeconds(-2);

            var mode = await _paranoid.GetModeAsync(ct);
            var emergencyPort = await _paranoid.GetEmergencyPortAsync(ct);
            var firewallMode = await _settings.GetAsync("FirewallMode", ct) ?? "Integrate";
            var lastCentral = await _settings.GetAsync("LastCentralSyncUtc", ct);
            var lastPublic = await _settings.GetAsync("LastPublicSyncUtc", ct);
            var autopilot = await _settings.GetBoolAsync("Autopilot", true, ct);
            // Any mode other than Off and PowerDown counts as active panic.
            var panicActive = mode != ParanoidMode.Off && mode != ParanoidMode.PowerDown;

            // pendingReports skips entries whose Expiry is at or before now, while allTimePending
            // counts pending rows whatever their expiry.
            var pendingReports = await _db.IpEntries.CountAsync(x => x.Status == IpStatus.Pending && (x.Expiry == null || x.Expiry > now), ct);
            var allTimePending = await _db.IpEntries.CountAsync(x => x.Status == IpStatus.Pending, ct);
            var whitelisted = await _db.IpEntries.CountAsync(x => x.Status == IpStatus.Whitelisted, ct);

            // Events from day7Start onward are read untracked and copied into TrafficRow; all
            // traffic figures below filter this list rather than querying again.
            var trafficWindowRows = await _db.TrafficEvents.AsNoTracking()
                .Where(x => x.TimestampUtc >= day7Start)
                .ToListAsync(ct);
            var trafficWindow = trafficWindowRows.Select(x => new TrafficRow(x.Id, x.SourceIp, x.DestPort, x.Protocol, x.Action, x.TimestampUtc, x.HitCount)).ToList();

            var attacksToday = SumBlocked(trafficWindow, x => x.TimestampUtc >= todayStart);
            var attacksYesterday = SumBlocked(trafficWindow, x => x.TimestampUtc >= yesterdayStart && x.TimestampUtc < todayStart);
            var blockedLastMinute = SumBlocked(trafficWindow, x => x.TimestampUtc >= minuteAgo);
            var allowedLastMinute = SumAllowed(trafficWindow, x => x.TimestampUtc >= minuteAgo);
            var totalDecisions = blockedLastMinute + allowedLastMinute;
            // Blocked hits as a percentage of all decided hits in the last minute, e.g. 30 blocked
            // and 10 allowed gives 75.0; no traffic gives 0 instead of dividing by zero.
            var blockRate = totalDecisions == 0 ? 0 : Math.Round(100.0 * blockedLastMinute / totalDecisions, 1);

            var blkTodayRows = trafficWindow.Where(x => x.Action == "Blocked" && x.TimestampUtc >= todayStart);
            // Addresses are compared ignoring case, so one address in different letter case counts
            // once.
            var uniqueAttackers = blkTodayRows.Select(x => x.SourceIp).Distinct(StringComparer.OrdinalIgnoreCase).Count();
            var todayInbound = await _db.IpEntries.AsNoTracking()
                .CountAsync(x => x.Status == IpStatus.Pending && x.CreatedAt >= todayStart, ct);

            // The tick start is exclusive (>), unlike the inclusive day and minute bounds.
            var tickSum = SumBlocked(trafficWindow, x => x.TimestampUtc > tickWindowStart);
            var tickAllowed = SumAllowed(trafficWindow, x => x.TimestampUtc > tickWindowStart);
            // lastId is the largest id in the whole seven-day list, not just the tick window, and
            // 0 when the list is empty.
            var lastId = trafficWindow.Count == 0 ? 0L : trafficWindow.Max(x => x.Id);
            // Counts blocked rows rather than summing HitCount, and with sinceId given also drops
            // rows whose id is at or below it.
            var tickEvents = trafficWindow.Count(x => x.Action == "Blocked"
                && x.TimestampUtc > tickWindowStart
                && (sinceId is null || x.Id > sinceId.Value));

            // Only the three columns the helpers read are projected.
            var feedWindow = await _db.IpEntries.AsNoTracking()
                .Where(x => x.CreatedAt >= day7Start)
                .Select(x => new { x.CreatedAt, x.Source, x.Status })
                .ToListAsync(ct);

            var feedRows = feedWindow.Select(x => new IpRow(x.CreatedAt, x.Source, x.Status)).ToList();
            var last7 = BuildLast7Days(trafficWindow, feedRows, day7Start, todayStart);
            var hours24 = BuildLast24Hours(trafficWindow, hours24Start, now);
            var attackTypes = BuildAttackTypes(trafficWindow, feedRows, todayStart);

            // Sums HitCount per source over the rolling 24 hours and keeps eight;
            // OrderByDescending is stable, so ties keep first-seen order.
            var topAttackers = trafficWindow
                .Where(x => x.Action == "Blocked" && x.TimestampUtc >= hours24Start)
                .GroupBy(x => x.SourceIp, StringComparer.OrdinalIgnoreCase)
                .Select(g => new NamedCountDto(g.Key, g.Sum(x => x.HitCount)))
                .OrderByDescending(x => x.Count)
                .Take(8)
                .ToList();

            var topPorts = trafficWindow
                .Where(x => x.Action == "Blocked" && x.TimestampUtc >= hours24Start)
                .GroupBy(x => x.DestPort)
                .Select(g => new NamedCountDto(g.Key.ToString(), g.Sum(x => x.HitCount)))
                .OrderByDescending(x => x.Count)
                .Take(8)
                .ToList();

            // Draws on the full seven-day list, newest first, capped at 40 rows.
            var recent = trafficWindow
                .Where(x => x.Action == "Blocked")
                .OrderByDescending(x => x.TimestampUtc)
                .Take(40)
                .Select(x => new TrafficEventDto(x.Id, x.SourceIp, x.DestPort, x.Protocol, x.Action, x.TimestampUtc, x.HitCount))
                .ToList();

            var last7Blocked = last7.Select(d => d.BlockedHits).ToList();
            // last7Blocked holds seven values oldest first, the last being today's partial count.
            var projection = AttackProjection.Compute(last7Blocked, attacksToday, now.DayOfWeek);
            var threatScore = ComputeThreatScore(attacksToday, attacksYesterday, uniqueAttackers, blockRate, blockedLastMinute, mode);

            // With no hits yesterday the change is 100 if today has any, else 0; e.g. 50 yesterday
            // and 80 today gives 60.0.
            var changePct = attacksYesterday == 0
                ? (attacksToday > 0 ? 100.0 : 0.0)
                : Math.Round(100.0 * (attacksToday - attacksYesterday) / attacksYesterday, 1);

            var kpis = new DashboardKpisDto(
                allTimePending,
                pendingReports,
                whitelisted,
                attacksToday,
                attacksYesterday,
                changePct,
                blockedLastMinute,
                allowedLastMinute,
                blockRate,
                uniqueAttackers,
                todayInbound,
                threatScore);

            var tick = new LiveTickDto(now.ToString("HH:mm:ss"), tickSum, tickAllowed, lastId, tickEvents);

            return new DashboardLiveDto(
                now,
                kpis,
                tick,
                last7,
                hours24,
                attackTypes,
                topAttackers,
                topPorts,
                recent,
                projection,
                firewallMode,
                mode.ToString(),
                emergencyPort,
                lastCentral,
                lastPublic,
                autopilot,
                panicActive);
        }
        catch (Exception ex)
        {
            // A bare throw rethrows with the original stack trace after logging.
            _logger.LogError(ex, "Dashboard live metrics failed");
            throw;
        }
    }

    /// <summary>
    /// Action is matched case-sensitively, so rows with any other action count in neither helper;
    /// the int Sum throws OverflowException if the total exceeds int range.
    /// </summary>
    private static int SumBlocked(IEnumerable<TrafficRow> rows, Func<TrafficRow, bool> timePred) =>
        rows.Where(x => x.Action == "Blocked" && timePred(x)).Sum(x => x.HitCount);

    private static int SumAllowed(IEnumerable<TrafficRow> rows, Func<TrafficRow, bool> timePred) =>
        rows.Where(x => x.Action == "Allowed" && timePred(x)).Sum(x => x.HitCount);

    private static List<DailyTrafficDto> BuildLast7Days(
        IReadOnlyList<TrafficRow> traffic,
        IReadOnlyList<IpRow> ips,
        DateTime day7Start,
        DateTime todayStart)
    {
        var list = new List<DailyTrafficDto>(7);
        // Walks seven UTC dates from day7Start through today, matching each row by its timestamp's
        // date; a day with no rows yields zeros, and new reports count only Pending entries.
        for (var d = day7Start.Date; d <= todayStart.Date; d = d.AddDays(1))
        {
            var blocked = traffic.Where(x => x.Action == "Blocked" && x.TimestampUtc.Date == d).Sum(x => x.HitCount);
            var allowed = traffic.Where(x => x.Action == "Allowed" && x.TimestampUtc.Date == d).Sum(x => x.HitCount);
            var newReports = ips.Count(x => x.Status == IpStatus.Pending && x.CreatedAt.Date == d);
            list.Add(new DailyTrafficDto(d, blocked, allowed, newReports));
        }

        return list;
    }

    private static List<HourlyTrafficDto> BuildLast24Hours(
        IReadOnlyList<TrafficRow> traffic,
        DateTime hours24Start,
        DateTime now)
    {
        // Truncates the start to its hour: at 14:37 the slots run from 14:00 yesterday to 13:00
        // today, so the first slot also holds 14:00–14:37 yesterday and the current partial hour
        // is not included.
        var start = new DateTime(hours24Start.Year, hours24Start.Month, hours24Start.Day, hours24Start.Hour, 0, 0, DateTimeKind.Utc);
        var list = new List<HourlyTrafficDto>(24);
        for (var i = 0; i < 24; i++)
        {
            var hour = start.AddHours(i);
            if (hour > now)
                break;
            var next = hour.AddHours(1);
            var blocked = traffic.Where(x => x.Action == "Blocked" && x.TimestampUtc >= hour && x.TimestampUtc < next).Sum(x => x.HitCount);
            var allowed = traffic.Where(x => x.Action == "Allowed" && x.TimestampUtc >= hour && x.TimestampUtc < next).Sum(x => x.HitCount);
            list.Add(new HourlyTrafficDto(hour, blocked, allowed));
        }

        return list;
    }

    private static List<NamedCountDto> BuildAttackTypes(
        IReadOnlyList<TrafficRow> traffic,
        IReadOnlyList<IpRow> ips,
        DateTime todayStart)
    {
        // The report categories count Pending entries created today per source; Admin entries are
        // shown as "Admin blocks".
        var blockedConnections = traffic.Where(x => x.Action == "Blocked" && x.TimestampUtc >= todayStart).Sum(x => x.HitCount);
        var userReports = ips.Count(x => x.Status == IpStatus.Pending && x.Source == IpSource.UserReport && x.CreatedAt >= todayStart);
        var centralHits = ips.Count(x => x.Status == IpStatus.Pending && x.Source == IpSource.CentralBlocklist && x.CreatedAt >= todayStart);
        var publicFeeds = ips.Count(x => x.Status == IpStatus.Pending && x.Source == IpSource.PublicBlocklist && x.CreatedAt >= todayStart);
        var portScanners = ips.Count(x => x.Status == IpStatus.Pending && x.Source == IpSource.Admin && x.CreatedAt >= todayStart);
        var dayAgo = todayStart;
        // Counts sources blocked since UTC midnight on five or more distinct ports, e.g. one
        // address hitting 22, 23, 80, 443 and 3389 counts once.
        var bruteforceLike = traffic.Where(x => x.Action == "Blocked" && x.TimestampUtc >= dayAgo)
            .GroupBy(x => x.SourceIp, StringComparer.OrdinalIgnoreCase)
            .Count(g => g.Select(x => x.DestPort).Distinct().Count() >= 5);

        return
        [
            new NamedCountDto("Blocked connections", blockedConnections),
            new NamedCountDto("User reports", userReports),
            new NamedCountDto("Central intel", centralHits),
            new NamedCountDto("Public feeds", publicFeeds),
            new NamedCountDto("Admin blocks", portScanners),
            new NamedCountDto("Port-scan pattern", bruteforceLike)
        ];
    }

    private static int ComputeThreatScore(
        int attacksToday,
        int attacksYesterday,
        int uniqueAttackers,
        double blockRate,
        int blockedLastMin,
        ParanoidMode mode)
    {
        // Each term is capped: 35 from volume (one point per 20 hits, so 700 reaches it), 20 from
        // unique attackers (ten reach it), 15 from block rate (100% gives 15) and 20 from
        // last-minute blocks (ten reach it). A jump above 1.5 times yesterday adds 10, and Watchful
        // or Paranoid mode adds 5. The total can reach 105, so the clamp cuts it to 100. E.g. 200
        // hits, 3 attackers, 50% and 2 recent gives 10+6+7.5+4 = 27.5, which rounds to 28.
        double score = 0;
        score += Math.Min(35, attacksToday / 20.0);
        score += Math.Min(20, uniqueAttackers * 2.0);
        score += Math.Min(15, blockRate * 0.15);
        score += Math.Min(20, blockedLastMin * 2.0);
        if (attacksYesterday > 0 && attacksToday > attacksYesterday * 1.5)
            score += 10;
        if (mode is ParanoidMode.Watchful or ParanoidMode.Paranoid)
            score += 5;
        return (int)Math.Clamp(Math.Round(score), 0, 100);
    }

    /// <summary>
    /// Holds only the event fields the calculations read, so every helper works on this in-memory
    /// shape.
    /// </summary>
    private sealed record TrafficRow(
        long Id,
        string SourceIp,
        int DestPort,
        string Protocol,
        string Action,
        DateTime TimestampUtc,
        int HitCount);

    private sealed record IpRow(DateTime CreatedAt, IpSource Source, IpStatus Status);
}
