/*
 * Appends admin audit entries to the database and reads back the newest ones. WriteAsync stores
 * one sanitized, UTC-stamped row per call and saves it at once; RecentAsync returns entries newest
 * first without tracking them.
 */
using Microsoft.EntityFrameworkCore;
using TalreZo.Shared.Data;
using TalreZo.Shared.Entities;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services;

public sealed class AuditService : IAuditService
{
    private readonly TalreZoDbContext _db;

    public AuditService(TalreZoDbContext db) => _db = db;

    public async Task WriteAsync(string action, string adminUser, string details, CancellationToken ct = default)
    {
        _db.AuditLogs.Add(new AuditLogEntry
        {
            Action = InputSanitizer.SanitizeComment(action, 64),
            AdminUser = InputSanitizer.SanitizeComment(adminUser, 128),
            Details = InputSanitizer.SanitizeComment(details, 2000),
            Timestamp = DateTime.UtcNow,
        });
        await _db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<AuditLogEntry>> RecentAsync(int take = 100, CancellationToken ct = default)
    {
        // Requests outside 1..500 are pulled to the nearest bound, so 0 yields one entry and 1000
        // yields 500.
        take = Math.Clamp(take, 1, 500);
        return await _db.AuditLogs.AsNoTracking()
            .OrderByDescending(x => x.Timestamp)
            .Take(take)
            .ToListAsync(ct);
    }
}
