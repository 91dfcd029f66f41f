/*
 * String settings by key, with boolean helpers that fall back to a supplied default.
 */
namespace TalreZo.Shared.Services;

public interface ISettingsService
{
    Task<string?> GetAsync(string key, CancellationToken ct = default);
    Task SetAsync(string key, string? value, CancellationToken ct = default);
    Task<bool> GetBoolAsync(string key, bool defaultValue, CancellationToken ct = default);
    Task SetBoolAsync(string key, bool value, CancellationToken ct = default);
}
