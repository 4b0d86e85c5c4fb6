using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Velroria.Client;
/// <summary>
/// UI-ready result of adding a project: the entry, plus any non-fatal
/// warning and whether it was already in the list.
/// </summary>
public sealed record ProjectAddResult(ProjectEntry Project, string? Warning, bool AlreadyAdded);
/// <summary>
/// The client's list of projects: opening the app restores what you had, and
/// each one still knows which local clone it syncs, so Start can update that
/// clone before building. One sitting on this Windows PC -- deliberately not
/// synced between machines, since the clone paths are machine-specific.
/// </summary>
public sealed class ProjectStore
{
    private string _directory;

    public ProjectStore(string directory) => _directory = directory;

    private string PathOf => Path.Combine(_directory, "projects.json");

    /// <summary>What's saved, possibly nothing; a damaged file reads as an empty
    /// list (and is overwritten on the next save) rather than failing start-up.</summary>
    public IReadOnlyList<ProjectEntry> List()
    {
        try
        {
            // A file holding JSON null also reads as empty. Only JsonException is caught, so I/O
            // errors still throw.
            return File.Exists(PathOf)
                ? JsonSerializer.Deserialize<List<ProjectEntry>>(File.ReadAllText(PathOf)) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }

    public void Save(IReadOnlyList<ProjectEntry> projects)
    {
        // Created first so the first save on a fresh machine does not fail.
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathOf, JsonSerializer.Serialize(projects));
    }
}

/// <summary>
/// The client's project list, plus opening an existing clone and cloning a
/// repository: either way you end up with a local folder the build will sync,
/// and a saved entry you can start from on the next launch.
/// </summary>
public sealed partial class ProjectService(ProjectStore store, GitSync git, IProcessRunner runner)
{
    /// <summary>
    /// Project names are capped at 60 characters; the client rejects longer
    /// names with a message.
    /// </summary>
    public const int MaxNameLength = 60;

