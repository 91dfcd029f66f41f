/*
 * Holds the admin form model, the view model that a share bar renders from, and the placement
 * keys. The form defaults to every channel on, a "Share" label and BeforeBody placement. Options
 * supplies the value, label and hint for each placement the page lists, and Normalize maps any
 * text onto one of those values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace TalreZo.Web.Models;

public sealed class AdminWebsiteSettings
{
    public AdminSocialShareSettings SocialShare { get; set; } = new();
}

public sealed class AdminSocialShareSettings
{
    /// <summary>
    /// Every flag defaults to true, so any flag absent from a post binds as on.
    /// </summary>
    public bool SocialShareEnabled { get; set; } = true;
    public bool SocialShareGarraRioChat { get; set; } = true;
    public bool SocialShareFacebook { get; set; } = true;
    public bool SocialShareX { get; set; } = true;
    public bool SocialShareLinkedIn { get; set; } = true;
    public bool SocialShareWhatsApp { get; set; } = true;
    public bool SocialShareEmail { get; set; } = true;
    public bool SocialShareCopyLink { get; set; } = true;

    /// <summary>
    /// Both length limits are checked through ModelState on post, and the page's maxlength of 64
    /// matches this limit.
    /// </summary>
    [StringLength(64)]
    public string SocialShareLabel { get; set; } = "Share";

    [StringLength(32)]
    public string SocialSharePlacement { get; set; } = Models.SocialSharePlacement.BeforeBody;
}

public sealed class SocialShareBarVm
{
    public string Label { get; init; } = "Share";
    public string Placement { get; init; } = SocialSharePlacement.BeforeBody;
    /// <summary>
    /// The match is exact and case-sensitive, so unnormalized text such as "floatingleft" counts as
    /// not floating.
    /// </summary>
    public bool IsFloating => Placement is SocialSharePlacement.FloatingLeft or SocialSharePlacement.FloatingRight;

    public bool ShowGarraRioChat { get; init; } = true;
    public bool ShowFacebook { get; init; } = true;
    public bool ShowX { get; init; } = true;
    public bool ShowLinkedIn { get; init; } = true;
    public bool ShowWhatsApp { get; init; } = true;
    public bool ShowEmail { get; init; } = true;
    public bool ShowCopyLink { get; init; } = true;

    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string AbsoluteUrl { get; init; } = "";
    public string LayoutClass { get; init; } = "";

    /// <summary>
    /// False only when all seven Show flags are false.
    /// </summary>
    public bool HasAnyNetwork =>
        ShowGarraRioChat || ShowFacebook || ShowX || ShowLinkedIn || ShowWhatsApp || ShowEmail || ShowCopyLink;
}

public static class SocialSharePlacement
{
    public const string AfterTitle = "AfterTitle";
    public const string BelowSummary = "BelowSummary";
    public const string AfterHero = "AfterHero";
    public const string BeforeBody = "BeforeBody";
    public const string AfterBody = "AfterBody";
    public const string FloatingLeft = "FloatingLeft";
    public const string FloatingRight = "FloatingRight";

    public static string Normalize(string? raw)
    {
        // Null becomes empty and the text is trimmed before a case-insensitive match that returns
        // the canonical constant, so " floatingright " gives "FloatingRight" and empty or unknown
        // text gives BeforeBody.
        var key = (raw ?? "").Trim();
        foreach (var (value, _, _) in Options)
        {
            if (string.Equals(value, key, StringComparison.OrdinalIgnoreCase)) return value;
        }

        return BeforeBody;
    }

    /// <summary>
    /// This order is the order of the page's dropdown and hint list, and value is the key that is
    /// stored and compared.
    /// </summary>
    public static readonly IReadOnlyList<(string value, string label, string hint)> Options =
    [
        (AfterTitle, "After title", "Under the page/hero H1."),
        (BelowSummary, "Below summary", "Under the hero/page subtitle."),
        (AfterHero, "After hero", "Below the hero block."),
        (BeforeBody, "Before body", "Top of main content (above page body)."),
        (AfterBody, "After body", "Below page content, above footer."),
        (FloatingLeft, "Floating left", "Fixed share bar on the left edge of the viewport."),
        (FloatingRight, "Floating right", "Fixed share bar on the right edge of the viewport.")
    ];
}
