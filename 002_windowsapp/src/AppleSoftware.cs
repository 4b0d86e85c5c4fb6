using System.IO;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Windows.System;

namespace Velroria;

/// <summary>
/// Decides whether Apple Devices (or iTunes) is installed and sends the iOS
/// Developer to the Microsoft Store when it is not.
/// </summary>
internal static class AppleSoftware
{
    // The Store page for Apple Devices, sold by Apple, not by Microsoft.
    public const string StoreAppUri = "ms-windows-store://pdp/?ProductId=9NP83LWLPZ9K";
    public const string StoreWebUrl = "https://apps.microsoft.com/detail/9np83lwlpz9k";

    private static bool? _cached;
    private static DateTimeOffset _cachedAt;

    /// <summary>
    /// Opens the first address that the Microsoft Store will take, in order.
    /// </summary>
    public static async Task<bool> OpenAsync(params string[] uris)
    {
        // Addresses are tried in order. A false result or a throw, including from a malformed
        // address, moves on to the next. Returns false when none opened or none was given.
        foreach (var uri in uris)
        {
            try
            {
                if (await Launcher.LaunchUriAsync(new Uri(uri))) return true;
            }
            catch
            {
                // The next address may still work.
            }
        }

        return false;
    }

    public static Task<bool> OpenStoreAsync() =>
        OpenAsync(StoreAppUri, StoreWebUrl);

    /// <summary>
    /// True when Apple Devices or iTunes is installed, false when neither is,
    /// and null when Windows will not say.
    ///
    /// The answer changes only when something is installed or removed, so it
    /// is remembered for thirty seconds.
    /// </summary>
    public static bool? IsInstalled()
    {
        // _cachedAt equals default before the first look and after Forget, which forces a fresh
        // look. A null answer is remembered for the thirty seconds as well.
        if (DateTimeOffset.UtcNow - _cachedAt < TimeSpan.FromSeconds(30) && _cachedAt != default)
        {
            return _cached;
        }

        _cached = Look();
        _cachedAt = DateTimeOffset.UtcNow;
        return _cached;
    }

    /// <summary>
    /// Throws away the remembered answer so that the next question is asked
    /// of Windows again. Installing Apple Devices changes the answer.
    /// </summary>
    public static void Forget() => _cachedAt = default;

    private static bool? Look()
    {
        try
        {
            // "Apple\Mobile Device Support" is Apple's own installer and is
            // machine-wide; finding it is enough.
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
                "Apple", "Mobile Device Support");
            // The folder check comes first and needs no package query.
            if (Directory.Exists(folder)) return true;

            // Otherwise the Store package of Apple Devices or of iTunes for
            // this account.
            var catalog = new PackageManager();
            foreach (var package in catalog.FindPackagesForUser(""))
            {
                var name = package.Id.Name;
                // A prefix match, so any package whose name starts with either identity counts.
                if (name.StartsWith("AppleInc.AppleDevices", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("AppleInc.iTunes", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        catch
        {
            return null;
        }
    }
}
