namespace TalreZo.Shared.Services;

/// <summary>
/// 2FA 啟用流程第一步的回應：raw Base32 secret + otpauth:// URI + QR code data URI。
/// </summary>
public sealed record GarneTraMfaEnrollBeginResult(
    bool    Success,
    string  Message,
    string? SharedKey,
    string? AuthenticatorUri,
    string? QrCodeDataUrl);
