/*
 * Result record for the latest package release, with its hash and signature.
 */
namespace TalreZo.Shared.Services;

public sealed record PackageReleaseInfo(
    bool Ok,
    string Version,
    string Url,
    string Sha256,
    string Signature,
    string Message);
