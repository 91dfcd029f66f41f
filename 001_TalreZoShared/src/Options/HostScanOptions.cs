/*
 * Options for host file scanning: definitions, directories, size and entropy limits, scheduling
 * and quarantine.
 */
namespace TalreZo.Shared.Options;

public sealed class HostScanOptions
{
    /// <summary>
    /// No property here has an initializer, so any value missing from configuration stays false,
    /// zero or null, and that includes the string lists.
    /// </summary>
    public bool Enabled { get; set; }

    public string? ThreatDefinitionsUrl { get; set; }

    public string? CacheDirectory { get; set; }

    public string? QuarantineDirectory { get; set; }

    public string? UserDbFileName { get; set; }

    public int MaxFilesPerScan { get; set; }

    public long MaxFileBytes { get; set; }

    public long HashMaxBytes { get; set; }

    public int ContentScanBytes { get; set; }

    public int EntropyMinBytes { get; set; }

    public double EntropyThreshold { get; set; }

    public bool ScheduledScanEnabled { get; set; }

    public int ScheduledScanIntervalHours { get; set; }

    public string ScheduledScanMode { get; set; }

    public List<string> MalwareScanRoots { get; set; }

    public List<string> VirusScanRoots { get; set; }

    public bool AutoQuarantine { get; set; }

    public int DefinitionSyncIntervalHours { get; set; }

    public List<string> SkipDirectoryNames { get; set; }
}
