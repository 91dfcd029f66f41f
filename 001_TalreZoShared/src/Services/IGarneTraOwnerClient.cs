/*
 * Validates an owner by email or API key, authorizes a login against a bound email, and fetches
 * the latest release info, or null.
 */
namespace TalreZo.Shared.Services;

public interface IGarneTraOwnerClient
{
    Task<OwnerValidateResult> ValidateOwnerAsync(string? email, string? apiKey, CancellationToken ct = default);
    Task<OwnerAuthorizeResult> AuthorizeLoginAsync(string? apiKey, string loginUserId, string? loginEmail, string? boundEmail, CancellationToken ct = default);
    Task<PackageReleaseInfo?> GetLatestReleaseAsync(string? apiKey, CancellationToken ct = default);
}
