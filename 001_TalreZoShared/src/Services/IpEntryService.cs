/*
 * Keeps the IP register in the database consistent across several write paths: user reports, admin
 * adds and overrides, removals, and bulk imports from public feeds and a central list.
 * Single-address writes normalize the input through InputSanitizer and refuse protected ranges
 * when blocking. They then go through UpsertAsync, which saves at once and decides whether an
 * existing row may change, and an audit entry is written after each of them. The Override flag is
 * set by admin paths and by any whitelist, and bulk imports read it to leave a row alone. Read
 * paths serve paged lists, quick lookups, the active block set and dashboard counts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using TalreZo.Shared.Data;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services;

public sealed class IpEntryService : IIpEntryService
{
    private readonly TalreZoDbContext _db;
    private readonly IAuditService _audit;
    private readonly ICentralTalreZoClient _central;
    private readonly ISecChainRuntimeClient _secChain;
    /// <summary>
    /// Consulted on every path that creates or keeps a Blocked row and again when reading active
    /// blocks, so the returned block list never contains a protected address.
    /// </summary>
    private readonly IProtectedIpRanges _protectedIps;
    private readonly ILogger<IpEntryService> _logger;

    public IpEntryService(
        TalreZoDbContext db,
        IAuditService audit,
        ICentralTalreZoClient central,
        ISecChainRuntimeClient secChain,
        IProtectedIpRanges protectedIps,
        ILogger<IpEntryService> logger)
    {
        _db = db;
        _audit = audit;
        _central = central;
        _secChain = secChain;
        _protectedIps = protectedIps;
        _logger = logger;
    }

    /// <summary>
    /// Checks run cheapest first: normalization, non-routable, protected, then a database read.
    /// Each failure throws ArgumentException with a user-facing message. The local save and audit
    /// finish before any forwarding, and forwarding failures are only logged, so the returned entry
    /// does not depend on the central API or SecChain being reachable.
    /// </summary>
    public async Task<IpEntry> ReportAsync(string ip, string? comment, string? reportedBy,
        bool forwardCentral, CancellationToken ct = default)
    {
        if (!InputSanitizer.TryNormalizeIp(ip, out var normalized, out var bytes, out var err))
            throw new ArgumentException(err);
        if (InputSanitizer.IsNonRoutable(normalized))
            throw new ArgumentException("Private, loopback, and link-local addresses cannot be reported.");
        if (_protectedIps.IsProtected(normalized, out var protectedLabel))
            throw new ArgumentException(
                $"Protected infrastructure ({protectedLabel ?? "known provider"}) cannot be blocked.");

        // If the IP is currently Whitelisted, the user reporting it
        // gets a clear error instead of a silent "success".
        var existing = await _db.IpEntries.AsNoTracking().FirstOrDefaultAsync(x => x.IpAddress == normalized, ct);
        // AsNoTracking is enough here because the row is only inspected; UpsertAsync reloads it
        // tracked before changing anything.
        if (existing is not null && existing.Status == IpStatus.Whitelisted)
            throw new ArgumentException("Whitelisted IPs cannot be blocked. Remove the whitelist first, or use blacklist override.");

        var cleanComment = InputSanitizer.SanitizeComment(comment);
        // Passes overrideFlag false, so a report never sets Override on a new row and leaves an
        // existing row's flag as it was; an admin-set Override therefore survives a later user
        // report.
        var entry = await UpsertAsync(normalized, bytes, IpStatus.Blocked, IpSource.UserReport, cleanComment, reportedBy, false, ct);
        await _audit.WriteAsync("report", reportedBy, $"Reported {normalized}: {cleanComment}", ct);

        if (forwardCentral)
        {
            // Each forward has its own try, so a central API failure still lets the SecChain
            // report run.
            try
            {
                // Forward the sanitized comment, not the raw input.
                await _central.ReportAsync(normalized, cleanComment, ct);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to forward report for {Ip} to central API", normalized); }

            try
            {
                await _secChain.ReportIpThreatAsync(normalized, cleanComment, detailJson: null, ct);
            }
            catch (Exception ex) { _logger.LogWarning(ex, "Failed to report {Ip} to SecChain runtime", normalized); }
        }
        return entry;
    }

    /// <summary>
    /// Admin path: overrideFlag true lets it overwrite a whitelisted row with Blocked and marks the
    /// row so bulk imports skip it afterwards. Only Blocked requests are checked against protected
    /// ranges, so a protected address may still be whitelisted here.
    /// </summary>
    public async Task<IpEntry> AddLocalAsync(string ip, string? comment, string adminUser,
        IpStatus status = IpStatus.Blocked, CancellationToken ct = default)
    {
        if (!InputSanitizer.TryNormalizeIp(ip, out var normalized, out var bytes, out var err))
            throw new ArgumentException(err);
        // Blocking protected ranges is refused so accidental self-DoS is impossible.
        if (status == IpStatus.Blocked && _protectedIps.IsProtected(normalized, out var protectedLabel))
            throw new ArgumentException(
                $"Protected infrastructure ({protectedLabel ?? "known provider"}) cannot be blocked.");

        var cleanComment = InputSanitizer.SanitizeComment(comment);
        var entry = await UpsertAsync(normalized, bytes, status, IpSource.Admin, cleanComment, adminUser, true, ct);
        await _audit.WriteAsync("add", adminUser, $"Local {status} {normalized}: {cleanComment}", ct);
        return entry;
    }

    /// <summary>
    /// Deletes the row outright rather than changing its status, and returns false without writing
    /// an audit entry when no row matches. Normalizing first means the lookup uses the same
    /// canonical form that the write paths store.
    /// </summary>
    public async Task<bool> RemoveAsync(string ip, string? adminUser, CancellationToken ct = default)
    {
        if (!InputSanitizer.TryNormalizeIp(ip, out var normalized, out _, out var err))
            throw new ArgumentException(err);

        var entry = await _db.IpEntries.FirstOrDefaultAsync(x => x.IpAddress == normalized, ct);
        if (entry is null) return false;

        _db.IpEntries.Remove(entry);
        await _db.SaveChangesAsync(ct);
        await _audit.WriteAsync("remove", adminUser, $"Removed {normalized}", ct);
        return true;
    }

    /// <summary>
    /// whitelist true stores Whitelisted and false stores Blocked. Both pass overrideFlag true, so
    /// the result wins over an existing whitelist and is left alone by later public and central
    /// imports.
    /// </summary>
    public async Task<IpEntry> OverrideAsync(string ip, bool whitelist, string? adminUser,
        string? comment, CancellationToken ct = default)
    {
        if (!InputSanitizer.TryNormalizeIp(ip, out var normalized, out var bytes, out var err))
            throw new ArgumentException(err);

        // Protected ranges are non-negotiable. Trying to blacklist
        // Cloudflare/Fastly/Google/... would silently disable proxied
        // traffic for every site TalreZo guards. Whitelisting is
        // unaffected — protected ranges are supposed to be safe after all.
        if (!whitelist && _protectedIps.IsProtected(normalized, out var protectedLabel))
            throw new ArgumentException(
                $"Protected infrastructure ({protectedLabel ?? "known provider"}) cannot be blocked.");

        var status = whitelist ? IpStatus.Whitelisted : IpStatus.Blocked;
        var entry = await UpsertAsync(normalized, bytes, status, IpSource.Admin, InputSanitizer.SanitizeComment(comment), adminUser, true, ct);
        await _audit.WriteAsync("override", adminUser, $"{status} override for {normalized}", ct);
        return entry;
    }

    /// <summary>
    /// Filters stack as AND conditions. A Status or Source string that does not parse
    /// case-insensitively to its enum adds no filter at all. The count runs on the filtered query
    /// before paging, so the total reflects all matches, not just the current page.
    /// </summary>
    public async Task<PagedResult<IpEntryDto>> ListAsync(IpListQuery query, CancellationToken ct = default)
    {
        // Example: Page 0 becomes 1, PageSize 500 becomes 200 and PageSize 0 becomes 1. With page
        // 3 and size 50 the query skips 100 rows and takes 50, newest UpdatedAt first.
        var page = Math.Max(1, query.Page);
        var pageSize = Math.Clamp(query.PageSize, 1, 200);

        var q = _db.IpEntries.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(query.Status) && Enum.TryParse<IpStatus>(query.Status, true, out var st))
            q = q.Where(x => x.Status == st);
        if (!string.IsNullOrWhiteSpace(query.Source) && Enum.TryParse<IpSource>(query.Source, true, out var src))
            q = q.Where(x => x.Source == src);
        if (query.FromUtc is not null) q = q.Where(x => x.CreatedAt >= query.FromUtc);
        if (query.ToUtc is not null) q = q.Where(x => x.CreatedAt <= query.ToUtc);

        // SanitizeLikeQuery drops LIKE metacharacters and oversized
        // inputs so a search can't trigger runaway wildcard scans.
        var like = InputSanitizer.SanitizeLikeQuery(query.Q);
        if (!string.IsNullOrEmpty(like))
            q = q.Where(x => x.IpAddress.Contains(like) || (x.Comment != null && x.Comment.Contains(like)));

        var total = await q.CountAsync(ct);
        var rows = await q.OrderByDescending(x => x.UpdatedAt).ThenByDescending(x => x.Id)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);

        return new PagedResult<IpEntryDto>(rows.Select(ToDto).ToList(), page, pageSize, total);
    }

    /// <summary>
    /// Uses the same substring match over address and comment as ListAsync, but unpaged and capped:
    /// take is clamped to 1..100, so take 0 still returns up to one row.
    /// </summary>
    public async Task<IReadOnlyList<IpEntryDto>> LookupAsync(string q, int take = 50, CancellationToken ct = default)
    {
        var like = InputSanitizer.SanitizeLikeQuery(q);
        // All-metachar => nothing reached the LIKE engine; return empty
        // rather than degenerating to "%".
        if (string.IsNullOrEmpty(like)) return Array.Empty<IpEntryDto>();
        take = Math.Clamp(take, 1, 100);
        var rows = await _db.IpEntries.AsNoTracking()
            .Where(x => x.IpAddress.Contains(like) || (x.Comment != null && x.Comment.Contains(like)))
            .OrderByDescending(x => x.UpdatedAt).Take(take).ToListAsync(ct);
        return rows.Select(ToDto).ToList();
    }

    /// <summary>
    /// Active means Blocked with no expiry, or an expiry still in the future at the moment of the
    /// call; an entry whose Expiry equals now is already excluded. The protected-range filter runs
    /// in memory on the loaded list.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetActiveBlockIpsAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        var ips = await _db.IpEntries.AsNoTracking()
            .Where(x => x.Status == IpStatus.Blocked && (x.Expiry == null || x.Expiry > now))
            .Select(x => x.IpAddress)
            .ToListAsync(ct);
        // Filter out any protected-range entries that somehow slipped
        // through (data migrated in, an old import ahead of the rule being
        // added, etc.).
        return ips.Where(ip => !_protectedIps.IsProtected(ip, out _)).ToList();
    }

    /// <summary>
    /// Cleans the whole input first, then writes in batches of 500 addresses. Inputs that fail to
    /// parse are skipped rather than aborting the import.
    /// </summary>
    public async Task UpsertPublicManyAsync(IEnumerable<string> ips, string feedName,
        CancellationToken ct = default)
    {
        var comment = InputSanitizer.SanitizeComment($"Public feed: {feedName}");
        var normalized = new List<string>();
        // Serves both as the duplicate check and as the source of stored bytes for new rows.
        // Case-insensitive keys make differently cased forms of the same normalized text count
        // once.
        var bytesByIp = new Dictionary<string, byte[]?>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in ips)
        {
            if (!InputSanitizer.TryNormalizeIp(raw, out var n, out var bytes, out _))
                continue;
            // Drop non-routable, protected and duplicate addresses up front.
            if (InputSanitizer.IsNonRoutable(n)) continue;
            if (_protectedIps.IsProtected(n, out _)) continue;
            if (bytesByIp.ContainsKey(n)) continue;
            bytesByIp[n] = bytes;
            normalized.Add(n);
        }

        // Bulk-import path. One IN-clause load per batch, apply
        // changes in memory, then flush with SaveChanges. Existing
        // Whitelisted/Override rows are left untouched.
        var offset = 0;
        // Example: 1,200 usable addresses give slices of 500, 500 and 200, so three lookups and
        // three saves. Cancellation is checked between batches, so batches already saved stay
        // saved.
        const int batch = 500;
        while (offset < normalized.Count)
        {
            ct.ThrowIfCancellationRequested();
            var slice = normalized.Skip(offset).Take(batch).ToList();

            // One query per slice loads all existing rows for those addresses as tracked entities,
            // so the edits below are picked up by SaveChangesAsync.
            var existing = (await _db.IpEntries
                .Where(x => slice.Contains(x.IpAddress))
                .ToListAsync(ct))
                .ToDictionary(x => x.IpAddress, StringComparer.OrdinalIgnoreCase);

            foreach (var ip in slice)
            {
                if (existing.TryGetValue(ip, out var row))
                {
                    // Rows that are whitelisted or carry Override keep their status, source and
                    // comment. Every other existing row is relabelled as a public-feed block,
                    // including rows that came from user reports or the central list.
                    if (row.Status != IpStatus.Whitelisted && !row.Override)
                    {
                        row.Status = IpStatus.Blocked;
                        row.Source = IpSource.PublicBlocklist;
                        row.Comment = comment;
                        row.UpdatedAt = DateTime.UtcNow;
                    }
                }
                else
                {
                    _db.IpEntries.Add(new IpEntry
                    {
                        IpAddress = ip,
                        IpAddressBytes = bytesByIp[ip],
                        Status = IpStatus.Blocked,
                        Source = IpSource.PublicBlocklist,
                        Comment = comment,
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                    });
                }
            }

            await _db.SaveChangesAsync(ct);
            // Clearing the tracker after each save limits the tracked set to one batch, so memory
            // use and change detection do not grow with the size of the feed.
            _db.ChangeTracker.Clear();
            offset += batch;
        }
    }

    /// <summary>
    /// Unlike the public import, each item not yet tracked costs its own query, and all changes are
    /// flushed by one SaveChangesAsync at the end. A cancellation or exception partway through
    /// therefore saves nothing from this call.
    /// </summary>
    public async Task UpsertCentralManyAsync(IEnumerable<CentralIpItem> items, CancellationToken ct = default)
    {
        foreach (var item in items)
        {
            if (!InputSanitizer.TryNormalizeIp(item.Ip, out var normalized, out var bytes, out _))
                continue;
            if (_protectedIps.IsProtected(normalized, out _))
                continue;

            // A row added earlier in this call is not in the database yet, so the tracker is asked first.
            var existing = _db.IpEntries.Local.FirstOrDefault(x => x.IpAddress == normalized)
                ?? await _db.IpEntries.FirstOrDefaultAsync(x => x.IpAddress == normalized, ct);
            if (existing is not null)
            {
                // Never downgrade a whitelist or flip an admin Override.
                if (existing.Status == IpStatus.Whitelisted || existing.Override) continue;
                existing.Status = IpStatus.Blocked;
                existing.Source = IpSource.CentralBlocklist;
                existing.Comment = InputSanitizer.SanitizeComment(item.Comment);
                existing.UpdatedAt = DateTime.UtcNow;
            }
            else
            {
                _db.IpEntries.Add(new IpEntry
                {
                    IpAddress = normalized,
                    IpAddressBytes = bytes,
                    Status = IpStatus.Blocked,
                    Source = IpSource.CentralBlocklist,
                    Comment = InputSanitizer.SanitizeComment(item.Comment),
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                });
            }
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Status counts and source counts are taken independently, so each row is counted once in each
    /// group. The blocked count excludes expired rows, while the source counts include every
    /// status.
    /// </summary>
    public async Task<DashboardStatsDto> GetDashboardStatsAsync(CancellationToken ct = default)
    {
        var now = DateTime.UtcNow;
        // since is midnight seven days back, so the loop below yields eight days: if now is day D
        // at 15:00, entries run from D−7 through D.
        var since = now.AddDays(-7).Date;

        var blocked = await _db.IpEntries.CountAsync(x => x.Status == IpStatus.Blocked && (x.Expiry == null || x.Expiry > now), ct);
        var pending = await _db.IpEntries.CountAsync(x => x.Status == IpStatus.Pending, ct);
        var whitelisted = await _db.IpEntries.CountAsync(x => x.Status == IpStatus.Whitelisted, ct);
        var fromPublic = await _db.IpEntries.CountAsync(x => x.Source == IpSource.PublicBlocklist, ct);
        var fromCentral = await _db.IpEntries.CountAsync(x => x.Source == IpSource.CentralBlocklist, ct);
        var fromUsers = await _db.IpEntries.CountAsync(x => x.Source == IpSource.UserReport, ct);

        // Loads only Blocked traffic events, with just their timestamp and hit count, and buckets
        // them by day in memory.
        var eventCounts = await _db.TrafficEvents.AsNoTracking()
            .Where(x => x.TimestampUtc >= since && x.Action == "Blocked")
            .Select(x => new { x.TimestampUtc, x.HitCount })
            .ToListAsync(ct);

        var trend = new List<DailyCountDto>();
        for (var d = since.Date; d <= now.Date; d = d.AddDays(1))
        {
            // A day's value is the sum of HitCount, not the number of event rows. Days with no
            // events get 0, so all eight days stay present.
            var c = eventCounts.Where(x => x.TimestampUtc.Date == d).Sum(x => x.HitCount);
            trend.Add(new DailyCountDto(d, c));
        }

        // Fallback to IP creation counts when there are no traffic events yet.
        if (trend.All(x => x.Count == 0))
        {
            // The fallback counts registered IPs per creation day instead. Only days with at least
            // one row appear, so this trend can have fewer than eight entries.
            var createdRows = await _db.IpEntries.AsNoTracking()
                .Where(x => x.CreatedAt >= since)
                .Select(x => x.CreatedAt)
                .ToListAsync(ct);
            trend = createdRows.GroupBy(d => d.Date)
                .Select(g => new DailyCountDto(g.Key, g.Count()))
                .OrderBy(x => x.Day).ToList();
        }

        return new DashboardStatsDto(blocked, pending, whitelisted, fromPublic, fromCentral, fromUsers, trend);
    }

    /// <summary>
    /// Single-address write shared by report, add and override. A Blocked request against a
    /// whitelisted row is ignored unless overrideFlag is set, and the unchanged row is returned.
    /// Otherwise status and source are replaced, while an empty comment or null reporter keeps the
    /// stored value.
    /// </summary>
    private async Task<IpEntry> UpsertAsync(string normalized, byte[]? bytes, IpStatus status,
        IpSource source, string? comment, string? reportedBy, bool overrideFlag, CancellationToken ct)
    {
        var existing = await _db.IpEntries.FirstOrDefaultAsync(x => x.IpAddress == normalized, ct);
        if (existing is not null)
        {
            if (existing.Status == IpStatus.Whitelisted && status == IpStatus.Blocked && !overrideFlag)
                return existing; // don't undo whitelist

            existing.Status = status;
            existing.Source = source;
            existing.Comment = string.IsNullOrEmpty(comment) ? existing.Comment : comment;
            existing.ReportedBy = reportedBy ?? existing.ReportedBy;
            // Override only ever turns on. Example: an admin blacklist override sets it true; a
            // later user report passes false, but the flag stays true because existing.Override is
            // kept.
            existing.Override = overrideFlag || existing.Override || status == IpStatus.Whitelisted;
            existing.UpdatedAt = DateTime.UtcNow;
            await _db.SaveChangesAsync(ct);
            return existing;
        }

        var row = new IpEntry
        {
            IpAddress = normalized,
            IpAddressBytes = bytes,
            Status = status,
            Source = source,
            Comment = comment,
            ReportedBy = reportedBy,
            Override = overrideFlag || status == IpStatus.Whitelisted,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
        _db.IpEntries.Add(row);
        await _db.SaveChangesAsync(ct);
        return row;
    }

    /// <summary>
    /// Enums are sent as their names via ToString, so renaming an enum member changes what clients
    /// receive.
    /// </summary>
    private static IpEntryDto ToDto(IpEntry x) => new(
        x.Id, x.IpAddress, x.Status.ToString(), x.Source.ToString(), x.Comment,
        x.ReportedBy, x.CreatedAt, x.UpdatedAt, x.Expiry, x.Override);
}
