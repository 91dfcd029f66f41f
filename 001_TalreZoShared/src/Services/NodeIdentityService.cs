/*
 * Gives the host a node id that survives restarts by storing it in a file, and reports the machine
 * hostname. GetOrCreateNodeId caches its first result in memory under a lock. It prefers an id
 * already in the file, then persisting a UUID from options, then persisting a freshly generated
 * UUID, and only as a last resort uses the configured value without persisting it. Writes use
 * create-new semantics, so concurrent processes converge on whichever id reaches the file first.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services;

public sealed class NodeIdentityService : INodeIdentityService
{
    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<NodeIdentityService> _logger;

    /// <summary>Durable per-host identifier.</summary>
    public const string NodeIdFilePath = "/var/lib/talrezo/node-id";

    /// <summary>
    /// Guards _cached so concurrent callers in this process run the lookup-and-create sequence once
    /// and share one id.
    /// </summary>
    private readonly object _gate = new();
    private string? _cached;

    public NodeIdentityService(IOptions<TalreZoOptions> options, ILogger<NodeIdentityService> logger)
    {
        _options = options;
        _logger = logger;
    }

    public string GetHostname()
    {
        try
        {
            var name = Environment.MachineName?.Trim();
            // Names longer than 255 characters are cut to 255; a blank name or a failing lookup
            // yields "unknown".
            if (!string.IsNullOrWhiteSpace(name))
                return name.Length <= 255 ? name : name[..255];
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "MachineName unavailable");
        }

        return "unknown";
    }

    /// <inheritdoc />
    public string GetOrCreateNodeId()
    {
        lock (_gate)
        {
            // Once set, the cached id is returned without reading the file again, even if the file
            // later changes.
            if (!string.IsNullOrWhiteSpace(_cached))
                return _cached!;

            var fromFile = TryReadFile(NodeIdFilePath);
            if (IsUsableId(fromFile))
            {
                _cached = Normalize(fromFile!);
                return _cached;
            }

            var configured = _options.Value.NodeId?.Trim();
            // Keep UUID format inside the file for legacy config values. If no id can be persisted to the
            // canonical root path (dev/test), fall back to the configured id.
            if (IsUuid(configured) && TryCreateOrRead(NodeIdFilePath, configured!, out var saved))
            {
                _cached = saved;
                return _cached;
            }

            // Reached when the file holds nothing usable and either no UUID is configured or
            // persisting it failed; the new id is in lowercase hyphenated "D" form.
            var fresh = Guid.NewGuid().ToString("D");
            if (TryCreateOrRead(NodeIdFilePath, fresh, out var persisted))
            {
                _cached = persisted;
                return _cached;
            }

            // A non-UUID configured value such as "host-abc12" qualifies here if it is usable, but
            // it is never written to disk.
            if (IsUsableId(configured))
            {
                _cached = Normalize(configured!);
                _logger.LogWarning(
                    "Could not persist node id file; using configured NodeId {NodeId}",
                    _cached);
                return _cached;
            }

            throw new InvalidOperationException(
                $"Unable to obtain a durable NodeId (failed to create or read {NodeIdFilePath}).");
        }
    }

    private static string Normalize(string value)
    {
        var trimmed = value.Trim();
        // Only UUID-shaped values are lowercased; other ids keep their case as written.
        return IsUuid(trimmed) ? trimmed.ToLowerInvariant() : trimmed;
    }

    private static readonly Regex UuidLike = new(
        "^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}$",
        RegexOptions.Compiled);

    private static bool IsUuid(string? value)
        => !string.IsNullOrWhiteSpace(value) && UuidLike.IsMatch(value.Trim());

    private static bool IsUsableId(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var v = value.Trim();
        // Usable ids are 8 to 64 characters after trimming and contain no slash, backslash or
        // space; no other format is required.
        if (v.Length is < 8 or > 64)
            return false;
        if (v.Contains('/') || v.Contains('\\') || v.Contains(' '))
            return false;
        return true;
    }

    private string? TryReadFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;

            // Only the trimmed first line counts; an empty or missing file, or any read error,
            // gives null.
            var line = File.ReadLines(path).FirstOrDefault()?.Trim();
            return string.IsNullOrWhiteSpace(line) ? null : line;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read node id file {Path}", path);
            return null;
        }
    }

    /// <summary>
    /// Creates the file if missing; otherwise reads an existing usable id.
    /// </summary>
    private bool TryCreateOrRead(string path, string candidateCanonical, out string nodeId)
    {
        nodeId = "";
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            var canonical = Normalize(candidateCanonical);

            try
            {
                // CreateNew throws IOException if the file already exists, which is how a
                // concurrent creator is detected.
                using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var sw = new StreamWriter(fs))
                {
                    // Canonical lowercase UUID.
                    sw.Write(canonical);
                    sw.Write('\n');
                    sw.Flush();
                }
            }
            catch (IOException)
            {
                // Another process won the creation race — read it back.
                var raced = TryReadFile(path);
                if (!IsUsableId(raced))
                    return false;
                nodeId = Normalize(raced!);
                return true;
            }

            // Restricts the new file to owner read/write plus group read.
            if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead);

            nodeId = canonical;
            return true;
        }
        catch (Exception ex)
        {
            // Failures in directory creation, writing or setting permissions land here; a usable
            // id already in the file is still accepted.
            _logger.LogWarning(ex, "Could not persist node id to {Path}", path);
            var existing = TryReadFile(path);
            if (IsUsableId(existing))
            {
                nodeId = Normalize(existing!);
                return true;
            }
            return false;
        }
    }
}
