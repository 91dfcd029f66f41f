/*
 * Two firewall modes: integrate with existing rules, or act as the sole firewall.
 */
namespace TalreZo.Shared.Enums;

public enum FirewallMode
{
    Integrate = 0,
    Sole = 1,
}
