/*
 * Immutable records carry ready-to-show account page data: AccountOverview bundles display
 * strings, flags and usage figures, and CreditOption entries fill its Credits list.
 */
using System.Collections.Generic;

namespace Velroria.Client;

/// <summary>
/// Dollars is a decimal amount, while Minutes is held as text rather than a number.
/// </summary>
public sealed record CreditOption(string PackId, string Label, decimal Dollars, string Minutes);

/// <summary>
/// Only the last three parameters have defaults, so callers may omit them; when left out, HasPlan
/// is true, IsPaying is false and CurrentPlanKey is null.
/// </summary>
public sealed record AccountOverview(
    string? Email,
    string Initial,
    AccountStage Stage,
    SubscriptionState State,
    string MembershipLine,
    string AccountStatusLine,
    string StatusTitle,
    string StatusText,
    string? ActionText,
    bool ShowCheckStatus,
    string PlanName,
    string PlanPrice,
    string? NoteLine,
    bool HasUsage,
    double UsagePercent,
    string UsageText,
    string UsageCaption,
    UsageLevel UsageLevel,
    bool FreeAccess,
    bool HasApiKey,
    string CreditBalance,
    IReadOnlyList<CreditOption> Credits,
    IReadOnlyList<PlanOption> Plans,
    string? PortalUrl,
    string? CurrentPlanKey = null,
    bool IsPaying = false,
    bool HasPlan = true);

/// <summary>The membership as the account page shows it.</summary>
public enum SubscriptionState { Subscribed, Suspended, AwaitingApproval, NotSubscribed }
