/*
 * Result records for owner checks; validation also returns the owner's user id.
 */
namespace TalreZo.Shared.Services;

public sealed record OwnerValidateResult(bool Ok, string Message, string OwnerUserId);

public sealed record OwnerAuthorizeResult(bool Ok, string Message);
