/*
 * Keeps App Store Connect credentials in the Windows PasswordVault as three separate entries
 * (issuer id, key id and private key PEM), each under its own resource name and one fixed user
 * name. Save clears any existing entries before adding the new ones, Load returns credentials only
 * when all three are found, and Delete removes whichever entries exist. Two helpers swallow vault
 * COMExceptions, so a missing entry reads as null or is skipped.
 */
using Windows.Security.Credentials;

using COMException = System.Runtime.InteropServices.COMException;

namespace Velroria.AppStoreConnect;

public sealed class WindowsCredentialStore : ICredentialStore
{
    private const string ResourcePrefix = "Velroria.AppStoreConnect";
    private const string UserName = "velroria";

    private static string IssuerIdResource => $"{ResourcePrefix}.IssuerId";
    private static string KeyIdResource => $"{ResourcePrefix}.KeyId";
    private static string PrivateKeyResource => $"{ResourcePrefix}.PrivateKey";

    public void Save(AppStoreConnectCredentials credentials)
    {
        var vault = new PasswordVault();
        RemoveIfPresent(vault, IssuerIdResource);
        RemoveIfPresent(vault, KeyIdResource);
        RemoveIfPresent(vault, PrivateKeyResource);

        vault.Add(new PasswordCredential(IssuerIdResource, UserName, credentials.IssuerId));
        vault.Add(new PasswordCredential(KeyIdResource, UserName, credentials.KeyId));
        vault.Add(new PasswordCredential(PrivateKeyResource, UserName, credentials.PrivateKeyPem));
    }

    public AppStoreConnectCredentials? Load()
    {
        var vault = new PasswordVault();
        var issuerId = TryRetrieve(vault, IssuerIdResource);
        var keyId = TryRetrieve(vault, KeyIdResource);
        var privateKey = TryRetrieve(vault, PrivateKeyResource);
        // A partial set, e.g. issuer and key id stored but no private key, yields null rather than
        // incomplete credentials.
        if (issuerId is null || keyId is null || privateKey is null)
        {
            return null;
        }

        return new AppStoreConnectCredentials(issuerId, keyId, privateKey);
    }

    public void Delete()
    {
        var vault = new PasswordVault();
        RemoveIfPresent(vault, IssuerIdResource);
        RemoveIfPresent(vault, KeyIdResource);
        RemoveIfPresent(vault, PrivateKeyResource);
    }

    private static string? TryRetrieve(PasswordVault vault, string resource)
    {
        try
        {
            var credential = vault.Retrieve(resource, UserName);
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (COMException)
        {
            return null;
        }
    }

    private static void RemoveIfPresent(PasswordVault vault, string resource)
    {
        try
        {
            // Remove is reached only if Retrieve succeeds; a COMException from either call is
            // ignored, so removing an absent entry is a no-op.
            vault.Remove(vault.Retrieve(resource, UserName));
        }
        catch (COMException)
        {
        }
    }
}
