/*
 * Supplies this node's identifier, created when first requested, and the host's name.
 */
namespace TalreZo.Shared.Services;

public interface INodeIdentityService
{
    string GetOrCreateNodeId();
    string GetHostname();
}
