/*
 * Decides whether one file matches a threat rule and, if so, returns a hit naming the rule with a
 * kind of virus or malware. ScanFileAsync runs its checks in a fixed order and stops at the first
 * match. First come the ignore list, compiled filename patterns, a double-extension check and a
 * risky-extension check. Then come byte signatures on the file header, text patterns on a content
 * sample, an entropy test for executables in download and temp folders, and finally a SHA-256
 * lookup. The mode argument limits which signature kinds may match.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services.HostScan;

public sealed class HostScanEngine : IHostScanEngine
{
    /// <summary>
    /// Extensions treated as runnable; a file with one is flagged only when it also sits in a
    /// high-risk folder or is .exe, .scr or .pif.
    /// </summary>
    private static readonly HashSet<string> DangerousExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".scr", ".bat", ".cmd", ".com", ".pif", ".vbs", ".js", ".jar", ".msi", ".apk",
        ".app", ".deb", ".dmg", ".pkg", ".ps1", ".wsf", ".hta", ".cpl", ".inf",
    };

    /// <summary>
    /// Matches a document or media extension followed by an executable one, e.g. "invoice.pdf.exe";
    /// "report.exe" alone does not match. The one-second timeout bounds matching time.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex DoubleExt = new(
        @"\.(pdf|doc|docx|xls|xlsx|ppt|pptx|rtf|txt|jpg|jpeg|png|gif|bmp|zip|rar|7z|mp3|mp4|csv)\.(exe|scr|bat|cmd|com|pif|vbs|js|jar|msi|apk)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase |
        System.Text.RegularExpressions.RegexOptions.Compiled |
        System.Text.RegularExpressions.RegexOptions.CultureInvariant,
        TimeSpan.FromSeconds(1));

    private readonly IHostScanSignatures _signatures;
    private readonly IHostScanIgnore _ignore;
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<HostScanEngine> _logger;

    public HostScanEngine(
        IHostScanSignatures signatures,
        IHostScanIgnore ignore,
        IOptions<TalreZoOptions> options,
        ILogger<HostScanEngine> logger)
    {
        _signatures = signatures;
        _ignore = ignore;
        _options = options;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when the file is ignored, unreadable or matches nothing. The token is first
    /// checked just before the hash step.
    /// </summary>
    public async Task<HostScanFileHit?> ScanFileAsync(string filePath, string mode = "any",
        CancellationToken ct = default)
    {
        if (_ignore.IsIgnored(filePath))
            return null;

        var opts = _options.Value.HostScan;
        var name = System.IO.Path.GetFileName(filePath);
        // The lower-cased extension with its dot, or empty when the name has none, which is the
        // form the checks below compare against.
        var ext = System.IO.Path.GetExtension(name).ToLowerInvariant();
        var normalizedMode = NormalizeMode(mode);
        var db = _signatures.GetCompiled();

        // Rules are tried in store order and the first match wins; a pattern that times out is
        // logged and skipped rather than failing the scan.
        foreach (var (rx, sig) in db.FilenameRules)
        {
            if (!ModeAllows(sig.Kind, normalizedMode))
                continue;
            try
            {
                if (rx.IsMatch(name))
                    return Hit(filePath, sig.Name, sig.Kind);
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                _logger.LogDebug("Filename regex timeout on {File}", name);
            }
        }

        if (DoubleExt.IsMatch(name) && ModeAllows("malware", normalizedMode))
            return Hit(filePath, "Double extension disguise", "malware");

        if (DangerousExt.Contains(ext) && ModeAllows("malware", normalizedMode))
        {
            // Example: setup.msi in a Documents folder passes this check, the same file under
            // Downloads is flagged, and tool.exe is flagged anywhere.
            var highRisk = IsHighRiskPath(filePath) || ext is ".exe" or ".scr" or ".pif";
            if (highRisk)
                return Hit(filePath, $"Risky file type ({ext})", "malware");
        }

        // A null sample ends the scan with no hit, so missing, oversized, unscannable or
        // unopenable files also skip the hash check.
        var sample = ReadSamples(filePath, opts.ContentScanBytes, opts.MaxFileBytes);
        if (sample is null)
            return null;
        var (header, content) = sample.Value;

        foreach (var (pat, off, sig) in db.MagicRules)
        {
            if (!ModeAllows(sig.Kind, normalizedMode))
                continue;
            // A signature with an extension list applies only to files with one of those
            // extensions; an empty or missing list applies to all files.
            if (sig.Extensions is { Count: > 0 } exts
                && !exts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                continue;
            // The pattern must fit inside the header that was read, at most 4096 bytes. For
            // example, a 4-byte pattern at offset 2 needs a header of at least 6 bytes.
            if (header.Length < off + pat.Length)
                continue;
            if (header.AsSpan(off, pat.Length).SequenceEqual(pat))
                return Hit(filePath, sig.Name, sig.Kind);
        }

        string contentText;
        try
        {
            contentText = Encoding.UTF8.GetString(content);
        }
        catch
        {
            contentText = Encoding.Latin1.GetString(content);
        }

        foreach (var (rx, sig) in db.StringRules)
        {
            if (!ModeAllows(sig.Kind, normalizedMode))
                continue;
            // Unlike byte signatures, an empty string in the extension list makes the rule apply
            // to every file.
            if (sig.Extensions is { Count: > 0 } exts)
            {
                if (!exts.Contains("", StringComparer.Ordinal)
                    && !exts.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    continue;
            }

            try
            {
                if (rx.IsMatch(contentText))
                    return Hit(filePath, sig.Name, sig.Kind);
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                _logger.LogDebug("String regex timeout on {File}", name);
            }
        }

        // Entropy is tested only in modes that allow malware, for files in high-risk folders, and
        // for .exe, .dll, .scr or extensionless names.
        if (ModeAllows("malware", normalizedMode) && IsHighRiskPath(filePath)
            && ext is ".exe" or ".dll" or ".scr" or "")
        {
            // Samples shorter than EntropyMinBytes are skipped. At most the first 256 KiB is
            // measured, giving a score from 0 to 8 bits per byte that is compared with
            // EntropyThreshold.
            if (content.Length >= opts.EntropyMinBytes)
            {
                var slice = content.AsSpan(0, Math.Min(content.Length, 256 * 1024));
                if (ShannonEntropy(slice) >= opts.EntropyThreshold)
                    return Hit(filePath, "High-entropy packed executable", "malware");
            }
        }

        // The token is first observed here; all earlier checks run to completion.
        ct.ThrowIfCancellationRequested();
        try
        {
            var fi = new FileInfo(filePath);
            // Empty files and files over MaxFileBytes are not hashed; otherwise the whole file is
            // hashed, because its own length is passed as the limit.
            if (fi.Length > 0 && fi.Length <= opts.MaxFileBytes)
            {
                var h = await Sha256FileAsync(filePath, fi.Length, ct).ConfigureAwait(false);
                // The digest is lower-case hex, so the store's hash entries are looked up in that
                // form.
                if (h is not null && db.HashSet.TryGetValue(h, out var hashSig)
                    && ModeAllows(hashSig.Kind, normalizedMode))
                    return Hit(filePath, hashSig.Name, hashSig.Kind);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Hash check skipped for {Path}", filePath);
        }

        return null;
    }

    public HostScanEngineInfoDto GetEngineInfo()
    {
        var stats = _signatures.GetStats();
        // Healthy means at least one signature is loaded, whatever the version or date.
        return new HostScanEngineInfoDto(
            Engine: "GarraRio Shield Engine",
            EngineVersion: "1.0",
            SignatureCount: stats.SignatureCount,
            ThreatDbVersion: stats.Version,
            ThreatDbUpdatedAt: stats.UpdatedAt,
            DeepScanAvailable: stats.SignatureCount > 0);
    }

    /// <summary>
    /// Null or unknown modes fall back to "any"; e.g. " Virus " becomes "virus" and "spyware"
    /// becomes "any".
    /// </summary>
    private static string NormalizeMode(string mode)
    {
        var m = (mode ?? "any").Trim().ToLowerInvariant();
        return m is "virus" or "malware" or "full"
            ? m
            : "any";
    }

    /// <summary>
    /// Backslashes become slashes first, so Windows paths such as C:\Users\a\Downloads\x.exe match
    /// too. The temp checks are case-sensitive and cover /tmp and /var/tmp themselves or anything
    /// beneath them.
    /// </summary>
    internal static bool IsHighRiskPath(string filePath)
    {
        var p = filePath.Replace('\\', '/');
        if (p.Contains("/Downloads/", StringComparison.OrdinalIgnoreCase)
            || p.Contains("/downloads/", StringComparison.Ordinal))
            return true;
        if (p.StartsWith("/tmp/", StringComparison.Ordinal) || p.Equals("/tmp", StringComparison.Ordinal)
            || p.StartsWith("/var/tmp/", StringComparison.Ordinal) || p.Equals("/var/tmp", StringComparison.Ordinal))
            return true;
        return false;
    }

    /// <summary>
    /// Any kind other than virus, in any casing, is reported as malware.
    /// </summary>
    private static HostScanFileHit Hit(string path, string reason, string kind) =>
        new()
        {
            Path = path,
            Reason = reason,
            Kind = string.Equals(kind, "virus", StringComparison.OrdinalIgnoreCase) ? "virus" : "malware",
        };

    /// <summary>
    /// Counts each byte value in a stack buffer and sums -p·log2(p). For example, a buffer half
    /// 0x00 and half 0xFF scores 1.0, and an empty buffer scores 0.
    /// </summary>
    private static double ShannonEntropy(ReadOnlySpan<byte> buf)
    {
        if (buf.Length == 0)
            return 0;
        Span<int> counts = stackalloc int[256];
        counts.Clear();
        foreach (var b in buf)
            counts[b]++;
        double entropy = 0;
        double len = buf.Length;
        for (var i = 0; i < 256; i++)
        {
            if (counts[i] == 0)
                continue;
            var p = counts[i] / len;
            entropy -= p * Math.Log(p, 2);
        }

        return entropy;
    }

    /// <summary>
    /// Reads the header, up to 4096 bytes, and the content sample, up to contentMaxBytes, from the
    /// same stream. Each comes from a single Read call, and its array is shrunk to the bytes
    /// actually returned. Any failure is logged and yields null.
    /// </summary>
    private (byte[] Header, byte[] Content)? ReadSamples(string filePath, int contentMaxBytes, long maxFileBytes)
    {
        try
        {
            if (!HostScanPathSafety.MayBeScannable(filePath))
                return null;
            var fi = new FileInfo(filePath);
            if (!fi.Exists || fi.Length > maxFileBytes)
                return null;

            var headerLen = (int)Math.Min(4096, fi.Length);
            var contentLen = (int)Math.Min(contentMaxBytes, fi.Length);
            var header = new byte[headerLen];
            var content = new byte[contentLen];
            using var fs = HostScanPathSafety.TryOpenRead(filePath);
            if (fs is null)
                return null;
            var rh = fs.Read(header, 0, headerLen);
            if (rh < headerLen)
                Array.Resize(ref header, rh);

            // Rewinding makes the content sample start at byte 0 too, so it overlaps the header.
            fs.Position = 0;
            var rc = fs.Read(content, 0, contentLen);
            if (rc < contentLen)
                Array.Resize(ref content, rc);

            return (header, content);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not sample {Path}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Hashes at most maxBytes from the start in 80 KiB chunks, stopping early if the stream ends,
    /// and returns the lower-case hex SHA-256. Cancellation is rethrown; any other failure returns
    /// null.
    /// </summary>
    private static async Task<string?> Sha256FileAsync(string filePath, long maxBytes, CancellationToken ct)
    {
        try
        {
            if (!HostScanPathSafety.MayBeScannable(filePath))
                return null;
            var fi = new FileInfo(filePath);
            if (!fi.Exists || fi.Length < 0)
                return null;
            var toRead = Math.Min(fi.Length, maxBytes);
            var fs = HostScanPathSafety.TryOpenRead(filePath, TimeSpan.FromSeconds(1));
            if (fs is null)
                return null;
            // Taking ownership here disposes the stream when the method exits, including on error.
            await using var h = fs;

            using var sha = SHA256.Create();
            var buf = new byte[80 * 1024];
            long remaining = toRead;
            while (remaining > 0)
            {
                ct.ThrowIfCancellationRequested();
                var n = await h.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, remaining)), ct)
                    .ConfigureAwait(false);
                if (n <= 0)
                    break;
                sha.TransformBlock(buf, 0, n, null, 0);
                remaining -= n;
            }

            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// "any" and "full" allow every kind; "virus" and "malware" allow only signatures of the
    /// matching kind, ignoring case.
    /// </summary>
    private static bool ModeAllows(string signatureKind, string mode)
    {
        if (mode is "any" or "full")
            return true;
        return string.Equals(mode, signatureKind, StringComparison.OrdinalIgnoreCase);
    }
}
