/*
 * Keeps the host-scan job, cancel flag, live status and last result as small JSON files in the
 * cache directory, so the web UI, the API and the daemon share them. A job is enqueued by creating
 * job.json exclusively, so only one job waits at a time.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services.HostScan;

/// <summary>
/// All state lives in files rather than in memory, so every read picks up what other processes last
/// wrote. The directory is created on demand by every write.
/// </summary>
public sealed class HostScanStateStore : IHostScanStateStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly IOptions<TalreZoOptions> _options;

    public HostScanStateStore(IOptions<TalreZoOptions> options) => _options = options;

    private string Dir => _options.Value.HostScan.CacheDirectory!;
    private string JobPath => Path.Combine(Dir, "job.json");
    private string CancelPath => Path.Combine(Dir, "cancel.flag");
    private string StatusPath => Path.Combine(Dir, "status.json");
    private string LastResultPath => Path.Combine(Dir, "last-result.json");

    public void EnsureDirectories() => Directory.CreateDirectory(Dir);

    public HostScanJobDocument? ReadJob() => Read<HostScanJobDocument>(JobPath);

    public void WriteJob(HostScanJobDocument job) => Write(JobPath, job);

    public bool TryEnqueueJob(HostScanJobDocument job)
    {
        EnsureDirectories();
        try
        {
            // FileMode.CreateNew fails when job.json already exists. The check and the create are
            // then one step, so of two callers enqueuing at once only one succeeds.
            using var fs = new FileStream(JobPath, FileMode.CreateNew, FileAccess.Write);
            JsonSerializer.Serialize(fs, job, JsonOpts);
            return true;
        }
        catch (IOException) when (File.Exists(JobPath))
        {
            // False is returned only when the failure came with job.json present. Other I/O errors
            // propagate.
            return false;
        }
    }

    public bool ClearJob()
    {
        try
        {
            // File.Delete does not throw for a missing file, so this also returns true when no job
            // was queued.
            File.Delete(JobPath);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }

    public bool ClearJobIfId(string? jobId)
    {
        var job = ReadJob();
        if (job is null || !string.Equals(job.Id, jobId, StringComparison.Ordinal))
            return false;
        // The job is cleared only when its id matches. A job queued later under a different id is
        // left in place.
        return ClearJob();
    }

    public bool HasPendingJob() => File.Exists(JobPath);

    public void RequestCancel()
    {
        EnsureDirectories();
        // The file's presence is the signal that IsCancelRequested checks. The timestamp written
        // into it is not read here.
        File.WriteAllText(CancelPath, DateTime.UtcNow.ToString("O"));
    }

    public bool IsCancelRequested() => File.Exists(CancelPath);

    public void ClearCancel()
    {
        if (File.Exists(CancelPath))
            File.Delete(CancelPath);
    }

    public HostScanStatusDocument ReadStatus() => Read<HostScanStatusDocument>(StatusPath) ?? new HostScanStatusDocument();

    public void WriteStatus(HostScanStatusDocument status)
    {
        // Each status write stamps UpdatedUtc, so readers can see how fresh it is.
        status.UpdatedUtc = DateTime.UtcNow.ToString("O");
        Write(StatusPath, status);
    }

    public HostScanStatusDocument ReadLastResult() => Read<HostScanStatusDocument>(LastResultPath) ?? new HostScanStatusDocument();

    public void WriteLastResult(HostScanStatusDocument result) => Write(LastResultPath, result);

    private static T? Read<T>(string path) where T : class
    {
        try
        {
            // A missing, unreadable or corrupt file gives null. ReadStatus and ReadLastResult then
            // return a new document whose Phase is "idle".
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOpts) : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            return null;
        }
    }

    private void Write<T>(string path, T value)
    {
        EnsureDirectories();
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, JsonOpts));
        // The document is written to a .tmp file and renamed over the target. Readers in other
        // processes then see either the old file or the new one whole, never a half-written file.
        File.Move(tmp, path, overwrite: true);
    }
}
