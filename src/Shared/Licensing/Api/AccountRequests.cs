/*
 * Immutable request bodies for account operations: sign-up (terms acceptance defaults to false,
 * name to null), sign-in, email verification by code, email-only requests, and password reset by
 * code.
 */
namespace Shared.Licensing.Api;

/// <summary>
/// Mirrored request body shapes.
/// </summary>
public sealed record SignUpRequest(
    string Email,
    string Password,
    bool AcceptTerms = false,
    string? Name = null);

public sealed record SignInRequest(
    string Email,
    string Password);

public sealed record VerifyEmailRequest(
    string Email,
    string Code);

/// <summary>
/// Carries only an address, for any request that needs nothing else.
/// </summary>
public sealed record EmailRequest(
    string Email);

public sealed record ResetPasswordRequest(
    string Email,
    string Code,
    string NewPassword);
