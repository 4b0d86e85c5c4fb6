using System;
using System.Linq;
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>Membership and billing wording, and how the account page derives it.</summary>
public static class AccountModel
{
    public static readonly PlanOption BasicPlan = new("", "Basic Plan", "Free",
        "", ["Build time requires usage credits", "No limits to session length"], "");


    /// <summary>"$39 per month", "$2.50 per month", or "" when there is nothing to pay (the account
    /// has no active plan). The engine reports money in dollars and fractions of a dollar.</summary>
    public static string PriceText(decimal monthlyDollars) => monthlyDollars <= 0
        ? ""
        : $"${(monthlyDollars % 1 == 0 ? monthlyDollars.ToString("0") : monthlyDollars.ToString("0.00"))} per month";

    /// <summary>Persistent build time per relaunch — "No Included Build Minutes (Credit Only)",
    /// "60 Build Minutes per Session", or "" when the plan does not say.</summary>
    public static string PlanMinutesText(decimal? minutes) =>
        minutes is 0 ? "No Included Build Minutes (Credit Only)"
        : minutes is null ? ""
        : $"{minutes:0.##} Build Minutes per Session";
    /// <summary>How much build time a plan buys, or "" for "no plan" (so the caller can leave a
    /// meaningless figure out rather than show "0 minutes").</summary>
    public static string MinutesText(decimal buildMinutes) =>
        buildMinutes <= 0 ? "" : $"{buildMinutes:0.##} build minutes";

    /// <summary>The header chip: <c>Active</c> / <c>Suspended</c> / <c>Cancelled</c>, and plain
    /// "Not active" for every other status, including <see cref="MemberStatus.New"/>.</summary>
    public static string MembershipLine(MemberStatus s) => s switch
    {
        MemberStatus.Active => "Active",
        MemberStatus.Suspended => "Suspended",
        MemberStatus.Cancelled => "Cancelled",
        _ => "Not active",
    };

    /// <summary>How the membership request currently stands. <c>Expired</c> is shown for a pending
    /// request whose review deadline has already passed.</summary>
    public static string AccountStatusLine(MemberStatus s, bool expired) => s switch
    {
        MemberStatus.Active => "Approved",
        MemberStatus.Pending => expired ? "Expired" : "Pending",
        MemberStatus.New => "Not requested",
        MemberStatus.Rejected => "Not approved",
        MemberStatus.Suspended => "Suspended",
        _ => "Cancelled",
    };

    /// <summary>The quiet line under the title, worth saying only when it tells the user when
    /// something will happen. <c>null</c> when there is nothing to say.</summary>
    public static string? NoteLine(SubscriptionDto sub, DateTimeOffset now) => sub.Status switch
    {
        MemberStatus.Active when sub.RenewsAt is { } r => $"Renews {r.ToLocalTime():d}.",
        MemberStatus.Pending when sub.ApprovalDeadline is { } d && d > now =>
            $"We review requests within 24 hours (by {d.ToLocalTime():g}).",
        MemberStatus.Rejected or MemberStatus.Cancelled when sub.CooldownEndsAt is { } c && c > now =>
            $"You can request membership again after {c.ToLocalTime():d}.",
        _ => null,
    };

    /// <summary>What the user can still spend, in one quiet line: the credit build minutes, plus
    /// any free rebuilds they have been granted.</summary>
    public static string CreditBalance(AllowanceDto a)
    {
        // The 0.## format drops trailing zeros. 12.50 credit minutes and 2 rebuilds read "12.5
        // build minutes · 2 free rebuilds". Zero credit and no rebuilds read "No credit".
        var parts = new List<string>
            { a.CreditMinutes > 0 ? $"{a.CreditMinutes:0.##} build minutes" : "No credit" };
        // Exactly one rebuild takes the singular.
        if (a.FreeRebuildCredits > 0)
            parts.Add($"{a.FreeRebuildCredits} free rebuild{(a.FreeRebuildCredits == 1 ? "" : "s")}");
        return string.Join(" · ", parts);
    }

