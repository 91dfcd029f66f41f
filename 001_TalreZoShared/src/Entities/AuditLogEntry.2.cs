/*
 * One audit row: a required action name of up to 64 characters, an optional admin user and
 * details, and a timestamp.
 */
namespace TalreZo.Shared.Entities;

public sealed class AuditLogEntry
{
    public long Id { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? AdminUser { get; set; }
    public string? Details { get; set; }
    public DateTime Timestamp { get; set; }
}
