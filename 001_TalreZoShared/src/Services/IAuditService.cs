/*
 * Writes audit entries and reads back the most recent ones, one hundred by default.
 */
namespace TalreZo.Shared.Services;

public interface IAuditService
{
    Task WriteAsync(string action, string? adminUser, string? details, CancellationToken ct = default);
    Task<IReadOnlyList<Entities.AuditLogEntry>> RecentAsync(int take = 100, CancellationToken ct = default);
}
