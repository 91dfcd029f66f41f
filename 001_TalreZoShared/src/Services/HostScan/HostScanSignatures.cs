/*
 * The threat signature store. It loads the user database (downloaded definitions) from the cache
 * directory, or the small bundled database when none is there, normalizes it and compiles its
 * signatures for the engine. Reload re-reads the file; GetCompiled and GetStats read the last load,
 * loading again when the file's last-write time (or its presence) has changed since, because
 * `talrezo hostscan process` refreshes it from another process.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Options;

namespace TalreZo.Shared.Services.HostScan;

public sealed class HostScanSignatures : IHostScanSignatures
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    private static readonly string[] Types = { "filename", "magic", "string", "hash" };

    private readonly IOptions<TalreZoOptions> _options;
    private readonly ILogger<HostScanSignatures> _logger;
    private (CompiledThreatDb Db, HostScanSignatureStats Stats)? _loaded;
    private DateTime _loadedWriteTime;

    public HostScanSignatures(IOptions<TalreZoOptions> options, ILogger<HostScanSignatures> logger)
    {
        _options = options;
        _logger = logger;
    }

    public CompiledThreatDb GetCompiled() => Current().Db;

    public HostScanSignatureStats GetStats() => Current().Stats;

    // A missing file gives the same fixed time (1601-01-01), so presence changes are seen too.
    private (CompiledThreatDb Db, HostScanSignatureStats Stats) Current() =>
        _loaded is { } loaded && File.GetLastWriteTimeUtc(GetUserDbPath()) == _loadedWriteTime ? loaded : (_loaded = Load()).Value;

    public void Reload() => _loaded = Load();

    public string GetUserDbPath()
    {
        var o = _options.Value.HostScan;
        return Path.Combine(o.CacheDirectory!, o.UserDbFileName!);
    }

    public string ResolveThreatDefinitionsUrl() => (_options.Value.HostScan.ThreatDefinitionsUrl ?? "").Trim();

    /// <summary>
    /// Drops signatures with no name, an unknown type, an empty pattern or a pattern that does not
    /// compile; kinds other than virus become malware. Returns null when nothing valid is left.
    /// </summary>
    public static ThreatDbDocument? NormalizeDb(ThreatDbDocument? doc)
    {
        if (doc?.Signatures is null)
            return null;
        var kept = new List<ThreatDbSignature>();
        foreach (var s in doc.Signatures)
        {
            if (s is null || string.IsNullOrWhiteSpace(s.Name) || string.IsNullOrWhiteSpace(s.Pattern))
                continue;
            s.Type = (s.Type ?? "").Trim().ToLowerInvariant();
            if (!Types.Contains(s.Type) || s.Offset < 0)
                continue;
            s.Kind = string.Equals(s.Kind?.Trim(), "virus", StringComparison.OrdinalIgnoreCase) ? "virus" : "malware";
            s.Pattern = s.Type is "hash" or "magic" ? s.Pattern.Trim().Replace(" ", "").ToLowerInvariant() : s.Pattern;
            try
            {
                _ = s.Type switch
                {
                    "hash" => s.Pattern.Length == 64 ? Convert.FromHexString(s.Pattern) : throw new FormatException(),
                    "magic" => Convert.FromHexString(s.Pattern),
                    _ => (object)new Regex(s.Pattern),
                };
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                continue;
            }

            kept.Add(s);
        }

        if (kept.Count == 0)
            return null;
        doc.Signatures = kept;
        doc.Version ??= "";
        doc.UpdatedAt ??= "";
        return doc;
    }

    public static string SerializeDb(ThreatDbDocument doc) => JsonSerializer.Serialize(doc, JsonOpts);

    private (CompiledThreatDb, HostScanSignatureStats) Load()
    {
        ThreatDbDocument? doc = null;
        var path = GetUserDbPath();
        _loadedWriteTime = File.GetLastWriteTimeUtc(path);
        try
        {
            if (File.Exists(path))
                doc = NormalizeDb(JsonSerializer.Deserialize<ThreatDbDocument>(File.ReadAllText(path), JsonOpts));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Threat database {Path} could not be read; using the bundled one.", path);
        }

        doc ??= Bundled();
        var db = new CompiledThreatDb();
        const RegexOptions rxOpts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        foreach (var s in doc.Signatures)
        {
            switch (s.Type)
            {
                case "filename":
                    db.FilenameRules.Add((new Regex(s.Pattern, rxOpts, TimeSpan.FromSeconds(1)), s));
                    break;
                case "string":
                    db.StringRules.Add((new Regex(s.Pattern, rxOpts, TimeSpan.FromSeconds(1)), s));
                    break;
                case "magic":
                    db.MagicRules.Add((Convert.FromHexString(s.Pattern), s.Offset, s));
                    break;
                case "hash":
                    db.HashSet[s.Pattern] = s;
                    break;
            }
        }

        return (db, new HostScanSignatureStats
        {
            SignatureCount = doc.Signatures.Count,
            Version = doc.Version,
            UpdatedAt = doc.UpdatedAt,
        });
    }

    private static ThreatDbDocument Bundled() => new()
    {
        Version = "bundled-1",
        UpdatedAt = "",
        Signatures =
        {
            new ThreatDbSignature
            {
                Name = "EICAR test file", Kind = "virus", Type = "string",
                Pattern = "EICAR-STANDARD-ANTIVIRUS-TEST-FILE",
            },
        },
    };
}
