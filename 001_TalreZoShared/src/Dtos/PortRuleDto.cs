/*
 * Immutable firewall rule for a port range, whose SourceCidr and Comment may be null.
 */
using System;

namespace TalreZo.Shared.Dtos;

public sealed record PortRuleDto(
    long Id,
    string Protocol,
    int PortStart,
    int PortEnd,
    string Action,
    string? SourceCidr,
    string? Comment,
    bool Enabled,
    DateTime UpdatedAt);
