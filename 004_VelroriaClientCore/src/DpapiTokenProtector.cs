namespace Velroria.Client;

using System.Security.Cryptography;

/// <summary>
/// Windows Data Protection API. Binds the ciphertext to the signed-in Windows
/// account, so copying <c>token.bin</c> to another user or machine yields nothing.
/// </summary>
public sealed class DpapiTokenProtector : ITokenProtector
{
    /// <summary>
    /// No entropy is passed, so any process running as this user can unprotect it.
    /// </summary>
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    /// <summary>
    /// Throws CryptographicException when the data was protected under another account or has been
    /// altered.
    /// </summary>
    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
