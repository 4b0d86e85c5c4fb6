/*
 * Loads the dashboard and turns server DTOs into display text. LoadAsync fetches the subscription,
 * the allowance and one page of builds, one after another, and packs them into a
 * DashboardSnapshot. It uses the static mappers Describe, AllowanceLine, SessionExtrasFor and
 * ToRow to do this. ToRow builds each row from StageLabel, Details and Reason. The mappers keep no
 * state, so they can also be called on their own. Failures never escape as API or HTTP exceptions:
 * each one is turned into a snapshot instead.
 */
using System.Linq;
using System.Net.Http;
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>The dashboard snapshot plus the pure mapping from server DTOs to display strings.</summary>
public sealed class DashboardModel(AppServices app)
{
    /// <summary>Fetch the dashboard state. API and connection failures become a <c>Headline</c>.</summary>
    public async Task<DashboardSnapshot> LoadAsync(CancellationToken ct = default)
    {
        // With no token, no request is sent at all, and the signed-out snapshot carries no
        // message.
        if (!app.Api.HasToken) return DashboardSnapshot.SignedOut(null);
        try
        {
            // These calls are awaited one by one, so a failure in any of them skips the rest and
            // jumps to the catch blocks.
            SubscriptionDto sub = await app.Api.GetSubscriptionAsync(ct);
            AllowanceDto allowance = await app.Api.GetAllowanceAsync(ct);
            // Only the items of this single page become rows, and no later page is fetched.
            Page<BuildDto> builds = await app.Api.ListBuildsAsync(0, 12, ct);

            return new DashboardSnapshot(
                true,
                $"{sub.Email}: {Describe(sub.Status)}",
                sub.Message,
                sub.HasApiKey,
                sub.PaymentRequired,
                allowance.CanBuild,
                AllowanceLine(allowance),
                builds.Items.Select(ToRow).ToList(),
                null,
                sub.Status,
                sub.Email,
                allowance.WindowMinutesTotal,
                allowance.WindowMinutesUsed,
                allowance.WindowEnd,
                SessionExtrasFor(allowance),
                allowance.CreditMinutes);
        }
        catch (VelroriaApiException ex) when (ex.Status == 401)
        {
            // The 401 filter must come before the general VelroriaApiException handler, or an
            // expired sign-in would be reported as a generic error.
            return DashboardSnapshot.SignedOut("Your sign-in is no longer valid. Sign in again.");
        }
        catch (VelroriaApiException ex)
        {
            // SignedOut supplies the default fields and the API message. The with-expression then
            // keeps the user signed in and sets an error headline.
            return DashboardSnapshot.SignedOut(ex.Message) with { SignedIn = true, Headline = "Something went wrong" };
        }
        catch (HttpRequestException)
        {
            // Only HttpRequestException is treated as offline, so any other exception type still
            // propagates to the caller.
            return DashboardSnapshot.SignedOut("Could not reach the Velroria server. Check your connection.")
                with { SignedIn = true, Headline = "Offline" };
        }
    }

    /// <summary>Human wording for a member status.</summary>
    public static string Describe(MemberStatus s) => s switch
    {
        MemberStatus.New => "set up your account",
        MemberStatus.Pending => "waiting for approval",
        MemberStatus.Active => "active",
        MemberStatus.Rejected => "not approved",
        MemberStatus.Suspended => "suspended",
        _ => "cancelled",
    };

    public static string AllowanceLine(AllowanceDto a)
    {
        // The "0.#" format keeps at most one decimal, so 12.34 remaining of 60 reads "12.3 of 60
        // build minutes left". The reset time is shown in local short-time form.
        string line = $"{a.WindowMinutesRemaining:0.#} of {a.WindowMinutesTotal:0.#} build minutes left" +
                      $" (resets {a.WindowEnd.ToLocalTime():t})";
        if (a.CreditMinutes > 0m) line += $", {a.CreditMinutes:0.##} build minutes of credit";
        // The plural suffix depends on the count: 1 gives "1 free rebuild" and 3 gives "3 free
        // rebuilds".
        if (a.FreeRebuildCredits > 0) line += $", {a.FreeRebuildCredits} free rebuild{(a.FreeRebuildCredits == 1 ? "" : "s")}";
        return line;
    }

    /// <summary>The session sub-line for paid extras (build minutes and free rebuilds).</summary>
    public static string SessionExtrasFor(AllowanceDto a)
    {
        var parts = new List<string>();
        if (a.CreditMinutes > 0m) parts.Add($"{a.CreditMinutes:0.##} Build Minutes Credit");
        if (a.FreeRebuildCredits > 0) parts.Add($"{a.FreeRebuildCredits} Free Rebuild{(a.FreeRebuildCredits == 1 ? "" : "s")}");
        // When there is neither credit nor free rebuilds, the result is an empty string.
        return string.Join(" · ", parts);
    }

