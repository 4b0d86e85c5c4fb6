using System;

namespace Velroria.RepoSync;

/// <summary>Raised when a sync action cannot be completed.</summary>
public sealed class RepoSyncException : Exception
{
    /// <summary>
    /// inner is optional, so a failure can be raised without an underlying cause.
    /// </summary>
    public RepoSyncException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
