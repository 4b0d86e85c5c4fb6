// Stand-in for the Velroria server's account, membership and billing routes. Billing answers
// unpaid: only a test's own call to a /stub/... route approves a membership or marks it paid.
using System.Security.Cryptography;
using Velroria.Contracts;

namespace Velroria.Stubs;

public static class AccountRoutes
{
    public static readonly PlanDto[] Plans =
    [
        new("standard", "Standard", "For one app", ["60 build minutes per session"], 39m, "", 60m),
        new("pro", "Pro", "For a team", ["180 build minutes per session"], 99m, "", 180m),
    ];

    public static readonly CreditPackDto[] Packs =
    [
        new("minutes-60", "60 build minutes", 10m, 60m),
        new("minutes-300", "300 build minutes", 40m, 300m),
    ];

    public static void MapAccountRoutes(this WebApplication app)
    {
        var api = app.MapGroup("/api/v1");

        api.MapPost("/auth/register", (RegisterRequest r, StubWorld w) =>
        {
            if (!r.AcceptedTerms) return StubServer.Error(400, ErrorCodes.InvalidRequest, "Accept the terms to create an account.");
            if (!r.Email.Contains('@')) return StubServer.Error(400, ErrorCodes.InvalidRequest, "Enter a valid email address.");
            var account = new StubAccount(r.Email.Trim(), r.Password, r.Name);
            if (!w.Accounts.TryAdd(account.Email, account))
                return StubServer.Error(409, ErrorCodes.Conflict, "An account with this email already exists. Sign in instead.");
            SendCode(account, "confirm");
            return Results.NoContent();
        });

        api.MapPost("/auth/verify-email", (VerifyEmailRequest r, StubWorld w) =>
        {
            if (!w.Accounts.TryGetValue(r.Email.Trim(), out var a) || a.CodePurpose != "confirm" || a.Code != r.Code.Trim())
                return StubServer.Error(400, ErrorCodes.InvalidCode, "That code is not right. Check the email or send a new code.");
            a.Verified = true;
            a.Code = null;
            return Results.Ok(new SignInResponse(w.IssueToken(a)));
        });

        api.MapPost("/auth/resend-verification", (EmailRequest r, StubWorld w) =>
        {
            if (w.Accounts.TryGetValue(r.Email.Trim(), out var a) && !a.Verified) SendCode(a, "confirm");
            return Results.NoContent();
        });

        api.MapPost("/auth/login", (LoginRequest r, StubWorld w) =>
        {
            if (!w.Accounts.TryGetValue(r.Email.Trim(), out var a) || a.Password != r.Password)
                return StubServer.Error(401, ErrorCodes.InvalidCredentials, "The email or password is not right.");
            if (!a.Verified)
                return StubServer.Error(403, ErrorCodes.EmailUnverified, "Confirm your email first. Enter the code we sent you.");
            return Results.Ok(new SignInResponse(w.IssueToken(a)));
        });

        api.MapGet("/me/subscription", (HttpContext http, StubWorld w) =>
            w.Authed(http) is { } a ? Results.Ok(Subscription(a)) : StubWorld.Unauthorized());

        api.MapGet("/me/allowance", (HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            var now = DateTimeOffset.UtcNow;
            var can = a.CanBuild(out var reason);
            return Results.Ok(new AllowanceDto(now.AddHours(-1), now.AddHours(4), a.WindowMinutesTotal, a.WindowMinutesUsed,
                Math.Max(0, a.WindowMinutesTotal - a.WindowMinutesUsed), 0m, 0m, 0m, 0, can, reason, a.CreditMinutes));
        });

        // Requesting membership: the request waits for review, and the checkout link is where the
        // payment details would be added. Nothing here approves it or takes a payment.
        api.MapPost("/me/subscribe", (HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (a.Status is MemberStatus.New or MemberStatus.Rejected or MemberStatus.Cancelled
                || a.Status == MemberStatus.Pending && a.ApprovalDeadline <= DateTimeOffset.UtcNow)
            {
                a.Status = MemberStatus.Pending;
                a.ApprovalDeadline = DateTimeOffset.UtcNow.AddHours(24);
            }
            return Results.Ok(new SubscribeResponse(a.Status, Checkout(http, a, "membership"), Subscription(a).Message));
        });

        api.MapPost("/auth/forgot-password", (EmailRequest r, StubWorld w) =>
        {
            // The same answer whether or not the account exists: the address is not confirmed to anyone.
            if (w.Accounts.TryGetValue(r.Email.Trim(), out var a)) SendCode(a, "reset");
            return Results.NoContent();
        });

        api.MapPost("/auth/reset-password", (ResetPasswordRequest r, StubWorld w) =>
        {
            if (!w.Accounts.TryGetValue(r.Email.Trim(), out var a) || a.CodePurpose != "reset" || a.Code != r.Code.Trim())
                return StubServer.Error(400, ErrorCodes.InvalidCode, "That code is not right. Check the email or send a new code.");
            if (Weak(r.NewPassword)) return WeakPassword();
            a.Password = r.NewPassword;
            a.Verified = true; // the code reached the address
            a.Code = null;
            return Results.NoContent();
        });

        api.MapPost("/me/delete-account", (DeleteAccountRequest r, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (a.Password != r.Password)
                return StubServer.Error(401, ErrorCodes.InvalidCredentials, "That password is not right. Your account was not deleted.");
            w.Accounts.TryRemove(a.Email, out _);
            w.RevokeTokens(a);
            return Results.NoContent();
        });

        api.MapPost("/me/api-key", (SubmitApiKeyRequest r, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (KeyProblem(r) is { } problem) return StubServer.Error(400, ErrorCodes.InvalidApiKey, problem);
            a.ApiKey = r;
            return Results.Ok(new ApiKeyResponse(true, 0, $"Key {r.KeyId} is connected."));
        });

        api.MapGet("/me/catalog", (HttpContext http, StubWorld w) => w.Authed(http) is { } a
            ? Results.Ok(new CatalogDto(Plans, Packs, Portal(http, a)))
            : StubWorld.Unauthorized());

        api.MapGet("/me/credit-packs", (HttpContext http, StubWorld w) =>
            w.Authed(http) is not null ? Results.Ok(Packs) : StubWorld.Unauthorized());

        api.MapPost("/me/credits/checkout", (CreditCheckoutRequest r, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (Packs.All(p => p.PackId != r.PackId)) return StubServer.Error(400, ErrorCodes.InvalidRequest, "No such credit pack.");
            if (a.Status == MemberStatus.New) return StubServer.Error(409, ErrorCodes.Conflict, "Request a membership before buying credit.");
            return Results.Ok(new CreditCheckoutResponse(Checkout(http, a, "credits-" + r.PackId)));
        });

        // A plan change: a paid plan not yet paid for goes through checkout; a paying account
        // switches at once; no plan at all cancels the membership.
        api.MapPost("/me/plan", (ChangePlanRequest r, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (a.Status != MemberStatus.Active) return StubServer.Error(409, ErrorCodes.NotActive, "Your membership is not active.");
            if (r.PlanKey is null)
            {
                a.Status = MemberStatus.Cancelled;
                a.Paying = false;
                a.PlanKey = null;
                a.WindowMinutesTotal = 0;
                return Results.Ok(new PlanChangeResult(null, Subscription(a)));
            }
            if (Plans.FirstOrDefault(p => p.Key == r.PlanKey) is not { } plan)
                return StubServer.Error(400, ErrorCodes.InvalidRequest, "No such plan.");
            if (!a.Paying) return Results.Ok(new PlanChangeResult(Checkout(http, a, "plan-" + plan.Key), null));
            a.PlanKey = plan.Key;
            a.WindowMinutesTotal = plan.WindowMinutes ?? 0;
            return Results.Ok(new PlanChangeResult(null, Subscription(a)));
        });

        api.MapPost("/me/billing/payment-methods", (HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            return a.Paying
                ? Results.Ok(new PortalSessionResult(Portal(http, a)))
                : StubServer.Error(409, ErrorCodes.Conflict, "There are no payment details on file yet.");
        });

        // Where the links lead in a browser: the stand-in takes no payment on these pages.
        app.MapGet("/stub/checkout/{what}", (string what, string? email) =>
            $"Velroria stand-in checkout '{what}' for {email}. Nothing is charged here; a test marks it paid with POST /stub/accounts/{{email}}/paid.");
        app.MapGet("/stub/portal", (string? email) =>
            $"Velroria stand-in billing portal for {email}. No card is stored here.");

        // Stand-in only: what the review and the payment provider would do. Tests call these.
        var stub = app.MapGroup("/stub/accounts/{email}");
        stub.MapPost("/approve", (string email, StubWorld w) => Change(w, email, a =>
        {
            a.Status = MemberStatus.Active;
            a.ApprovalDeadline = null;
        }));
        stub.MapPost("/paid", (string email, string? plan, StubWorld w) => Change(w, email, a =>
        {
            var chosen = Plans.FirstOrDefault(p => p.Key == plan) ?? Plans[0];
            a.Paying = true;
            a.PlanKey = chosen.Key;
            a.WindowMinutesTotal = chosen.WindowMinutes ?? 0;
        }));
        stub.MapPost("/credits", (string email, string pack, StubWorld w) => Change(w, email, a =>
            a.CreditMinutes += Packs.First(p => p.PackId == pack).BuildMinutes));
        // A review that decided otherwise (Rejected, Suspended, Cancelled), or a request left
        // past its 24-hour deadline.
        stub.MapPost("/status/{status}", (string email, MemberStatus status, StubWorld w) => Change(w, email, a =>
        {
            a.Status = status;
            if (status != MemberStatus.Pending) a.ApprovalDeadline = null;
        }));
        stub.MapPost("/expire", (string email, StubWorld w) => Change(w, email, a =>
        {
            a.Status = MemberStatus.Pending;
            a.ApprovalDeadline = DateTimeOffset.UtcNow.AddMinutes(-1);
        }));

    }

