/*
 * Static helpers that turn user or feed text into a canonical IP string and its bytes, classify
 * addresses as non-routable, and clean free text, search terms, setting keys and shell arguments.
 * The three length-capped cleaners share generated regexes and return "" for null or blank input.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TalreZo.Shared.Security;

public static partial class InputSanitizer
{
    private static readonly Regex ControlChars = ControlCharRegex();

    public static bool TryNormalizeIp(
        string? raw,
        out string normalized,
        out byte[] bytes,
        out string? error)
    {
        normalized = "";
        bytes = Array.Empty<byte>();
        error = null;

        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "IP address is required.";
            return false;
        }

        var trimmed = raw.Trim();
        if (trimmed.Length > 45)
        {
            error = "IP address is too long.";
            return false;
        }

        if (!IPAddress.TryParse(trimmed, out var ip))
        {
            error = "Invalid IP address.";
            return false;
        }

        if (ip.AddressFamily is not (System.Net.Sockets.AddressFamily.InterNetwork
            or System.Net.Sockets.AddressFamily.InterNetworkV6))
        {
            error = "Only IPv4 and IPv6 are supported.";
            return false;
        }

        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        normalized = ip.ToString();
        bytes = ip.GetAddressBytes();
        return true;
    }

    /// <summary>
    /// Expects normalized text, and unparseable input counts as non-routable so that callers drop
    /// it. The IPv4 checks cover 0/8, 10/8, 127/8, 169.254/16, 172.16/12, 192.168/16 and every
    /// address from 224 upward.
    /// </summary>
    public static bool IsNonRoutable(string normalizedIp)
    {
        if (!IPAddress.TryParse(normalizedIp, out var ip))
            return true;
        if (IPAddress.IsLoopback(ip))
            return true;
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
        {
            var o = ip.GetAddressBytes();
            if (o[0] == 10) return true;
            if (o[0] == 127) return true;
            if (o[0] == 0) return true;
            if (o[0] == 169 && o[1] == 254) return true;
            if (o[0] == 172 && o[1] >= 16 && o[1] <= 31) return true;
            if (o[0] == 192 && o[1] == 168) return true;
            if (o[0] >= 224) return true;
            return false;
        }

        if (ip.IsIPv6LinkLocal || ip.IsIPv6Multicast || ip.IsIPv6SiteLocal)
            return true;
        // Matches fc00::/7 unique local addresses, whose first byte is 0xFC or 0xFD.
        if ((ip.GetAddressBytes()[0] & 0xFE) == 0xFC)
            return true;
        return false;
    }

    public static string SanitizeComment(string? comment, int maxLength = 512)
    {
        if (string.IsNullOrWhiteSpace(comment))
            return "";
        var c = ControlChars.Replace(comment.Trim(), " ");
        c = WhitespaceRegex().Replace(c, " ").Trim();
        if (c.Length > maxLength)
            c = c[..maxLength];
        return c;
    }

    public static string SanitizeLikeQuery(string? q, int maxLength = 128)
    {
        if (string.IsNullOrWhiteSpace(q))
            return "";
        var s = ControlChars.Replace(q.Trim(), "");
        // LIKE wildcards and the escape character become spaces so the term matches literally;
        // "50%_off" ends as "50 off".
        s = s.Replace('%', ' ').Replace('_', ' ').Replace('\\', ' ');
        s = WhitespaceRegex().Replace(s, " ").Trim();
        if (s.Length > maxLength)
            s = s[..maxLength];
        return s;
    }

    public static string SanitizeSettingKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return "";
        var trimmed = key.Trim();
        // Truncation happens before disallowed characters are stripped, so the result can be
        // shorter than 128; "My Key!" becomes "MyKey".
        if (trimmed.Length > 128)
            trimmed = trimmed[..128];
        return SettingKeyRegex().Replace(trimmed, "");
    }

    /// <summary>
    /// Removes rather than escapes: control characters and the listed quote, separator,
    /// substitution and redirection characters are dropped and all others are kept in order, so
    /// "a;b $(c)" becomes "ab c".
    /// </summary>
    public static string EscapeShellArg(string value)
    {
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsControl(ch))
                continue;
            switch (ch)
            {
                case '\'':
                case '"':
                case ';':
                case '&':
                case '|':
                case '`':
                case '$':
                case '(':
                case ')':
                case '<':
                case '>':
                case '\n':
                case '\r':
                    continue;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        return sb.ToString();
    }

    [GeneratedRegex(@"[\p{C}-[\r\n\t]]+")]
    private static partial Regex ControlCharRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"[^a-zA-Z0-9._\-:/]")]
    private static partial Regex SettingKeyRegex();
}
