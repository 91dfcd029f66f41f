/*
 * Stores one IP address with its text and byte forms, status, source (Admin by default), comment,
 * reporter, UTC timestamps, optional expiry and an override flag.
 */
using System.ComponentModel.DataAnnotations;
using TalreZo.Shared.Enums;

namespace TalreZo.Shared.Entities;

public sealed class IpEntry
{
    public long Id { get; set; }

    // Text form for display.
    [MaxLength(45)]
    public string IpAddress { get; set; } = "";

    // Canonical bytes (4 for IPv4, 16 for IPv6).
    [MaxLength(16)]
    public byte[] IpAddressBytes { get; set; } = Array.Empty<byte>();

    public IpStatus Status { get; set; }
    public IpSource Source { get; set; } = IpSource.Admin;

    [MaxLength(512)]
    public string? Comment { get; set; }

    [MaxLength(128)]
    public string? ReportedBy { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Null means no expiry is set.
    /// </summary>
    public DateTime? Expiry { get; set; }

    public bool Override { get; set; }
}
