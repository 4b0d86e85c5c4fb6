/*
 * Contract to save, load or delete stored App Store Connect credentials; Load may return null.
 */
namespace Velroria.AppStoreConnect;

public interface ICredentialStore
{
    void Save(AppStoreConnectCredentials credentials);

    AppStoreConnectCredentials? Load();

    void Delete();
}
