namespace Velroria.AppStoreConnect;

/// <summary>
/// The three values an App Store Connect API key consists of: the issuer ID, the key's own ID,
/// and the .p8 private key's PEM contents. Loaded through <see cref="ICredentialStore"/>.
/// </summary>
public sealed record AppStoreConnectCredentials(string IssuerId, string KeyId, string PrivateKeyPem);
