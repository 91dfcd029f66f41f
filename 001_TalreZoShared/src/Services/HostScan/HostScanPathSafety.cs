/*
 * Checks that keep the host scan to ordinary files: links, devices, pipes and sockets are left
 * alone, and a file is opened for reading with a time limit so a stuck mount cannot hang a scan.
 */
namespace TalreZo.Shared.Services.HostScan;

public static class HostScanPathSafety
{
    public static bool MayBeScannable(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.LinkTarget is not null)
                return false;
            if ((fi.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Device | FileAttributes.Directory)) != 0)
                return false;
            return !HostScanQuarantine.IsForbiddenScanOrRestorePath(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Returns null when the file cannot be opened within the timeout (default 5 s).</summary>
    public static FileStream? TryOpenRead(string path, TimeSpan? timeout = null)
    {
        var open = Task.Run(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        try
        {
            if (open.Wait(timeout ?? TimeSpan.FromSeconds(5)))
                return open.Result;
        }
        catch (AggregateException)
        {
            return null;
        }

        open.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        return null;
    }

    /// <summary>Skips names that are empty, or the scanner's own temporary files.</summary>
    public static bool ShouldSkipByFileName(string name) =>
        string.IsNullOrEmpty(name) || name.EndsWith(".tmp", StringComparison.Ordinal);
}
