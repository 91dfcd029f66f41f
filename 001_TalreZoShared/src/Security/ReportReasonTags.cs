/*
 * Defines the allowed abuse report reason tags and turns a delimited user string into a list of
 * their canonical spellings, requiring 1 to 3 distinct tags.
 */
namespace TalreZo.Shared.Security;

/// <summary>Standard abuse report reason tags (1–3 per submission).</summary>
public static class ReportReasonTags
{
    public const int MinCount = 1;
    public const int MaxCount = 3;

    public static readonly string[] Allowed =
    {
        "Hacking",
        "SSH",
        "RDP",
        "Sniffing",
        "Port Scanning",
        "Brute Force",
        "Credential Stuffing",
        "DDoS",
        "Botnet",
        "Malware",
        "Phishing",
        "Spam",
        "Web Attack",
        "SQL Injection",
        "Exploit Attempt",
        "Crawler Abuse",
        "Email Abuse",
        "Proxy Abuse"
    };

    public static bool TryNormalize(string? raw, out List<string> tags, out string? error)
    {
        tags = new List<string>();
        error = null;

        // Accepts '/', ',', '|' and ';' as separators, so text built by Format splits back into
        // the same tags; empty pieces are dropped after trimming.
        var parts = (raw ?? "")
            .Split(['/', ',', '|', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (parts.Length == 0)
        {
            error = "Select at least one reason tag.";
            return false;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            // A case-insensitive lookup returns the canonical spelling, and a single unknown tag
            // fails the whole input.
            var canonical = Allowed.FirstOrDefault(t =>
                string.Equals(t, part, StringComparison.OrdinalIgnoreCase));
            if (canonical is null)
            {
                error = $"Invalid tag: {part}";
                return false;
            }

            if (seen.Add(canonical))
                tags.Add(canonical);
        }

        // Tags are counted after duplicates are removed, so "ssh, SSH / ddos" gives ["SSH",
        // "DDoS"] and passes, while four copies of one tag count as 1.
        if (tags.Count < MinCount || tags.Count > MaxCount)
        {
            error = $"Select between {MinCount} and {MaxCount} reason tags.";
            return false;
        }

        return true;
    }

    public static string Format(IReadOnlyList<string> tags) => string.Join(" / ", tags);
}
