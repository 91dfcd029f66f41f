/*
 * Checks whether a normalized address falls in a protected range and reports that range's vendor.
 */
namespace TalreZo.Shared.Security;

public interface IProtectedIpRanges
{
    bool IsProtected(string normalizedIp, out string? vendor);
    int RangeCount { get; }
}