    /// <summary>The saved projects, sorted by name.</summary>
    public IReadOnlyList<ProjectEntry> List() =>
        [.. store.List().OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase)];
    /// <summary>
    /// Reads the file on every call; nothing is cached.
    /// </summary>
    public ProjectEntry? Find(Guid id) => store.List().FirstOrDefault(p => p.Id == id);

    /// <summary>Forget a project. Its clone on disk is left alone.</summary>
    public void Remove(Guid id) =>
        store.Save([.. store.List().Where(p => p.Id != id)]);

    /// <summary>
    /// Put the project's loaded history in the Console to rest by recording
    /// <paramref name="at"/> as where it starts. <paramref name="archive"/> sets
    /// the archive's clear time; otherwise the history's.
    /// </summary>
    public void ClearHistory(Guid id, DateTimeOffset at, bool archive = false) =>
        store.Save([.. store.List().Select(p =>
            p.Id != id ? p
            : archive ? p with { ArchiveHistoryClearedAt = at }
            : p with { HistoryClearedAt = at })]);

    /// <summary>
    /// Point a project at an App Store Connect app, or stop (null). The
    /// integration survives restarts because it lives in the saved entry.
    /// </summary>
    public ProjectEntry? SetAscApp(Guid id, string? appId)
    {
        // An unknown id saves the list unchanged and returns null.
        store.Save([.. store.List().Select(p =>
            p.Id == id ? p with { AscAppId = appId } : p)]);
        return Find(id);
    }

    /// <summary>
    /// Trim, reject blanks, and fold runs of whitespace. The same rules in
    /// every path that takes a name (rename and both adds) so none of them
    /// reaches the server as a project the UI then mislabels.
    /// </summary>
    public static string CleanName(string? name)
    {
        // Whitespace is folded before the length check, so "  My   App " becomes "My App", 6
        // characters.
        var trimmed = Regex.Replace((name ?? "").Trim(), @"\s+", " ");
        if (trimmed.Length == 0) throw new InvalidOperationException("Enter a name for the project.");
        if (trimmed.Length > MaxNameLength)
            throw new InvalidOperationException($"Project names can be up to {MaxNameLength} characters.");
        return trimmed;
    }

    /// <summary>
    /// Reject a name the saved list already holds (another project, not
    /// this one). The check is on the name alone, so two projects can
    /// never answer to the same one.
    /// </summary>
    private void EnsureNameFree(string name, Guid? except = null)
    {
        // Case-insensitive. When except is null no Guid equals it, so every saved project is
        // checked.
        if (store.List().Any(p => p.Id != except
                                  && p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"You already have a project called '{name}'. Choose a different name.");
    }

    /// <summary>
    /// Rename a saved project. Its clone is left alone. Renaming a project to
    /// its own name is a no-op that still succeeds -- the dialog reports it
    /// as a rename rather than a failure -- while any other name another
    /// saved project holds is rejected.
    /// </summary>
    public ProjectEntry Rename(Guid id, string name)
    {
        var clean = CleanName(name);
        var projects = store.List();
        var current = projects.FirstOrDefault(p => p.Id == id)
                      ?? throw new InvalidOperationException("That project is no longer in your list.");
        // Ordinal, so a case-only change such as "app" to "App" is saved. EnsureNameFree skips
        // this id, so the project cannot collide with itself.
        if (current.Name == clean) return current;
        EnsureNameFree(clean, id);
        var renamed = current with { Name = clean };
        store.Save([.. projects.Select(p => p.Id == id ? renamed : p)]);
        return renamed;
    }

    /// <summary>
    /// Open an existing clone: validate it, remember it. Adding one already
    /// in the list succeeds and returns the saved entry as-is. A new entry
    /// may carry a warning that says what is still missing, and what that
    /// means for building.
    /// </summary>
    public async Task<ProjectAddResult> AddLocalAsync(string folder, CancellationToken ct = default,
        string? name = null)
    {
        // Strips the quotes a pasted Windows path may carry, as in "C:\src\app".
        folder = folder.Trim().Trim('"');
        if (!Directory.Exists(folder)) throw new GitSyncException("That folder was not found.");
        var state = await git.GetStateAsync(folder, ct);

        // Matched on the root the git state reports, with full paths compared case-insensitively.
        // This runs before the name check, so re-adding never fails on a name clash.
        if (store.List().FirstOrDefault(p => SamePath(p.LocalPath, state.Root)) is { } existing)
            return new ProjectAddResult(existing, null, AlreadyAdded: true);

        // A detection failure does not stop the add. Its message becomes the warning and takes
        // precedence over the no-remote warning.
        string? scheme = null;
        string? warning = null;
        try
        {
            // null for the project file: agent projects carry it server-side.
            scheme = ProjectDetector.Detect(state.Root).Scheme;
        }
        catch (ProjectDetectionException ex) { warning = ex.Message; }

        // A repository that cannot be fetched from a remote cannot be built
        // from one either: the build Mac clones what you push to origin.
        if (state.RemoteUrl is null
            && warning is null)
            warning = "This repository has no 'origin' remote yet. Add one and push it before building, so the build Mac can fetch your code.";

        // Defaults to the root's last folder. TrimEnd keeps "C:\src\app\" from yielding an empty
        // name.
        var projectName = CleanName(string.IsNullOrWhiteSpace(name)
            ? Path.GetFileName(state.Root.TrimEnd('\\', '/'))
            : name);
        EnsureNameFree(projectName);
        // The remote is stored in https form when ToHttpsUrl returns one, otherwise as read.
        var entry = new ProjectEntry(Guid.NewGuid(), projectName, state.Root,
            state.RemoteUrl is null ? null : GitSync.ToHttpsUrl(state.RemoteUrl) ?? state.RemoteUrl,
            scheme, DateTimeOffset.UtcNow);
        store.Save([.. store.List(), entry]);
        return new ProjectAddResult(entry, warning, AlreadyAdded: false);
    }

    /// <summary>
    /// Clone a repository into <paramref name="parentFolder"/>\&lt;repo&gt;, then
    /// add it. The target folder must be missing or empty.
    /// </summary>
    public async Task<ProjectAddResult> CloneAsync(string url, string parentFolder,
        CancellationToken ct = default, string? name = null)
    {
        url = url.Trim();
        // Checked before anything touches disk. Rejecting a leading '-' and passing "--" to git
        // keep the address from being read as an option.
        if (!IsCloneableUrl(url)) throw new GitSyncException(
            "Enter the repository address, for example https://github.com/owner/repo.git or git@github.com:owner/repo.git.");
        parentFolder = parentFolder.Trim().Trim('"');
        if (parentFolder.Length == 0) throw new GitSyncException("Choose the folder to clone into.");

        var folderName = FolderNameFor(url);
        var target = Path.Combine(parentFolder, folderName);
        // An existing empty folder is accepted, since git clone can use it.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            throw new GitSyncException("The folder '" + target + "' already exists and is not empty. Choose another location, or add it as an existing clone.");
        // Only the parent is created; git creates the target itself.
        Directory.CreateDirectory(parentFolder);

        // Never prompt for credentials: the GUI has nowhere to answer one, and a
        // prompt would simply hang the clone until it times out.
        var result = await runner.RunAsync("git",
            ["clone", "--", url, target],
            parentFolder,
            new Dictionary<string, string> { ["GIT_TERMINAL_PROMPT"] = "0" },
            TimeSpan.FromMinutes(15),
            ct);
        if (!result.Ok)
        {
            // stderr is preferred, with stdout as fallback. The message is cut to 600 characters
            // plus "...".
            var detail = (result.StdErr.Length > 0 ? result.StdErr : result.StdOut).Trim();
            if (detail.Length > 600) detail = detail[..600] + "...";
            // Exit code 127 is read as git not being installed.
            throw new GitSyncException(result.ExitCode == 127
                ? "git was not found. Install Git for Windows and try again."
                : "Could not clone the repository: " + detail);
        }

        // Goes through AddLocalAsync, so the naming, duplicate and warning rules match an opened
        // clone.
        return await AddLocalAsync(target, ct, name);
    }

    /// <summary>Accepts the address forms Git clones: https://..., ssh://..., git:// and scp-style <c>git@host:owner/repo</c>.</summary>
    public static bool IsCloneableUrl(string url)
    {
        // An empty address, one over 500 characters, one starting with '-', or one containing
        // whitespace is refused before any parsing.
        if (url.Length == 0 || url.Length > 500 || url.StartsWith('-') || url.Any(char.IsWhiteSpace)) return false;
        // Only https, ssh and git schemes with a host and a non-empty path pass; http and file
        // addresses are refused. The scp form fails URI parsing and reaches the regex.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return uri.Scheme is "https" or "ssh" or "git" && uri.Host.Length > 0 && uri.AbsolutePath.Trim('/').Length > 0;
        return ScpRx().IsMatch(url);
    }

    /// <summary>Derive the folder name from the repository address, like git does (<c>…/velroria.git</c> → <c>velroria</c>).</summary>
    public static string FolderNameFor(string url)
    {
        var segment = url.TrimEnd('/', '\\').Split('/', ':', '\\').Last();
        if (segment.EndsWith(".git", StringComparison.OrdinalIgnoreCase)) segment = segment[..^4];
        var cleaned = new string(segment.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim('.', ' ');
        return cleaned.Length > 0 ? cleaned : "project";
    }

    /// <summary>Do these two remote URLs point at the same repository? Address form, case and ".git" are ignored.</summary>
    public static bool SameRepo(string? a, string? b)
    {
        var na = Canonical(a);
        // Null or empty never matches, not even another null.
        return na is { Length: > 0 } && na == Canonical(b);
    }

    internal static string? Canonical(string? u) =>
        u is null ? null : GitSuffixRx().Replace((GitSync.ToHttpsUrl(u) ?? u).Trim().TrimEnd('/'), "").ToLowerInvariant();

    /// <summary>
    /// Case-insensitive, with trailing separators ignored, as Windows paths compare.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"^[A-Za-z0-9._-]+@[A-Za-z0-9.-]+:[A-Za-z0-9._~/-]+$")]
    private static partial Regex ScpRx();

    [GeneratedRegex(@"\.git$", RegexOptions.IgnoreCase)]
    private static partial Regex GitSuffixRx();
}

/// <summary>
/// The Console's view of a running build. The run clock runs here, not on the
/// server: elapsed is measured from when this window's start was accepted.
/// </summary>
public static class RunMeter
{
    private const string None = "—";

    /// <param name="RunTime">Since start was accepted; "—" before any build.</param>
    /// <param name="BuildTime">The build's own time; while running it is read
    /// against now, so the clock moves on a timer between polls.</param>
    /// <param name="LiveMinutes">Minutes of the still-active build so far; 0
    /// otherwise.</param>
    public sealed record Reading(string RunTime, string BuildTime, double LiveMinutes);

    /// <param name="runStart">When your start was accepted; null reads "—".</param>
    /// <param name="runEnd">Frozen, so the run clock stops with the build;
    /// null while it is still going.</param>
    /// <param name="build">The project's current build, or null if it has
    /// never built. Its recorded minutes win; otherwise its time is measured
    /// from when it started, and counts as live only while it is active.</param>
    public static Reading Read(DateTimeOffset? runStart, DateTimeOffset? runEnd, BuildRow? build, DateTimeOffset now)
    {
        // A set runEnd freezes the run clock; otherwise it reads against now.
        var runTime = runStart is null ? None : FormatClock((runEnd ?? now) - runStart.Value);
        if (build is null) return new Reading(runTime, None, 0);
        (string BuildTime, double Live) buildClock;
        // Recorded minutes win and add no live minutes, whatever Active says.
        if (build.BuildMinutes is { } m)
            buildClock = (FormatClock(TimeSpan.FromMinutes((double)m)), 0);
        else if (build.StartedAt is { } start)
        {
            // Clamped so a start later than the end or now reads 0 rather than a negative time.
            var live = Math.Max(0, ((build.FinishedAt ?? now) - start).TotalMinutes);
            // Only an active build adds live minutes; an inactive one still shows its time.
            buildClock = (FormatClock(TimeSpan.FromMinutes(live)), build.Active ? live : 0);
        }
        else buildClock = ("00:00", 0);
        return new Reading(runTime, buildClock.BuildTime, buildClock.Live);
    }

    /// <summary>mm:ss under an hour, h:mm:ss past it.</summary>
    public static string FormatClock(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // 125 s reads "02:05" and 3725 s reads "1:02:05". Hours are not capped.
        return t.TotalHours >= 1
            ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}"
            : $"{t.Minutes:00}:{t.Seconds:00}";
    }

    /// <summary>
    /// The session bar's caption: when it refills, then whatever the
    /// reading adds about overage. Empty when there is nothing to say
    /// (no reset time and no extras).
    /// </summary>
    public static string SessionCaption(DateTimeOffset? resetsAt, string extras)
    {
        var parts = new List<string>();
        if (resetsAt is { } r)
            parts.Add("Resets " + r.ToLocalTime().ToString("h:mm tt", CultureInfo.CurrentCulture));
        if (extras.Length > 0) parts.Add(extras);
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The balance bar's caption: the reset time only when there is a
    /// session, then the extras.
    /// </summary>
    public static string BalanceCaption(decimal sessionTotal, DateTimeOffset? resetsAt, string extras) =>
        SessionCaption(sessionTotal > 0 ? resetsAt : null, extras);

    /// <summary>"45% Used"; never rounds up to 100.</summary>
    public static string PercentText(double percent) => $"{Math.Floor(percent):0}% Used";

    /// <summary>
    /// The session bar's fill: committed plus the open build's minutes so far.
    /// No plan yet reads 0.
    /// </summary>
    public static double SessionPercent(decimal total, decimal used, double liveMinutes = 0) =>
        total <= 0 ? 0 : Math.Clamp(((double)used + liveMinutes) / (double)total * 100, 0, 100);

    /// <summary>
    /// The balance bar's fill: used and live minutes against the session
    /// plus any credit.
    /// </summary>
    public static double BalancePercent(decimal sessionTotal, decimal sessionUsed, decimal credit, double liveMinutes)
    {
        // Negative credit counts as none. Session 60, used 30, credit 40, live 10 gives 40 of 100,
        // which is 40%.
        var ceiling = sessionTotal + Math.Max(0, credit);
        return ceiling <= 0 ? 0 : Math.Clamp(((double)sessionUsed + liveMinutes) / (double)ceiling * 100, 0, 100);
    }

    /// <summary>
    /// 85 up to but not including 100 warns; 100 and above is full.
    /// </summary>
    public static UsageLevel Level(double percent) =>
        percent >= 100 ? UsageLevel.Full
        : percent >= 85 ? UsageLevel.Warning
        : UsageLevel.Normal;
}

public sealed record AccountCard(string Title, string Text, string? ActionText);

/// <summary>How full a usage meter is.</summary>
public enum UsageLevel { Normal, Warning, Full }
