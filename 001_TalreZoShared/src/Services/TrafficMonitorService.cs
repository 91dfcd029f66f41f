/*
 * Keeps the traffic table that the dashboard, the Traffic page and the CLI monitor read. Events come
 * one at a time through RecordAsync, or from the kernel log, where the firewall's log rules write
 * lines prefixed TALREZO-DROP / TALREZO-OUT-DROP (Blocked) and TALREZO-ALLOW (Allowed) with SRC=,
 * DPT= and PROTO= fields. A repeat of the same source, port, protocol and action within a minute
 * raises the hit count of the stored row instead of adding one. Events older than seven days are
 * pruned.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TalreZo.Shared.Data;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services;

/// <summary>
/// Log ingestion and direct recording both go through RecordAsync, so both use the same one-minute
/// merge. Each event is saved as soon as it is recorded.
/// </summary>
public sealed class TrafficMonitorService : ITrafficMonitorService
{
    /// <summary>
    /// Fields must appear in the order prefix, SRC, PROTO, with DPT optional and after PROTO. For
    /// example, "TALREZO-DROP IN=eth0 SRC=&lt;ip&gt; ... PROTO=TCP SPT=5 DPT=22" yields prefix
    /// TALREZO-DROP, proto TCP and port 22.
    /// </summary>
    private static readonly Regex LogLine = new(
        @"(?<prefix>TALREZO-(?:OUT-DROP|DROP|ALLOW)) .*?SRC=(?<src>[0-9a-fA-F:.]+).*?PROTO=(?<proto>\w+)(?:.*?DPT=(?<dpt>\d+))?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Journal position after the last ingest, shared by all scopes of this process.</summary>
    private static string? _journalCursor;

    private readonly TalreZoDbContext _db;
    private readonly IParanoidModeService _paranoid;
    private readonly ILogger<TrafficMonitorService> _logger;

    public TrafficMonitorService(TalreZoDbContext db, IParanoidModeService paranoid, ILogger<TrafficMonitorService> logger)
    {
        _db = db;
        _paranoid = paranoid;
        _logger = logger;
    }

    public async Task IngestFromSystemAsync(CancellationToken ct = default)
    {
        // The first ingest in a process reads the last two minutes of the kernel log. Later
        // ingests resume after the saved cursor, so the same lines are not counted twice.
        var args = _journalCursor is null
            ? new[] { "-k", "-o", "cat", "--no-pager", "--show-cursor", "--since", "-2min" }
            : new[] { "-k", "-o", "cat", "--no-pager", "--show-cursor", "--after-cursor", _journalCursor };
        string output;
        try
        {
            var psi = new ProcessStartInfo("journalctl") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            // Win32Exception is thrown when journalctl cannot be started, for example when it is
            // not installed. It is caught below, and the call then records nothing.
            using var proc = Process.Start(psi)!;
            // Output is read to the end before waiting for exit, so a full pipe buffer cannot
            // leave the process blocked.
            output = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            _logger.LogDebug(ex, "Kernel log is not readable; no traffic ingested.");
            return;
        }

        foreach (var line in output.Split('\n'))
        {
            if (line.StartsWith("-- cursor: ", StringComparison.Ordinal))
            {
                // --show-cursor ends the output with a "-- cursor: " line, and its value is kept
                // for the next call.
                _journalCursor = line["-- cursor: ".Length..].Trim();
                continue;
            }

            var m = LogLine.Match(line);
            // Lines that do not match, or whose SRC value fails normalization, are skipped. The
            // normalized address is what gets recorded.
            if (!m.Success || !InputSanitizer.TryNormalizeIp(m.Groups["src"].Value, out var ip, out _, out _))
                continue;
            // Lines without DPT, such as ICMP, are recorded with port 0.
            var port = m.Groups["dpt"].Success ? int.Parse(m.Groups["dpt"].Value) : 0;
            // Both drop prefixes map to "Blocked"; only TALREZO-ALLOW maps to "Allowed".
            var action = m.Groups["prefix"].Value == "TALREZO-ALLOW" ? "Allowed" : "Blocked";
            await RecordAsync(ip, port, m.Groups["proto"].Value.ToLowerInvariant(), action, ct);
        }
    }

    public async Task RecordAsync(string sourceIp, int destPort, string protocol, string action, CancellationToken ct = default)
    {
        // The window counts back from the newest hit. For example, hits at 12:00:30 and 12:01:10
        // merge into one row stamped 12:01:10, so hits less than a minute apart keep extending a
        // single row.
        var since = DateTime.UtcNow.AddMinutes(-1);
        var existing = await _db.TrafficEvents
            .Where(x => x.SourceIp == sourceIp && x.DestPort == destPort && x.Protocol == protocol
                        && x.Action == action && x.TimestampUtc >= since)
            .OrderByDescending(x => x.TimestampUtc)
            .FirstOrDefaultAsync(ct);
        // Only the newest row that matches all four fields is bumped. Without such a row a new one
        // is added.
        if (existing is not null)
        {
            existing.HitCount++;
            existing.TimestampUtc = DateTime.UtcNow;
        }
        else
        {
            _db.TrafficEvents.Add(new TrafficEvent
            {
                SourceIp = sourceIp,
                DestPort = destPort,
                Protocol = protocol,
                Action = action,
                TimestampUtc = DateTime.UtcNow,
            });
        }

        await _db.SaveChangesAsync(ct);
    }

    public async Task<TrafficSnapshotDto> GetSnapshotAsync(int take = 100, CancellationToken ct = default)
    {
        // Take is raised to at least 1, so a take of 0 or below returns one row.
        var recent = await _db.TrafficEvents.AsNoTracking()
            .OrderByDescending(x => x.TimestampUtc)
            .Take(Math.Max(1, take))
            .Select(x => new TrafficEventDto(x.Id, x.SourceIp, x.DestPort, x.Protocol, x.Action, x.TimestampUtc, x.HitCount))
            .ToListAsync(ct);

        var dayAgo = DateTime.UtcNow.AddDays(-1);
        // The last day's rows are loaded into memory and grouped by source here. Each total sums
        // HitCount, and any action other than "Allowed" counts as blocked.
        var rows = await _db.TrafficEvents.AsNoTracking()
            .Where(x => x.TimestampUtc >= dayAgo)
            .Select(x => new { x.SourceIp, x.Action, x.HitCount })
            .ToListAsync(ct);
        var top = rows
            .GroupBy(x => x.SourceIp)
            .Select(g => new TrafficSourceSummaryDto(
                g.Key,
                g.Sum(x => x.HitCount),
                g.Where(x => x.Action != "Allowed").Sum(x => x.HitCount),
                g.Where(x => x.Action == "Allowed").Sum(x => x.HitCount)))
            .OrderByDescending(x => x.Connections)
            .Take(20)
            .ToList();

        var mode = await _paranoid.GetModeAsync(ct);
        var emergency = await _paranoid.GetEmergencyPortAsync(ct);
        return new TrafficSnapshotDto(recent, top, mode.ToString(), emergency);
    }

    public async Task PruneAsync(CancellationToken ct = default)
    {
        var cutoff = DateTime.UtcNow.AddDays(-7);
        // ExecuteDeleteAsync deletes the old rows in the database directly, without loading them.
        await _db.TrafficEvents.Where(x => x.TimestampUtc < cutoff).ExecuteDeleteAsync(ct);
    }
}
