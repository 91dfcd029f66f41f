/*
 * Applies firewall rules from the state stored in the database in one call.
 */
namespace TalreZo.Shared.Services;

public interface IFirewallApplyService
{
    Task ApplyFromDatabaseAsync(CancellationToken ct = default);
}