    /// <summary>The server's password rule: 8 characters, upper and lower case, a digit and a symbol.</summary>
    private static bool Weak(string password) =>
        password.Length < 8 || !password.Any(char.IsUpper) || !password.Any(char.IsLower)
        || !password.Any(char.IsDigit) || password.All(char.IsLetterOrDigit);

    private static IResult WeakPassword() => StubServer.Error(400, ErrorCodes.WeakPassword,
        "Use at least 8 characters, with uppercase and lowercase letters, a number and a special character.");

    /// <summary>What is wrong with a submitted key, or null: Apple's ID shapes and an EC P-256 .p8.</summary>
    private static string? KeyProblem(SubmitApiKeyRequest r)
    {
        if (r.KeyId.Length != 10 || !r.KeyId.All(char.IsAsciiLetterOrDigit)) return "The Key ID is not right.";
        if (!Guid.TryParse(r.IssuerId, out _)) return "The Issuer ID is not right.";
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(r.PrivateKeyP8);
            if (key.ExportParameters(false).Curve.Oid?.Value == "1.2.840.10045.3.1.7") return null; // P-256
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { }
        return "The private key is not an App Store Connect .p8 key.";
    }

    private static string Portal(HttpContext http, StubAccount a) =>
        $"{StubServer.Origin(http)}/stub/portal?email={Uri.EscapeDataString(a.Email)}";