    public static BuildRow ToRow(BuildDto b)
    {
        string state = b.Status switch
        {
            JobStatus.Succeeded => "Succeeded",
            JobStatus.Failed => $"Failed ({b.ErrorStage})",
            JobStatus.Queued => b.QueuePosition is { } p ? $"Waiting (#{p})" : "Waiting",
            JobStatus.Assigned or JobStatus.Running => "Building",
            _ => "Cancelled",
        };
        // The leading spaces separate the minutes from the date in Text. When BuildMinutes is
        // null, this piece adds nothing.
        string clock = b.BuildMinutes is { } m ? $"  {m:0.#} min" : "";
        string byAgent = b.InitiatedBy switch { InitiatedBy.McpClaude => "  by Claude", InitiatedBy.McpCodex => "  by Codex", InitiatedBy.McpCursor => "  by Cursor", _ => "" };
        // Every non-terminal status counts as active, and the same flag decides whether a cancel
        // is offered.
        bool active = !BuildService.IsTerminal(b.Status);
        string detail = $"{b.Branch}  ·  {b.CreatedAt.ToLocalTime():g}";
        if (b.BuildMinutes is { } m2) detail += $"  ·  {m2:0.#} min";
        // Trim removes the two leading spaces that byAgent carries for Text, so the detail ends as
        // "· by Claude".
        if (byAgent.Length > 0) detail = detail + "  ·  " + byAgent.Trim();
        return new BuildRow(
            JobId: b.JobId,
            Text: $"{state}   {b.Branch}   {b.CreatedAt.ToLocalTime():g}{clock}{byAgent}",
            Succeeded: b.Status == JobStatus.Succeeded,
            Failed: b.Status == JobStatus.Failed,
            RepoUrl: b.RepoUrl,
            Label: StageLabel(b),
            Detail: detail,
            Active: active,
            CanCancel: active,
            Cancelled: b.Status == JobStatus.Cancelled,
            Details: Details(b),
            Reason: b.Status == JobStatus.Failed ? Reason(b) : null,
            CreatedAt: b.CreatedAt,
            StartedAt: b.StartedAt,
            FinishedAt: b.FinishedAt,
            BuildMinutes: b.BuildMinutes,
            Destination: b.Destination);
    }

    /// <summary>Why this build failed, in plain language. Only meaningful when <c>Status</c> is failed.</summary>
    public static string Reason(BuildDto b)
    {
        var head = FailureText.Headline(b.ErrorMessage, b.LogExcerpt);
        // A non-blank stage becomes a prefix, giving "<stage>: <headline>". A blank stage gives
        // the headline alone.
        return (string.IsNullOrWhiteSpace(b.ErrorStage) ? "" : $"{b.ErrorStage}: ") + head;
    }

    /// <summary>The full, multi-line detail shown when a build is opened, oldest fact first.</summary>
    public static string Details(BuildDto b)
    {
        string When(DateTimeOffset t) => t.ToLocalTime().ToString("g");
        var lines = new List<string> { "Result: " + StageLabel(b) };

        if (b.Status == JobStatus.Failed)
        {
            lines.Add("Failed at: " + (string.IsNullOrWhiteSpace(b.ErrorStage) ? "unknown" : b.ErrorStage));
            lines.Add("Reason: " + FailureText.Headline(b.ErrorMessage, b.LogExcerpt));
            var detail = FailureText.Clean(b.ErrorMessage);
            // The cleaned message is added only when it is non-empty and differs from the
            // headline, so the same text never appears twice.
            if (detail.Length > 0 && detail != FailureText.Headline(b.ErrorMessage, b.LogExcerpt))
                lines.Add("Detail: " + detail);
            if (FailureText.Hint(b.ErrorMessage, b.LogExcerpt) is { } hint)
                lines.Add("What to do: " + hint);
        }

        // Only issues whose severity is exactly "error" are listed, and at most the first ten of
        // them.
        var errors = b.Issues.Where(i => i.Severity == "error").Take(10).ToList();
        if (errors.Count > 0)
        {
            lines.Add("Compiler errors:");
            // Issues without a file show just their message, with no "file:line" prefix.
            lines.AddRange(errors.Select(i => i.File is null ? $"  {i.Message}" : $"  {i.File}:{i.Line}  {i.Message}"));
        }

        lines.Add("Repository: " + b.RepoUrl);
        lines.Add("Branch: " + b.Branch);
        lines.Add($"Scheme: {b.Scheme}   Configuration: {b.Configuration}   Destination: {b.Destination}");
        lines.Add("Requested: " + When(b.CreatedAt));
        if (b.StartedAt is { } started) lines.Add("Started: " + When(started));
        if (b.FinishedAt is { } finished) lines.Add("Finished: " + When(finished));
        if (b.BuildMinutes is { } minutes) lines.Add($"Build time: {minutes:0.#} min");
        // A charge line appears only for succeeded or failed builds. It reads "Charged: nothing"
        // when the amount is zero and the target is None.
        if (b.Status is JobStatus.Succeeded or JobStatus.Failed)
            lines.Add(b.AmountCharged > 0m || b.ChargedTo != ChargeTarget.None
                ? $"Charged to: {b.ChargedTo}"
                : "Charged: nothing");

        var log = FailureText.Clean(b.LogExcerpt);
        if (log.Length > 0)
        {
            lines.Add("Log (end):");
            // Only the last 60 lines of the cleaned log are kept.
            lines.Add(string.Join("\n", log.Split('\n').TakeLast(60)));
        }

        lines.Add($"Build id: {b.JobId}");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The queue position is shown only when it is greater than 1. Position 1 or no position gives
    /// the plain "Waiting for a Mac". A successful build sent to the Store is worded as an upload.
    /// </summary>
    public static string StageLabel(BuildDto b) => b.Status switch
    {
        JobStatus.Queued => b.QueuePosition is > 1 and var p ? $"Waiting for a Mac (#{p} in line)" : "Waiting for a Mac",
        JobStatus.Assigned => "Mac found, starting",
        JobStatus.Running => "Building",
        JobStatus.Succeeded => b.Destination == BuildDestination.Store ? "Uploaded to App Store Connect" : "Succeeded",
        JobStatus.Failed => "Failed",
        _ => "Cancelled",
    };
}
