namespace Velroria.Client;

public sealed class GitSyncException : Exception
{
    public GitSyncException(string message) : base(message) { }
}

public sealed record GitState(string Root, string Branch, string? RemoteUrl, bool Dirty);

public sealed record SyncPolicy(IReadOnlySet<string> ProtectedBranches, bool AllowCommitToProtected)
{
    /// <summary>
    /// Branch names are compared ordinally, so "Main" is not protected.
    /// </summary>
    public static SyncPolicy Default { get; } = new(new HashSet<string>(StringComparer.Ordinal) { "main", "master" }, false);
}

public sealed record SyncResult(string Root, string RepoUrl, string Branch, string Commit, bool Committed);

/// <summary>
/// The git command line, through <see cref="IProcessRunner"/>: what a clone is on, and getting the
/// work onto the remote so a build Mac can fetch it.
/// </summary>
public sealed class GitSync(IProcessRunner runner)
{
    /// <summary>The clone's top folder, its branch, where 'origin' points (null when there is none)
    /// and whether anything is uncommitted.</summary>
    public async Task<GitState> GetStateAsync(string dir, CancellationToken ct = default)
    {
        // Checked first: git run in a folder that is gone reads as git itself missing.
        if (!Directory.Exists(dir)) throw new GitSyncException("That folder was not found.");
        // The failure text replaces git's own message for this step, but exit code 127 still
        // reports git as missing.
        var top = await GitAsync(dir, ["rev-parse", "--show-toplevel"], ct,
            failure: "That folder is not a git clone. Choose the folder you cloned the repository into.");
        // GetFullPath puts git's path into the platform's own form.
        var root = Path.GetFullPath(top.Trim());
        // "HEAD" when no branch is checked out; building then asks for one.
        var branch = await RunAsync(root, ["symbolic-ref", "--short", "-q", "HEAD"], ct);
        // RunAsync rather than GitAsync: a missing origin is an expected answer here, reported as
        // a null remote.
        var remote = await RunAsync(root, ["remote", "get-url", "origin"], ct);
        // Porcelain output is empty only for a clean tree. Untracked files count as dirty.
        var status = await GitAsync(root, ["status", "--porcelain"], ct);
        return new GitState(root, branch.Ok ? branch.StdOut.Trim() : "HEAD", remote.Ok ? remote.StdOut.Trim() : null, status.Trim().Length > 0);
    }

