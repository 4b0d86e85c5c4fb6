using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>
/// The App Store Connect API key as the key wizard collects it: the Issuer ID and Key ID, then the
/// .p8 private key, pasted or read from the AuthKey file Apple hands out. Each step is checked
/// here, so the page only shows what comes back.
/// </summary>
public sealed partial class ApiKeyForm
{
    private string _privateKey = "";

    public string IssuerId { get; set; } = "";
    public string KeyId { get; set; } = "";

    /// <summary>The .p8 text. Typing or pasting over it means it no longer comes from a file.</summary>
    public string PrivateKeyText
    {
        get => _privateKey;
        // Clearing the file name here stops KeyIdFileNameMismatch from comparing against a file
        // the text no longer matches.
        set { _privateKey = value; ImportedFileName = null; }
    }

    /// <summary>The name of the file the key was read from; null when it was pasted.</summary>
    public string? ImportedFileName { get; private set; }

    /// <summary>The Key ID that Apple's file name (<c>AuthKey_&lt;KEYID&gt;.p8</c>) carries when it
    /// differs from the one entered; null when they agree or the file is named otherwise.</summary>
    public string? KeyIdFileNameMismatch =>
        ImportedFileName is { } name && AuthKeyName().Match(name) is { Success: true } m
        && !string.Equals(m.Groups[1].Value, KeyId.Trim(), StringComparison.OrdinalIgnoreCase)
            ? m.Groups[1].Value
            : null;

    /// <summary>Null when both IDs have App Store Connect's shape, else what to correct.</summary>
    public string? ValidateIds()
    {
        if (!Guid.TryParse(IssuerId.Trim(), out _))
            return "Enter the Issuer ID shown above the keys in App Store Connect. It looks like 57246542-96fe-1a63-e053-0824d011072a.";
        if (!KeyIdShape().IsMatch(KeyId.Trim()))
            return "Enter the Key ID of your key. It is 10 letters and numbers, like 2X9R4HXF34.";
        return null;
    }

    /// <summary>Null when the text is an EC P-256 private key, the kind App Store Connect issues.</summary>
    public string? ValidateKey()
    {
        if (PrivateKeyText.Trim().Length == 0)
            return "Select your AuthKey .p8 file, or paste its contents.";
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(PrivateKeyText);
            // Only a key on this curve returns null. A valid key on another curve falls through to
            // the same message.
            if (key.ExportParameters(false).Curve.Oid?.Value == "1.2.840.10045.3.1.7") return null;
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException or FormatException) { }
        return "This is not an App Store Connect private key. Use the AuthKey .p8 file you downloaded when creating the key.";
    }

    public async Task LoadFileAsync(string path)
    {
        // Writes the field rather than PrivateKeyText, because that setter would clear
        // ImportedFileName. The name is set afterwards so it survives.
        _privateKey = await File.ReadAllTextAsync(path);
        ImportedFileName = Path.GetFileName(path);
    }

    /// <summary>Sends the key to Velroria, which checks it against Apple before keeping it.</summary>
    public async Task SubmitAsync(VelroriaApiClient api)
    {
        var answer = await api.SubmitApiKeyAsync(
            new SubmitApiKeyRequest(KeyId.Trim(), IssuerId.Trim(), PrivateKeyText.Trim()));
        // A rejection surfaces as this exception, carrying the server's message.
        if (!answer.Valid) throw new InvalidOperationException(answer.Message);
    }

    [GeneratedRegex(@"^AuthKey_([A-Za-z0-9]+)\.p8$", RegexOptions.IgnoreCase)]
    private static partial Regex AuthKeyName();

    /// <summary>
    /// Case-sensitive, so a lower-case Key ID is rejected even though the file-name comparison
    /// ignores case.
    /// </summary>
    [GeneratedRegex("^[A-Z0-9]{10}$")]
    private static partial Regex KeyIdShape();
}
