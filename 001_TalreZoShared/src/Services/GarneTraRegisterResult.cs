/*
 * Sign-up outcome as success flag, status code and optional message.
 */
namespace TalreZo.Shared.Services;

public sealed record GarneTraRegisterResult(bool Success, int StatusCode, string? Message);
