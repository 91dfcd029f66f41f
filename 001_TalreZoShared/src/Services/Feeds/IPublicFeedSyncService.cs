namespace TalreZo.Shared.Services.Feeds;

public interface IPublicFeedSyncService
{
    Task<int> SyncAllEnabledAsync(CancellationToken ct = default);
    Task<int> SyncFeedAsync(string feedKey, CancellationToken ct = default);
}
