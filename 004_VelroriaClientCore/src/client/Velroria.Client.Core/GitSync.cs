namespace Velroria.Client;

public sealed class GitSyncException : Exception
{
    public GitSyncException(string message) : base(message) { }
}

public sealed record GitState(string Root, string Branch, string? RemoteUrl, bool Dirty);

public sealed record SyncPolicy(IReadOnlySet<string> ProtectedBranches, bool AllowCommitToProtected)
{
    public static SyncPolicy Default { get; } = new(new HashSet<string>(StringComparer.Ordinal) { "main", "master" }, false);
}

public sealed record SyncResult(string Root, string RepoUrl, string Branch, string Commit, bool Committed);

/// <summary>
/// The git command line, through <see cref="IProcessRunner"/>: what a clone is on, and getting the
/// work onto the remote so a build Mac can fetch it.
/// </summary>
public sealed class GitSync(IProcessRunner runner)
{
    public Task<GitState> GetStateAsync(string dir, CancellationToken ct = default) =>
        throw new NotImplementedException("issue 4: GitSync");

    public Task<IReadOnlyList<string>> ListBranchesAsync(string root, CancellationToken ct = default) =>
        throw new NotImplementedException("issue 4: GitSync");

    public Task<SyncResult> PrepareAsync(string root, int buildNumber, string sentBy, SyncPolicy policy,
        CancellationToken ct = default) =>
        throw new NotImplementedException("issue 4: GitSync");

    public Task<SyncResult> PrepareOtherBranchAsync(string root, string branch, CancellationToken ct = default) =>
        throw new NotImplementedException("issue 4: GitSync");

    public static string? ToHttpsUrl(string remote) =>
        throw new NotImplementedException("issue 4: GitSync");
}
