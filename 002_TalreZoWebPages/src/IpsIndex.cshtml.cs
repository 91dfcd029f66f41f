/*
 * Lists IP entries page by page, with text, status and source filters bound from the query string.
 * Operators can override or remove an entry, or export the filtered list as CSV. Each POST changes
 * the entry through IIpEntryService, calls ApplyFromDatabaseAsync, then redirects back with the
 * same filters and page number.
 */
using System.Text;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Pages;

[Authorize]
public sealed class IpsIndexModel : PageModel
{
    private readonly IIpEntryService _ips;
    private readonly IFirewallApplyService _apply;

    public IpsIndexModel(IIpEntryService ips, IFirewallApplyService apply)
    {
        _ips = ips;
        _apply = apply;
        // An empty page 1 of size 25 is shown until OnGetAsync runs.
        Result = new PagedResult<IpEntryDto>(Array.Empty<IpEntryDto>(), 1, 25, 0);
        PageNumber = 1;
    }

    public PagedResult<IpEntryDto> Result { get; private set; }

    [BindProperty(SupportsGet = true)]
    public string Q { get; set; } = null!;

    [BindProperty(SupportsGet = true)]
    public string Status { get; set; } = null!;

    [BindProperty(SupportsGet = true)]
    public string Source { get; set; } = null!;

    [BindProperty(SupportsGet = true)]
    public int PageNumber { get; set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var query = new IpListQuery
        {
            Q = Q,
            Status = Status,
            Source = Source,
            Page = PageNumber,
            PageSize = 25
        };
        Result = await _ips.ListAsync(query, ct);
    }

    public async Task<IActionResult> OnPostOverrideAsync(string ip, string mode, CancellationToken ct)
    {
        // Only "whitelist" (any case) whitelists; every other mode, including null, is passed as
        // false.
        var whitelist = string.Equals(mode, "whitelist", StringComparison.OrdinalIgnoreCase);
        await _ips.OverrideAsync(ip, whitelist, User.Identity?.Name, "web override", ct);
        await _apply.ApplyFromDatabaseAsync(ct);
        // Carrying the current filters and page through the redirect keeps the operator on the
        // same view after the change.
        return RedirectToPage(new { Q, Status, Source, PageNumber });
    }

    public async Task<IActionResult> OnPostRemoveAsync(string ip, CancellationToken ct)
    {
        await _ips.RemoveAsync(ip, User.Identity?.Name, ct);
        await _apply.ApplyFromDatabaseAsync(ct);
        return RedirectToPage(new { Q, Status, Source, PageNumber });
    }

    public async Task<IActionResult> OnGetExportAsync(CancellationToken ct)
    {
        // ListAsync serves at most 200 rows a page, so the pages are read until the filtered total is
        // covered.
        var items = new List<IpEntryDto>();
        for (var page = 1; ; page++)
        {
            var result = await _ips.ListAsync(
                new IpListQuery
                {
                    Page = page,
                    PageSize = 200,
                    Q = Q,
                    Status = Status,
                    Source = Source
                },
                ct);
            items.AddRange(result.Items);
            if (result.Items.Count == 0 || items.Count >= result.Total)
                break;
        }
        // Only Comment is quoted, with embedded quotes doubled: a comment of say "hi" becomes "say
        // ""hi""", and a null comment becomes an empty quoted field.
        var lines = items.Select(i => $"{i.IpAddress},{i.Status},{i.Source},\"{(i.Comment ?? "").Replace("\"", "\"\"")}\"");
        var csv = "IpAddress,Status,Source,Comment\n" + string.Join('\n', lines);
        // Encoded as UTF-8 without a byte-order mark and sent as a download named talrezo-ips.csv.
        return File(Encoding.UTF8.GetBytes(csv), "text/csv", "talrezo-ips.csv");
    }
}
