using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Velroria.AppStoreConnect;

/// <summary>
/// Generates and caches the short-lived ES256 JWT the App Store Connect API authenticates every
/// request with. The signature is produced in the raw
/// <see cref="DSASignatureFormat.IeeeP1363FixedFieldConcatenation"/> form (R ‖ S), not ASN.1/DER.
/// </summary>
public sealed class AppStoreConnectTokenProvider
{
    /// <summary>
    /// Kept under 20 minutes because App Store Connect rejects tokens whose exp is more than 20
    /// minutes after iat.
    /// </summary>
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(19);

    /// <summary>Regenerate once the cached token has less than this much time left on it.</summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(1);

    private readonly ICredentialStore _credentialStore;
    private readonly object _lock = new();

    private string? _cachedToken;
    private DateTimeOffset _cachedTokenExpiry;

    /// <param name="credentialStore">
    /// Read at <see cref="GetToken"/> time, not construction time.
    /// </param>
    public AppStoreConnectTokenProvider(ICredentialStore credentialStore)
    {
        _credentialStore = credentialStore;
    }

    public string GetToken()
    {
        lock (_lock)
        {
            var now = DateTimeOffset.UtcNow;

            // A token is reused only until 1 minute before expiry, so each one is handed out for
            // at most 18 of its 19 minutes.
            if (_cachedToken is not null && now < _cachedTokenExpiry - RefreshMargin)
            {
                return _cachedToken;
            }

            // The store is read only when a new token is needed, so changed credentials take
            // effect once the cached token lapses or InvalidateCache runs.
            var credentials = _credentialStore.Load()
                ?? throw new AppStoreConnectAuthException(
                    "No App Store Connect API credentials are stored. Add an Issuer ID, Key ID, and private key first.");

            var (token, expiry) = GenerateToken(credentials, now);
            _cachedToken = token;
            _cachedTokenExpiry = expiry;
            return token;
        }
    }

    /// <summary>
    /// Forces the next <see cref="GetToken"/> call to generate a fresh token, ignoring the cached
    /// one. Called by the client when a request gets a 401.
    /// </summary>
    public void InvalidateCache()
    {
        lock (_lock)
        {
            // Clearing the token alone forces regeneration because GetToken checks for null first;
            // the stale expiry is then ignored.
            _cachedToken = null;
        }
    }

    private static (string Token, DateTimeOffset Expiry) GenerateToken(
        AppStoreConnectCredentials credentials, DateTimeOffset now)
    {
        // iat and exp come from the same instant, so exp minus iat is exactly 1140 seconds.
        var expiry = now.Add(TokenLifetime);

        var headerJson = JsonSerializer.Serialize(new
        {
            alg = "ES256",
            kid = credentials.KeyId,
            typ = "JWT",
        });

        var payloadJson = JsonSerializer.Serialize(new
        {
            iss = credentials.IssuerId,
            iat = now.ToUnixTimeSeconds(),
            exp = expiry.ToUnixTimeSeconds(),
            aud = "appstoreconnect-v1",
        });

        var signingInput = Base64UrlEncode(headerJson) + "." + Base64UrlEncode(payloadJson);

        // The key is parsed on every generation and disposed after signing; no key object outlives
        // the call.
        using var ecdsa = ImportPrivateKey(credentials.PrivateKeyPem);
        // ES256 JWTs need the fixed 64-byte R‖S form; the platform's default DER encoding would
        // give a signature the server rejects.
        var signature = ecdsa.SignData(
            Encoding.UTF8.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return (signingInput + "." + Base64UrlEncode(signature), expiry);
    }

    private static ECDsa ImportPrivateKey(string pem)
    {
        var ecdsa = ECDsa.Create();
        try
        {
            ecdsa.ImportFromPem(pem);
            return ecdsa;
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
        {
            // Disposed here because the caller never receives the object when import fails.
            ecdsa.Dispose();
            throw new AppStoreConnectAuthException(
                "The stored App Store Connect private key could not be parsed as a PEM-encoded EC private key.",
                ex);
        }
    }

    private static string Base64UrlEncode(string text) => Base64UrlEncode(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Base64url without padding, as JWTs require: an encoding ending in "+/==" ends in "-_"
    /// instead.
    /// </summary>
    private static string Base64UrlEncode(byte[] bytes) =>
        Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
