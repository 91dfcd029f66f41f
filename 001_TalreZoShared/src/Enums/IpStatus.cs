/*
 * List state of an IP entry, persisted as the member name, not the number.
 */
namespace TalreZo.Shared.Enums;

public enum IpStatus
{
    Blocked = 0,
    Whitelisted = 1,
    Pending = 2,
}
