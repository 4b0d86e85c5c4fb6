namespace Velroria.AppStoreConnect;

/// <summary>
/// Base type for the exceptions thrown by the App Store Connect client.
/// </summary>
public class AppStoreConnectException : Exception
{
    /// <summary>
    /// Not sealed, so the auth and API exceptions derive from it and callers can catch every client
    /// failure through this one type.
    /// </summary>
    public AppStoreConnectException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Thrown when no credentials are stored or when the stored private key can't be parsed as a
/// PEM-encoded EC private key.
/// </summary>
public sealed class AppStoreConnectAuthException : AppStoreConnectException
{
    public AppStoreConnectAuthException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
