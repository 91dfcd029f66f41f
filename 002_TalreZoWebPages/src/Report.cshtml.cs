/*
 * Lets a signed-in owner report an IP with reason tags. The tags are normalized and reformatted,
 * the report is saved under the user's name, and firewall rules are then reapplied from the
 * database.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Shared.Security;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Pages;

[Authorize]
public sealed class ReportModel : PageModel
{
    private readonly IIpEntryService _ips;
    private readonly IFirewallApplyService _apply;

    public ReportModel(IIpEntryService ips, IFirewallApplyService apply)
    {
        _ips = ips;
        _apply = apply;
        // The tag choices come from the shared allowed list.
        AvailableTags = ReportReasonTags.Allowed;
        Ip = "";
    }

    public IReadOnlyList<string> AvailableTags { get; }

    [BindProperty]
    public string Ip { get; set; }

    /// <summary>Formatted reason tags.</summary>
    [BindProperty]
    public string? Comment { get; set; }

    public string? Message { get; private set; }
    public string? Error { get; private set; }

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        try
        {
            // Invalid tags stop the request before anything is saved. Otherwise Comment is
            // replaced by the formatted canonical tags, so the stored text always matches Format
            // output.
            if (!ReportReasonTags.TryNormalize(Comment, out var tags, out var tagError))
            {
                Error = tagError;
                return Page();
            }

            Comment = ReportReasonTags.Format(tags);
            await _ips.ReportAsync(Ip, Comment, User.Identity?.Name, true, ct).ConfigureAwait(false);
            // Rules are reapplied after saving so the new entry takes effect now. If applying
            // throws, the report is already stored and only the error shows.
            await _apply.ApplyFromDatabaseAsync(ct).ConfigureAwait(false);
            Message = "IP reported and blocked locally.";
            // Clearing the inputs after success leaves the form ready for another IP.
            Ip = "";
            Comment = "";
        }
        catch (Exception ex)
        {
            // Any exception message is shown on the page instead of producing an error response.
            Error = ex.Message;
        }

        return Page();
    }
}
