/*
 * Immutable records for sign-up, registration, login, email verification, password reset and
 * account deletion requests, the tokens returned on sign-in and sign-up, and a record of accepted
 * consent.
 */
namespace Velroria.Contracts;

public sealed record SignupRequest(string Email, string DisplayName);

/// <summary>
/// Name may be null, and AcceptedTerms is false unless a caller sets it explicitly.
/// </summary>
public sealed record RegisterRequest(
    string Email,
    string Password,
    string? Name,
    bool AcceptedTerms = false);

public sealed record ConsentRecordDto(
    Guid        MemberId,
    string      Email,
    string      Version,
    DateTimeOffset AcceptedAt);

public sealed record LoginRequest(string Email, string Password);

public sealed record VerifyEmailRequest(string Email, string Code);

public sealed record EmailRequest(string Email);

public sealed record ResetPasswordRequest(string Email, string Code, string NewPassword);

public sealed record DeleteAccountRequest(string Password);

public sealed record SignInResponse(string ApiToken);

public sealed record SignupResponse(Guid MemberId, string ApiToken);
