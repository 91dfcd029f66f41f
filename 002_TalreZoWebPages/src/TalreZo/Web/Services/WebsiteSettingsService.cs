/*
 * Reads and saves the social share settings of the Admin/WebsiteSettings page as rows of the
 * shared settings store, one key per field under the field's own name. A key never saved reads as
 * the form model's default; the placement is stored in its canonical form.
 */
using System.Threading;
using System.Threading.Tasks;
using TalreZo.Shared.Services;
using TalreZo.Web.Models;

namespace TalreZo.Web.Services;

/// <summary>
/// Every store key is the model property's name taken by nameof. Renaming a property in
/// AdminSocialShareSettings therefore renames its key, and a value saved under the old name is no
/// longer read or written by this class.
/// </summary>
public sealed class WebsiteSettingsService
{
    private readonly ISettingsService _settings;

    public WebsiteSettingsService(ISettingsService settings)
    {
        _settings = settings;
    }

    public async Task<AdminSocialShareSettings> GetSocialShareSettingsAsync(CancellationToken ct = default)
    {
        // d is a fresh model used only for its property names and its initial values, which are
        // the fallbacks passed to each read; it is never returned.
        var d = new AdminSocialShareSettings();
        // The reads are awaited one after another in initializer order. The label uses ??, so a
        // null from GetAsync falls back to d's label while a stored empty string is kept. The
        // placement has no such fallback and hands the raw string, null included, to Normalize.
        return new AdminSocialShareSettings
        {
            SocialShareEnabled = await _settings.GetBoolAsync(nameof(d.SocialShareEnabled), d.SocialShareEnabled, ct),
            SocialShareGarraRioChat = await _settings.GetBoolAsync(nameof(d.SocialShareGarraRioChat), d.SocialShareGarraRioChat, ct),
            SocialShareFacebook = await _settings.GetBoolAsync(nameof(d.SocialShareFacebook), d.SocialShareFacebook, ct),
            SocialShareX = await _settings.GetBoolAsync(nameof(d.SocialShareX), d.SocialShareX, ct),
            SocialShareLinkedIn = await _settings.GetBoolAsync(nameof(d.SocialShareLinkedIn), d.SocialShareLinkedIn, ct),
            SocialShareWhatsApp = await _settings.GetBoolAsync(nameof(d.SocialShareWhatsApp), d.SocialShareWhatsApp, ct),
            SocialShareEmail = await _settings.GetBoolAsync(nameof(d.SocialShareEmail), d.SocialShareEmail, ct),
            SocialShareCopyLink = await _settings.GetBoolAsync(nameof(d.SocialShareCopyLink), d.SocialShareCopyLink, ct),
            SocialShareLabel = await _settings.GetAsync(nameof(d.SocialShareLabel), ct) ?? d.SocialShareLabel,
            SocialSharePlacement = SocialSharePlacement.Normalize(await _settings.GetAsync(nameof(d.SocialSharePlacement), ct)),
        };
    }

    /// <summary>
    /// Each field is a separate store call, awaited in turn; if one throws or ct is cancelled, the
    /// calls after it are not made.
    /// </summary>
    public async Task SaveSocialShareSettingsAsync(AdminSocialShareSettings s, CancellationToken ct = default)
    {
        await _settings.SetBoolAsync(nameof(s.SocialShareEnabled), s.SocialShareEnabled, ct);
        await _settings.SetBoolAsync(nameof(s.SocialShareGarraRioChat), s.SocialShareGarraRioChat, ct);
        await _settings.SetBoolAsync(nameof(s.SocialShareFacebook), s.SocialShareFacebook, ct);
        await _settings.SetBoolAsync(nameof(s.SocialShareX), s.SocialShareX, ct);
        await _settings.SetBoolAsync(nameof(s.SocialShareLinkedIn), s.SocialShareLinkedIn, ct);
        await _settings.SetBoolAsync(nameof(s.SocialShareWhatsApp), s.SocialShareWhatsApp, ct);
        await _settings.SetBoolAsync(nameof(s.SocialShareEmail), s.SocialShareEmail, ct);
        await _settings.SetBoolAsync(nameof(s.SocialShareCopyLink), s.SocialShareCopyLink, ct);
        // The label is written exactly as given, with no fallback or trimming.
        await _settings.SetAsync(nameof(s.SocialShareLabel), s.SocialShareLabel, ct);
        // Only the value written is normalized; s.SocialSharePlacement itself is not reassigned,
        // so the caller's model may still hold the raw form.
        await _settings.SetAsync(nameof(s.SocialSharePlacement), SocialSharePlacement.Normalize(s.SocialSharePlacement), ct);
    }
}
