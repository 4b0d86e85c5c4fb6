/*
 * Records for the stored authentication method with its optional token or SSH material, and for
 * the repository URL, local folder and optional branch.
 */
namespace Velroria.RepoSync;

public sealed record RepoSyncCredentials
{
    public required RepoAuthMethod Method { get; init; }
    public string? PersonalAccessToken { get; init; }
    public string? SshPrivateKeyPem { get; init; }
    public string? SshPublicKey { get; init; }
    public string? SshPassphrase { get; init; }
}

public sealed record RepoSyncConfig(string RepositoryUrl, string LocalFolderPath, string? Branch);
