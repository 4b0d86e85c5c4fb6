namespace Velroria.RepoSync;

/// <summary>
/// Immutable snapshot of the most recent sync outcome, persisted to disk so the app
/// can display it across restarts and know what has already been applied.
/// </summary>
/// <remarks>
/// Separating status (what happened last) from config (how to sync) lets the scheduler and
/// the settings UI operate on the same state without one stomping on the other's fields.
/// </remarks>
public sealed record RepoSyncStatus(
    string? LastSyncedCommitSha,
    string? LastSyncedBranch,
    DateTimeOffset? LastSyncedAt,
    string? LastError)
{
    /// <summary>
    /// All-null fields mean no sync has happened yet.
    /// </summary>
    public static RepoSyncStatus Empty { get; } = new(null, null, null, null);
}

/// <summary>
/// The user-editable sync settings, kept separate from <see cref="RepoSyncConfig"/> so the
/// scheduler does not force the user to pick credentials just to enable auto-sync.
/// </summary>
public sealed record RepoSyncSchedule(
    bool IsEnabled,
    int IntervalMinutes)
{
    /// <summary>
    /// The 30 minutes is the interval Start uses if IsEnabled is later turned on without changing
    /// IntervalMinutes.
    /// </summary>
    public static RepoSyncSchedule Disabled { get; } = new(false, 30);
}

/// <summary>
/// The full persisted sync state: the connection config, the last sync outcome, and the schedule.
/// </summary>
public sealed record RepoSyncState(
    RepoSyncConfig? Config,
    RepoSyncStatus Status,
    RepoSyncSchedule Schedule)
{
    /// <summary>
    /// Load returns this when the file is missing, holds null, or cannot be parsed. A null Config
    /// means no connection has been set up.
    /// </summary>
    public static RepoSyncState Empty { get; } = new(
        Config: null,
        Status: RepoSyncStatus.Empty,
        Schedule: RepoSyncSchedule.Disabled);
}
