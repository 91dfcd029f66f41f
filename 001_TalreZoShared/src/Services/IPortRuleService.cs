/*
 * Manages port rules: listing, adding them from raw values, enabling and disabling, removing, and
 * reading the enabled rules as entities. For lockdown, allow rules are suspended and later
 * restored, and both calls return a count.
 */
using TalreZo.Shared.Dtos;
using TalreZo.Shared.Entities;

namespace TalreZo.Shared.Services;

public interface IPortRuleService
{
    Task<IReadOnlyList<PortRuleDto>> ListAsync(CancellationToken ct = default);
    /// <summary>
    /// Protocol and action arrive as text and portEnd may be null, while stored rules hold
    /// PortProtocol and PortAction names.
    /// </summary>
    Task<PortRuleDto> AddAsync(string protocol, int portStart, int? portEnd, string action, string? sourceCidr, string? comment, string? adminUser, CancellationToken ct = default);
    Task<bool> SetEnabledAsync(long id, bool enabled, string? adminUser, CancellationToken ct = default);
    Task<bool> RemoveAsync(long id, string? adminUser, CancellationToken ct = default);
    Task<IReadOnlyList<PortRule>> GetEnabledAsync(CancellationToken ct = default);

    Task<int> SuspendAllowRulesForLockdownAsync(string? adminUser, CancellationToken ct = default);
    Task<int> RestoreAllowRulesAfterLockdownAsync(string? adminUser, CancellationToken ct = default);
}
