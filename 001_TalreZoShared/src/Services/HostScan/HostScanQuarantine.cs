/*
 * Quarantine for flagged files. A file is moved into the quarantine directory as <id>.bin, with
 * <id>.json beside it holding the original path, reason and kind, and its permissions are cleared.
 * Restore moves it back (never over an existing file or into a forbidden system path); Delete
 * removes both files.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services.HostScan;

/// <summary>
/// Entries are found by listing the *.json metadata files, and each one records where its .bin file
/// lives. Restore and Delete act on an id only after it passes IsValidQuarantineId.
/// </summary>
public sealed class HostScanQuarantine : IHostScanQuarantine
{
    /// <summary>
    /// Ids must be 32 lowercase hex characters, which is the form Guid "N" produces. An id cannot
    /// then hold a separator or "..", so the paths built from it stay inside the quarantine
    /// directory.
    /// </summary>
    private static readonly Regex IdPattern = new("^[0-9a-f]{32}$", RegexOptions.CultureInvariant);

    /// <summary>Virtual and runtime file systems that are never walked or restored into.</summary>
    private static readonly string[] ForbiddenRoots = { "/proc", "/sys", "/dev", "/run" };

    private readonly IOptions<TalreZoOptions> _options;

    public HostScanQuarantine(IOptions<TalreZoOptions> options) => _options = options;

    private string Dir => _options.Value.HostScan.QuarantineDirectory!;

    public static bool IsValidQuarantineId(string? id) => id is not null && IdPattern.IsMatch(id);

    public static bool IsForbiddenScanOrRestorePath(string path)
    {
        // Trailing slashes are trimmed, then the path must equal a root or start with the root
        // plus "/". For example, "/proc" and "/proc/1/maps" are forbidden, but "/processes/x" is
        // not.
        var full = Path.GetFullPath(path).TrimEnd('/');
        return ForbiddenRoots.Any(r => full == r || full.StartsWith(r + "/", StringComparison.Ordinal));
    }

    public IReadOnlyList<HostScanQuarantineEntryDto> List()
    {
        if (!Directory.Exists(Dir))
            return Array.Empty<HostScanQuarantineEntryDto>();
        // Metadata that cannot be read is dropped. The "O" UTC timestamps all have the same
        // layout, so sorting them as ordinal strings lists the newest entries first.
        return Directory.EnumerateFiles(Dir, "*.json")
            .Select(ReadMeta)
            .Where(e => e is not null)
            .Select(e => e!)
            .OrderByDescending(e => e.QuarantinedAt, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Count reads and parses every metadata file through List.
    /// </summary>
    public int Count() => List().Count;

    public HostScanQuarantineEntryDto QuarantineFile(string filePath, string reason, string kind)
    {
        var original = Path.GetFullPath(filePath);
        if (!File.Exists(original))
            throw new FileNotFoundException("File to quarantine not found.", original);
        Directory.CreateDirectory(Dir);
        var id = Guid.NewGuid().ToString("N");
        var stored = Path.Combine(Dir, id + ".bin");
        File.Move(original, stored);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(stored, UnixFileMode.None);
        var entry = new HostScanQuarantineEntryDto(id, original, stored, reason, kind, DateTime.UtcNow.ToString("O"));
        // The metadata is written after the move and records both the original path and the stored
        // path.
        File.WriteAllText(Path.Combine(Dir, id + ".json"), JsonSerializer.Serialize(entry));
        return entry;
    }

    public HostScanActionResultDto Restore(string id)
    {
        if (!IsValidQuarantineId(id))
            return new HostScanActionResultDto(false, null, "Invalid quarantine id.");
        var entry = ReadMeta(Path.Combine(Dir, id + ".json"));
        // An entry can be restored only when both its metadata and its stored file exist.
        if (entry is null || !File.Exists(entry.QuarantinePath))
            return new HostScanActionResultDto(false, null, "Quarantine entry not found.");
        if (IsForbiddenScanOrRestorePath(entry.OriginalPath))
            return new HostScanActionResultDto(false, null, "Restore path is not allowed.");
        // Restore never overwrites an existing file. The caller gets an error instead.
        if (File.Exists(entry.OriginalPath))
            return new HostScanActionResultDto(false, null, "A file already exists at the original path.");

        Directory.CreateDirectory(Path.GetDirectoryName(entry.OriginalPath)!);
        File.Move(entry.QuarantinePath, entry.OriginalPath);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(entry.OriginalPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        // The metadata is deleted only after the move succeeds. If the move throws, the entry
        // stays listed.
        File.Delete(Path.Combine(Dir, id + ".json"));
        return new HostScanActionResultDto(true, "Restored.", null, entry.OriginalPath);
    }

    public (bool Ok, int Restored, IReadOnlyList<(string Id, string Error)> Failed) RestoreAll()
    {
        var failed = new List<(string Id, string Error)>();
        var restored = 0;
        foreach (var entry in List())
        {
            // Each entry is restored on its own, and failures are collected with their error text.
            // Ok is true only when none failed, so an empty quarantine gives (true, 0, empty).
            var result = Restore(entry.Id);
            if (result.Ok)
                restored++;
            else
                failed.Add((entry.Id, result.Error ?? "Restore failed."));
        }

        return (failed.Count == 0, restored, failed);
    }

    public bool Delete(string id)
    {
        if (!IsValidQuarantineId(id))
            return false;
        var meta = Path.Combine(Dir, id + ".json");
        var bin = Path.Combine(Dir, id + ".bin");
        // False is returned only when both files are missing. File.Delete does nothing for a
        // missing file, so if one half is missing the other is still removed.
        if (!File.Exists(meta) && !File.Exists(bin))
            return false;
        File.Delete(bin);
        File.Delete(meta);
        return true;
    }

    private static HostScanQuarantineEntryDto? ReadMeta(string path)
    {
        try
        {
            // A missing file or invalid JSON gives null.
            return File.Exists(path) ? JsonSerializer.Deserialize<HostScanQuarantineEntryDto>(File.ReadAllText(path)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
