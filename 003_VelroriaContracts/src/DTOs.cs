using System.Text.Json.Serialization;

namespace Velroria.Contracts;

/// <summary>
/// Values are serialized by name, not number. Renaming a member changes the wire form, but
/// reordering does not. ChargeTarget below uses the same converter.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum BuildDestination
{
    Device,
    Store
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ChargeTarget
{
    None,
    Allowance,
    Payg
}

public sealed record DeliveryFailedRequest(string Reason);

public sealed record GitAccessDto(
    GitAccessStatus Status,
    bool IsGitHub,
    string? Message,
    string? InstallUrl);

// A plan the client may buy or move to.
public sealed record PlanDto(
    string Key,
    string Name,
    string Summary,
    IReadOnlyList<string> Features,
    decimal MonthlyPriceDollars,
    string StripeLink,
    decimal? WindowMinutes = null);

/// <summary>
/// AccountModel passes BillingPortalUrl through BillingPortal.SafeUrl before using it.
/// </summary>
public sealed record CatalogDto(
    IReadOnlyList<PlanDto> Plans,
    IReadOnlyList<CreditPackDto> CreditPacks,
    string BillingPortalUrl);

/// <summary>One selectable Xcode version as reported by the server.</summary>
public sealed record XcodeVersionDto(
    string Key,
    string Label,
    bool Available,
    string Note);

/// <summary>Moving from the current subscription to another plan.</summary>
public sealed record ChangePlanRequest(string? PlanKey);

public sealed record PlanChangeResult(
    string? RedirectUrl,
    SubscriptionDto? Subscription);

public sealed record PortalSessionResult(string Url);
