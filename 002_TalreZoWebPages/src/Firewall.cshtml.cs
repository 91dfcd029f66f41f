/*
 * Manages port rules and the paranoid mode, and shows the current mode and emergency port read
 * from IParanoidModeService. A mode change needs an explicit confirm flag; it is parsed, saved and
 * then applied from the database. Monitor sends the operator to the Traffic page, while the other
 * modes show a mode-specific message. Adding, toggling and removing rules all go through
 * IPortRuleService followed by ApplyFromDatabaseAsync. Add rerenders with Message or Error, while
 * toggle and remove redirect.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Pages;

[Authorize]
public sealed class FirewallModel : PageModel
{
    private readonly IPortRuleService _ports;
    private readonly IParanoidModeService _paranoid;
    private readonly IFirewallApplyService _apply;

    public FirewallModel(IPortRuleService ports, IParanoidModeService paranoid, IFirewallApplyService apply)
    {
        _ports = ports;
        _paranoid = paranoid;
        _apply = apply;
        Rules = Array.Empty<PortRuleDto>();
        CurrentParanoidMode = ParanoidMode.Off.ToString();
        // This default is shown only until OnGetAsync reads the emergency port from the service.
        EmergencyPort = 5088;
    }

    public IReadOnlyList<PortRuleDto> Rules { get; private set; }
    public string CurrentParanoidMode { get; private set; }
    public int EmergencyPort { get; private set; }
    public string? Message { get; private set; }
    public string? Error { get; private set; }

    public async Task OnGetAsync(CancellationToken ct)
    {
        Rules = await _ports.ListAsync(ct);
        var mode = await _paranoid.GetModeAsync(ct);
        CurrentParanoidMode = mode.ToString();
        EmergencyPort = await _paranoid.GetEmergencyPortAsync(ct);
    }

    public async Task<IActionResult> OnPostParanoidAsync(string mode, bool confirm, CancellationToken ct)
    {
        if (!confirm)
        {
            // Unconfirmed requests change nothing.
            return RedirectToPage();
        }
        try
        {
            // Any exception from parsing, saving or applying is caught below and shown as Error.
            var parsed = ParanoidModeService.Parse(mode);
            await _paranoid.SetModeAsync(parsed, User.Identity?.Name, ct);
            await _apply.ApplyFromDatabaseAsync(ct);
            // Watchful returns before Message is set and redirects to the live traffic page.
            if (parsed == ParanoidMode.Watchful)
            {
                return RedirectToPage("/Traffic");
            }
            // Off and any other mode fall through to the default message.
            Message = parsed switch
            {
                ParanoidMode.Paranoid => "Paranoid Mode active. Only opened ports + emergency port are reachable. Daemon applies within ~10s.",
                ParanoidMode.Lockdown => "Lockdown active. Nothing in or out except the emergency port. Allow rules suspended; restored when Lockdown is lifted. Daemon applies within ~10s.",
                ParanoidMode.PowerDown => "Power Down active. Live rules were backed up; firewall is open (all traffic allowed). Leaving this mode restores the snapshot, then applies your next selection. Daemon applies within ~10s.",
                _ => "Mode updated. Prior firewall backup retained under /var/lib/talrezo/firewall-backups/."
            };
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        await OnGetAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostAddAsync(
        string protocol,
        int portStart,
        int? portEnd,
        string action,
        string? sourceCidr,
        string? comment,
        CancellationToken ct)
    {
        try
        {
            // portEnd, sourceCidr and comment are passed through nullable; any exception from the
            // service or the apply is shown as Error.
            await _ports.AddAsync(protocol, portStart, portEnd, action, sourceCidr, comment, User.Identity?.Name, ct);
            await _apply.ApplyFromDatabaseAsync(ct);
            Message = "Port rule saved. Daemon applies shortly.";
        }
        catch (Exception ex)
        {
            Error = ex.Message;
        }
        await OnGetAsync(ct);
        return Page();
    }

    public async Task<IActionResult> OnPostToggleAsync(long id, bool enabled, CancellationToken ct)
    {
        // Toggle and remove do not catch exceptions; on success they redirect back.
        await _ports.SetEnabledAsync(id, enabled, User.Identity?.Name, ct);
        await _apply.ApplyFromDatabaseAsync(ct);
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRemoveAsync(long id, CancellationToken ct)
    {
        await _ports.RemoveAsync(id, User.Identity?.Name, ct);
        await _apply.ApplyFromDatabaseAsync(ct);
        return RedirectToPage();
    }
}
