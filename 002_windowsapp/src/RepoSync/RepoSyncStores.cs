/*
 * Declares storage contracts for repo sync credentials and sync state, plus the two repository
 * authentication methods. Credential Load may return null, while state Load's type is
 * non-nullable.
 */
namespace Velroria.RepoSync;

public interface IRepoSyncCredentialStore
{
    void Save(RepoSyncCredentials credentials);

    RepoSyncCredentials? Load();

    void Delete();
}

public interface IRepoSyncStateStore
{
    RepoSyncState Load();

    void Save(RepoSyncState state);
}

public enum RepoAuthMethod
{
    PersonalAccessToken,
    SshKey,
}
