/*
 * Uses the same setting names and defaults that TalreZoFileLogging reads from configuration.
 */
namespace TalreZo.Shared.Options;

public sealed class LoggingOptions
{
    public bool FileLogging { get; set; } = true;

    public string FilePath { get; set; } = "/var/log/talrezo/talrezo.log";

    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    public long MaxFileBytes { get; set; } = 10L * 1024L * 1024L;

    public int RetainedFileHours { get; set; } = 48;

    public int RetainedFileCountLimit { get; set; } = 5;
}
