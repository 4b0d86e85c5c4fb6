using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>
/// Summaries of a project's builds over a trailing window of zone-local calendar days.
/// </summary>
public static class BuildAnalytics
{
    /// Trailing windows, in days: 7, 30 and 90, plus 0 for no bound.
    public static readonly int[] Ranges = [7, 30, 90, 0];

    public static string RangeLabel(int days) => days switch
    {
        7 => "Last 7 Days",
        30 => "Last 30 Days",
        90 => "Last 90 Days",
        _ => "All Time"
    };

    /// The "Last <range>" window: the most recent <paramref name="days"/> calendar days in
    /// <paramref name="zone"/> time including today, so "Last 7 Days" on Aug 29 starts Aug 23.
    /// A non-positive value means no lower bound. The comparison window holds the
    /// <paramref name="days"/> calendar days before it, so a change needs both windows.
    public static BuildStats Compute(
        IEnumerable<BuildDto> source,
        DateTimeOffset now,
        int days,
        TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        var all = source.ToList();
        // days - 1 because today counts, so 7 starts at midnight six days before today.
        DateTimeOffset? from = days > 0 ? StartOfDay(now, zone, days - 1) : null;
        var builds = all.Where(b => from == null || b.CreatedAt >= from).ToList();
        // Cancelled builds are left out, so the success rate is succeeded over succeeded plus
        // failed.
        var finished = builds.Where(b => b.Status is JobStatus.Succeeded or JobStatus.Failed).ToList();
        var succeeded = builds.Count(b => b.Status == JobStatus.Succeeded);
        var failed = builds.Count(b => b.Status == JobStatus.Failed);
        var cancelled = builds.Count(b => b.Status == JobStatus.Cancelled);
        var inFlight = builds.Count(b => !BuildService.IsTerminal(b.Status));

        // Only finished builds with positive recorded minutes count, since null minutes fail the >
        // 0 test. Sorted ascending for Percentile, so [^1] is the longest.
        var duration = builds.Where(b => b.Status is JobStatus.Succeeded or JobStatus.Failed && b.BuildMinutes > 0)
            .Select(b => b.BuildMinutes!.Value)
            .OrderBy(x => x)
            .ToList();
        // Negative waits, from a start stamped before creation, are dropped.
        var waits = builds.Where(b => b.StartedAt != null)
            .Select(b => (b.StartedAt!.Value - b.CreatedAt).TotalSeconds)
            .Where(w => w >= 0)
            .ToList();

        double? change = null;
        if (days > 0)
        {
            // days * 2 - 1: for 7, the baseline covers the seven days from 13 days ago up to from.
            var previousFrom = StartOfDay(now, zone, days * 2 - 1);
            var baseline = all
                .Where(b => b.CreatedAt >= previousFrom && b.CreatedAt < from!.Value
                    && b.Status is JobStatus.Succeeded or JobStatus.Failed && b.BuildMinutes > 0)
                .Select(b => b.BuildMinutes!.Value)
                .ToList();
            // Both windows need durations; otherwise change stays null and Change shows no
            // footnote.
            if (baseline.Count > 0 && duration.Count > 0)
            {
                var previous = (double)baseline.Average();
                if (previous > 0)
                    change = ((double)duration.Average() - previous) / previous * 100;
            }
        }

        return new BuildStats(
            days,
            builds.Count,
            succeeded,
            failed,
            cancelled,
            inFlight,
            finished.Count > 0 ? (double)succeeded / finished.Count * 100 : null,
            duration.Count > 0 ? duration.Average() : null,
            duration.Count > 0 ? Percentile(duration, 50) : null,
            duration.Count > 0 ? Percentile(duration, 90) : null,
            duration.Count > 0 ? duration[^1] : null,
            builds.Sum(b => b.BuildMinutes ?? 0),
            waits.Count > 0 ? waits.Average() : null,
            builds.Count(b => b.Destination == BuildDestination.Device),
            builds.Count(b => b.Destination == BuildDestination.Store),
            change,
            PerDay(builds, now, days, zone),
            builds.Where(b => b.Status == JobStatus.Failed)
                .GroupBy(b => string.IsNullOrWhiteSpace(b.ErrorStage) ? "unknown" : b.ErrorStage!)
                .Select(g => new StageCount(g.Key, g.Count()))
                .OrderByDescending(s => s.Count)
                .ThenBy(s => s.Stage)
                .ToList(),
            builds.GroupBy(b => b.Branch)
                .Select(g => new BranchStat(g.Key, g.Count(), g.Count(b => b.Status == JobStatus.Failed),
                    g.Sum(b => b.BuildMinutes ?? 0)))
                .OrderByDescending(b => b.Builds)
                .ThenBy(b => b.Branch)
                .Take(8)
                .ToList(),
            builds.Where(b => b.BuildMinutes > 0)
                .OrderByDescending(b => b.BuildMinutes)
                .Select(b => new SlowBuild(b.JobId, b.Branch, b.BuildMinutes!.Value, b.CreatedAt, b.Destination, b.Status == JobStatus.Succeeded))
                .Take(5)
                .ToList());
    }

