/*
 * Turns the host scan service's status into the anonymous object the dashboard serializes as its
 * hostScan block. Build checks the enabled option first, then asks the service for status and
 * hands it to FromStatus; if that throws, it returns a fixed unknown-state payload instead of an
 * error. FromStatus picks one state by a fixed precedence and passes the headline and last error
 * through SanitizePublicText. That method lets through allowlisted phrases or short text free of
 * paths and stack-trace markers, and otherwise substitutes a fixed fallback. Every payload is
 * built by Payload, so all branches yield the same eleven fields.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Options;
using TalreZo.Shared.Services.HostScan;

namespace TalreZo.Shared.Services;

/// <summary>
/// Builds the <c>hostScan</c> block for the HSP dashboard.
/// </summary>
public static class TalreZoHspDashboardHostScan
{
    /// <summary>
    /// Values for the state field; Build and FromStatus emit only these four.
    /// </summary>
    public const string StateOperational = "operational";
    public const string StateUnhealthy = "unhealthy";
    public const string StateNotAvailable = "not_available";
    public const string StateUnknown = "unknown";

    /// <summary>
    /// Fixed replacements for text that fails sanitizing or for a status call that throws; both are
    /// also in the allowlist, so they pass SanitizePublicText unchanged.
    /// </summary>
    public const string SafeGenericError = "HostScan reported an error.";
    public const string SafeStatusUnavailable = "HostScan status could not be determined.";

    /// <summary>
    /// Phrases accepted by SanitizePublicText without pattern checks; matching ignores case, so
    /// "scan failed" is accepted too and comes back in the caller's casing.
    /// </summary>
    private static readonly HashSet<string> AllowedExactMessages = new(StringComparer.OrdinalIgnoreCase)
    {
        "Cancelled.",
        "Cancelled",
        "Idle",
        "Scan cancelled",
        "Scan cancelled — risks found",
        "Scan complete — no risks found",
        "Scan complete — risks found",
        "Scan failed",
        "Stale queue cleared",
        "Previous scan interrupted.",
        "Status unavailable",
        "Status read failed.",
        "Host scan is disabled.",
        "Quarantine entry not found.",
        "TalreZo HostScan is disabled in configuration.",
        "HostScan reported an error.",
        "HostScan status could not be determined.",
        "HostScan status received.",
    };

    /// <summary>
    /// Matches Unix-style, drive-letter and UNC paths; any match makes SanitizePublicText return
    /// the fallback. Even "1/2 files" counts, because "/2" fits the first alternative.
    /// </summary>
    private static readonly Regex PathLike = new(
        @"(/[^\s:]+)|([A-Za-z]:\\[^\s]+)|(\\\\[^\s]+)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Flags exception wording and stack frames such as "at Foo.Bar"; each term must stand as a
    /// whole word.
    /// </summary>
    private static readonly Regex ExceptionLike = new(
        @"\b(Exception|StackTrace|at\s+\w+\.\w+|HRESULT|InnerException)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Null arguments throw, but any exception from GetStatus or FromStatus is caught, so the
    /// dashboard always gets a payload and never sees exception text.
    /// </summary>
    public static object Build(IOptions<TalreZoOptions> options, IHostScanService hostScan)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(hostScan);

        // A disabled scanner returns before the service is called, reporting not_available with
        // zeroed counts.
        if (!options.Value.HostScan.Enabled)
        {
            return Payload(
                enabled: false,
                available: false,
                state: StateNotAvailable,
                running: false,
                phase: "",
                headline: "TalreZo HostScan is disabled in configuration.",
                threatsFound: 0,
                lastError: null,
                lastCompletedUtc: null,
                engine: "",
                signatureCount: 0);
        }

        try
        {
            var status = hostScan.GetStatus();
            return FromStatus(enabled: true, status);
        }
        catch (Exception)
        {
            // The exception is dropped; only the fixed safe message reaches the dashboard, with
            // state unknown and available false.
            return Payload(
                enabled: true,
                available: false,
                state: StateUnknown,
                running: false,
                phase: "error",
                headline: SafeStatusUnavailable,
                threatsFound: 0,
                lastError: SafeStatusUnavailable,
                lastCompletedUtc: null,
                engine: "",
                signatureCount: 0);
        }
    }

    /// <summary>Maps a sanitized status DTO to dashboard <c>hostScan</c> JSON.</summary>
    public static object FromStatus(bool enabled, HostScanStatusDto status)
    {
        ArgumentNullException.ThrowIfNull(status);

        var phase = (status.Phase ?? "").Trim();
        var headline = (status.Headline ?? "").Trim();
        var lastErrorRaw = string.IsNullOrWhiteSpace(status.LastError)
            ? null
            : status.LastError.Trim();

        // The first matching branch wins. Example: phase "error" with headline "Status
        // unavailable" gives unknown, not unhealthy, because the unavailable check runs first; a
        // LastError of "Cancelled." also gives unknown rather than unhealthy.
        string state;
        if (!enabled)
        {
            state = StateNotAvailable;
        }
        else if (IsStatusUnavailable(phase, headline))
        {
            state = StateUnknown;
        }
        else if (IsCancellation(lastErrorRaw, headline))
        {
            state = StateUnknown;
        }
        else if (!string.IsNullOrWhiteSpace(lastErrorRaw)
                 || string.Equals(phase, "error", StringComparison.OrdinalIgnoreCase))
        {
            state = StateUnhealthy;
        }
        else
        {
            state = StateOperational;
        }

        // A blank headline is replaced before sanitizing, so the dashboard never shows an empty
        // headline.
        var safeHeadline = SanitizePublicText(
            string.IsNullOrWhiteSpace(headline) ? "HostScan status received." : headline,
            "HostScan status received.");

        // A null last error stays null, which keeps "no error" distinct from a sanitized error.
        var safeLastError = lastErrorRaw is null ? null : SanitizePublicText(lastErrorRaw, SafeGenericError);

        // available mirrors enabled here; only Build's catch branch reports enabled but not
        // available.
        return Payload(
            enabled: enabled,
            available: enabled,
            state: state,
            running: status.Running,
            phase: phase,
            headline: safeHeadline,
            threatsFound: status.ThreatsFound,
            lastError: safeLastError,
            lastCompletedUtc: status.LastCompletedUtc,
            engine: status.Engine ?? "",
            signatureCount: status.SignatureCount);
    }

    /// <summary>
    /// Treats cancelled and interrupted runs as unknown rather than failed. Example: the headline
    /// "Scan cancelled — risks found" counts because it starts with "Scan cancelled", even when
    /// there is no last error.
    /// </summary>
    internal static bool IsCancellation(string? lastError, string headline)
    {
        if (IsCancelPhrase(lastError))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(headline))
        {
            return false;
        }

        var h = headline.Trim();
        if (h.StartsWith("Scan cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(h, "Previous scan interrupted.", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCancelPhrase(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var t = text.Trim();
        return string.Equals(t, "Cancelled.", StringComparison.OrdinalIgnoreCase)
               || string.Equals(t, "Cancelled", StringComparison.OrdinalIgnoreCase)
               || string.Equals(t, "Scan cancelled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only when phase is "error" and the headline mentions "unavailable" in any case, e.g.
    /// "Status unavailable".
    /// </summary>
    private static bool IsStatusUnavailable(string phase, string headline)
    {
        if (!string.Equals(phase, "error", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return headline.Contains("unavailable", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows only bounded public copy: exact allowlisted strings or short sentences without paths/stack traces.
    /// </summary>
    public static string SanitizePublicText(string? text, string fallback)
    {
        // Blank input returns the fallback, never an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        var t = text.Trim();
        if (AllowedExactMessages.Contains(t))
        {
            // Allowlisted text comes back trimmed and in the caller's casing; a period is appended
            // only to text shorter than four characters.
            return t.EndsWith('.') || t.Length < 4 ? EnsureSentence(t) : t;
        }

        // Paths are replaced first, so the checks below see "[path]"; any replacement rejects the
        // whole text rather than showing placeholders.
        var withoutPaths = PathLike.Replace(t, "[path]");
        if (ExceptionLike.IsMatch(withoutPaths) || withoutPaths.Contains("[path]", StringComparison.Ordinal)
            || LooksLikeRawException(withoutPaths))
        {
            return fallback;
        }

        // Long text that passes the checks is cut to 200 characters and then right-trimmed, e.g. a
        // 250-character message keeps its first 200.
        if (withoutPaths.Length > 200)
        {
            withoutPaths = withoutPaths[..200].TrimEnd();
        }

        return string.IsNullOrWhiteSpace(withoutPaths) ? fallback : withoutPaths;
    }

    /// <summary>
    /// Spots exception dumps by the inner-exception arrow and indented "at" frames, and treats text
    /// over 80 characters that contains both ':' and '/' as raw output.
    /// </summary>
    private static bool LooksLikeRawException(string text)
    {
        return text.Contains(" ---> ", StringComparison.Ordinal)
               || text.Contains("   at ", StringComparison.Ordinal)
               || (text.Contains(':') && text.Contains('/') && text.Length > 80);
    }

    private static string EnsureSentence(string t) =>
        t.EndsWith('.') ? t : t + ".";

    /// <summary>
    /// The anonymous object's property names come from these parameters, so renaming a parameter
    /// renames the field the dashboard reads.
    /// </summary>
    private static object Payload(
        bool enabled,
        bool available,
        string state,
        bool running,
        string phase,
        string headline,
        int threatsFound,
        string? lastError,
        string? lastCompletedUtc,
        string engine,
        int signatureCount) =>
        new
        {
            enabled,
            available,
            state,
            running,
            phase,
            headline,
            threatsFound,
            lastError,
            lastCompletedUtc,
            engine,
            signatureCount,
        };
}
