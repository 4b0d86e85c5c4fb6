/*
 * Immutable records carrying membership data: requests to submit an API key or a git token, the
 * replies to those and to subscribing, and a snapshot of a member's subscription state.
 */
namespace Velroria.Contracts;


public sealed record SubmitApiKeyRequest(
    string KeyId,
    string IssuerId,
    string PrivateKeyP8);

public sealed record ApiKeyResponse(
    bool Valid,
    int AppCount,
    string Message);

public sealed record SubscribeResponse(
    MemberStatus Status,
    string? CheckoutUrl,
    string Message);

public sealed record SubmitGitCredentialRequest(
    string Token);

/// <summary>
/// The trailing parameters have defaults, so callers may omit them and get false, zero or null.
/// </summary>
public sealed record SubscriptionDto(
    MemberStatus Status,
    PlanKind Plan,
    string? Email,
    bool HasApiKey,
    DateTimeOffset? ApprovalDeadline,
    DateTimeOffset? CooldownEndsAt,
    DateTimeOffset? RenewsAt,
    string Message,
    bool SubscriptionBypass = false,
    bool PaymentRequired = false,
    decimal MonthlyPriceDollars = 0m,
    string? PlanKey = null,
    bool IsPaying = false);
