/*
 * Uses the same setting names and defaults that TalreZoFileLogging reads from configuration.
 */
using TalreZo.Shared.Logging;

namespace TalreZo.Shared.Options;

public sealed class LoggingOptions
{
    public bool FileLogging { get; set; } = true;

    public string FilePath { get; set; } = "/var/log/talrezo/talrezo.log";

    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    public long MaxFileBytes { get; set; } = TalreZoFileLogging.DefaultMaxFileBytes;

    public int RetainedFileHours { get; set; } = TalreZoFileLogging.DefaultRetainedFileHours;

    public int RetainedFileCountLimit { get; set; } = TalreZoFileLogging.DefaultRetainedFileCountLimit;
}
