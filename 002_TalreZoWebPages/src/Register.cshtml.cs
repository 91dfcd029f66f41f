/*
 * Collects signup fields and three consent flags, forwards them as one request to the account
 * service, and shows that service's reply. Password matching and consent rules are left to that
 * reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Shared.Services;

namespace TalreZo.Web.Pages;

/// <summary>
/// Self-service signup delegated to GarneTra auth-api.
/// </summary>
[AllowAnonymous]
public sealed class RegisterModel : PageModel
{
    private readonly IGarneTraAuthClient _auth;

    public RegisterModel(IGarneTraAuthClient auth)
    {
        _auth = auth;
        // Empty defaults let the form render with blank fields on GET.
        RealName = "";
        UserName = "";
        Email = "";
        Mobile = "";
        Password = "";
        ConfirmPassword = "";
    }

    [BindProperty]
    public string RealName { get; set; }

    [BindProperty]
    public string UserName { get; set; }

    [BindProperty]
    public string Email { get; set; }

    [BindProperty]
    public string Mobile { get; set; }

    [BindProperty]
    public string Password { get; set; }

    [BindProperty]
    public string ConfirmPassword { get; set; }

    [BindProperty]
    public bool AcceptTos { get; set; }

    [BindProperty]
    public bool AcceptRefund { get; set; }

    [BindProperty]
    public bool AcceptPrivacy { get; set; }

    public string? Message { get; private set; }
    public string? Error { get; private set; }

    public void OnGet()
    {
    }

    public async Task<IActionResult> OnPostAsync(CancellationToken ct)
    {
        var req = new GarneTraRegisterRequest(
            RealName,
            UserName,
            Email,
            Mobile,
            Password,
            ConfirmPassword,
            AcceptTos,
            AcceptRefund,
            AcceptPrivacy);

        // Success and failure both redisplay the page, with the service message placed in Message
        // or Error. No sign-in follows a successful signup.
        var result = await _auth.RegisterAsync(req, ct).ConfigureAwait(false);
        if (!result.Success)
        {
            Error = result.Message;
            return Page();
        }

        Message = result.Message;
        return Page();
    }
}
