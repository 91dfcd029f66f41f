/*
 * Exposes admin-only HTTP endpoints over the host malware scanner. Scan status, start, cancel and
 * queue clearing, quarantine listing, restore and delete, definition refresh and engine info all
 * go to IHostScanService. The false-positive whitelist is read and edited through IHostScanIgnore.
 * Each action turns the service result or exception into a status code with a
 * HostScanActionResultDto.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Services.HostScan;

namespace TalreZo.Api.Controllers;

[ApiController]
[Route("api/hostscan")]
[Authorize(Roles = "Admin,Administrator")]
public sealed class HostScanController : ControllerBase
{
    private readonly IHostScanService _hostScan;
    private readonly IHostScanIgnore _ignore;

    public HostScanController(IHostScanService hostScan, IHostScanIgnore ignore)
    {
        _hostScan = hostScan;
        _ignore = ignore;
    }

    [HttpGet("status")]
    public ActionResult<HostScanStatusDto> Status() => Ok(_hostScan.GetStatus());

    [HttpPost("start")]
    public ActionResult<HostScanActionResultDto> Start([FromBody] HostScanStartRequest? body)
    {
        // A missing body, or a body without Mode, starts a "full" scan; any other mode string goes
        // to the service unchanged, and a result with Ok false becomes 400.
        var mode = body?.Mode ?? "full";
        var result = _hostScan.RequestStart(mode);
        return result.Ok ? Ok(result) : BadRequest(result);
    }

    [HttpPost("cancel")]
    public ActionResult<HostScanActionResultDto> Cancel()
    {
        var result = _hostScan.RequestCancel();
        // Returns 200 whatever the result's Ok flag says, unlike Start.
        return Ok(result);
    }

    [HttpPost("clear-queue")]
    public ActionResult<HostScanActionResultDto> ClearQueue()
    {
        var result = _hostScan.RequestClearQueue();
        return Ok(result);
    }

    [HttpGet("quarantine")]
    public ActionResult<IReadOnlyList<HostScanQuarantineEntryDto>> Quarantine()
    {
        return Ok(_hostScan.ListQuarantine());
    }

    [HttpGet("ignored")]
    public ActionResult<IReadOnlyList<HostScanIgnoredEntry>> Ignored()
    {
        return Ok(_ignore.List());
    }

    [HttpPost("ignored")]
    public ActionResult<HostScanActionResultDto> AddIgnored([FromBody] HostScanIgnoreRequest? body)
    {
        // Null, empty or whitespace paths are rejected here before the ignore list is touched.
        if (string.IsNullOrWhiteSpace(body?.Path))
            return BadRequest(new HostScanActionResultDto(false, null, "Path required."));

        try
        {
            _ignore.Add(body.Path, body.Reason);
            return Ok(new HostScanActionResultDto(true, Message: "Whitelisted false positive."));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new HostScanActionResultDto(false, null, ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return StatusCode(500, new HostScanActionResultDto(false, null, ex.Message));
        }
        catch (IOException ex)
        {
            return StatusCode(500, new HostScanActionResultDto(false, null, ex.Message));
        }
    }

    [HttpDelete("ignored")]
    public ActionResult<HostScanActionResultDto> RemoveIgnored([FromQuery] string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return BadRequest(new HostScanActionResultDto(false, null, "Path required."));

        try
        {
            // A false from Remove means no matching entry, reported as 404 rather than 400.
            if (!_ignore.Remove(path))
                return NotFound(new HostScanActionResultDto(false, null, "Whitelist entry not found."));
            return Ok(new HostScanActionResultDto(true, Message: "Whitelist entry removed."));
        }
        catch (ArgumentException ex)
        {
            return BadRequest(new HostScanActionResultDto(false, null, ex.Message));
        }
        catch (UnauthorizedAccessException ex)
        {
            return StatusCode(500, new HostScanActionResultDto(false, null, ex.Message));
        }
        catch (IOException ex)
        {
            return StatusCode(500, new HostScanActionResultDto(false, null, ex.Message));
        }
    }

    [HttpPost("quarantine/{id}/restore")]
    public ActionResult<HostScanActionResultDto> Restore(string id)
    {
        var result = _hostScan.RequestRestore(id);
        return result.Ok ? Ok(result) : BadRequest(result);
    }

    [HttpPost("quarantine/{id}/delete")]
    public ActionResult<HostScanActionResultDto> Delete(string id)
    {
        var result = _hostScan.RequestDelete(id);
        return result.Ok ? Ok(result) : BadRequest(result);
    }

    [HttpPost("definitions/refresh")]
    public ActionResult<HostScanActionResultDto> RefreshDefinitions()
    {
        var result = _hostScan.RequestRefreshDefinitions();
        return result.Ok ? Ok(result) : BadRequest(result);
    }

    [HttpGet("engine")]
    public ActionResult<HostScanEngineInfoDto> Engine() => Ok(_hostScan.GetEngineInfo());
}

/// <summary>
/// Both members are nullable, so a request missing either field still reaches the action, where a
/// missing Path gets the controller's own "Path required." reply.
/// </summary>
public sealed record HostScanIgnoreRequest(string? Path, string? Reason);
