/*
 * Options for host file scanning: definitions, directories, size and entropy limits, scheduling
 * and quarantine.
 */
namespace TalreZo.Shared.Options;

public sealed class HostScanOptions
{
    /// <summary>
    /// Values missing from configuration keep the defaults below; empty root lists mean the
    /// service's built-in roots.
    /// </summary>
    public bool Enabled { get; set; }

    public string? ThreatDefinitionsUrl { get; set; }

    public string? CacheDirectory { get; set; } = "/var/lib/talrezo/host-scan";

    public string? QuarantineDirectory { get; set; } = "/var/lib/talrezo/host-scan/quarantine";

    public string? UserDbFileName { get; set; } = "threat-db.json";

    public int MaxFilesPerScan { get; set; } = 200000;

    public long MaxFileBytes { get; set; } = 256L * 1024 * 1024;

    public long HashMaxBytes { get; set; } = 256L * 1024 * 1024;

    public int ContentScanBytes { get; set; } = 1024 * 1024;

    public int EntropyMinBytes { get; set; } = 4096;

    public double EntropyThreshold { get; set; } = 7.2;

    public bool ScheduledScanEnabled { get; set; }

    public int ScheduledScanIntervalHours { get; set; } = 24;

    public string ScheduledScanMode { get; set; } = "full";

    public List<string> MalwareScanRoots { get; set; } = new();

    public List<string> VirusScanRoots { get; set; } = new();

    public bool AutoQuarantine { get; set; }

    public int DefinitionSyncIntervalHours { get; set; } = 24;

    public List<string> SkipDirectoryNames { get; set; } = new();
}
