/*
 * Reads and sets the protection mode and the emergency port, and tracks a power-down rule backup.
 * Backing up live rules yields a path string, and a pending-restore flag can be checked, its path
 * read, and the flag cleared separately.
 */
using TalreZo.Shared.Enums;

namespace TalreZo.Shared.Services;

public interface IParanoidModeService
{
    Task<ParanoidMode> GetModeAsync(CancellationToken ct = default);
    Task<int> GetEmergencyPortAsync(CancellationToken ct = default);
    Task SetModeAsync(ParanoidMode mode, string? adminUser, CancellationToken ct = default);

    Task<string> BackupLiveRulesAsync(CancellationToken ct = default);
    Task<bool> IsPowerDownRestorePendingAsync(CancellationToken ct = default);
    Task<string?> GetPowerDownBackupPathAsync(CancellationToken ct = default);
    Task ClearPowerDownRestorePendingAsync(CancellationToken ct = default);
}
