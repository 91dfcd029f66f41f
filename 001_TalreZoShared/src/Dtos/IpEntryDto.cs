/*
 * Defines the wire shapes for the external API: the IP entry record, a generic page wrapper, and
 * the list query with its filters and paging defaults.
 */
using TalreZo.Shared.Entities;

namespace TalreZo.Shared.Dtos;

// Wire DTO for the stable external API (V1). The DB entity IpEntry holds only IpAddress/IpAddressBytes (IP normative);
// optional URL/port are added later when IP:port rules exist (backend Sprint 4).
public sealed record IpEntryDto(
    long Id,
    string IpAddress,
    string Status,
    string Source,
    string? Comment,
    string? ReportedBy,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    DateTime? Expiry,
    bool Override);


public sealed record PagedResult<T>(IReadOnlyList<T> Items, int Page, int PageSize, int Total);

public sealed record IpListQuery
{
    public string? Q { get; init; }
    public string? Status { get; init; }
    public string? Source { get; init; }
    public DateTime? FromUtc { get; init; }
    public DateTime? ToUtc { get; init; }
    /// <summary>
    /// The defaults request the first page with 25 entries per page.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 25;
}
