namespace Velroria.Client;

using System.Text;
using System.Text.Json;

/// <summary>
/// What the app persists about itself: where the server lives and, separately and
/// encrypted, the tenant's bearer token.
/// </summary>
public sealed record ClientConfig(string ServerUrl, string? LastRepoDir = null, string Theme = "System")
{
    /// <summary>Accepted theme names. Unknown values fall back to <c>System</c>.</summary>
    public static readonly string[] Themes = { "System", "Light", "Dark" };

    /// <summary>The theme to apply, normalised - a hand-edited config cannot break the UI.</summary>
    public string ThemeOrDefault => Themes.Contains(Theme) ? Theme : "System";
}

/// <summary>
/// Per-user configuration and token store.
///
/// <c>config.json</c> holds the server URL and the last folder picked - plaintext, useful
/// offline and never secret. <c>token.bin</c> holds the tenant token, encrypted with the
/// platform's protector so it is unreadable from any other account or machine. The
/// directory is overridable (<c>VELRORIA_HOME</c>) so the test suite never touches the
/// real user profile.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>The server this product talks to by default.</summary>
    public const string DefaultServer = "https://build-server.example";

    private readonly string directory;
    private readonly ITokenProtector protector;

    public ConfigStore(string directory, ITokenProtector protector)
    {
        this.directory = directory;
        this.protector = protector;
    }

    public string HomeDirectory => directory;

    private string ConfigPath => Path.Combine(directory, "config.json");
    private string TokenPath => Path.Combine(directory, "token.bin");

    public static string DefaultDirectory
    {
        get
        {
            // An empty VELRORIA_HOME counts as unset.
            string? home = Environment.GetEnvironmentVariable("VELRORIA_HOME");
            return string.IsNullOrEmpty(home)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Velroria")
                : home;
        }
    }

    /// <summary>Where downloaded IPAs go by default - outside the repo.</summary>
    public static string DefaultDownloadDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velroria", "builds");

    /// <summary>Falls back to defaults for a missing or corrupt file - the config is recreated on save.</summary>
    public ClientConfig Load()
    {
        // VELRORIA_SERVER, when set, overrides the stored server URL.
        string? fromEnv = Environment.GetEnvironmentVariable("VELRORIA_SERVER");

        // Only JsonException is swallowed; I/O errors propagate. A file containing JSON null also
        // yields these defaults.
        ClientConfig cfg = new(DefaultServer);
        try
        {
            if (File.Exists(ConfigPath))
                cfg = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(ConfigPath)) ?? cfg;
        }
        catch (JsonException) { /* fall through to defaults */ }

        // The override is applied after reading the file. Save writes whatever it is given, so
        // saving a loaded config persists the environment URL.
        return string.IsNullOrWhiteSpace(fromEnv) ? cfg : cfg with { ServerUrl = fromEnv };
    }

    public void Save(ClientConfig cfg)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(cfg));
    }

    public void SaveToken(string token)
    {
        Directory.CreateDirectory(directory);
        // The token is UTF-8 encoded before protection. LoadToken decodes it as UTF-8, so both
        // sides must change together.
        byte[] cipher = protector.Protect(Encoding.UTF8.GetBytes(token));
        File.WriteAllBytes(TokenPath, cipher);
    }

    /// <summary>
    /// The stored token, or null when there is none or it can no longer be decrypted -
    /// a token written by another Windows account is treated as "not signed in" rather
    /// than an error, because the user's remedy is the same either way: log in again.
    /// </summary>
    public string? LoadToken()
    {
        // The environment token beats the stored file, and whitespace-only values are ignored.
        // ClearToken cannot remove this one.
        string? fromEnv = Environment.GetEnvironmentVariable("VELRORIA_TOKEN");
        if (!string.IsNullOrWhiteSpace(fromEnv))
            return fromEnv;

        try
        {
            return File.Exists(TokenPath)
                ? Encoding.UTF8.GetString(protector.Unprotect(File.ReadAllBytes(TokenPath)))
                : null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Only a failed decryption maps to "not signed in". A read error still throws.
            return null;
        }
    }

    public void ClearToken()
    {
        if (File.Exists(TokenPath))
            File.Delete(TokenPath);
    }
}

/// <summary>Encrypts the token at rest; DPAPI on Windows, something else in tests.</summary>
public interface ITokenProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}
