/*
 * Update check whose apply flag chooses between only checking and also applying; it also reports
 * the installed version.
 */
namespace TalreZo.Shared.Services;

public interface IPackageUpdateService
{
    Task<PackageUpdateResult> CheckAndApplyAsync(bool apply, CancellationToken ct = default);
    string GetInstalledVersion();
}
