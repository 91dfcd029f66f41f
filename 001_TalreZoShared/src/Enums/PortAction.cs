/*
 * Verdict of a port rule, stored by name in at most sixteen characters.
 */
namespace TalreZo.Shared.Enums;

public enum PortAction
{
    Allow = 0,
    Deny = 1,
}
