/*
 * Records one observed connection: the source IP as text, the destination port, a protocol string,
 * an action label, the UTC time and a hit count that starts at 1.
 */
using System.ComponentModel.DataAnnotations;

namespace TalreZo.Shared.Entities;

public sealed class TrafficEvent
{
    public long Id { get; set; }

    /// <summary>
    /// Uses the same 45-character limit as IpEntry.IpAddress, which fits any IPv6 text form.
    /// </summary>
    [MaxLength(45)]
    public string SourceIp { get; set; } = "";

    public int DestPort { get; set; }

    [MaxLength(8)]
    public string Protocol { get; set; } = "tcp";

    [MaxLength(16)]
    public string Action { get; set; } = "Allowed";   // Allowed | Blocked | Dropped

    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;

    public int HitCount { get; set; } = 1;
}
