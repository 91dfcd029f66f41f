/*
 * Five protection modes numbered 0 to 4, read and set through IParanoidModeService.
 */
namespace TalreZo.Shared.Enums;

public enum ParanoidMode
{
    Off = 0,
    Watchful = 1,
    Paranoid = 2,
    Lockdown = 3,
    PowerDown = 4,
}
