/*
 * Login outcome; the four trailing two-factor fields default to false or null, so constructors may
 * omit them.
 */
namespace TalreZo.Shared.Services;

public sealed record GarneTraLoginResult(
    bool Success,
    string Message,
    string? Token,
    string? UserId,
    string? UserName,
    string? Email,
    string[]? Roles,
    bool   RequiresMfa = false,
    string? MfaTicket  = null,
    bool   RequiresMfaEnrollment = false,
    string? EnrollTicket = null);
