/*
 * Checks a central release feed for a newer package and, when asked, verifies, downloads and
 * installs it with dpkg. CheckAndApplyAsync drives the flow. It reads the installed version,
 * resolves an API key from settings or options, fetches the latest release and sends a heartbeat,
 * then compares versions. Next it verifies the release signature, takes a file lock, downloads
 * into the cache directory, checks the SHA-256 and installs. A pid file written under the lock
 * lets a later run tell a live updater from a stale lock, and failures are reported through
 * PackageUpdateResult rather than thrown.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;
using TalreZo.Shared.Security;

namespace TalreZo.Shared.Services;

/// <summary>
/// Ok is false for any failure; LatestVersion is null when no release could be read, otherwise it
/// holds the normalized latest version.
/// </summary>
public sealed record PackageUpdateResult(bool Ok, string Message, string CurrentVersion, string? LatestVersion);

public sealed class PackageUpdateService : IPackageUpdateService
{
    /// <summary>
    /// TryClearStaleLock reads PidPath to decide whether the lock at LockPath can be reclaimed.
    /// </summary>
    public const string LockPath = "/var/lib/talrezo/update.lock";
    public const string PidPath = "/var/lib/talrezo/update.pid";
    public const string CacheDir = "/var/cache/talrezo";
    public const string VersionFile = "/opt/talrezo/VERSION";

    private readonly IGarneTraOwnerClient _ownerClient;
    private readonly ICentralTalreZoClient _central;
    private readonly ISettingsService _settings;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<PackageUpdateService> _logger;

    public PackageUpdateService(
        IGarneTraOwnerClient ownerClient,
        ICentralTalreZoClient central,
        ISettingsService settings,
        IOptions<TalreZoOptions> options,
        IHttpClientFactory httpFactory,
        ILogger<PackageUpdateService> logger)
    {
        _ownerClient = ownerClient;
        _central = central;
        _settings = settings;
        _options = options;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    /// <summary>
    /// Installed package version — VERSION file, dpkg-query fallback (never throws).
    /// </summary>
    public string GetInstalledVersion()
    {
        try
        {
            // The VERSION file wins when its first line is non-blank; NormalizeVersion drops any
            // suffix after the first dash.
            if (File.Exists(VersionFile))
            {
                var line = File.ReadLines(VersionFile).FirstOrDefault()?.Trim();
                if (!string.IsNullOrWhiteSpace(line))
                    return NormalizeVersion(line);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read VERSION file");
        }

        try
        {
            // The fallback asks dpkg for the installed package version; when both sources fail the
            // result is "0.0.0", so any release with a nonzero part counts as newer.
            var psi = new ProcessStartInfo
            {
                FileName = "dpkg-query",
                ArgumentList = { "-W", "-f=${Version}", "talrezo" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            if (p is null)
                return "0.0.0";
            var outText = p.StandardOutput.ReadToEnd().Trim();
            // Output is read to the end before waiting, then the process gets up to 10 seconds to
            // exit.
            p.WaitForExit(10_000);
            if (p.ExitCode == 0 && !string.IsNullOrWhiteSpace(outText))
                return NormalizeVersion(outText);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "dpkg-query version failed");
        }

        return "0.0.0";
    }

    public async Task<PackageUpdateResult> CheckAndApplyAsync(bool apply, CancellationToken ct = default)
    {
        var current = GetInstalledVersion();
        var apiKey = await ResolveApiKeyAsync(ct);
        if (string.IsNullOrWhiteSpace(apiKey))
            return new PackageUpdateResult(false, "No API key configured — cannot check for updates.", current, null);

        var latest = await _ownerClient.GetLatestReleaseAsync(apiKey, ct);
        // The heartbeat goes out on every check that has a key, reporting the current version
        // before the release result is examined.
        await _central.HeartbeatAsync("updater", current, ct);

        if (!latest.Ok || string.IsNullOrWhiteSpace(latest.Version))
            return new PackageUpdateResult(false, latest.Message ?? "No release published.", current, null);

        var latestVer = NormalizeVersion(latest.Version);
        // Example: latest "1.4.0" against current "1.3.9" compares 4 to 3 in the second part, so
        // an update is available; equal or older releases report up to date.
        if (CompareVersions(latestVer, current) <= 0)
            return new PackageUpdateResult(true, "Up to date.", current, latestVer);

        if (!apply)
            return new PackageUpdateResult(true, "Update available: " + latestVer, current, latestVer);

        // Applying requires all three of url, sha256 and signature; a check-only call returns
        // before this point.
        if (string.IsNullOrWhiteSpace(latest.Url) || string.IsNullOrWhiteSpace(latest.Sha256) || string.IsNullOrWhiteSpace(latest.Signature))
            return new PackageUpdateResult(false, "Release metadata incomplete (url/sha256/signature).", current, latestVer);

        // Verify against the bare release version from Owner (never the normalized local string).
        if (!ReleaseSignatureVerifier.Verify("talrezo", latest.Version, latest.Url, latest.Sha256, latest.Signature))
            return new PackageUpdateResult(false, "Release signature verification failed.", current, latestVer);

        Directory.CreateDirectory(CacheDir);
        Directory.CreateDirectory(Path.GetDirectoryName(LockPath)!);
        // The lock stream is disposed when the method returns, after the finally block has removed
        // the pid file.
        await using var lockStream = TryAcquireLock();
        if (lockStream is null)
            return new PackageUpdateResult(false, "Another update is already in progress.", current, latestVer);

        try
        {
            // A failure here is only logged; without a pid file, a later stale-lock check falls
            // back to the lock file's age.
            await File.WriteAllTextAsync(PidPath, Environment.ProcessId.ToString(), ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not write update pid file");
        }

        // The cache file name is a fixed prefix plus the normalized version and ".deb".
        var debFile = "talrezo_" + latestVer + ".deb";
        var debPath = Path.Combine(CacheDir, debFile);
        try
        {
            await DownloadAsync(latest.Url, debPath, ct);
            var expected = latest.Sha256.Trim();
            // The hash is taken from the file on disk after download, and the comparison ignores
            // case because the local hash is lowercase hex; a mismatching file is deleted.
            var actual = await Sha256HexFileAsync(debPath, ct);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(debPath);
                return new PackageUpdateResult(false, "Downloaded package sha256 mismatch.", current, latestVer);
            }

            var exit = await RunDpkgInstallAsync(debPath, ct);
            if (exit != 0)
            {
                // The updater timer is re-enabled after both failed and successful installs.
                EnsureUpdaterTimerEnabled();
                return new PackageUpdateResult(false, $"dpkg -i failed with exit {exit}.", current, latestVer);
            }

            EnsureUpdaterTimerEnabled();
            return new PackageUpdateResult(true, "Updated to " + latestVer + ".", current, latestVer);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Package update failed");
            // Exceptions from download, hashing or install become a failed result carrying the
            // exception message, and the pid file is still removed.
            return new PackageUpdateResult(false, "Update failed: " + ex.Message, current, latestVer);
        }
        finally
        {
            TryDelete(PidPath);
        }
    }

    private async Task<string?> ResolveApiKeyAsync(CancellationToken ct)
    {
        // A stored "CentralApiKey" setting takes precedence; a blank one falls back to
        // CentralApi.ApiKey from options, and the result is trimmed or null.
        var key = await _settings.GetAsync("CentralApiKey", ct);
        if (string.IsNullOrWhiteSpace(key))
            key = _options.Value.CentralApi.ApiKey;
        return string.IsNullOrWhiteSpace(key) ? null : key.Trim();
    }

    private async Task DownloadAsync(string url, string destPath, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient("PackageUpdateService");
        // Uses a ten-minute timeout, and headers-first reading streams the body to disk instead of
        // buffering it in memory.
        client.Timeout = TimeSpan.FromMinutes(10);
        using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        await using var input = await resp.Content.ReadAsStreamAsync(ct);
        // File.Create overwrites any earlier download with the same name.
        await using var output = File.Create(destPath);
        await input.CopyToAsync(output, ct);
    }

    private static async Task<string> Sha256HexFileAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private async Task<int> RunDpkgInstallAsync(string debPath, CancellationToken ct)
    {
        // Run from a transient unit so a timer-driven update can replace /opt/talrezo/package
        // even when this process lives under talrezo-updater.service cgroup.
        if (File.Exists("/usr/bin/systemd-run"))
        {
            // A UTC timestamp suffix in yyyyMMddHHmmss form gives each run its own unit name.
            var unit = "talrezo-dpkg-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            var psi = new ProcessStartInfo
            {
                FileName = "systemd-run",
                ArgumentList =
                {
                    "--wait",
                    "--collect",
                    "--unit=" + unit,
                    "--property=Type=oneshot",
                    "/usr/bin/dpkg", "-i", debPath,
                },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            // With --wait, systemd-run returns the unit's exit status, and --collect unloads the
            // unit afterwards even if it failed.
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start systemd-run.");
            // Output is captured so it can be logged when the exit code is nonzero.
            var stdout = await p.StandardOutput.ReadToEndAsync(ct);
            var stderr = await p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            if (p.ExitCode != 0)
                _logger.LogWarning("systemd-run dpkg -i failed: {Stdout} {Stderr}", stdout, stderr);
            return p.ExitCode;
        }

        // Without systemd-run, dpkg runs directly as a child of this process.
        var psiDirect = new ProcessStartInfo
        {
            FileName = "dpkg",
            ArgumentList = { "-i", debPath },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        using var proc = Process.Start(psiDirect) ?? throw new InvalidOperationException("Failed to start dpkg.");
        var outDirect = await proc.StandardOutput.ReadToEndAsync(ct);
        var errDirect = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0)
            _logger.LogWarning("dpkg -i failed: {Stdout} {Stderr}", outDirect, errDirect);
        return proc.ExitCode;
    }

    private void EnsureUpdaterTimerEnabled()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "systemctl",
                ArgumentList = { "enable", "--now", "talrezo-updater.timer" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            // Waits up to 15 seconds; the exit code is not checked, and any exception only
            // produces a debug log.
            p?.WaitForExit(15_000);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not re-enable talrezo-updater.timer");
        }
    }

    private FileStream? TryAcquireLock()
    {
        // Makes at most two attempts: after the first failure the lock may be reclaimed as stale
        // and retried, while any other sharing failure returns null.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // FileShare.None makes this open fail with IOException while another process holds
                // the stream, so the open stream serves as the lock. Its write time is set at once, so
                // a held lock without a pid file never looks stale.
                var stream = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                File.SetLastWriteTimeUtc(LockPath, DateTime.UtcNow);
                return stream;
            }
            catch (IOException) when (attempt == 0 && TryClearStaleLock())
            {
                // Retry once after reclaiming a lock left behind by a crashed/timed-out worker.
            }
            catch (IOException)
            {
                return null;
            }
        }

        return null;
    }

    private bool TryClearStaleLock()
    {
        try
        {
            // With a pid file, the lock is kept only while that pid is a running process; a
            // missing process throws ArgumentException and counts as stale.
            if (File.Exists(PidPath))
            {
                var pidText = File.ReadAllText(PidPath).Trim();
                if (int.TryParse(pidText, out var pid) && pid > 0)
                {
                    try
                    {
                        var proc = Process.GetProcessById(pid);
                        if (!proc.HasExited)
                        {
                            _logger.LogInformation("Update lock held by live pid {Pid}", pid);
                            return false;
                        }
                    }
                    catch (ArgumentException)
                    {
                        // No such process — stale.
                    }
                }
            }
            else
            {
                var info = new FileInfo(LockPath);
                // With no pid file, a lock file written within the last 30 minutes is left alone,
                // and older ones are reclaimed.
                if (info.Exists && DateTime.UtcNow - info.LastWriteTimeUtc < TimeSpan.FromMinutes(30))
                {
                    _logger.LogInformation("Update lock present without pid and still recent; not reclaiming");
                    return false;
                }
            }

            // Deleting both files lets the caller's retry create a fresh lock.
            TryDelete(LockPath);
            TryDelete(PidPath);
            _logger.LogWarning("Cleared stale update lock");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Stale lock reclaim failed");
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    public static string NormalizeVersion(string raw)
    {
        var s = raw.Trim();
        // Everything from the first dash on is dropped, so "2.1.0-3" becomes "2.1.0"; a leading
        // dash at index 0 leaves the string as is.
        var dash = s.IndexOf('-');
        if (dash > 0)
            s = s[..dash];
        return s;
    }

    /// <summary>
    /// Missing parts count as zero, so "1.2" equals "1.2.0", and the sign of the result follows
    /// CompareTo; "1.10" against "1.9" compares 10 to 9 and is positive.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        var pa = ParseParts(a);
        var pb = ParseParts(b);
        var max = Math.Max(pa.Length, pb.Length);
        for (var i = 0; i < max; i++)
        {
            var va = i < pa.Length ? pa[i] : 0;
            var vb = i < pb.Length ? pb[i] : 0;
            if (va != vb)
                return va.CompareTo(vb);
        }

        return 0;
    }

    private static int[] ParseParts(string v)
    {
        // Each dot-separated part keeps only its leading digits, so "3rc1" reads as 3, and a part
        // with no leading digits, such as "rc", reads as 0.
        return v.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(new string(p.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
    }
}
