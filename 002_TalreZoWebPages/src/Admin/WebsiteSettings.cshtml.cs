/*
 * Loads the social share settings into a bound form model on GET and saves them on POST using
 * post-redirect-get. A valid post saves through the service, puts a confirmation into TempData and
 * redirects, so the next GET reads it into Flash and shows it once. Both handlers set the same
 * ViewData title and SuppressSocialShare flag.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Web.Models;
using TalreZo.Web.Services;

namespace TalreZo.Web.Pages.Admin;

[Authorize]
public sealed class WebsiteSettingsModel : PageModel
{
    private readonly WebsiteSettingsService _websiteSettings;

    [BindProperty] public AdminWebsiteSettings Input { get; set; } = new();
    public string? Flash { get; private set; }

    public WebsiteSettingsModel(WebsiteSettingsService websiteSettings)
    {
        _websiteSettings = websiteSettings;
    }

    public async Task OnGetAsync(CancellationToken ct)
    {
        ViewData["Title"] = "Website Settings";
        ViewData["SuppressSocialShare"] = true;
        Input = new AdminWebsiteSettings
        {
            SocialShare = await _websiteSettings.GetSocialShareSettingsAsync(ct)
        };
        Flash = TempData["Flash"] as string;
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        ViewData["Title"] = "Website Settings";
        ViewData["SuppressSocialShare"] = true;
        // Replaces a null Input or SocialShare after binding, so re-rendering the page on invalid
        // input cannot hit a null reference.
        Input ??= new AdminWebsiteSettings();
        Input.SocialShare ??= new AdminSocialShareSettings();

        // Invalid input, such as a label over 64 characters, re-renders the page with the posted
        // values and saves nothing, and Flash stays null.
        if (!ModelState.IsValid) return Page();

        await _websiteSettings.SaveSocialShareSettingsAsync(Input.SocialShare, ct);
        TempData["Flash"] = "Website settings saved.";
        return RedirectToPage();
    }
}
