/*
 * Runs sign-in as a three-step flow on one page: credentials, then either an authenticator-code
 * step or a first-time enrollment step, with tickets kept in TempData between posts. Every post
 * handler first resolves the instance API key and the bound owner email from stored settings,
 * falling back to configured options, and stops with an error if no key is found. The default post
 * handler picks the step from the bound Step field or, when both credential fields are blank, from
 * whichever ticket is still pending. Successful credential, code or enrollment results all end in
 * SignInOwnerAsync, which runs the ownership check before issuing the cookie.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Pages;

/// <summary>
/// Owner login via GarneTra auth-api, with My API Manager verification gate.
/// Supports optional MFA ticket step after password.
/// </summary>
[AllowAnonymous]
public sealed class LoginModel : PageModel
{
    /// <summary>
    /// TempData keys. A value survives into the next request only if it is not read, or is read
    /// with Peek, or is kept with Keep. That is how the tickets and the return URL last across the
    /// code and enrollment posts.
    /// </summary>
    private const string TempMfaTicket = "talrezo.login.mfaTicket";
    private const string TempEnrollTicket = "talrezo.login.enrollTicket";
    private const string TempReturnUrl = "talrezo.login.returnUrl";
    /// <summary>
    /// The QR image and shared key are stored so a failed confirmation can show them again without
    /// starting enrollment over.
    /// </summary>
    private const string TempEnrollQr = "talrezo.login.enrollQr";
    private const string TempEnrollKey = "talrezo.login.enrollKey";

    private readonly IGarneTraAuthClient _auth;
    private readonly IGarneTraOwnerClient _owners;
    private readonly ISettingsService _settings;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<LoginModel> _logger;

    public LoginModel(
        IGarneTraAuthClient auth,
        IGarneTraOwnerClient owners,
        ISettingsService settings,
        IOptions<TalreZoOptions> options,
        ILogger<LoginModel> logger)
    {
        _auth = auth;
        _owners = owners;
        _settings = settings;
        _options = options;
        _logger = logger;
        // Defaults let the view render before any binding, with Step starting at credentials.
        EmailOrUserName = "";
        Password = "";
        Step = "credentials";
    }

    [BindProperty]
    public string EmailOrUserName { get; set; }

    [BindProperty]
    public string Password { get; set; }

    [BindProperty]
    public string? MfaCode { get; set; }

    /// <summary>credentials | mfa | enroll.</summary>
    [BindProperty]
    public string Step { get; set; }

    /// <summary>
    /// Output-only view state set by the handlers and never bound from the request.
    /// </summary>
    public string? Error { get; private set; }
    public string? Info { get; private set; }
    public bool ShowMfa { get; private set; }
    public bool ShowEnroll { get; private set; }
    public string? EnrollSharedKey { get; private set; }
    public string? EnrollQrDataUrl { get; private set; }

    public void OnGet()
    {
        // A fresh GET drops any half-finished code or enrollment ticket and any saved return URL,
        // so reloading the page restarts at the credentials step.
        TempData.Remove(TempMfaTicket);
        TempData.Remove(TempEnrollTicket);
        TempData.Remove(TempEnrollQr);
        TempData.Remove(TempEnrollKey);
        TempData.Remove(TempReturnUrl);
        Step = "credentials";
        ShowMfa = false;
        ShowEnroll = false;
    }

    public async Task<IActionResult> OnPostAsync(string? returnUrl, CancellationToken ct)
    {
        var clientIp = ClientIpResolver.GetClientIp(HttpContext);
        // A stored setting takes precedence over the configured option, and a whitespace-only
        // setting counts as missing. For example, a blank setting with the option set uses the
        // option key.
        var apiKey = await _settings.GetAsync("CentralApiKey", ct);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = _options.Value.CentralApi.ApiKey;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Error = "This TalreZo instance is not bound. Complete install with your My API Manager key, or re-bind in Settings.";
            return Page();
        }

        var boundEmail = await _settings.GetAsync("OwnerEmail", ct);
        if (string.IsNullOrWhiteSpace(boundEmail))
        {
            boundEmail = _options.Value.CentralApi.OwnerEmail;
        }

        // The second clause catches a post with empty credentials and no Step=mfa while a code
        // ticket is pending. Peek checks for the ticket without consuming it, so CompleteMfaAsync
        // can still read it.
        if (string.Equals(Step, "mfa", StringComparison.OrdinalIgnoreCase)
            || (string.IsNullOrWhiteSpace(EmailOrUserName) && string.IsNullOrWhiteSpace(Password) && TempData.Peek(TempMfaTicket) is string))
        {
            return await CompleteMfaAsync(apiKey, boundEmail, returnUrl, clientIp, ct);
        }

        // This is tested after the code branch, so if both tickets are pending and the credentials
        // are empty, the code path wins.
        if (string.Equals(Step, "enroll", StringComparison.OrdinalIgnoreCase)
            || (string.IsNullOrWhiteSpace(EmailOrUserName) && string.IsNullOrWhiteSpace(Password) && TempData.Peek(TempEnrollTicket) is string))
        {
            return await CompleteEnrollAsync(apiKey, boundEmail, returnUrl, clientIp, ct);
        }

        // Anything else is treated as a username and password submission.
        return await CompleteCredentialsAsync(apiKey, boundEmail, returnUrl, clientIp, ct);
    }

    /// <summary>MFA step uses a distinct handler route so credentials are not required/validated.</summary>
    public async Task<IActionResult> OnPostMfaAsync(string? returnUrl, CancellationToken ct)
    {
        // Uses the same key and email resolution as OnPostAsync, then goes straight to the code
        // step whatever Step holds.
        var clientIp = ClientIpResolver.GetClientIp(HttpContext);
        var apiKey = await _settings.GetAsync("CentralApiKey", ct);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = _options.Value.CentralApi.ApiKey;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Error = "This TalreZo instance is not bound. Complete install with your My API Manager key, or re-bind in Settings.";
            return Page();
        }

        var boundEmail = await _settings.GetAsync("OwnerEmail", ct);
        if (string.IsNullOrWhiteSpace(boundEmail))
        {
            boundEmail = _options.Value.CentralApi.OwnerEmail;
        }

        return await CompleteMfaAsync(apiKey, boundEmail, returnUrl, clientIp, ct);
    }

    public async Task<IActionResult> OnPostEnrollAsync(string? returnUrl, CancellationToken ct)
    {
        // Uses the same resolution as the other handlers, then always confirms enrollment.
        var clientIp = ClientIpResolver.GetClientIp(HttpContext);
        var apiKey = await _settings.GetAsync("CentralApiKey", ct);
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            apiKey = _options.Value.CentralApi.ApiKey;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            Error = "This TalreZo instance is not bound. Complete install with your My API Manager key, or re-bind in Settings.";
            return Page();
        }

        var boundEmail = await _settings.GetAsync("OwnerEmail", ct);
        if (string.IsNullOrWhiteSpace(boundEmail))
        {
            boundEmail = _options.Value.CentralApi.OwnerEmail;
        }

        return await CompleteEnrollAsync(apiKey, boundEmail, returnUrl, clientIp, ct);
    }

    private async Task<IActionResult> CompleteCredentialsAsync(
        string apiKey,
        string? boundEmail,
        string? returnUrl,
        string clientIp,
        CancellationToken ct)
    {
        // Outcomes are tested in order: code required, enrollment required, then plain success. A
        // flag set without its ticket falls through to the success test.
        var result = await _auth.LoginAsync(EmailOrUserName, Password, ct).ConfigureAwait(false);
        if (result.RequiresMfa && !string.IsNullOrWhiteSpace(result.MfaTicket))
        {
            TempData[TempMfaTicket] = result.MfaTicket;
            // Only local return URLs are saved, and SignInOwnerAsync checks again before
            // redirecting.
            if (!string.IsNullOrWhiteSpace(returnUrl) && Url.IsLocalUrl(returnUrl))
            {
                TempData[TempReturnUrl] = returnUrl;
            }

            // Removing these ModelState entries makes the view render the new Step value and an
            // empty password instead of the posted ones.
            ModelState.Remove(nameof(Step));
            ModelState.Remove(nameof(Password));
            ShowMfa = true;
            Step = "mfa";
            Info = "Enter the code from your authenticator app.";
            return Page();
        }

        if (result.RequiresMfaEnrollment && !string.IsNullOrWhiteSpace(result.EnrollTicket))
        {
            // Enrollment is started on the account service at once so the QR code and key appear
            // in this same response. On failure no ticket is stored and the form stays at
            // credentials.
            var begin = await _auth.MfaEnrollBeginAsync(result.EnrollTicket, ct).ConfigureAwait(false);
            if (!begin.Success)
            {
                Error = begin.Message;
                return Page();
            }

            TempData[TempEnrollTicket] = result.EnrollTicket;
            if (!string.IsNullOrWhiteSpace(begin.QrCodeDataUrl))
            {
                TempData[TempEnrollQr] = begin.QrCodeDataUrl;
            }

            if (!string.IsNullOrWhiteSpace(begin.SharedKey))
            {
                TempData[TempEnrollKey] = begin.SharedKey;
            }

            if (!string.IsNullOrWhiteSpace(returnUrl) && Url.IsLocalUrl(returnUrl))
            {
                TempData[TempReturnUrl] = returnUrl;
            }

            ModelState.Remove(nameof(Step));
            ModelState.Remove(nameof(Password));
            ShowEnroll = true;
            Step = "enroll";
            EnrollSharedKey = begin.SharedKey;
            EnrollQrDataUrl = begin.QrCodeDataUrl;
            Info = begin.Message;
            return Page();
        }

        // Reached for plain logins and for code or enrollment flags that came without a ticket.
        // The warning logs the user and client IP but not the password.
        if (!result.Success || string.IsNullOrWhiteSpace(result.UserId))
        {
            _logger.LogWarning(
                "TalreZo.Web login failed for {User} from {ClientIp}: {Message}",
                EmailOrUserName,
                clientIp,
                result.Message);
            Error = result.Message;
            return Page();
        }

        return await SignInOwnerAsync(result, apiKey, boundEmail, returnUrl, clientIp, ct);
    }

    private async Task<IActionResult> CompleteMfaAsync(
        string apiKey,
        string? boundEmail,
        string? returnUrl,
        string clientIp,
        CancellationToken ct)
    {
        // Reading through the indexer marks the ticket for deletion at the end of this request.
        // The Keep calls below undo that, so a wrong code can be retried.
        var ticket = TempData[TempMfaTicket] as string;
        if (string.IsNullOrWhiteSpace(ticket))
        {
            Error = "MFA session expired. Sign in again.";
            ModelState.Remove(nameof(Step));
            Step = "credentials";
            return Page();
        }

        TempData.Keep(TempMfaTicket);
        TempData.Keep(TempReturnUrl);

        // A null code is sent as an empty string.
        var result = await _auth.MfaVerifyAsync(ticket, MfaCode ?? "", ct).ConfigureAwait(false);
        if (!result.Success || string.IsNullOrWhiteSpace(result.UserId))
        {
            ModelState.Remove(nameof(Step));
            ShowMfa = true;
            Step = "mfa";
            Error = result.Message;
            return Page();
        }

        // A saved return URL takes precedence over the query value, and both ticket and URL are
        // cleared before sign-in.
        TempData.Remove(TempMfaTicket);
        var dest = TempData[TempReturnUrl] as string ?? returnUrl;
        TempData.Remove(TempReturnUrl);
        return await SignInOwnerAsync(result, apiKey, boundEmail, dest, clientIp, ct);
    }

    private async Task<IActionResult> CompleteEnrollAsync(
        string apiKey,
        string? boundEmail,
        string? returnUrl,
        string clientIp,
        CancellationToken ct)
    {
        // Works like the code step, but also keeps the QR image and shared key for a retry.
        var ticket = TempData[TempEnrollTicket] as string;
        if (string.IsNullOrWhiteSpace(ticket))
        {
            Error = "MFA enrollment session expired. Sign in again.";
            ModelState.Remove(nameof(Step));
            Step = "credentials";
            return Page();
        }

        TempData.Keep(TempEnrollTicket);
        TempData.Keep(TempReturnUrl);
        TempData.Keep(TempEnrollQr);
        TempData.Keep(TempEnrollKey);

        var result = await _auth.MfaEnrollConfirmAsync(ticket, MfaCode ?? "", ct).ConfigureAwait(false);
        if (!result.Success || string.IsNullOrWhiteSpace(result.UserId))
        {
            ModelState.Remove(nameof(Step));
            ShowEnroll = true;
            Step = "enroll";
            // Peek reads these values without marking them for deletion, so they remain available
            // for yet another attempt.
            EnrollSharedKey = TempData.Peek(TempEnrollKey) as string;
            EnrollQrDataUrl = TempData.Peek(TempEnrollQr) as string;
            Error = result.Message;
            return Page();
        }

        TempData.Remove(TempEnrollTicket);
        TempData.Remove(TempEnrollQr);
        TempData.Remove(TempEnrollKey);
        var dest = TempData[TempReturnUrl] as string ?? returnUrl;
        TempData.Remove(TempReturnUrl);
        return await SignInOwnerAsync(result, apiKey, boundEmail, dest, clientIp, ct);
    }

    /// <summary>
    /// Checks ownership with the trimmed API key, the account id and email, and the bound email.
    /// Only if that passes does it build claims and issue a persistent cookie.
    /// </summary>
    private async Task<IActionResult> SignInOwnerAsync(
        GarneTraLoginResult result,
        string apiKey,
        string? boundEmail,
        string? returnUrl,
        string clientIp,
        CancellationToken ct)
    {
        // Verification gate: same user id + email as bound at My API Manager.
        var gate = await _owners.AuthorizeLoginAsync(
            apiKey.Trim(),
            result.UserId,
            result.Email,
            boundEmail,
            ct).ConfigureAwait(false);
        // A failed check returns to the credentials step even after a correct password or code.
        // The log identifies the user by email, then user name, then id.
        if (!gate.Ok)
        {
            _logger.LogWarning(
                "TalreZo.Web login not authorized for {User} from {ClientIp}",
                result.Email ?? result.UserName ?? result.UserId,
                clientIp);
            Error = "Not authorized for this instance.";
            ModelState.Remove(nameof(Step));
            Step = "credentials";
            return Page();
        }

        // The Name claim falls back from user name to email to a literal. Email uses an empty
        // string because Claim rejects null values.
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, result.UserId),
            new(ClaimTypes.Name, result.UserName ?? result.Email ?? "owner"),
            new(ClaimTypes.Email, result.Email ?? "")
        };
        // Each role from the account service becomes a role claim for role-based authorization.
        foreach (var r in result.Roles)
            claims.Add(new Claim(ClaimTypes.Role, r));
        // The account service token travels inside the cookie as a custom claim, and only when
        // present.
        if (!string.IsNullOrWhiteSpace(result.Token))
            claims.Add(new Claim("garnetra_jwt", result.Token));

        var identity = new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme);
        // The expiry is absolute, 12 hours from sign-in; for example, signing in at 08:00 UTC
        // expires at 20:00 UTC.
        await HttpContext.SignInAsync(
            CookieAuthenticationDefaults.AuthenticationScheme,
            new ClaimsPrincipal(identity),
            new AuthenticationProperties
            {
                IsPersistent = true,
                ExpiresUtc = DateTimeOffset.UtcNow.AddHours(12)
            }).ConfigureAwait(false);

        _logger.LogInformation(
            "TalreZo.Web login succeeded for {User} from {ClientIp}",
            result.Email ?? result.UserName ?? result.UserId,
            clientIp);

        // The URL is checked again here because the code and enrollment paths may pass the raw
        // query value through.
        if (!string.IsNullOrWhiteSpace(returnUrl) && Url.IsLocalUrl(returnUrl))
            return Redirect(returnUrl!);
        return RedirectToPage("/Dashboard");
    }
}
