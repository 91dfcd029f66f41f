/*
 * Accepts host-scan requests and turns each into a single queued job document in the state store,
 * which ProcessPendingJobsAsync later picks up and runs. The enqueueing request methods validate
 * input, drop a waiting job older than 90 seconds when nothing is running, enqueue, and sometimes
 * rewrite the shared status document so GetStatus reflects the change at once. The processor reads
 * the job and dispatches by type to a scan, restore, delete or definition-refresh handler, and
 * each handler removes the job by its id when done. A cancel flag in the store is the shared stop
 * signal: requests set it, the scan loops poll it between roots, directories and files, and
 * handlers clear it on exit. Every status write first refreshes the engine name, version and
 * signature count.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services.HostScan;

/// <summary>
/// Apart from the processing guard, keeps no job or status in memory between calls; each method
/// reads and writes them through the state store.
/// </summary>
public sealed class HostScanService : IHostScanService
{
    /// <summary>
    /// A queued job older than this, found while no job is running, is removed by
    /// TryAutoClearStaleQueuedJob; e.g. a job requested 120 seconds ago with status not running is
    /// cleared before a new request is enqueued.
    /// </summary>
    private static readonly TimeSpan StaleQueuedJobAge = TimeSpan.FromSeconds(90);
    private readonly IHostScanEngine _engine;
    private readonly IHostScanQuarantine _quarantine;
    private readonly IHostScanIgnore _ignore;
    private readonly IHostScanStateStore _state;
    private readonly IHostScanDefinitionSync _definitionSync;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<HostScanService> _logger;
    /// <summary>
    /// _processGate guards _processing so that only one ProcessPendingJobsAsync call on this
    /// instance works on the queue at a time; overlapping calls return at once instead of waiting.
    /// </summary>
    private readonly object _processGate = new();
    private bool _processing;

    public HostScanService(
        IHostScanEngine engine,
        IHostScanQuarantine quarantine,
        IHostScanIgnore ignore,
        IHostScanStateStore state,
        IHostScanDefinitionSync definitionSync,
        IOptions<TalreZoOptions> options,
        IServiceScopeFactory scopeFactory,
        ILogger<HostScanService> logger)
    {
        _engine = engine;
        _quarantine = quarantine;
        _ignore = ignore;
        _state = state;
        _definitionSync = definitionSync;
        _options = options;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Checks run in a fixed order so the caller gets the most specific refusal: disabled, bad
    /// mode, a job running, a cancel still pending, then a queued job. The stale-job sweep runs
    /// before the queued-job check, so a job stuck for over 90 seconds does not block a new scan.
    /// </summary>
    public HostScanActionResultDto RequestStart(string mode)
    {
        try
        {
            if (!_options.Value.HostScan.Enabled)
            {
                return new HostScanActionResultDto(false, null, "Host scan is disabled.", null);
            }

            var normalized = NormalizeScanMode(mode);
            if (normalized is null)
            {
                return new HostScanActionResultDto(false, null, "Mode must be malware, virus, or full.", null);
            }

            _state.EnsureDirectories();
            if (_state.ReadStatus().Running)
            {
                return new HostScanActionResultDto(false, null, "A host-scan job is already running. Use Cancel to stop, or Clear queue if stuck.", null);
            }

            if (_state.IsCancelRequested())
            {
                return new HostScanActionResultDto(false, null, "A previous job is still stopping. Wait a moment, or use Clear queue when idle.", null);
            }

            TryAutoClearStaleQueuedJob();

            if (_state.HasPendingJob())
            {
                return new HostScanActionResultDto(false, null, "A host-scan job is already queued. Use Clear queue if it is stuck.", null);
            }

            // Clearing the flag before enqueueing keeps the new scan from being aborted by the
            // pre-start cancel check in RunScanJobAsync.
            _state.ClearCancel();
            var requestId = Guid.NewGuid().ToString("N");
            var requestedUtc = DateTime.UtcNow.ToString("O");
            // A refused enqueue is reported with the same already-queued message as the
            // HasPendingJob check above.
            if (!_state.TryEnqueueJob(new HostScanJobDocument
                {
                    Type = "scan",
                    Mode = normalized,
                    Id = requestId,
                    RequestedUtc = requestedUtc
                }))
            {
                return new HostScanActionResultDto(false, null, "A host-scan job is already queued. Use Clear queue if it is stuck.", null);
            }

            // Resets the shared status to a queued view: previous threats, error and progress are
            // dropped so the last run's results are not shown against the new request. Running
            // stays false until the processor starts the job.
            var doc = _state.ReadStatus();
            doc.Running = false;
            doc.Phase = "queued";
            doc.Percent = 0;
            doc.Headline = $"Scan queued ({normalized})";
            doc.CurrentItem = "";
            doc.LastError = null;
            doc.Threats = new List<HostScanThreatRecord>();
            doc.ThreatsFound = 0;
            ApplyEngineMeta(doc);
            _state.WriteStatus(doc);

            return new HostScanActionResultDto(true, $"Scan queued ({normalized}).");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Host-scan queue denied for start");
            return PermissionDeniedResult();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Host-scan IO failure for start");
            return PermissionDeniedResult(ex.Message);
        }
    }

    /// <summary>
    /// Sets the cancel flag first, unconditionally. If a job is running, only the headline changes
    /// and the running scan stops itself when it next polls the flag. Otherwise the queued job is
    /// deleted, status is reset to idle, and the flag is cleared again so it cannot abort the next
    /// job.
    /// </summary>
    public HostScanActionResultDto RequestCancel()
    {
        try
        {
            _state.EnsureDirectories();
            _state.RequestCancel();

            var doc = _state.ReadStatus();
            if (doc.Running)
            {
                doc.Headline = "Stopping…";
                ApplyEngineMeta(doc);
                _state.WriteStatus(doc);
                return new HostScanActionResultDto(true, "Cancel requested — stopping…");
            }

            // When ClearJob returns false the cancel flag stays set, so RequestStart refuses with
            // the still-stopping message until a later clear succeeds.
            if (!_state.ClearJob())
            {
                return PermissionDeniedResult("Could not delete job.json");
            }

            doc.Running = false;
            doc.Phase = "idle";
            doc.Percent = 0;
            doc.CurrentItem = "";
            doc.Headline = "Stopped / queue cleared";
            doc.LastError = null;
            ApplyEngineMeta(doc);
            _state.WriteStatus(doc);
            _state.ClearCancel();

            return new HostScanActionResultDto(true, "Stopped / queue cleared.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Host-scan write denied for cancel");
            return PermissionDeniedResult();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Host-scan IO failure for cancel");
            return PermissionDeniedResult(ex.Message);
        }
    }

    /// <summary>
    /// Unlike RequestCancel, it checks Running before touching the cancel flag, so clearing while
    /// idle never sets it. After resetting status it asks HasPendingJob again and reports failure
    /// if a job is still seen even though ClearJob returned true.
    /// </summary>
    public HostScanActionResultDto RequestClearQueue()
    {
        try
        {
            _state.EnsureDirectories();
            var doc = _state.ReadStatus();
            if (doc.Running)
            {
                _state.RequestCancel();
                doc.Headline = "Stopping… (clear while running = cancel)";
                ApplyEngineMeta(doc);
                _state.WriteStatus(doc);
                return new HostScanActionResultDto(true, "Job is running — cancel requested. Use Clear queue again once idle to force-remove leftovers.");
            }

            if (!_state.ClearJob())
            {
                return PermissionDeniedResult("Could not delete job.json");
            }

            doc.Running = false;
            doc.Phase = "idle";
            doc.Percent = 0;
            doc.CurrentItem = "";
            doc.Headline = "Stopped / queue cleared";
            doc.LastError = null;
            ApplyEngineMeta(doc);
            _state.WriteStatus(doc);
            _state.ClearCancel();

            if (_state.HasPendingJob())
            {
                return PermissionDeniedResult("job.json still present after clear");
            }

            return new HostScanActionResultDto(true, "Queue cleared.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Host-scan write denied for clear-queue");
            return PermissionDeniedResult();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Host-scan IO failure for clear-queue");
            return PermissionDeniedResult(ex.Message);
        }
    }

    /// <summary>
    /// Unlike RequestStart, it checks neither Running nor the cancel flag; a refused TryEnqueueJob
    /// is the only guard and is reported as another pending job. The id is validated before any
    /// store access and stored trimmed.
    /// </summary>
    public HostScanActionResultDto RequestRestore(string quarantineId)
    {
        try
        {
            if (!HostScanQuarantine.IsValidQuarantineId(quarantineId))
            {
                return new HostScanActionResultDto(false, null, "Quarantine id required.", null);
            }

            _state.EnsureDirectories();
            TryAutoClearStaleQueuedJob();
            if (!_state.TryEnqueueJob(new HostScanJobDocument
                {
                    Type = "restore",
                    Id = Guid.NewGuid().ToString("N"),
                    QuarantineId = quarantineId.Trim(),
                    RequestedUtc = DateTime.UtcNow.ToString("O")
                }))
            {
                return new HostScanActionResultDto(false, null, "Another host-scan job is pending. Use Clear queue if stuck.", null);
            }

            return new HostScanActionResultDto(true, "Restore queued.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Host-scan write denied for restore");
            return PermissionDeniedResult();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Host-scan IO failure for restore");
            return PermissionDeniedResult(ex.Message);
        }
    }

    /// <summary>
    /// Same flow as RequestRestore, queuing a delete of the quarantine entry instead of a restore.
    /// </summary>
    public HostScanActionResultDto RequestDelete(string quarantineId)
    {
        try
        {
            if (!HostScanQuarantine.IsValidQuarantineId(quarantineId))
            {
                return new HostScanActionResultDto(false, null, "Quarantine id required.", null);
            }

            _state.EnsureDirectories();
            TryAutoClearStaleQueuedJob();
            if (!_state.TryEnqueueJob(new HostScanJobDocument
                {
                    Type = "delete",
                    Id = Guid.NewGuid().ToString("N"),
                    QuarantineId = quarantineId.Trim(),
                    RequestedUtc = DateTime.UtcNow.ToString("O")
                }))
            {
                return new HostScanActionResultDto(false, null, "Another host-scan job is pending. Use Clear queue if stuck.", null);
            }

            return new HostScanActionResultDto(true, "Delete queued.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Host-scan write denied for delete");
            return PermissionDeniedResult();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Host-scan IO failure for delete");
            return PermissionDeniedResult(ex.Message);
        }
    }

    /// <summary>
    /// Queues a definition refresh with no mode or quarantine id; RunRefreshJobAsync later honours
    /// a cancel flag that is set before it starts.
    /// </summary>
    public HostScanActionResultDto RequestRefreshDefinitions()
    {
        try
        {
            _state.EnsureDirectories();
            TryAutoClearStaleQueuedJob();
            if (!_state.TryEnqueueJob(new HostScanJobDocument
                {
                    Type = "refreshDefs",
                    Id = Guid.NewGuid().ToString("N"),
                    RequestedUtc = DateTime.UtcNow.ToString("O")
                }))
            {
                return new HostScanActionResultDto(false, null, "Another host-scan job is pending. Use Clear queue if stuck.", null);
            }

            return new HostScanActionResultDto(true, "Definition refresh queued.");
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Host-scan write denied for refreshDefs");
            return PermissionDeniedResult();
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "Host-scan IO failure for refreshDefs");
            return PermissionDeniedResult(ex.Message);
        }
    }

    /// <summary>
    /// Engine details are filled in only when the stored document lacks an engine name or has a
    /// signature count of zero or less, then ToStatusDto merges in the live job and cancel flag. On
    /// any failure it still returns a status: phase error with zeroed progress, plus whatever job
    /// and cancel state the store reports.
    /// </summary>
    public HostScanStatusDto GetStatus()
    {
        try
        {
            var doc = _state.ReadStatus();
            doc.Threats ??= new List<HostScanThreatRecord>();
            if (string.IsNullOrWhiteSpace(doc.Engine) || doc.SignatureCount <= 0)
            {
                ApplyEngineMeta(doc);
            }

            return ToStatusDto(doc);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Host-scan GetStatus failed");
            var queuedRun = _state.HasPendingJob();
            var job = _state.ReadJob();
            return new HostScanStatusDto(
                Running: false,
                Phase: "error",
                Percent: 0,
                Headline: "Status unavailable",
                CurrentItem: "",
                ThreatsFound: 0,
                Threats: Array.Empty<HostScanThreatDto>(),
                Engine: "GarraRio Shield Engine",
                Version: "1.0",
                SignatureCount: 0,
                LastError: "Status read failed.",
                UpdatedUtc: DateTime.UtcNow.ToString("O"),
                LastCompletedUtc: null,
                Queued: queuedRun,
                JobType: job?.Type,
                JobMode: job?.Mode,
                JobRequestedUtc: job?.RequestedUtc,
                CancelRequested: _state.IsCancelRequested());
        }
    }

    public HostScanEngineInfoDto GetEngineInfo()
    {
        return _engine.GetEngineInfo();
    }

    public IReadOnlyList<HostScanQuarantineEntryDto> ListQuarantine()
    {
        return _quarantine.List();
    }

    /// <summary>
    /// Meant to be called repeatedly; each call handles at most one job. Before reading the job it
    /// repairs a status left Running with no job present, such as a run that ended without writing
    /// its final status, marking it idle and setting LastError only when none was recorded.
    /// </summary>
    public async Task ProcessPendingJobsAsync(CancellationToken ct = default)
    {
        if (!_options.Value.HostScan.Enabled)
        {
            return;
        }

        // The flag is claimed under the lock but held across the whole async run, since a lock
        // cannot be held across an await.
        lock (_processGate)
        {
            if (_processing)
            {
                return;
            }

            _processing = true;
        }

        try
        {
            _state.EnsureDirectories();
            var doc = _state.ReadStatus();
            if (doc.Running && !_state.HasPendingJob())
            {
                doc.Running = false;
                doc.Phase = "idle";
                doc.Headline = string.IsNullOrWhiteSpace(doc.Headline) ? "Idle" : doc.Headline;
                doc.LastError ??= "Previous scan interrupted.";
                ApplyEngineMeta(doc);
                _state.WriteStatus(doc);
            }

            var job = _state.ReadJob();
            if (job is null)
            {
                return;
            }

            // Job types are matched trimmed and lower-cased, so the enqueued "refreshDefs" matches
            // the "refreshdefs" case.
            var jobType = (job.Type ?? "").Trim().ToLowerInvariant();

            switch (jobType)
            {
                case "scan":
                    // Task.Yield makes the rest of the scan run as a continuation, so the caller
                    // gets an incomplete task back before the synchronous file enumeration begins.
                    await Task.Yield();
                    await RunScanJobAsync(job, ct).ConfigureAwait(false);
                    break;
                case "restore":
                    RunRestoreJob(job);
                    break;
                case "delete":
                    RunDeleteJob(job);
                    break;
                case "refreshdefs":
                    await RunRefreshJobAsync(job, ct).ConfigureAwait(false);
                    break;
                default:
                    _logger.LogWarning("Unknown host-scan job type {Type}", job.Type);
                    // An unknown job type is removed by id so it cannot hold the queue and block
                    // every later request.
                    _state.ClearJobIfId(job.Id);
                    break;
            }
        }
        finally
        {
            // Releases the flag even when a handler throws, so later calls can process again.
            lock (_processGate)
            {
                _processing = false;
            }
        }
    }

    /// <summary>
    /// Returns true only when a scan was actually queued. The interval is at least one hour; with
    /// 24 hours and a last completion 10 hours ago it returns false, while a missing or unparseable
    /// completion time counts as due. The due scan goes through RequestStart, so all of its checks
    /// and its status reset apply.
    /// </summary>
    public bool TryEnqueueScheduledScanIfDue()
    {
        var opts = _options.Value.HostScan;
        if (!opts.Enabled || !opts.ScheduledScanEnabled)
        {
            return false;
        }

        if (_state.HasPendingJob() || _state.ReadStatus().Running)
        {
            return false;
        }

        // Prefers the live status's completion time and falls back to the stored last result.
        var lastUtc = _state.ReadStatus().LastCompletedUtc ?? _state.ReadLastResult()?.LastCompletedUtc;
        var intervalHours = Math.Max(1, opts.ScheduledScanIntervalHours);
        if (DateTime.TryParse(lastUtc, out var last)
            && DateTime.UtcNow - last.ToUniversalTime() < TimeSpan.FromHours(intervalHours))
        {
            return false;
        }

        // An invalid configured mode falls back to a full scan.
        var mode = NormalizeScanMode(opts.ScheduledScanMode) ?? "full";
        var enqueued = RequestStart(mode);
        if (enqueued.Ok)
        {
            _logger.LogInformation("Scheduled host scan enqueued ({Mode})", mode);
        }

        return enqueued.Ok;
    }

    /// <summary>
    /// Runs the malware pass for malware and full mode and the virus pass for virus and full, both
    /// appending to one threats list that the status document also starts out referencing.
    /// Cancellation is read from both the store flag and the token. After the passes, threats are
    /// de-duplicated, then reported and optionally quarantined only when not cancelled, and the
    /// final status is written to both the status and the last result.
    /// </summary>
    private async Task RunScanJobAsync(HostScanJobDocument job, CancellationToken ct)
    {
        var mode = NormalizeScanMode(job.Mode) ?? "full";
        if (_state.IsCancelRequested())
        {
            AbortJobBeforeStart(job, "Scan cancelled before start");
            return;
        }

        var threats = new List<HostScanThreatRecord>();
        // The initial phase names the first pass to run: virus only for virus mode, malware for
        // malware and full.
        var status = new HostScanStatusDocument
        {
            Running = true,
            Phase = mode == "virus" ? "virus" : "malware",
            Percent = 0,
            Headline = "Starting host scan…",
            CurrentItem = "",
            Threats = threats,
            ThreatsFound = 0
        };
        ApplyEngineMeta(status);
        _state.WriteStatus(status);

        try
        {
            if (mode is "malware" or "full")
            {
                await ScanRootsAsync("malware", GetMalwareRoots(), threats, status, ct).ConfigureAwait(false);
            }

            // The virus pass is skipped once cancellation is seen after the malware pass; the
            // pattern reads as mode is ("virus" or "full").
            if (!_state.IsCancelRequested() && !ct.IsCancellationRequested
                && mode is "virus" or "full")
            {
                await ScanRootsAsync("virus", GetVirusRoots(), threats, status, ct).ConfigureAwait(false);
            }

            var cancelled = _state.IsCancelRequested() || ct.IsCancellationRequested;
            // Full mode can flag one file in both passes; dedupe keeps the first record per path,
            // and the list is refilled in place so later code keeps using the same list object.
            var deduped = DedupeThreats(threats);
            threats.Clear();
            threats.AddRange(deduped);

            if (!cancelled && threats.Count > 0)
            {
                // CancellationToken.None is passed so a token cancelled while reporting does not
                // stop the remaining reports; this point is only reached for uncancelled scans.
                await ReportThreatsToSecChainAsync(threats, CancellationToken.None).ConfigureAwait(false);
            }

            // Each quarantine failure is logged and the loop moves on, so one failing file neither
            // stops the rest nor fails the scan.
            if (_options.Value.HostScan.AutoQuarantine && !cancelled)
            {
                foreach (var threat in threats)
                {
                    try
                    {
                        _quarantine.QuarantineFile(threat.Path, threat.Reason, threat.Kind);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Auto-quarantine failed for {Path}", threat.Path);
                    }
                }
            }

            // Phase is complete with Percent 100 even for a cancelled scan; the headline and
            // LastError tell the cases apart.
            status.Running = false;
            status.Phase = "complete";
            status.Percent = 100;
            status.CurrentItem = "";
            status.ThreatsFound = threats.Count;
            status.Threats = threats;
            status.LastCompletedUtc = DateTime.UtcNow.ToString("O");
            status.Headline = cancelled
                ? (threats.Count > 0 ? "Scan cancelled — risks found" : "Scan cancelled")
                : (threats.Count > 0 ? "Scan complete — risks found" : "Scan complete — no risks found");
            status.LastError = cancelled ? "Cancelled." : null;
            ApplyEngineMeta(status);
            _state.WriteStatus(status);
            _state.WriteLastResult(status);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || _state.IsCancelRequested())
        {
            status.Running = false;
            status.Phase = "complete";
            status.Percent = Math.Max(status.Percent, 0);
            status.Headline = "Scan cancelled";
            status.LastError = "Cancelled.";
            status.LastCompletedUtc = DateTime.UtcNow.ToString("O");
            ApplyEngineMeta(status);
            _state.WriteStatus(status);
            _state.WriteLastResult(status);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Host scan failed");
            status.Running = false;
            status.Phase = "error";
            status.LastError = ex.Message;
            status.Headline = "Scan failed";
            status.LastCompletedUtc = DateTime.UtcNow.ToString("O");
            ApplyEngineMeta(status);
            _state.WriteStatus(status);
            _state.WriteLastResult(status);
        }
        finally
        {
            // Runs on every exit: clears the cancel flag so it cannot abort the next job, and
            // removes the job by this job's id.
            _state.ClearCancel();
            _state.ClearJobIfId(job.Id);
        }
    }

    /// <summary>
    /// Two stages per pass: collect candidate paths from every root into one list capped at
    /// MaxFilesPerScan in total, then scan them one by one. Status is written once before
    /// enumeration and then after every other file and the last one, so a 400-file pass makes 201
    /// progress writes. Cancellation is checked before each root, after collection and before each
    /// file.
    /// </summary>
    private async Task ScanRootsAsync(
        string kind,
        IReadOnlyList<string> roots,
        List<HostScanThreatRecord> threats,
        HostScanStatusDocument status,
        CancellationToken ct)
    {
        var opts = _options.Value.HostScan;
        // Directory names to skip match case-insensitively; a null option means none are skipped.
        var skipNames = new HashSet<string>(opts.SkipDirectoryNames ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
        var files = new List<string>();
        status.Headline = kind == "virus" ? "Enumerating files (virus)…" : "Enumerating files (malware)…";
        status.Phase = kind;
        status.Running = true;
        ApplyEngineMeta(status);
        _state.WriteStatus(status);

        foreach (var root in roots)
        {
            if (_state.IsCancelRequested() || ct.IsCancellationRequested)
            {
                break;
            }

            CollectFiles(root, files, opts.MaxFilesPerScan, skipNames);
        }

        if (_state.IsCancelRequested() || ct.IsCancellationRequested)
        {
            return;
        }

        // total is at least 1 to avoid dividing by zero; with no files the loop does not run and
        // Percent keeps its earlier value.
        var total = Math.Max(files.Count, 1);
        var label = kind == "virus" ? "GarraRio Shield virus scan" : "GarraRio Shield malware scan";
        status.Phase = kind;
        status.Headline = label;
        status.Running = true;

        for (var i = 0; i < files.Count; i++)
        {
            if (_state.IsCancelRequested() || ct.IsCancellationRequested)
            {
                break;
            }

            var filePath = files[i];
            HostScanFileHit? hit = null;
            try
            {
                // WaitAsync stops waiting after 5 seconds and throws TimeoutException without
                // stopping the engine call itself; hit stays null and no threat is recorded for
                // that file.
                hit = await _engine.ScanFileAsync(filePath, kind, ct)
                    .WaitAsync(TimeSpan.FromSeconds(5), ct)
                    .ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogDebug("Scan timed out on {Path}", filePath);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so RunScanJobAsync can record the cancel; any other
                // engine error only skips the file.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Scan error on {Path}", filePath);
            }

            // Ignored paths are dropped here when found, and ToStatusDto filters again when
            // reading, so ignores added after a scan also apply.
            if (hit is not null && !_ignore.IsIgnored(hit.Path))
            {
                threats.Add(new HostScanThreatRecord
                {
                    Path = hit.Path,
                    Reason = hit.Reason,
                    Kind = hit.Kind
                });
            }

            if (i % 2 == 0 || i == files.Count - 1)
            {
                if (_state.IsCancelRequested() || ct.IsCancellationRequested)
                {
                    break;
                }

                // Percent is capped at 99 so only the final status in RunScanJobAsync shows 100;
                // e.g. file 101 of 400 gives round(25.25) = 25, and the last file gives 100,
                // capped to 99.
                status.Percent = Math.Min(99, (int)Math.Round((i + 1) / (double)total * 100));
                status.CurrentItem = Path.GetFileName(filePath);
                status.ThreatsFound = threats.Count;
                // The status gets a copy of at most the 40 most recent threats, so it no longer
                // references the shared list; ThreatsFound still holds the full count, and
                // RunScanJobAsync sets the full list back at the end.
                status.Threats = threats.Count <= 40 ? threats.ToList() : threats.TakeLast(40).ToList();
                ApplyEngineMeta(status);
                _state.WriteStatus(status);
            }
        }
    }

    /// <summary>
    /// Appends scannable files under dir to outFiles depth-first, stopping once outFiles reaches
    /// maxFiles, a count that includes files from earlier roots; e.g. with a cap of 1000 and a
    /// first root yielding 1000 files, later roots return at once. A maxFiles of zero or less
    /// collects nothing. Forbidden paths are rejected at the root, on entering each directory and
    /// for each subdirectory entry.
    /// </summary>
    private void CollectFiles(string dir, List<string> outFiles, int maxFiles, HashSet<string> skipNames)
    {
        if (string.IsNullOrWhiteSpace(dir) || outFiles.Count >= maxFiles)
        {
            return;
        }

        if (_state.IsCancelRequested())
        {
            return;
        }

        if (!Directory.Exists(dir))
        {
            return;
        }

        string fullRoot;
        try
        {
            fullRoot = Path.GetFullPath(dir);
        }
        catch
        {
            return;
        }

        if (HostScanQuarantine.IsForbiddenScanOrRestorePath(fullRoot))
        {
            return;
        }

        var filesSinceCheck = 0;

        void Walk(string current)
        {
            if (outFiles.Count >= maxFiles)
            {
                return;
            }

            if (_state.IsCancelRequested())
            {
                return;
            }

            if (HostScanQuarantine.IsForbiddenScanOrRestorePath(current))
            {
                return;
            }

            IEnumerable<string> entries;
            try
            {
                // A failure to enumerate a directory, such as access being denied, skips that
                // whole directory.
                entries = Directory.EnumerateFileSystemEntries(current);
            }
            catch
            {
                return;
            }

            foreach (var entry in entries)
            {
                if (outFiles.Count >= maxFiles)
                {
                    break;
                }

                if (_state.IsCancelRequested())
                {
                    return;
                }

                try
                {
                    var attrs = File.GetAttributes(entry);
                    // Reparse points such as symbolic links and junctions are skipped, for files
                    // and directories alike, so the walk never follows a link.
                    if ((attrs & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    if ((attrs & FileAttributes.Directory) != 0)
                    {
                        if (HostScanQuarantine.IsForbiddenScanOrRestorePath(entry))
                        {
                            continue;
                        }

                        var name = Path.GetFileName(entry);
                        // Skip names match the last path segment only; e.g. a skip name of
                        // node_modules excludes every directory with that name at any depth.
                        if (skipNames.Contains(name))
                        {
                            continue;
                        }

                        Walk(entry);
                        if (_state.IsCancelRequested())
                        {
                            return;
                        }
                    }
                    else
                    {
                        var name = Path.GetFileName(entry);
                        if (HostScanPathSafety.ShouldSkipByFileName(name))
                        {
                            continue;
                        }

                        if (!HostScanPathSafety.MayBeScannable(entry))
                        {
                            continue;
                        }

                        outFiles.Add(entry);
                        if (++filesSinceCheck >= 50)
                        {
                            filesSinceCheck = 0;
                            if (_state.IsCancelRequested())
                            {
                                return;
                            }
                        }
                    }
                }
                catch
                {
                    // skip unreadable entries
                }
            }
        }

        Walk(fullRoot);
    }

    /// <summary>
    /// Configured roots replace the built-in list entirely; with none configured, the same default
    /// directories serve both the malware and the virus pass.
    /// </summary>
    private IReadOnlyList<string> GetMalwareRoots()
    {
        var configured = _options.Value.HostScan.MalwareScanRoots;
        if (configured is { Count: > 0 })
        {
            return ExistRoots(configured);
        }

        return ExistRoots(["/tmp", "/var/tmp", "/home", "/var/www", "/opt"]);
    }

    private IReadOnlyList<string> GetVirusRoots()
    {
        var configured = _options.Value.HostScan.VirusScanRoots;
        if (configured is { Count: > 0 })
        {
            return ExistRoots(configured);
        }

        return ExistRoots(["/tmp", "/var/tmp", "/home", "/var/www", "/opt"]);
    }

    /// <summary>
    /// Keeps roots in input order after trimming them and making them absolute, drops any that do
    /// not exist or cannot be resolved, and removes exact duplicates; e.g. "/tmp" and " /tmp " both
    /// become /tmp and only the first is kept.
    /// </summary>
    private static List<string> ExistRoots(IEnumerable<string> roots)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var outDirs = new List<string>();
        foreach (var raw in roots)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            try
            {
                var full = Path.GetFullPath(raw.Trim());
                if (!Directory.Exists(full))
                {
                    continue;
                }

                if (seen.Add(full))
                {
                    outDirs.Add(full);
                }
            }
            catch
            {
                // skip invalid path
            }
        }

        return outDirs;
    }

    /// <summary>
    /// A null quarantine id is passed as an empty string. The job is removed in finally even if
    /// Restore throws, and that exception then reaches the caller of ProcessPendingJobsAsync; the
    /// cancel flag is left unchanged.
    /// </summary>
    private void RunRestoreJob(HostScanJobDocument job)
    {
        try
        {
            var result = _quarantine.Restore(job.QuarantineId ?? "");
            var doc = _state.ReadStatus();
            doc.Running = false;
            doc.Phase = "idle";
            doc.Headline = result.Ok ? $"Restored {result.RestoredPath}" : (result.Error ?? "Restore failed");
            doc.LastError = result.Ok ? null : result.Error;
            ApplyEngineMeta(doc);
            _state.WriteStatus(doc);
        }
        finally
        {
            _state.ClearJobIfId(job.Id);
        }
    }

    /// <summary>
    /// A false result from Delete is shown as a missing entry; otherwise this mirrors
    /// RunRestoreJob.
    /// </summary>
    private void RunDeleteJob(HostScanJobDocument job)
    {
        try
        {
            var ok = _quarantine.Delete(job.QuarantineId ?? "");
            var doc = _state.ReadStatus();
            doc.Running = false;
            doc.Phase = "idle";
            doc.Headline = ok ? "Quarantine item deleted." : "Quarantine item not found.";
            doc.LastError = ok ? null : "Quarantine entry not found.";
            ApplyEngineMeta(doc);
            _state.WriteStatus(doc);
        }
        finally
        {
            _state.ClearJobIfId(job.Id);
        }
    }

    /// <summary>
    /// Status is marked running before the refresh so GetStatus shows it in progress. If
    /// RefreshAsync throws, the job and cancel flag are still cleared but status stays Running; the
    /// next ProcessPendingJobsAsync call finds Running with no job and resets it to idle with an
    /// interrupted error.
    /// </summary>
    private async Task RunRefreshJobAsync(HostScanJobDocument job, CancellationToken ct)
    {
        try
        {
            if (_state.IsCancelRequested())
            {
                AbortJobBeforeStart(job, "Definition refresh cancelled before start");
                return;
            }

            var doc = _state.ReadStatus();
            doc.Running = true;
            doc.Phase = "refreshDefs";
            doc.Headline = "Refreshing threat definitions…";
            doc.Percent = 0;
            ApplyEngineMeta(doc);
            _state.WriteStatus(doc);

            var result = await _definitionSync.RefreshAsync(ct).ConfigureAwait(false);
            doc.Running = false;
            doc.Phase = "idle";
            doc.Percent = 100;
            doc.Headline = result.Ok ? (result.Message ?? "Definitions updated.") : (result.Error ?? "Refresh failed.");
            doc.LastError = result.Ok ? null : result.Error;
            ApplyEngineMeta(doc);
            _state.WriteStatus(doc);
        }
        finally
        {
            _state.ClearCancel();
            _state.ClearJobIfId(job.Id);
        }
    }

    /// <summary>
    /// Queries the engine on every call; each WriteStatus in this class is preceded by it, so the
    /// stored document carries the current engine name, version and signature count.
    /// </summary>
    private void ApplyEngineMeta(HostScanStatusDocument status)
    {
        var engine = _engine.GetEngineInfo();
        status.Engine = engine.Engine;
        status.Version = engine.EngineVersion;
        status.SignatureCount = engine.SignatureCount;
    }

    /// <summary>
    /// Does nothing while a job runs, so a scan running longer than 90 seconds keeps its job. Only
    /// a waiting job older than StaleQueuedJobAge, or one with a missing or unreadable timestamp,
    /// is removed, after which status is reset to idle and the cancel flag cleared.
    /// </summary>
    private void TryAutoClearStaleQueuedJob()
    {
        if (_state.ReadStatus().Running)
        {
            return;
        }

        if (!_state.HasPendingJob())
        {
            return;
        }

        var job = _state.ReadJob();
        if (job is null || !IsStaleQueuedJob(job, StaleQueuedJobAge))
        {
            return;
        }

        _logger.LogWarning(
            "Auto-clearing stale queued host-scan job {Id} type={Type} requested={RequestedUtc}",
            job.Id,
            job.Type,
            job.RequestedUtc);

        _state.ClearJob();
        _state.ClearCancel();
        var doc = _state.ReadStatus();
        doc.Running = false;
        doc.Phase = "idle";
        doc.Headline = "Stale queue cleared";
        doc.CurrentItem = "";
        doc.LastError = null;
        ApplyEngineMeta(doc);
        _state.WriteStatus(doc);
    }

    /// <summary>
    /// Used when the cancel flag is already set as a job is picked up: records a completed,
    /// cancelled run without doing any work, then clears the flag and the job so the queue moves
    /// on.
    /// </summary>
    private void AbortJobBeforeStart(HostScanJobDocument job, string headline)
    {
        var doc = _state.ReadStatus();
        doc.Running = false;
        doc.Phase = "complete";
        doc.Percent = 0;
        doc.CurrentItem = "";
        doc.Headline = headline;
        doc.LastError = "Cancelled.";
        doc.LastCompletedUtc = DateTime.UtcNow.ToString("O");
        ApplyEngineMeta(doc);
        _state.WriteStatus(doc);
        _state.ClearCancel();
        _state.ClearJobIfId(job.Id);
    }

    /// <summary>
    /// A missing or unparseable timestamp counts as stale. RoundtripKind keeps the UTC kind of the
    /// "O" timestamps written by the request methods, so ToUniversalTime does not shift them.
    /// </summary>
    private static bool IsStaleQueuedJob(HostScanJobDocument job, TimeSpan maxAge)
    {
        if (string.IsNullOrWhiteSpace(job.RequestedUtc))
        {
            return true;
        }

        if (!DateTime.TryParse(job.RequestedUtc, null, System.Globalization.DateTimeStyles.RoundtripKind, out var requested))
        {
            return true;
        }

        return DateTime.UtcNow - requested.ToUniversalTime() > maxAge;
    }

    /// <summary>
    /// Creates an async scope per call to resolve the runtime client, then reports threats one at a
    /// time. Any failure, including resolving the client, ends the loop and is only logged, so
    /// reporting cannot change the scan outcome.
    /// </summary>
    private async Task ReportThreatsToSecChainAsync(IReadOnlyList<HostScanThreatRecord> threats, CancellationToken ct)
    {
        try
        {
            await using var scope = _scopeFactory.CreateAsyncScope();
            var secChain = scope.ServiceProvider.GetRequiredService<ISecChainRuntimeClient>();
            foreach (var threat in threats)
            {
                await secChain.ReportHostScanThreatAsync(threat.Path, threat.Reason, threat.Kind, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SecChain host-scan threat reporting failed ({Count} threats)", threats.Count);
        }
    }

    /// <summary>
    /// Keeps the first record per path, compared case-insensitively; e.g. /tmp/a.sh from the
    /// malware pass and /TMP/a.sh from the virus pass leave only the malware record.
    /// </summary>
    private static List<HostScanThreatRecord> DedupeThreats(IEnumerable<HostScanThreatRecord> threats)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<HostScanThreatRecord>();
        foreach (var threat in threats)
        {
            if (seen.Add(threat.Path))
            {
                list.Add(threat);
            }
        }

        return list;
    }

    /// <summary>
    /// Builds the failed result used for both permission and IO errors from the store; a non-blank
    /// detail is appended in parentheses after the fixed hint.
    /// </summary>
    private static HostScanActionResultDto PermissionDeniedResult(string? detail = null)
    {
        var hint =
            "Host Scan queue directory is not writable by the Web UI (www-data). " +
            "Fix: sudo chown root:www-data /var/lib/talrezo /var/lib/talrezo/host-scan && " +
            "sudo chmod 750 /var/lib/talrezo && sudo chmod 775 /var/lib/talrezo/host-scan";
        if (!string.IsNullOrWhiteSpace(detail))
        {
            hint = $"{hint} ({detail})";
        }

        return new HostScanActionResultDto(false, null, hint, null);
    }

    /// <summary>
    /// Trims and lower-cases, so " Full " becomes "full"; null, blank or any other value gives
    /// null, which callers either reject or replace with full.
    /// </summary>
    private static string? NormalizeScanMode(string? mode)
    {
        return (mode ?? "").Trim().ToLowerInvariant() switch
        {
            "malware" => "malware",
            "virus" => "virus",
            "full" => "full",
            _ => null
        };
    }

    /// <summary>
    /// Reads the job and cancel flag live rather than from the document. Phase reads queued
    /// whenever a job exists and nothing is running, whatever the stored phase says. Threats are
    /// filtered again against the ignore list, and ThreatsFound is recomputed from that filtered
    /// list, so it can be lower than the stored count.
    /// </summary>
    private HostScanStatusDto ToStatusDto(HostScanStatusDocument doc)
    {
        var job = _state.ReadJob();
        var queuedRun = job is not null && !doc.Running;
        var cancelReq = _state.IsCancelRequested();
        var phase = queuedRun ? "queued" : doc.Phase;
        var threats = (doc.Threats ?? new List<HostScanThreatRecord>())
            .Where(t => !_ignore.IsIgnored(t.Path))
            .Select(t => new HostScanThreatDto(t.Path, t.Reason, t.Kind))
            .ToList();

        return new HostScanStatusDto(
            Running: doc.Running,
            Phase: phase,
            Percent: doc.Percent,
            Headline: doc.Headline,
            CurrentItem: doc.CurrentItem,
            ThreatsFound: threats.Count,
            Threats: threats,
            Engine: doc.Engine,
            Version: doc.Version,
            SignatureCount: doc.SignatureCount,
            LastError: doc.LastError,
            UpdatedUtc: doc.UpdatedUtc,
            LastCompletedUtc: doc.LastCompletedUtc,
            Queued: queuedRun,
            JobType: job?.Type,
            JobMode: job?.Mode,
            JobRequestedUtc: job?.RequestedUtc,
            CancelRequested: cancelReq);
    }
}
