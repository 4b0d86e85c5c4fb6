/*
 * Holds a flat set of string constants naming error conditions: general request, billing and build
 * codes first, then account sign-in and email codes. Every value is a lowercase snake_case string.
 */
namespace Velroria.Contracts;

/// <summary>
/// The class holds only const members, so C# copies each value into any assembly that references it
/// when that assembly compiles, and changing a value means rebuilding those assemblies.
/// </summary>
public static class ErrorCodes
{
    public const string Unauthorized = "unauthorized";
    public const string NotActive = "not_active";
    public const string PaymentRequired = "payment_required";
    public const string AllowanceExhausted = "allowance_exhausted";
    public const string InsufficientUsage = "insufficient_usage";
    public const string TooManyQueued = "too_many_queued";
    public const string InvalidBranch = "invalid_branch";
    public const string InvalidRepoUrl = "invalid_repo_url";
    public const string InvalidRequest = "invalid_request";
    public const string NoApiKey = "no_api_key";
    public const string InvalidApiKey = "invalid_api_key";
    public const string CooldownActive = "cooldown_active";
    public const string NotFound = "not_found";
    public const string Conflict = "conflict";
    public const string ArtifactUnavailable = "artifact_unavailable";
    public const string InviteNotAccepted = "invite_not_accepted";
    public const string StorageUnavailable = "storage_unavailable";
    public const string PaymentsNotConfigured = "payments_not_configured";
    /// <summary>
    /// A new code should keep the snake_case form and a value distinct from the others, since two
    /// names sharing one string cannot be told apart by comparing strings.
    /// </summary>
    public const string GitAccessRequired = "git_access_required";

    // Account verification, sign-in, and email
    public const string InvalidCode = "invalid_code";
    public const string RateLimited = "rate_limited";
    public const string InvalidCredentials = "invalid_credentials";
    public const string WeakPassword = "weak_password";
    public const string EmailUnverified = "email_unverified";
    public const string AccountLocked = "account_locked";
    public const string EmailFailed = "email_failed";
}
