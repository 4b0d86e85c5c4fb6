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
            if (a.Status is MemberStatus.New or MemberStatus.Rejected or MemberStatus.Cancelled)
            {
                a.Status = MemberStatus.Pending;
                a.ApprovalDeadline = DateTimeOffset.UtcNow.AddHours(24);
            }
            return Results.Ok(new SubscribeResponse(a.Status, Checkout(http, a, "membership"), Subscription(a).Message));
        });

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
    }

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
