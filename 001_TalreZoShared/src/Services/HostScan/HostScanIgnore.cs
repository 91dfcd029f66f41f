/*
 * The host-scan ignore list: full file paths, each with an optional reason, kept in ignored.json
 * in the cache directory.
 */
using System.Text.Json;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services.HostScan;

/// <summary>
/// Each call reads ignored.json afresh, so entries written by another process show up on the next
/// check. Add and Remove hold one lock around their read, change and write, which orders callers of
/// this instance only.
/// </summary>
public sealed class HostScanIgnore : IHostScanIgnore
{
    private readonly IOptions<TalreZoOptions> _options;
    private readonly object _gate = new();

    public HostScanIgnore(IOptions<TalreZoOptions> options) => _options = options;

    private string FilePath => Path.Combine(_options.Value.HostScan.CacheDirectory!, "ignored.json");

    public bool IsIgnored(string filePath)
    {
        // Trimming and making the path absolute lets a relative or padded path match its stored
        // form. The comparison is ordinal, so it is case-sensitive.
        var full = Normalize(filePath);
        return Load().Any(e => string.Equals(e.Path, full, StringComparison.Ordinal));
    }

    public IReadOnlyList<HostScanIgnoredEntry> List() => Load();

    public void Add(string filePath, string? reason = null)
    {
        lock (_gate)
        {
            var full = Normalize(filePath);
            var list = Load();
            // Dropping any earlier entry for the same path keeps one entry per path. Adding a path
            // again replaces its reason and AddedUtc.
            list.RemoveAll(e => string.Equals(e.Path, full, StringComparison.Ordinal));
            list.Add(new HostScanIgnoredEntry { Path = full, Reason = reason, AddedUtc = DateTime.UtcNow.ToString("O") });
            Save(list);
        }
    }

    public bool Remove(string filePath)
    {
        lock (_gate)
        {
            var full = Normalize(filePath);
            var list = Load();
            // When RemoveAll removes nothing the path was not listed, so the file is left
            // unwritten and false is returned.
            if (list.RemoveAll(e => string.Equals(e.Path, full, StringComparison.Ordinal)) == 0)
                return false;
            Save(list);
            return true;
        }
    }

    private static string Normalize(string filePath) => Path.GetFullPath(filePath.Trim());

    private List<HostScanIgnoredEntry> Load()
    {
        try
        {
            // A missing file, or one holding JSON null, gives an empty list. Unparsable JSON also
            // gives an empty list, so the next Add writes a new file over it.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<List<HostScanIgnoredEntry>>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private void Save(List<HostScanIgnoredEntry> list)
    {
        // This creates the cache directory the first time anything is saved.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
    }
}
