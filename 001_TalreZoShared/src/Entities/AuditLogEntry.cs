/*
 * Stores one audit record: a UTC timestamp set at construction, an action name of up to 64
 * characters, the optional admin user and free-text details of up to 2000 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace TalreZo.Shared.Entities;

public sealed class AuditLogEntry
{
    public long Id { get; set; }

    public DateTime Timestamp { get; set; } = DateTime.UtcNow;

    [MaxLength(64)]
    public string Action { get; set; } = "";

    [MaxLength(128)]
    public string? AdminUser { get; set; }

    [MaxLength(2000)]
    public string? Details { get; set; }
}