    /// <summary>The whole account state for a snapshot + the response. The clock is injectable so
    /// the deadline states can be tested.</summary>
    public static AccountOverview Build(DashboardSnapshot snap, SubscriptionDto sub, AllowanceDto allowance,
        IReadOnlyList<CreditPackDto>? packs = null, DateTimeOffset? at = null,
        CatalogDto? catalog = null)
    {
        // Every deadline comparison below uses this one instant, which defaults to the current UTC
        // time.
        var now = at ?? DateTimeOffset.UtcNow;
        // The stage comes from the snapshot alone; the subscription does not affect it.
        var stage = SetupFlow.Stage(snap);

        // A request that sat for 24h without a decision has passed. The server reports `Pending`
        // until something looks at it, so the deadline is how this screen can tell the difference
        // between "we are reviewing it" and "we missed".
        var expired = sub.Status == MemberStatus.Pending && sub.ApprovalDeadline is { } d && d <= now;

        // Maps the engine status onto the user-facing state. An unknown status becomes
        // `NotSubscribed`: the sign-up page then explains itself and does not need the server.
        var state = sub.Status switch
        {
            MemberStatus.Active => SubscriptionState.Subscribed,
            MemberStatus.Suspended => SubscriptionState.Suspended,
            MemberStatus.Pending => expired ? SubscriptionState.NotSubscribed : SubscriptionState.AwaitingApproval,
            _ => SubscriptionState.NotSubscribed,
        };

        var card = SetupFlow.Card(snap);
        // The setup card supplies the default wording, and the two checks below may replace it.
        // The expired check runs last, so when both apply it wins over the Ready blanking.
        var (headline, text, action) = (card.Title, card.Text, card.ActionText);
        // When they are ready, the card would say "You're all set." — on an account overview that
        // is noise, because everything above it already says so. Lead with the live status instead.
        if (stage == AccountStage.Ready)
        {
            (headline, text, action) = ("", "", null);
        }

        // An expired request is not the same as never having asked: lead with that, and offer
        // to request membership again.
        if (expired)
        {
            headline = "Request Expired";
            text = "Your membership request was not approved in time. You can request it again.";
            action = "Request Membership";
        }

        // Every plan the catalog offers, in the catalog's order. An account with no catalog
        // simply gets none.
        var plans = catalog?.Plans.Select(p => new PlanOption(
                            p.Key, p.Name, PriceText(p.MonthlyPriceDollars), p.Summary, p.Features,
                            PlanMinutesText(p.WindowMinutes))).ToList()
                        ?? new List<PlanOption>();

        // The plan the user is on: the offered plan with their plan key; when no offered plan
        // matches, the first offered plan is the best label there is.
        PlanOption? current = string.IsNullOrEmpty(sub.PlanKey) ? null
            : plans.FirstOrDefault(p => p.Key == sub.PlanKey) ?? plans.FirstOrDefault();


        // The meter only means something while they can use the app.
        var hasUsage = state == SubscriptionState.Subscribed && allowance.WindowMinutesTotal > 0;
        // With no usage the percentage stays 0, but UsageLevel below is still computed from that
        // 0.
        var pct = hasUsage ? RunMeter.SessionPercent(allowance.WindowMinutesTotal, allowance.WindowMinutesUsed) : 0d;

        return new AccountOverview(
            Email: sub.Email,
            Initial: Greeting.InitialFor(sub.Email),
            Stage: stage,
            State: state,
            MembershipLine: MembershipLine(sub.Status),
            AccountStatusLine: AccountStatusLine(sub.Status, expired),
            StatusTitle: headline,
            StatusText: text,
            ActionText: action,
            ShowCheckStatus: state == SubscriptionState.AwaitingApproval,
            PlanName: current?.Name ?? "",
            PlanPrice: current?.Price ?? "",
            NoteLine: NoteLine(sub, now),
            HasUsage: hasUsage,
            UsagePercent: pct,
            UsageText: hasUsage ? RunMeter.PercentText(pct) : "",
            UsageCaption: hasUsage ? RunMeter.SessionCaption(allowance.WindowEnd, DashboardModel.SessionExtrasFor(allowance)) : "",
            UsageLevel: RunMeter.Level(pct),
            FreeAccess: sub.SubscriptionBypass,
            HasApiKey: sub.HasApiKey,
            CreditBalance: CreditBalance(allowance),
            // The catalog's credit packs, or the separately loaded packs when there is no catalog.
            Credits: (catalog?.CreditPacks ?? packs ?? Array.Empty<CreditPackDto>()).Select(p =>
                    new CreditOption(p.PackId, p.Label, p.Dollars, MinutesText(p.BuildMinutes))).ToList(),
            Plans: plans,
            PortalUrl: BillingPortal.SafeUrl(catalog?.BillingPortalUrl)?.AbsoluteUri,
            CurrentPlanKey: current?.Key,
            IsPaying: sub.IsPaying,
            HasPlan: !string.IsNullOrEmpty(sub.PlanKey));
    }

    /// <summary>Loads the subscription, the allowance and the billing catalog. A failed catalog
    /// read (offline, or an older engine) does not lock the whole account away: the credit packs
    /// are then loaded on their own, and the page is built from whatever arrived.</summary>
    public static async Task<AccountOverview> LoadAsync(AppServices app, DashboardSnapshot snap, CancellationToken ct = default)
    {
        // Subscription and allowance are fetched one after the other, and a failure in either
        // propagates. Only the catalog read is allowed to fail.
        var sub = await app.Api.GetSubscriptionAsync(ct);
        var allowance = await app.Api.GetAllowanceAsync(ct);
        CatalogDto? catalog = null;
        IReadOnlyList<CreditPackDto> packs = Array.Empty<CreditPackDto>();
        // Only API and HTTP errors fall back; cancellation and other exceptions propagate. If both
        // the catalog and the packs fail, the page is built with no plans and no credit packs.
        try { catalog = await app.Api.GetCatalogAsync(ct); }
        catch (Exception ex) when (ex is VelroriaApiException or HttpRequestException)
        {
            // Top-ups should still work when an older engine has no billing catalog yet.
            try { packs = await app.Api.GetCreditPacksAsync(ct); }
            catch (Exception inner) when (inner is VelroriaApiException or HttpRequestException) { }
        }
        // Build reads packs only when the catalog is null.
        return Build(snap, sub, allowance, packs, catalog: catalog);
    }
}

/// <summary>
/// InitialFor trims first, so "  zoe" gives "Z", and null, empty or whitespace gives "?". Only the
/// first UTF-16 character is kept.
/// </summary>
public static class Greeting
{
    /// <summary>The avatar letter: the email's first character, upper-cased; "?" without one.</summary>
    public static string InitialFor(string? email) =>
        string.IsNullOrWhiteSpace(email) ? "?" : email.Trim()[..1].ToUpperInvariant();
}
