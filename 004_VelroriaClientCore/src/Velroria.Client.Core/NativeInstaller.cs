namespace Velroria.Client;

// Lockdown, AFC and installation_proxy over usbmuxd: what Apple's own tools do to read a
// device and put an app on it, without them.
public sealed class NativeInstaller(UsbMuxClient usb, string lockdownDir)
{
    public Task<bool?> DeveloperModeAsync(string udid, CancellationToken ct = default) =>
        throw new NotImplementedException("issue 5: NativeInstaller");

    public Task<string> ProductVersionAsync(string udid, CancellationToken ct = default) =>
        throw new NotImplementedException("issue 5: NativeInstaller");

    public Task<InstallResult> InstallAsync(string udid, string ipaPath, IProgress<string>? progress = null,
        CancellationToken ct = default) =>
        throw new NotImplementedException("issue 5: NativeInstaller");
}
