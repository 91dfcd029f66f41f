/*
 * Reads the TalreZo:Logging keys straight from IConfiguration and turns them into a Serilog file
 * sink. The sink rolls daily and by size, and prunes old files by count and by age. Each Resolve
 * method parses one key and falls back to a default constant when the key is missing, unparseable
 * or not positive. WriteToTalreZoFile calls them all and adds the sink to the given logger
 * configuration, or returns that configuration unchanged when file logging is off.
 */
using Microsoft.Extensions.Configuration;
using Serilog;

namespace TalreZo.Shared.Logging;

/// <summary>
/// Self-rolling log files for Serilog: bounded by size (MaxFileBytes),
/// age (RetainedFileHours) and count (RetainedFileCountLimit) — no reliance on docker log rotation.
/// </summary>
public static class TalreZoFileLogging
{
    public const int DefaultRetainedFileHours = 48;
    public const int DefaultRetainedFileCountLimit = 5;
    public const long DefaultMaxFileBytes = 10L * 1024L * 1024L;

    /// <summary>
    /// Resolves the full file path; processFileName e.g. talrezo.log, talrezo-api.log.
    /// </summary>
    public static string ResolveFilePath(IConfiguration configuration, string processFileName)
    {
        // Only the directory of the configured path is kept, and the file name is always
        // processFileName. For example, FilePath /data/logs/app.log with talrezo-api.log gives
        // /data/logs/talrezo-api.log.
        var path = configuration["TalreZo:Logging:FilePath"];
        if (string.IsNullOrWhiteSpace(path))
            return Path.Combine("/var/log/talrezo", processFileName);

        var dir = Path.GetDirectoryName(path);
        // A bare file name such as talrezo.log has no directory part, so the default directory is
        // used.
        if (string.IsNullOrWhiteSpace(dir))
            dir = "/var/log/talrezo";

        return Path.Combine(dir, processFileName);
    }

    public static bool IsFileLoggingEnabled(IConfiguration configuration)
    {
        var v = configuration["TalreZo:Logging:FileLogging"];
        if (string.IsNullOrWhiteSpace(v))
            return true;
        // Any value other than "false" (in any case) or "0" counts as enabled, so "no" or "off"
        // still leave file logging on.
        return !string.Equals(v, "false", StringComparison.OrdinalIgnoreCase) && v != "0";
    }

    public static long ResolveMaxFileBytes(IConfiguration configuration)
    {
        var raw = configuration["TalreZo:Logging:MaxFileBytes"];
        // Zero, negative or unparseable values fall back to 10 MiB; there is no upper cap.
        if (long.TryParse(raw, out var n) && n > 0)
            return n;
        return DefaultMaxFileBytes;
    }

    /// <summary>Retention window for rolled log files.</summary>
    public static TimeSpan ResolveRetainedFileTimeLimit(IConfiguration configuration)
    {
        var raw = configuration["TalreZo:Logging:RetainedFileHours"];
        if (int.TryParse(raw, out var hours) && hours > 0)
            return TimeSpan.FromHours(Math.Min(hours, 24 * 7));
        return TimeSpan.FromHours(DefaultRetainedFileHours);
    }

    /// <summary>Max number of rolled log files kept per process.</summary>
    public static int ResolveRetainedFileCountLimit(IConfiguration configuration)
    {
        var raw = configuration["TalreZo:Logging:RetainedFileCountLimit"];
        if (int.TryParse(raw, out var n) && n > 0)
            return Math.Min(n, 31);
        return DefaultRetainedFileCountLimit;
    }

    /// <summary>
    /// Serilog file sink with size + time + count retention. Safe to call before building a logger.
    /// </summary>
    public static LoggerConfiguration WriteToTalreZoFile(
        this LoggerConfiguration cfg,
        IConfiguration configuration,
        string processFileName)
    {
        if (!IsFileLoggingEnabled(configuration))
            return cfg;

        var fullPath = ResolveFilePath(configuration, processFileName);

        // The file sink is still added below even if creating the directory fails.
        try
        {
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }
        catch
        {
            // directory could not be created; other sinks remain
        }

        var fileSizeLimitBytes = ResolveMaxFileBytes(configuration);
        var retainedLimit = ResolveRetainedFileCountLimit(configuration);
        var retainedTime = ResolveRetainedFileTimeLimit(configuration);

        // shared: true — avoids "file is being used by another process" when talrezo-boot,
        // API and daemon roll the same path during development.
        return cfg.WriteTo.File(
            path: fullPath,
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            fileSizeLimitBytes: fileSizeLimitBytes,
            rollOnFileSizeLimit: true,
            shared: true,
            rollingInterval: Serilog.RollingInterval.Day,
            retainedFileCountLimit: retainedLimit,
            retainedFileTimeLimit: retainedTime);
    }
}
