/*
 * Carries sign-up input as an immutable record; all six text fields are nullable.
 */
namespace TalreZo.Shared.Services;

public sealed record GarneTraRegisterRequest(
    string? RealName,
    string? UserName,
    string? Email,
    string? Mobile,
    string? Password,
    string? ConfirmPassword,
    bool AcceptTos,
    bool AcceptRefund,
    bool AcceptPrivacy);