    private static IResult Change(StubWorld w, string email, Action<StubAccount> change)
    {
        if (!w.Accounts.TryGetValue(email, out var a)) return StubServer.Error(404, ErrorCodes.NotFound, "No such account.");
        change(a);
        return Results.Ok(Subscription(a));
    }

    /// <summary>The six-digit code, "emailed": the stand-in writes the mail to its console.</summary>
    public static void SendCode(StubAccount a, string purpose)
    {
        a.Code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        a.CodePurpose = purpose;
        Console.WriteLine($"[mail] to {a.Email}: your Velroria code is {a.Code} ({purpose})");
    }

    public static string Checkout(HttpContext http, StubAccount a, string what) =>
        $"{StubServer.Origin(http)}/stub/checkout/{what}?email={Uri.EscapeDataString(a.Email)}";

    public static SubscriptionDto Subscription(StubAccount a)
    {
        var plan = Plans.FirstOrDefault(p => p.Key == a.PlanKey);
        var paymentRequired = a.Status == MemberStatus.Active && !a.Paying;
        var message = a.Status switch
        {
            MemberStatus.New => "Request a membership to start building.",
            MemberStatus.Pending => "Your membership request is being reviewed.",
            MemberStatus.Active when paymentRequired => "Your membership is approved. Add payment details to start building.",
            MemberStatus.Active => "Your membership is active.",
            MemberStatus.Rejected => "Your membership request was not approved.",
            MemberStatus.Suspended => "Your membership is suspended. Contact support.",
            _ => "Your membership was cancelled.",
        };
        return new SubscriptionDto(a.Status, PlanKind.Membership, a.Email, a.ApiKey is not null, a.ApprovalDeadline,
            a.CooldownEndsAt, a.Paying ? DateTimeOffset.UtcNow.AddDays(30) : null, message,
            PaymentRequired: paymentRequired, MonthlyPriceDollars: plan?.MonthlyPriceDollars ?? 0m,
            PlanKey: a.PlanKey, IsPaying: a.Paying);
    }
}
