/*
 * Request to change the lockdown mode, carrying an explicit confirmation flag.
 */
namespace TalreZo.Shared.Dtos;

public sealed record ParanoidModeRequest(string Mode, bool Confirm);
