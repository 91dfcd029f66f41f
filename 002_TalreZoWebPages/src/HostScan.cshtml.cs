/*
 * Drives host malware scanning. It reads engine info, scan status, the quarantine list and the
 * ignore list, and forwards start, cancel, clear-queue, definition-refresh, restore and delete
 * requests to IHostScanService. Each POST handler turns the service result into Flash or Error,
 * then calls Load and rerenders, so the outcome and the fresh state appear together. Status also
 * has a JSON handler that falls back to an error status on failure. Changes to the ignore list go
 * to IHostScanIgnore.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Services.HostScan;

namespace TalreZo.Web.Pages;

/// <summary>
/// Either role grants access to every handler on this page.
/// </summary>
[Authorize(Roles = "Admin,Administrator")]
public sealed class HostScanModel : PageModel
{
    private readonly IHostScanService _hostScan;
    private readonly IHostScanIgnore _ignore;

    public HostScanModel(IHostScanService hostScan, IHostScanIgnore ignore)
    {
        _hostScan = hostScan;
        _ignore = ignore;

        // Placeholder engine info and an idle status give the view values before Load runs.
        Engine = new HostScanEngineInfoDto("GarraRio Shield Engine", "1.0", 0, "0.0.0", null, false);
        Status = new HostScanStatusDto(
            false, "idle", 0, "Idle", "", 0, Array.Empty<HostScanThreatDto>(),
            "GarraRio Shield Engine", "1.0", 0, null, null, null, false, null, null, null, false);
        Quarantine = Array.Empty<HostScanQuarantineEntryDto>();
        Ignored = Array.Empty<HostScanIgnoredEntry>();
    }

    public HostScanEngineInfoDto Engine { get; private set; }
    public HostScanStatusDto Status { get; private set; }
    public IReadOnlyList<HostScanQuarantineEntryDto> Quarantine { get; private set; }
    public IReadOnlyList<HostScanIgnoredEntry> Ignored { get; private set; }
    public string? Flash { get; private set; }
    public string? Error { get; private set; }

    public void OnGet()
    {
        Load();
    }

    /// <summary>
    /// JSON status handler; unlike Load, it catches failures.
    /// </summary>
    public IActionResult OnGetStatus()
    {
        try
        {
            var status = _hostScan.GetStatus();
            return new JsonResult(status);
        }
        catch (Exception)
        {
            // On any failure it returns a status carrying "error", "Status unavailable", "Status
            // read failed." and the current UTC time in round-trip "O" format, so the caller still
            // receives a well-formed DTO.
            return new JsonResult(new HostScanStatusDto(false, "error", 0, "Status unavailable", "", 0,
                Array.Empty<HostScanThreatDto>(), "GarraRio Shield Engine", "1.0", 0,
                "Status read failed.", DateTime.UtcNow.ToString("O"), null, false, null, null, null, false));
        }
    }

    public IActionResult OnPostStart(string? mode)
    {
        // mode is forwarded as given, null included.
        var result = _hostScan.RequestStart(mode);
        if (result.Ok)
            Flash = result.Message;
        else
            Error = result.Error;
        Load();
        return Page();
    }

    public IActionResult OnPostCancel()
    {
        var result = _hostScan.RequestCancel();
        // Cancel falls back to fixed texts when the service returns no message or error; start,
        // refresh, restore and delete have no such fallback.
        if (result.Ok)
            Flash = result.Message ?? "Cancel requested.";
        else
            Error = result.Error ?? "Cancel failed.";
        Load();
        return Page();
    }

    public IActionResult OnPostClearQueue()
    {
        var result = _hostScan.RequestClearQueue();
        // A null Message on success falls back to "Queue cleared."; a failure shows result.Error
        // as is.
        if (result.Ok)
            Flash = result.Message ?? "Queue cleared.";
        else
            Error = result.Error;
        Load();
        return Page();
    }

    public IActionResult OnPostRefreshDefs()
    {
        var result = _hostScan.RequestRefreshDefinitions();
        if (result.Ok)
            Flash = result.Message;
        else
            Error = result.Error;
        Load();
        return Page();
    }

    public IActionResult OnPostRestore(string? id)
    {
        // id may be null; it is passed to the service unchecked.
        var result = _hostScan.RequestRestore(id);
        if (result.Ok)
            Flash = result.Message;
        else
            Error = result.Error;
        Load();
        return Page();
    }

    public IActionResult OnPostDelete(string? id)
    {
        var result = _hostScan.RequestDelete(id);
        if (result.Ok)
            Flash = result.Message;
        else
            Error = result.Error;
        Load();
        return Page();
    }

    public IActionResult OnPostIgnoreThreat(string? path, string? reason)
    {
        // Blank paths are rejected before the ignore list is touched.
        if (string.IsNullOrWhiteSpace(path))
        {
            Error = "Threat path required.";
            Load();
            return Page();
        }
        try
        {
            // A blank reason is replaced with a fixed default reason.
            _ignore.Add(path, string.IsNullOrWhiteSpace(reason) ? "False positive from Host Scan" : reason);
            Flash = "Whitelisted false positive: " + path;
        }
        catch (Exception ex)
        {
            Error = "Could not whitelist threat: " + ex.Message;
        }
        Load();
        return Page();
    }

    public IActionResult OnPostRemoveIgnore(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            Error = "Whitelist path required.";
            Load();
            return Page();
        }
        try
        {
            // Remove returning false means no entry matched the path, which is reported as not
            // found.
            if (_ignore.Remove(path))
                Flash = "Removed whitelist: " + path;
            else
                Error = "Whitelist entry not found.";
        }
        catch (Exception ex)
        {
            Error = "Could not remove whitelist: " + ex.Message;
        }
        Load();
        return Page();
    }

    /// <summary>
    /// Reads all four views in order. Nothing here catches exceptions, so a failing read fails the
    /// whole request, even after a POST that succeeded.
    /// </summary>
    private void Load()
    {
        Engine = _hostScan.GetEngineInfo();
        Status = _hostScan.GetStatus();
        Quarantine = _hostScan.ListQuarantine();
        Ignored = _ignore.List();
    }
}
