/*
 * Wire shapes for the central blocklist: one paged response that carries IP items, each with an
 * action, a comment, a reporter and a source.
 */
namespace TalreZo.Shared.Dtos;

public sealed class CentralBlocklistResponse
{
    public DateTime AsOfUtc { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public int Total { get; set; }
    /// <summary>
    /// Defaults to an empty array, so a response without items still enumerates safely.
    /// </summary>
    public IReadOnlyList<CentralIpItem> Items { get; set; } = Array.Empty<CentralIpItem>();
}

public sealed class CentralIpItem
{
    public string Ip { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string? Comment { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string? ReportedBy { get; set; }
    /// <summary>
    /// Keeps "central" when the payload supplies no source.
    /// </summary>
    public string Source { get; set; } = "central";
}
