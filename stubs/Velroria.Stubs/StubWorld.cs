// Stand-in, not the product: the Velroria server's state, in memory. Each area of the
// stand-in adds its own part of this partial class in its own file.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Velroria.Contracts;

namespace Velroria.Stubs;

public sealed partial class StubWorld
{
    public ConcurrentDictionary<string, StubAccount> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, StubAccount> _tokens = new();

    public string IssueToken(StubAccount account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = account;
        return token;
    }

    public void RevokeTokens(StubAccount account)
    {
        foreach (var (token, owner) in _tokens)
            if (owner == account) _tokens.TryRemove(token, out _);
    }

    /// <summary>The account behind the request's bearer token, or null (the caller answers 401).</summary>
    public StubAccount? Authed(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
               && _tokens.TryGetValue(header["Bearer ".Length..], out var account)
               && Accounts.ContainsKey(account.Email)
            ? account
            : null;
    }

    /// <summary>A Store build the stand-in Mac uploaded; the App Store Connect world listens.</summary>
    public event Action<StubAccount, StoreUpload>? StoreUploaded;

    public void UploadToStore(StubAccount account, StoreUpload upload) => StoreUploaded?.Invoke(account, upload);

    public static IResult Unauthorized() =>
        StubServer.Error(401, ErrorCodes.Unauthorized, "Sign in first.");
}

/// <summary>What a Store build sent to App Store Connect: the app's bundle id, version and build number.</summary>
public sealed record StoreUpload(string BundleId, string Version, string BuildNumber);

/// <summary>One account. Fields are public: the stand-in is one process and keeps it plain.</summary>
public sealed partial class StubAccount(string email, string password, string? name)
{
    public string Email { get; } = email;
    public string Password { get; set; } = password;
    public string? Name { get; } = name;
    public bool Verified { get; set; }

    // The last emailed code and what it is for ("confirm" or "reset").
    public string? Code { get; set; }
    public string? CodePurpose { get; set; }

    public MemberStatus Status { get; set; } = MemberStatus.New;
    public DateTimeOffset? ApprovalDeadline { get; set; }
    public DateTimeOffset? CooldownEndsAt { get; set; }
    public bool Paying { get; set; }
    public string? PlanKey { get; set; }
    public SubmitApiKeyRequest? ApiKey { get; set; }
    public string? GitToken { get; set; }

    // The session window and the credit that a build spends.
    public decimal WindowMinutesTotal { get; set; }
    public decimal WindowMinutesUsed { get; set; }
    public decimal CreditMinutes { get; set; }

    /// <summary>Active and paid for, with minutes left: the only state a build starts in.</summary>
    public bool CanBuild(out string reason)
    {
        reason = Status != MemberStatus.Active ? "Your membership is not active."
            : !Paying ? "Add payment details to start building."
            : WindowMinutesTotal - WindowMinutesUsed <= 0 && CreditMinutes <= 0 ? "You have no build minutes left."
            : "";
        return reason.Length == 0;
    }
}
