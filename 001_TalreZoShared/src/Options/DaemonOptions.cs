/*
 * Holds one switch, on by default, for running the daemon in autopilot.
 */
namespace TalreZo.Shared.Options;

/// <summary>
/// Autopilot switch for continuous daemon operation.
/// </summary>
public sealed class DaemonOptions
{
    public bool Autopilot { get; set; } = true;
}