    /// <summary>The local branches and origin's, each once, by name.</summary>
    public async Task<IReadOnlyList<string>> ListBranchesAsync(string root, CancellationToken ct = default)
    {
        var refs = await GitAsync(root, ["for-each-ref", "--format=%(refname)", "refs/heads", "refs/remotes/origin"], ct);
        // Local and origin copies of a branch merge into one name, and origin/HEAD is dropped. For
        // example, refs/heads/main and refs/remotes/origin/main give "main".
        return [.. refs.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(r => r.StartsWith("refs/heads/", StringComparison.Ordinal) ? r["refs/heads/".Length..] : r["refs/remotes/origin/".Length..])
            .Where(b => b != "HEAD")
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Commits what is uncommitted as build <paramref name="buildNumber"/> and pushes the branch to
    /// origin. Work in progress is never committed onto a protected branch unless the policy allows it.
    /// </summary>
    public async Task<SyncResult> PrepareAsync(string root, int buildNumber, string sentBy, SyncPolicy policy,
        CancellationToken ct = default)
    {
        var state = await GetStateAsync(root, ct);
        // Both checks come before any commit, so nothing is committed when the push could not
        // happen.
        var remote = state.RemoteUrl ?? throw new GitSyncException(
            "This repository has no 'origin' remote. Add one and push it, so the build Mac can fetch your code.");
        if (state.Branch == "HEAD")
            throw new GitSyncException("No branch is checked out. Check out the branch to build first.");
        bool committed = false;
        if (state.Dirty)
        {
            // The policy is checked only when there are uncommitted changes. A clean protected
            // branch is pushed as it stands.
            if (policy.ProtectedBranches.Contains(state.Branch) && !policy.AllowCommitToProtected)
                throw new GitSyncException(
                    $"'{state.Branch}' has uncommitted changes. Switch to a feature branch before building: Velroria does not commit work in progress onto '{state.Branch}'.");
            // --all stages untracked files and deletions as well.
            await GitAsync(state.Root, ["add", "--all"], ct);
            // The two -m values become the subject line and the body.
            await GitAsync(state.Root, ["commit", "-q", "-m", $"Velroria build {buildNumber}", "-m", $"Sent by {sentBy}."], ct);
            committed = true;
        }
        // HEAD is pushed to the same-named branch on origin even when no upstream is set. The
        // 15-minute limit replaces the 1-minute default.
        await GitAsync(state.Root, ["push", "-q", "origin", "HEAD:refs/heads/" + state.Branch], ct, TimeSpan.FromMinutes(15));
        var commit = (await GitAsync(state.Root, ["rev-parse", "HEAD"], ct)).Trim();
        // The server gets the https form when one exists, otherwise the remote exactly as
        // configured.
        return new SyncResult(state.Root, ToHttpsUrl(remote) ?? remote, state.Branch, commit, committed);
    }

    /// <summary>
    /// Builds a branch other than the checked-out one: origin's head of it, pushed first when only
    /// this clone has it. The working tree is left alone and nothing is committed.
    /// </summary>
    public async Task<SyncResult> PrepareOtherBranchAsync(string root, string branch, CancellationToken ct = default)
    {
        var state = await GetStateAsync(root, ct);
        var remote = state.RemoteUrl ?? throw new GitSyncException(
            "This repository has no 'origin' remote. Add one and push it, so the build Mac can fetch your code.");
        // Origin's head of the branch is built. Local commits on a branch origin already has are
        // not pushed.
        var head = await RemoteHeadAsync(state.Root, branch, ct);
        if (head is null)
        {
            // RunAsync, because a missing local branch is an expected answer.
            if (!(await RunAsync(state.Root, ["rev-parse", "--verify", "-q", "refs/heads/" + branch], ct)).Ok)
                throw new GitSyncException($"There is no branch '{branch}' here or on origin.");
            await GitAsync(state.Root, ["push", "-q", "origin", $"refs/heads/{branch}:refs/heads/{branch}"], ct, TimeSpan.FromMinutes(15));
            // Origin is re-read after the push. head! relies on the pushed branch now being
            // listed.
            head = await RemoteHeadAsync(state.Root, branch, ct);
        }
        return new SyncResult(state.Root, ToHttpsUrl(remote) ?? remote, branch, head!, false);
    }

    /// <summary>
    /// The https form of a remote the server can be given: scp-style <c>git@host:owner/repo.git</c>,
    /// <c>ssh://</c> and <c>git://</c> become <c>https://host/owner/repo.git</c>; https stays. Null for
    /// anything else (a local path, <c>file://</c>).
    /// </summary>
    public static string? ToHttpsUrl(string remote)
    {
        remote = remote.Trim();
        if (Uri.TryCreate(remote, UriKind.Absolute, out var uri) && uri.Host.Length > 0)
            return uri.Scheme switch
            {
                "https" => remote,
                "ssh" or "git" => $"https://{uri.Host}/{uri.AbsolutePath.TrimStart('/')}",
                _ => null,
            };
        var at = remote.IndexOf('@');
        var colon = remote.IndexOf(':');
        return at > 0 && colon > at + 1 && colon < remote.Length - 1 && !remote.Contains("://")
            ? $"https://{remote[(at + 1)..colon]}/{remote[(colon + 1)..].TrimStart('/')}"
            : null;
    }

    private async Task<string?> RemoteHeadAsync(string root, string branch, CancellationToken ct)
    {
        // ls-remote prints "<sha>\t<ref>". The first field is the commit, and empty output gives
        // null.
        var line = await GitAsync(root, ["ls-remote", "origin", "refs/heads/" + branch], ct, TimeSpan.FromMinutes(2));
        return line.Split('\t', '\n').FirstOrDefault(s => s.Length > 0);
    }

    /// <summary>git's output, or a <see cref="GitSyncException"/> that says what git said.</summary>
    private async Task<string> GitAsync(string dir, IReadOnlyList<string> args, CancellationToken ct,
        TimeSpan? timeout = null, string? failure = null)
    {
        var result = await RunAsync(dir, args, ct, timeout);
        if (result.Ok) return result.StdOut;
        // stderr is preferred over stdout and is capped at 600 characters plus "...".
        var detail = (result.StdErr.Length > 0 ? result.StdErr : result.StdOut).Trim();
        if (detail.Length > 600) detail = detail[..600] + "...";
        // Exit code 127 is read as git missing, and that message wins over any caller-supplied
        // failure text.
        throw new GitSyncException(result.ExitCode == 127
            ? "git was not found. Install Git for Windows and try again."
            : failure ?? $"git {args[0]} failed: {detail}");
    }

    // Never prompt for credentials: there is nowhere to answer one, and a prompt would hang until the timeout.
    private Task<ProcessResult> RunAsync(string dir, IReadOnlyList<string> args, CancellationToken ct, TimeSpan? timeout = null) =>
        runner.RunAsync("git", args, dir, new Dictionary<string, string> { ["GIT_TERMINAL_PROMPT"] = "0" },
            timeout ?? TimeSpan.FromMinutes(1), ct);
}
