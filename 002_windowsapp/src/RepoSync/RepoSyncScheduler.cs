namespace Velroria.RepoSync;

/// <summary>
/// Runs syncs on a background timer using the interval from the persisted schedule.
/// </summary>
public sealed class RepoSyncScheduler : IDisposable
{
    private GitRepoSyncService _syncService;
    private Timer? _timer;

    public RepoSyncScheduler(GitRepoSyncService syncService)
    {
        _syncService = syncService;
    }

    public event Action<RepoSyncStatus>? SyncSucceeded;
    public event Action<Exception>? SyncFailed;

    /// <summary>
    /// (Re)starts the timer using the current schedule. Safe to call repeatedly after the user
    /// changes the schedule — it stops any existing timer first.
    /// </summary>
    public void Start()
    {
        // Stopping first means repeated Start calls never leave two timers firing.
        Stop();

        RepoSyncSchedule schedule = _syncService.GetState().Schedule;
        if (!schedule.IsEnabled)
        {
            return;
        }

        // An IntervalMinutes of 0 or -5 becomes 1 minute, because a zero period would fire only
        // once and a negative one would throw.
        TimeSpan interval = TimeSpan.FromMinutes(Math.Max(1, schedule.IntervalMinutes));
        // The first sync runs after one full interval, not at Start, and each run executes on a
        // thread-pool thread.
        _timer = new Timer(_ => RunScheduledSync(), null, interval, interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose()
    {
        Stop();
    }

    private void RunScheduledSync()
    {
        // An exception escaping a timer callback would end the process, so every failure is routed
        // to SyncFailed.
        try
        {
            RepoSyncStatus status = _syncService.SyncNow();
            SyncSucceeded?.Invoke(status);
        }
        catch (Exception exception)
        {
            SyncFailed?.Invoke(exception);
        }
    }
}
