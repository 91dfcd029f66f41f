/*
 * Stores one port rule: protocol, an inclusive port range, an action, an optional source CIDR, an
 * enabled flag that defaults to true, a comment, the creator and UTC timestamps.
 */
using System.ComponentModel.DataAnnotations;
using TalreZo.Shared.Enums;

namespace TalreZo.Shared.Entities;

public sealed class PortRule
{
    public long Id { get; set; }

    public PortProtocol Protocol { get; set; }

    /// <summary>
    /// A range 8000–8010 is stored as PortStart 8000 and PortEnd 8010, while port 22 alone is
    /// stored as 22 and 22.
    /// </summary>
    public int PortStart { get; set; }

    public int PortEnd { get; set; }   // == PortStart for a single port.

    public PortAction Action { get; set; }

    [MaxLength(64)]
    public string? SourceCidr { get; set; }   // null = any.

    public bool Enabled { get; set; } = true;

    [MaxLength(256)]
    public string? Comment { get; set; }

    [MaxLength(128)]
    public string? CreatedBy { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
