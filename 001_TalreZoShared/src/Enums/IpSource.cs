/*
 * Where an IP entry came from; it is persisted as the member name, not the number.
 */
namespace TalreZo.Shared.Enums;

public enum IpSource
{
    UserReport = 0,
    CentralBlocklist = 1,
    PublicBlocklist = 2,
    Admin = 3,
}
