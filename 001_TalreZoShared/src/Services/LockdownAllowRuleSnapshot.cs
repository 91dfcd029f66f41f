/*
 * Immutable record of one allow rule's id, protocol, port range, source CIDR and optional comment.
 */
namespace TalreZo.Shared.Services;

public sealed record LockdownAllowRuleSnapshot(
    long Id,
    string Protocol,
    int PortStart,
    int PortEnd,
    string SourceCidr,
    string? Comment);