    /// Linear percentile over a non-empty, ascending list; 50 is the median, 90 is p90.
    public static decimal Percentile(IReadOnlyList<decimal> ascending, int percent)
    {
        // For [2, 4, 10] at 90 the rank is 1.8, so the result is 4 + (10 - 4) * 0.8 = 8.8. An
        // empty list throws on indexing.
        if (ascending.Count == 1) return ascending[0];
        var rank = (decimal)(ascending.Count - 1) * percent / 100;
        var lower = (int)Math.Floor(rank);
        var upper = Math.Min(lower + 1, ascending.Count - 1);
        return ascending[lower] + (ascending[upper] - ascending[lower]) * (rank - lower);
    }

    /// Midnight in the reporting zone; the instant's offset is whatever the zone shows then
    /// (DST included), so daily buckets stay a full day wide across a clock change.
    private static DateTimeOffset StartOfDay(DateTimeOffset now, TimeZoneInfo zone, int daysAgo)
    {
        var local = TimeZoneInfo.ConvertTime(now, zone);
        var date = local.Date.AddDays(-daysAgo);
        return new DateTimeOffset(date, zone.GetUtcOffset(date));
    }

    /// One bucket per local calendar day with zero fill. A bounded range spans its full calendar
    /// days; the unbounded range spans from the day of the first build. Runs longer than
    /// 120 days collapse into the 120 days up to today.
    private static List<DayBucket> PerDay(List<BuildDto> builds, DateTimeOffset now, int days, TimeZoneInfo zone)
    {
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, zone).DateTime);
        var start = days > 0
            ? today.AddDays(-(days - 1))
            : builds.Count > 0
                ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(builds.Min(b => b.CreatedAt), zone).DateTime)
                : today;
        // 119 days back plus today makes at most 120 buckets.
        if (today.DayNumber - start.DayNumber > 119)
            start = today.AddDays(-119);

        // Grouped by zone-local date, so a late-evening build lands on its local day.
        var byDay = builds.GroupBy(b => DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(b.CreatedAt, zone).DateTime))
            .ToDictionary(g => g.Key);
        var points = new List<DayBucket>();
        for (var day = start; day <= today; day = day.AddDays(1))
        {
            if (!byDay.TryGetValue(day, out var group))
            {
                points.Add(new DayBucket(day, 0, 0, 0, 0));
                continue;
            }
            points.Add(new DayBucket(day,
                group.Count(b => b.Status == JobStatus.Succeeded),
                group.Count(b => b.Status == JobStatus.Failed),
                group.Count(b => b.Status == JobStatus.Cancelled),
                group.Sum(b => b.BuildMinutes ?? 0)));
        }
        return points;
    }
}

/// <summary>Human wording for the analytics tab's raw numbers: a formatted duration or stage name.</summary>
public static class AnalyticsText
{
    /// <summary>
    /// 0.5 reads "30s", 4.5 reads "4.5 min", 12.4 reads "12 min", and null reads "—".
    /// </summary>
    public static string Minutes(decimal? m) => m is { } v
        ? v < 1 ? $"{v * 60:0}s" : v < 10 ? $"{v:0.0} min" : $"{v:0} min"
        : "—";

    public static string Percent(double? p) => p is { } v ? $"{v:0}%" : "—";

    /// <summary>
    /// Under a minute shows seconds; 90 reads "1.5 min".
    /// </summary>
    public static string Wait(double? seconds) => seconds is { } v
        ? v < 60 ? $"{v:0}s" : $"{v / 60:0.0} min"
        : "—";

    /// A duration's relative change wording for the summary footnote. Null when the window has no
    /// previous baseline to compare with.
    public static string? Change(double? percent, int days)
    {
        // The unbounded range has no baseline, so it always gives null.
        if (percent is not { } v || days <= 0) return null;
        // Under 1% either way counts as unchanged; 12.6 reads "13% slower".
        if (Math.Abs(v) < 1) return $"Same as the previous {days} days";
        return $"{Math.Abs(v):0}% {(v > 0 ? "slower" : "faster")} than the previous {days} days";
    }

    /// Display name for a failure stage id.
    public static string Stage(string stage) => stage switch
    {
        FailureStages.Fetch => "Fetching Source",
        FailureStages.Build => "Compiling",
        FailureStages.Sign => "Signing",
        FailureStages.Export => "Exporting",
        FailureStages.ArtifactUpload => "Uploading Build",
        FailureStages.StoreUpload => "Uploading to App Store Connect",
        FailureStages.Validation => "Validation",
        _ => "Unknown"
    };
}
