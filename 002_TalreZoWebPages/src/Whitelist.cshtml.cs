/*
 * Shows whitelisted IP entries with the current paranoid mode, and adds or removes whitelisted
 * IPs. Both changes call ApplyFromDatabaseAsync afterwards. Adding rerenders the page with Message
 * or Error, while removing redirects.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Pages;

[Authorize]
public sealed class WhitelistModel : PageModel
{
    private readonly IIpEntryService _ips;
    private readonly IFirewallApplyService _apply;
    private readonly IParanoidModeService _paranoid;

    public WhitelistModel(IIpEntryService ips, IFirewallApplyService apply, IParanoidModeService paranoid)
    {
        _ips = ips;
        _apply = apply;
        _paranoid = paranoid;
        Items = Array.Empty<IpEntryDto>();
        ParanoidMode = Shared.Enums.ParanoidMode.Off.ToString();
    }

    public IReadOnlyList<IpEntryDto> Items { get; private set; }
    public string ParanoidMode { get; private set; }
    public string? Message { get; private set; }
    public string? Error { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        var mode = await _paranoid.GetModeAsync(ct);
        ParanoidMode = mode.ToString();
        // Filters on the status string "Whitelisted" and reads a single page, so entries beyond
        // the first 200 are not listed.
        var result = await _ips.ListAsync(new IpListQuery { Status = "Whitelisted", Page = 1, PageSize = 200 }, ct);
        Items = result.Items;
    }

    public async Task<IActionResult> OnPostAddAsync(string ip, string comment, CancellationToken ct)
    {
        try
        {
            // Any exception from the add or the apply becomes the Error text instead of an error
            // page.
            await _ips.AddLocalAsync(ip, comment, User.Identity?.Name, IpStatus.Whitelisted, ct);
            await _apply.ApplyFromDatabaseAsync(ct);
            Message = "IP whitelisted.";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        // Returning Page() after reloading keeps Message or Error visible; a redirect would drop
        // them.
        await OnGetAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostRemoveAsync(string ip, CancellationToken ct)
    {
        // Exceptions from removal are not caught here and propagate.
        await _ips.RemoveAsync(ip, User.Identity?.Name, ct);
        await _apply.ApplyFromDatabaseAsync(ct);
        return RedirectToPage();
    }
}
