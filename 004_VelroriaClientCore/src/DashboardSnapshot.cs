/*
 * Holds the immutable data the dashboard draws: BuildRow describes one job and decides whether it
 * survives a clear, while DashboardSnapshot bundles account state, allowance figures and the row
 * list.
 */
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>One row in the build stream.</summary>
public sealed record BuildRow(
    Guid JobId,
    string Text,
    bool Succeeded,
    bool Failed,
    string? RepoUrl = null,
    string Label = "",
    string Detail = "",
    bool Active = false,
    bool CanCancel = false,
    bool Cancelled = false,
    string Details = "",
    string? Reason = null,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? StartedAt = null,
    DateTimeOffset? FinishedAt = null,
    decimal? BuildMinutes = null,
    BuildDestination Destination = BuildDestination.Device)
{
    /// <summary>Active builds are always visible; finished ones clear when requested.</summary>
    public bool VisibleAfter(DateTimeOffset? clearedAt)
    {
        // A running build ignores the clear timestamp, so it stays listed even if created before
        // the clear.
        if (Active)
            return true;
        // With no clear recorded, every finished row shows.
        if (clearedAt is null)
            return true;
        // Rows without CreatedAt are kept; otherwise only strictly newer rows pass, so a row
        // created exactly at clearedAt is hidden.
        return CreatedAt is null || CreatedAt > clearedAt.Value;
    }
}

/// <summary>Everything the UI needs to draw. Immutable, plain, no platform types.</summary>
public sealed record DashboardSnapshot(
    bool SignedIn,
    string Headline,
    string Message,
    bool HasApiKey,
    bool PaymentRequired,
    bool CanBuild,
    string AllowanceText,
    IReadOnlyList<BuildRow> Builds,
    string? Error,
    MemberStatus? Status = null,
    string? Email = null,
    decimal SessionMinutesTotal = 0m,
    decimal SessionMinutesUsed = 0m,
    DateTimeOffset? SessionResetsAt = null,
    string SessionExtras = "",
    decimal CreditMinutes = 0m)
{
    /// <summary>
    /// Only the error varies; Builds is empty and every later parameter keeps its default, such as
    /// zero minutes and a null Status.
    /// </summary>
    public static DashboardSnapshot SignedOut(string? error = null) => new(
        SignedIn: false,
        Headline: "Not signed in",
        Message: "Sign in or create an account.",
        HasApiKey: false,
        PaymentRequired: false,
        CanBuild: false,
        AllowanceText: "",
        Builds: [],
        Error: error);
}
