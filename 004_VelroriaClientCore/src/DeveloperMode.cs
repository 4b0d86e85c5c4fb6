namespace Velroria.Client;

// Developer Mode is a gate on iOS 16+ and the failure shows up as a confusing
// "Unable to mount personalized Developer Disk Images", so the app can say,
// in plain words, what is actually missing. On an earlier iOS it does not exist
// at all.
public static class DeveloperModeRule
{
    /// <param name="productVersion">iOS version, e.g. "16.5".</param>
    /// True when the gate exists. An unknown or unusable version is assumed to
    /// be modern, which is the correct bet for anyone installing with a current
    /// toolchain.
    public static bool Applies(string? productVersion) =>
        !int.TryParse(productVersion?.Split('.')[0], out var major) || major <= 0 || major >= 16;
}
