/*
 * Plain documents the host scanner keeps on disk or passes between its parts: a file hit, the
 * queued job, the live status and its threat records, ignore-list entries, the threat database as
 * stored (ThreatDbDocument) and as compiled for matching (CompiledThreatDb), and its statistics.
 */
using System.Text.RegularExpressions;

namespace TalreZo.Shared.Services.HostScan;

public sealed class HostScanFileHit
{
    public string Path { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Kind { get; set; } = "";
}

public sealed class HostScanThreatRecord
{
    public string Path { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Kind { get; set; } = "";
}

public sealed class HostScanJobDocument
{
    public string Type { get; set; } = "";
    public string? Mode { get; set; }
    public string Id { get; set; } = "";
    public string? RequestedUtc { get; set; }
    public string? QuarantineId { get; set; }
}

public sealed class HostScanStatusDocument
{
    public bool Running { get; set; }
    public string Phase { get; set; } = "idle";
    public int Percent { get; set; }
    public string Headline { get; set; } = "";
    public string CurrentItem { get; set; } = "";
    public string? LastError { get; set; }
    public List<HostScanThreatRecord>? Threats { get; set; } = new();
    public int ThreatsFound { get; set; }
    public string Engine { get; set; } = "";
    public string Version { get; set; } = "";
    public int SignatureCount { get; set; }
    public string UpdatedUtc { get; set; } = "";
    public string? LastCompletedUtc { get; set; }
}

public sealed class HostScanIgnoredEntry
{
    public string Path { get; set; } = "";
    public string? Reason { get; set; }
    public string AddedUtc { get; set; } = "";
}

public sealed class HostScanSignatureStats
{
    public int SignatureCount { get; set; }
    public string Version { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
}

/// <summary>
/// The threat definitions as downloaded and stored. Each signature has a type: "filename" and
/// "string" carry a regular expression, "magic" carries hex bytes at an offset into the header,
/// and "hash" carries a SHA-256 digest.
/// </summary>
public sealed class ThreatDbDocument
{
    public string Version { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public List<ThreatDbSignature> Signatures { get; set; } = new();
}

public sealed class ThreatDbSignature
{
    public string Name { get; set; } = "";
    public string Kind { get; set; } = "malware";
    public string Type { get; set; } = "";
    public string Pattern { get; set; } = "";
    public int Offset { get; set; }
    public List<string>? Extensions { get; set; }
}

public sealed class CompiledThreatDb
{
    public List<(Regex Rx, ThreatDbSignature Sig)> FilenameRules { get; } = new();
    public List<(byte[] Pattern, int Offset, ThreatDbSignature Sig)> MagicRules { get; } = new();
    public List<(Regex Rx, ThreatDbSignature Sig)> StringRules { get; } = new();
    public Dictionary<string, ThreatDbSignature> HashSet { get; } = new(StringComparer.OrdinalIgnoreCase);
}
