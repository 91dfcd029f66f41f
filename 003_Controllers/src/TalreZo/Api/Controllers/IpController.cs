/*
 * Handles network address reports, lookups and listings for any signed-in user, plus admin-only
 * add, override and remove, all through IIpEntryService. Every successful write is followed by
 * ApplyFromDatabaseAsync, so firewall rules are rebuilt from the stored entries. Argument errors
 * thrown inside the try blocks become 400 with an error message.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Enums;
using TalreZo.Shared.Security;
using TalreZo.Shared.Services;

namespace TalreZo.Api.Controllers;

[ApiController]
[Route("api/ip")]
[Authorize]
public sealed class IpController : ControllerBase
{
    private readonly IIpEntryService _ips;
    private readonly IFirewallApplyService _firewallApply;

    public IpController(IIpEntryService ips, IFirewallApplyService firewallApply)
    {
        _ips = ips;
        _firewallApply = firewallApply;
    }

    /// <summary>
    /// The acting user recorded with each change is the identity name, else the email claim, else
    /// the name identifier claim, else null.
    /// </summary>
    private string? UserName => User.Identity?.Name
        ?? User.FindFirstValue(ClaimTypes.Email)
        ?? User.FindFirstValue(ClaimTypes.NameIdentifier);

    [HttpPost("report")]
    public async Task<IActionResult> Report([FromBody] ReportIpRequest body, CancellationToken ct)
    {
        if (body is null)
            return BadRequest(new { error = "Body required." });

        try
        {
            // The entry is stored first and the firewall rebuilt after, so the rules include this
            // report; if the write throws, no rebuild happens.
            var entry = await _ips.ReportAsync(body.Ip, body.Comment, UserName, forwardCentral: true, ct);
            await _firewallApply.ApplyFromDatabaseAsync(ct);
            return Ok(entry);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpPost("add")]
    [Authorize(Roles = "Admin,Administrator")]
    public async Task<IActionResult> Add([FromBody] AddIpRequest body, CancellationToken ct)
    {
        if (body is null)
            return BadRequest(new { error = "Body required." });

        // A blank Status leaves the enum's default value; a non-blank one must parse, ignoring
        // case, or the request is refused before anything is stored.
        IpStatus status = default;
        if (!string.IsNullOrWhiteSpace(body.Status) && !Enum.TryParse<IpStatus>(body.Status, true, out status))
            return BadRequest(new { error = "Invalid status." });

        try
        {
            var entry = await _ips.AddLocalAsync(body.Ip, body.Comment, UserName, status, ct);
            await _firewallApply.ApplyFromDatabaseAsync(ct);
            return Ok(entry);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpDelete("remove")]
    [Authorize(Roles = "Admin,Administrator")]
    public async Task<IActionResult> Remove([FromQuery] string ip, CancellationToken ct)
    {
        try
        {
            var removed = await _ips.RemoveAsync(ip, UserName, ct);
            // An address that was not found returns 404 without rebuilding the firewall.
            if (!removed)
                return NotFound(new { error = "IP not found." });
            await _firewallApply.ApplyFromDatabaseAsync(ct);
            return Ok(new { removed = true, ip });
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("lookup")]
    public async Task<IActionResult> Lookup([FromQuery] string? q, CancellationToken ct)
    {
        // The query is sanitized with a 128-character argument; a null or empty result is refused,
        // otherwise the service is called with a fixed 50 that callers cannot change.
        var raw = InputSanitizer.SanitizeLikeQuery(q, 128);
        if (string.IsNullOrEmpty(raw))
            return BadRequest(new { error = "Query required." });

        var rows = await _ips.LookupAsync(raw, 50, ct);
        return Ok(rows);
    }

    [HttpPost("override")]
    [Authorize(Roles = "Admin,Administrator")]
    public async Task<IActionResult> Override([FromBody] OverrideIpRequest body, CancellationToken ct)
    {
        if (body is null)
            return BadRequest(new { error = "Body required." });

        // Mode matches case-insensitively, so "WhiteList" gives true and "BLACKLIST" false; null
        // or any other text fails both checks and returns 400.
        var white = string.Equals(body.Mode, "whitelist", StringComparison.OrdinalIgnoreCase);
        if (!white && !string.Equals(body.Mode, "blacklist", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { error = "Mode must be whitelist or blacklist." });

        try
        {
            var entry = await _ips.OverrideAsync(body.Ip, white, UserName, body.Comment, ct);
            await _firewallApply.ApplyFromDatabaseAsync(ct);
            return Ok(entry);
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new { error = ex.Message });
        }
    }

    [HttpGet("list")]
    public async Task<IActionResult> List(
        [FromQuery] string? q,
        [FromQuery] string? status,
        [FromQuery] string? source,
        [FromQuery] DateTime? fromUtc,
        [FromQuery] DateTime? toUtc,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // Filter and paging values are passed on as received, with page 1 and size 25 when
        // omitted; status and source stay strings here, unlike Add, which parses its status.
        var result = await _ips.ListAsync(new IpListQuery
        {
            Q = q,
            Status = status,
            Source = source,
            FromUtc = fromUtc,
            ToUtc = toUtc,
            Page = page,
            PageSize = pageSize
        }, ct);
        return Ok(result);
    }
}
