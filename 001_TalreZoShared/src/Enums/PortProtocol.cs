/*
 * The protocol a port rule matches; Both covers TCP and UDP together.
 */
namespace TalreZo.Shared.Enums;

public enum PortProtocol
{
    Tcp = 0,
    Udp = 1,
    Both = 2,
}
