using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Security.Credentials;

namespace Velroria.RepoSync;

/// <summary>
/// Keeps the stored repository credentials in the Windows credential vault, so the
/// token lives in the system store rather than next to the app's files.
/// </summary>
public sealed class WindowsRepoSyncCredentialStore : IRepoSyncCredentialStore
{
    private const string Resource = "Velroria.RepoSync.Credentials";
    private const string UserName = "velroria";

    public void Save(RepoSyncCredentials credentials)
    {
        var vault = new PasswordVault();
        // Removing first leaves at most one entry under this resource and user name.
        RemoveIfPresent(vault);

        var payload = JsonSerializer.Serialize(credentials);
        vault.Add(new PasswordCredential(Resource, UserName, payload));
    }

    public RepoSyncCredentials? Load()
    {
        var vault = new PasswordVault();
        try
        {
            var credential = vault.Retrieve(Resource, UserName);
            // Loads the secret into Password before it is deserialized.
            credential.RetrievePassword();
            return JsonSerializer.Deserialize<RepoSyncCredentials>(credential.Password);
        }
        catch (COMException)
        {
            // A COMException from the vault, such as no stored entry, reads as no saved
            // credentials.
            return null;
        }
    }

    public void Delete() => RemoveIfPresent(new PasswordVault());

    private static void RemoveIfPresent(PasswordVault vault)
    {
        try
        {
            // When the entry is absent, Retrieve throws, so removal quietly does nothing.
            vault.Remove(vault.Retrieve(Resource, UserName));
        }
        catch (COMException)
        {
        }
    }
}
