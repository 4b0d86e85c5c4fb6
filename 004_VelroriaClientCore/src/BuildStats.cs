using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>One branch inside the activity (how often it builds, how often it fails, how long it takes).</summary>
public sealed record BranchStat(string Branch, int Builds, int Failed, decimal Minutes);

/// <summary>A single notably long build.</summary>
public sealed record SlowBuild(Guid JobId, string? Branch, decimal Minutes, DateTimeOffset At,
    BuildDestination Destination, bool Succeeded);

/// <summary>Everything the admin panel's statistics deck draws, for a given window.
/// Builds and archives are counted separately.</summary>
public sealed record BuildStats(
    int Days, int Total, int Succeeded, int Failed, int Cancelled, int InProgress,
    double? SuccessRate, decimal? AverageMinutes, decimal? MedianMinutes, decimal? P90Minutes,
    decimal? LongestMinutes, decimal TotalMinutes, double? AverageWaitSeconds,
    int Builds, int Archives, double? AverageMinutesChange,
    IReadOnlyList<DayBucket> PerDay,
    IReadOnlyList<StageCount> FailureStages,
    IReadOnlyList<BranchStat> Branches,
    IReadOnlyList<SlowBuild> Slowest)
{
    /// <summary>The busiest day — the sparkline and the minutes chart both scale to it.</summary>
    public decimal PeakDayMinutes => PerDay.Count == 0 ? 0m : PerDay.Max(d => d.Minutes);
    /// <summary>
    /// Busiest day by job count. The empty check is needed because Max over an empty sequence
    /// throws InvalidOperationException, so a window with no day buckets gives 0 instead of
    /// failing. Anything that divides by this value must allow for that zero.
    /// </summary>
    public int PeakDayBuilds => PerDay.Count == 0 ? 0 : PerDay.Max(d => d.Total);

    /// <summary>Empty state: with no jobs yet, the panel shows a placeholder instead of a wall of zeros.</summary>
    public bool HasBuilds => Total > 0;
}
