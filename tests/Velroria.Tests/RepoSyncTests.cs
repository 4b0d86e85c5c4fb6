/*
 * Tests GitRepoSyncService and RepoSyncScheduler against repositories made on disk with git.
 * Origin creates a bare repository with one commit, Push commits from a throwaway clone, and the
 * service clones and pulls into Local. Credentials live in an in-memory store and state lives in a
 * JSON file under the per-test folder. Tests check what was persisted by reading that file through
 * a new FileRepoSyncStateStore. The scheduler's private timer is reached by reflection so it can
 * be fired at once.
 */
using System.Reflection;
using Velroria.RepoSync;

namespace Velroria.Tests;

/// <summary>The repository sync against local repositories: a bare origin and a second clone that pushes.</summary>
public class RepoSyncTests
{
    private static readonly RepoSyncCredentials Token = new() { Method = RepoAuthMethod.PersonalAccessToken, PersonalAccessToken = "tok" };

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, origin, clone
    /// and state file.
    /// </summary>
    private readonly string _root = Scratch.Folder();
    private readonly MemoryCredentialStore _credentials = new();
    private string StatePath => Path.Combine(_root, "state", "repo-sync-state.json");
    private string Local => Path.Combine(_root, "projects", "app");
    private string OriginPath => Path.Combine(_root, "origin.git");

    /// <summary>
    /// Every service made here shares the same credential store and state file, so what one
    /// instance saves, a later instance or a fresh FileRepoSyncStateStore can read.
    /// </summary>
    private GitRepoSyncService Service() => new(_credentials, new FileRepoSyncStateStore(StatePath));

    /// <summary>Connected to a new origin with a token.</summary>
    private GitRepoSyncService Connected()
    {
        var sync = Service();
        sync.Connect(Origin(), Token, Local);
        return sync;
    }

    [Fact]
    public void Connect_saves_the_credentials_and_the_configuration()
    {
        // The origin path is never created; the asserts show that Connect records settings and
        // credentials without needing the repository to exist.
        Service().Connect("/srv/app.git", Token, Local, "main");

        Assert.Equal(Token, _credentials.Load());
        Assert.Equal(new RepoSyncConfig("/srv/app.git", Local, "main"), new FileRepoSyncStateStore(StatePath).Load().Config);
    }

    [Fact]
    public void SyncNow_clones_first_then_pulls_a_pushed_change()
    {
        var sync = Connected();

        // There is no local clone before the first sync. The status must name origin's main head
        // and branch, and README.md must be on disk.
        var cloned = sync.SyncNow();
        Assert.Equal(Head(OriginPath), cloned.LastSyncedCommitSha);
        Assert.Equal("main", cloned.LastSyncedBranch);
        Assert.True(File.Exists(Path.Combine(Local, "README.md")));

        // Push returns the new origin head, which the second sync must report and persist.
        var pushed = Push("Feature.swift");
        var pulled = sync.SyncNow();

        Assert.Equal(pushed, pulled.LastSyncedCommitSha);
        Assert.True(File.Exists(Path.Combine(Local, "Feature.swift")));
        Assert.Equal(pulled, new FileRepoSyncStateStore(StatePath).Load().Status);
    }

    [Fact]
    public void Disconnect_deletes_the_credentials_and_empties_the_state()
    {
        var sync = Connected();
        sync.SyncNow();

        sync.Disconnect();

        Assert.Null(_credentials.Load());
        // After Disconnect, reloading the file must give a value equal to RepoSyncState.Empty.
        Assert.Equal(RepoSyncState.Empty, new FileRepoSyncStateStore(StatePath).Load());
    }

