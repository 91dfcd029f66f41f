/*
 * Authenticates against an external account service: password login, MFA verification, two-step
 * MFA enrollment, and registration. The ticket from the enrollment begin step is passed to the
 * confirm step.
 */
namespace TalreZo.Shared.Services;

public interface IGarneTraAuthClient
{
    Task<GarneTraLoginResult> LoginAsync(string emailOrUserName, string password, CancellationToken ct = default);
    Task<GarneTraLoginResult> MfaVerifyAsync(string mfaTicket, string code, CancellationToken ct = default);
    Task<GarneTraMfaEnrollBeginResult> MfaEnrollBeginAsync(string enrollTicket, CancellationToken ct = default);
    Task<GarneTraLoginResult> MfaEnrollConfirmAsync(string enrollTicket, string code, CancellationToken ct = default);
    Task<GarneTraRegisterResult> RegisterAsync(GarneTraRegisterRequest request, CancellationToken ct = default);
}
