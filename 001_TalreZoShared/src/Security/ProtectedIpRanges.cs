/*
 * Reports whether an IP address lies in a protected range and which vendor label that range
 * carries. The constructor reads an embedded JSON list of CIDR entries and turns each one into an
 * inclusive numeric start and end for its address family. It then sorts and merges these into
 * disjoint lists, which IsProtected binary-searches. The tables are filled once and only read
 * afterwards. A missing resource throws from the constructor, while a missing "ranges" array or
 * bad entries only leave fewer ranges.
 */
using System.Buffers.Binary;
using System.Net;
using System.Reflection;
using System.Text.Json;

namespace TalreZo.Shared.Security;

public sealed class ProtectedIpRanges : IProtectedIpRanges
{
    private readonly List<(uint Start, uint End, string Vendor)> _v4 = new();
    private readonly List<(UInt128 Start, UInt128 End, string Vendor)> _v6 = new();

    /// <summary>
    /// Counts merged ranges, so it can be lower than the number of entries in the resource.
    /// </summary>
    public int RangeCount => _v4.Count + _v6.Count;

    public ProtectedIpRanges()
    {
        var raw4 = new List<(uint Start, uint End, string Vendor)>();
        var raw6 = new List<(UInt128 Start, UInt128 End, string Vendor)>();
        LoadEmbedded(raw4, raw6);
        MergeV4(raw4, _v4);
        MergeV6(raw6, _v6);
    }

    public bool IsProtected(string normalizedIp, out string? vendor)
    {
        vendor = null;
        if (!IPAddress.TryParse(normalizedIp, out var ip))
            return false;

        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return FindMergedV4(ToUInt32(ip), out vendor);

        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return FindMergedV6(ToUInt128(ip), out vendor);

        return false;
    }

    private void LoadEmbedded(
        List<(uint Start, uint End, string Vendor)> raw4,
        List<(UInt128 Start, UInt128 End, string Vendor)> raw6)
    {
        var asm = typeof(ProtectedIpRanges).Assembly;
        using var stream = asm.GetManifestResourceStream("TalreZo.Data.protected-ranges.json")
                           ?? throw new InvalidOperationException("Embedded protected-ranges.json missing.");
        using var doc = JsonDocument.Parse(stream);
        if (!doc.RootElement.TryGetProperty("ranges", out var ranges))
            return;

        foreach (var entry in ranges.EnumerateArray())
        {
            // An entry without a vendor gets "Known", the same label that merging gives to mixed
            // vendors; an entry without a parseable CIDR is skipped.
            var vendor = entry.TryGetProperty("vendor", out var v) ? v.GetString() ?? "Known" : "Known";
            var cidr = entry.TryGetProperty("cidr", out var c) ? c.GetString() : null;
            if (string.IsNullOrWhiteSpace(cidr))
                continue;

            if (!IPNetwork.TryParse(cidr.Trim(), out var network))
                continue;

            var baseAddr = network.BaseAddress;
            if (baseAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var start = ToUInt32(baseAddr);
                uint end;
                if (network.PrefixLength <= 0)
                    end = uint.MaxValue;
                else if (network.PrefixLength >= 32)
                    end = start;
                else
                    end = start + (1u << (32 - network.PrefixLength)) - 1u;

                raw4.Add((start, end, vendor));
            }
            else if (baseAddr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            {
                var start = ToUInt128(baseAddr);
                var hostBits = 128 - network.PrefixLength;
                UInt128 end;
                // The same guards avoid a full-width 128-bit shift; for a /64, hostBits is 64 and
                // end is start + 2^64 - 1.
                if (hostBits >= 128)
                    end = UInt128.MaxValue;
                else if (hostBits <= 0)
                    end = start;
                else
                {
                    UInt128 mask = ((UInt128)1 << hostBits) - 1;
                    end = start + mask;
                }

                raw6.Add((start, end, vendor));
            }
        }
    }

    private static void MergeV4(
        List<(uint Start, uint End, string Vendor)> raw,
        List<(uint Start, uint End, string Vendor)> dest)
    {
        if (raw.Count == 0)
            return;

        raw.Sort((a, b) => a.Start.CompareTo(b.Start));
        var cur = raw[0];
        for (var i = 1; i < raw.Count; i++)
        {
            var next = raw[i];
            if (next.Start <= cur.End + 1)
            {
                if (next.End > cur.End)
                    cur.End = next.End;
                if (!string.Equals(cur.Vendor, next.Vendor, StringComparison.Ordinal))
                    cur.Vendor = "Known";
                continue;
            }

            dest.Add(cur);
            cur = next;
        }

        dest.Add(cur);
    }

    /// <summary>
    /// Same merge as MergeV4, over 128-bit values.
    /// </summary>
    private static void MergeV6(
        List<(UInt128 Start, UInt128 End, string Vendor)> raw,
        List<(UInt128 Start, UInt128 End, string Vendor)> dest)
    {
        if (raw.Count == 0)
            return;

        raw.Sort((a, b) => a.Start.CompareTo(b.Start));
        var cur = raw[0];
        for (var i = 1; i < raw.Count; i++)
        {
            var next = raw[i];
            if (next.Start <= cur.End + 1)
            {
                if (next.End > cur.End)
                    cur.End = next.End;
                if (!string.Equals(cur.Vendor, next.Vendor, StringComparison.Ordinal))
                    cur.Vendor = "Known";
                continue;
            }

            dest.Add(cur);
            cur = next;
        }

        dest.Add(cur);
    }

    /// <summary>
    /// Binary search over the disjoint sorted ranges: it goes left when the value is below a
    /// range's start, goes right when it is above the range's end, and otherwise the address is
    /// inside that range.
    /// </summary>
    private bool FindMergedV4(uint value, out string? vendor)
    {
        vendor = null;
        var lo = 0;
        var hi = _v4.Count - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            var (start, end, v) = _v4[mid];
            if (value < start)
                hi = mid - 1;
            else if (value > end)
                lo = mid + 1;
            else
            {
                vendor = v;
                return true;
            }
        }

        return false;
    }

    private bool FindMergedV6(UInt128 value, out string? vendor)
    {
        vendor = null;
        var lo = 0;
        var hi = _v6.Count - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            var (start, end, v) = _v6[mid];
            if (value < start)
                hi = mid - 1;
            else if (value > end)
                lo = mid + 1;
            else
            {
                vendor = v;
                return true;
            }
        }

        return false;
    }

    private static uint ToUInt32(IPAddress addr)
    {
        Span<byte> bytes = stackalloc byte[4];
        if (!addr.TryWriteBytes(bytes, out _))
            throw new InvalidOperationException("IPv4 byte write failed.");
        return BinaryPrimitives.ReadUInt32BigEndian(bytes);
    }

    private static UInt128 ToUInt128(IPAddress addr)
    {
        Span<byte> bytes = stackalloc byte[16];
        if (!addr.TryWriteBytes(bytes, out var n) || n != 16)
            throw new InvalidOperationException("IPv6 byte write failed.");

        // The first eight bytes form the high half, keeping the same big-endian order as ToUInt32.
        var hi = BinaryPrimitives.ReadUInt64BigEndian(bytes[..8]);
        var lo = BinaryPrimitives.ReadUInt64BigEndian(bytes[8..]);
        return ((UInt128)hi << 64) | lo;
    }
}
