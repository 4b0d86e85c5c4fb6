namespace Velroria.Client;

public sealed class GitSyncException : Exception
{
    public GitSyncException(string message) : base(message) { }
}

public sealed record GitState(string Root, string Branch, string RemoteUrl, bool Dirty);

public sealed record SyncPolicy(IReadOnlySet<string> ProtectedBranches, bool AllowCommitToProtected)
{
    public static SyncPolicy Default { get; } = new(new HashSet<string>(StringComparer.Ordinal) { "main", "master" }, false);
}

public sealed record SyncResult(string Root, string RepoUrl, string Branch, string Commit, bool Committed);
