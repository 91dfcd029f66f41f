namespace TalreZo.Shared.Services;

/// <summary>
/// Response to the first step of 2FA enrollment: raw Base32 secret + otpauth:// URI + QR code data URI.
/// </summary>
public sealed record GarneTraMfaEnrollBeginResult(
    bool    Success,
    string  Message,
    string? SharedKey,
    string? AuthenticatorUri,
    string? QrCodeDataUrl);
