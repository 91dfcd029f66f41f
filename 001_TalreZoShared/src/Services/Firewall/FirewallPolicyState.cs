/*
 * The whole host policy handed to the firewall engine in one apply: the paranoid mode, the
 * addresses to block, the per-port rules and the emergency port that stays open.
 */
using TalreZo.Shared.Entities;
using TalreZo.Shared.Enums;

namespace TalreZo.Shared.Services.Firewall;

public sealed record FirewallPolicyState(
    ParanoidMode ParanoidMode,
    IReadOnlyList<string> BlockedIps,
    IReadOnlyList<PortRule> PortRules,
    int EmergencyPort);