    // The schedule's interval is whole minutes (at least one), so the test fires the timer Start made
    // instead of waiting for it.
    [Fact]
    public async Task The_scheduler_syncs_on_the_persisted_schedule_and_reports_each_outcome()
    {
        var store = new FileRepoSyncStateStore(StatePath);
        using var scheduler = new RepoSyncScheduler(Connected());
        // TrySetResult keeps only the first outcome of each kind and does not throw if the timer
        // fires again.
        var succeeded = new TaskCompletionSource<RepoSyncStatus>();
        var failed = new TaskCompletionSource<Exception>();
        scheduler.SyncSucceeded += s => succeeded.TrySetResult(s);
        scheduler.SyncFailed += e => failed.TrySetResult(e);

        scheduler.Start();
        // With no schedule saved yet, Start creates no timer.
        Assert.Null(TimerOf(scheduler));

        // Saves an enabled schedule with a one-minute interval; the next Start reads it from the
        // same file and creates the timer.
        store.Save(store.Load() with { Schedule = new RepoSyncSchedule(true, 1) });
        scheduler.Start();
        // A due time of 0 with an Infinite period fires the callback once, right away, instead of
        // after a minute.
        TimerOf(scheduler)!.Change(0, Timeout.Infinite);
        Assert.Equal(Head(OriginPath), (await succeeded.Task.WaitAsync(TimeSpan.FromSeconds(30))).LastSyncedCommitSha);

        // With the origin removed, the next fired sync fails and is reported through SyncFailed.
        Directory.Delete(OriginPath, recursive: true);
        TimerOf(scheduler)!.Change(0, Timeout.Infinite);
        // IsType requires exactly RepoSyncException, not a subclass.
        Assert.IsType<RepoSyncException>(await failed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public void SyncNow_refuses_without_a_connection_or_credentials()
    {
        var sync = Service();
        // The missing connection is reported first, before any check on credentials.
        Assert.Equal("No repository is connected yet.", Assert.Throws<RepoSyncException>(() => sync.SyncNow()).Message);

        sync = Connected();
        // The configuration stays saved and only the credentials are removed, so the second
        // message is reached.
        _credentials.Delete();
        Assert.Equal("No repository credentials are stored.", Assert.Throws<RepoSyncException>(() => sync.SyncNow()).Message);
    }

    [Fact]
    public void An_unreachable_origin_is_recorded_and_the_last_sync_kept()
    {
        var sync = Connected();
        var last = sync.SyncNow();
        Directory.Delete(OriginPath, recursive: true);

        var error = Assert.Throws<RepoSyncException>(() => sync.SyncNow());

        Assert.StartsWith("Git operation failed: ", error.Message);
        // The stored status must equal the last successful one with only LastError set, so the
        // commit and branch from before survive a failed sync.
        Assert.Equal(last with { LastError = error.Message }, new FileRepoSyncStateStore(StatePath).Load().Status);
    }

    [Fact]
    public void A_pull_that_ends_in_merge_conflicts_is_recorded_as_a_failure()
    {
        var sync = Connected();
        var last = sync.SyncNow();
        // Origin and the local clone now each hold a different commit changing README.md, so the
        // pull cannot merge them cleanly.
        Push("README.md", "theirs");
        File.WriteAllText(Path.Combine(Local, "README.md"), "ours");
        // The identity is given on this command because the service's clone has no user configured
        // here.
        Git(Local, "-c", "user.name=Me", "-c", "user.email=me@example.com", "commit", "-q", "-am", "Ours");

        var error = Assert.Throws<RepoSyncException>(() => sync.SyncNow());

        Assert.Equal(last with { LastError = error.Message }, new FileRepoSyncStateStore(StatePath).Load().Status);
    }

    /// <summary>A bare origin on main holding one commit.</summary>
    private string Origin()
    {
        // -b main makes main the bare repository's first branch whatever git's default is.
        Git(_root, "init", "-q", "--bare", "-b", "main", OriginPath);
        Push("README.md");
        return OriginPath;
    }

    /// <summary>A second clone commits a file and pushes it; returns the new head.</summary>
    private string Push(string file, string? text = null)
    {
        // Each push uses its own work folder, so repeated pushes never collide.
        var work = Path.Combine(_root, "work-" + Guid.NewGuid().ToString("N"));
        Git(_root, "clone", "-q", OriginPath, work);
        // Without text, the file's content is its own name.
        File.WriteAllText(Path.Combine(work, file), text ?? file);
        Git(work, "add", file);
        Git(work, "-c", "user.name=Dev", "-c", "user.email=dev@example.com", "commit", "-q", "-m", "Add " + file);
        // HEAD:main sends the new commit to origin's main.
        Git(work, "push", "-q", "origin", "HEAD:main");
        return Head(OriginPath);
    }

    /// <summary>
    /// Reads main's commit in the given repository; Trim drops the newline git prints.
    /// </summary>
    private static string Head(string repo) => Git(repo, "rev-parse", "main").Trim();

    // The synchronous tests' way to the shared git helper.
    private static string Git(string dir, params string[] args) => GitWorld.Git(dir, args).GetAwaiter().GetResult();

    /// <summary>
    /// Reads the scheduler's private _timer through reflection. If GetField finds no such field,
    /// the ! leads to a NullReferenceException here.
    /// </summary>
    private static Timer? TimerOf(RepoSyncScheduler scheduler) =>
        (Timer?)typeof(RepoSyncScheduler).GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(scheduler);

    /// <summary>The credentials in memory (the app keeps them in PasswordVault, Windows-only).</summary>
    private sealed class MemoryCredentialStore : IRepoSyncCredentialStore
    {
        /// <summary>
        /// Holds one credentials value at a time: Save overwrites it, and Delete clears it so Load
        /// then gives null.
        /// </summary>
        private RepoSyncCredentials? _saved;
        public void Save(RepoSyncCredentials credentials) => _saved = credentials;
        public RepoSyncCredentials? Load() => _saved;
        public void Delete() => _saved = null;
    }
}
