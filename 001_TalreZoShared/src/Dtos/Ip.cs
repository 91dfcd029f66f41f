/*
 * Declares immutable records for one blocklist entry and for a page of entries, where the page
 * record pairs its items with paging numbers.
 */
namespace TalreZo.Shared.Dtos;

public sealed record CentralIpItem(
    string Ip,
    string? Comment,
    string Status,
    DateTime? UpdatedAtUtc);

public sealed record CentralBlocklistResponse(
    IReadOnlyList<CentralIpItem> Items,
    int Page,
    int PageSize,
    int Total);
