using Velroria.Contracts;

namespace Velroria.Client;

// Reports what is connected and installs a build onto it. The heavy work
// lives in NativeInstaller.
public sealed class DeviceTools
{
    private readonly IAppleUsbProbe _probe;
    private readonly UsbMuxClient _usb;
    private readonly string _lockdownDir;

    public DeviceTools(UsbMuxClient? usb = null, string? lockdownDir = null,
        IAppleUsbProbe? probe = null)
    {
        _probe = probe ?? new WmiAppleUsbProbe();
        _usb = usb ?? new UsbMuxClient();
        // Pair records are looked for in the machine-wide application data folder under
        // Apple\Lockdown unless the caller passes another folder.
        _lockdownDir = lockdownDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Apple", "Lockdown");
    }

    /// Everything the device section reports in one pass. usbmuxd cannot
    /// answer the two things the setup flow needs: whether Apple's USB driver
    /// failed, and whether Windows sees a device usbmuxd does not list.
    /// WMI answers both.
    public async Task<DeviceSnapshot> SnapshotAsync(CancellationToken ct = default)
    {
        var found = await _usb.ListDevicesAsync(ct);
        // A null list means usbmuxd did not answer, so the service is reported as stopped and WMI
        // is asked both questions.
        if (found is null)
            return new DeviceSnapshot(false, Array.Empty<ConnectedDevice>(),
                _probe.Find(), _probe.AnyPresent());

        var list = new List<ConnectedDevice>();
        foreach (var device in found)
        {
            // Names are fetched one device at a time. A blank or missing name shows as "iOS
            // Device".
            var name = await _usb.GetDeviceNameAsync(device.DeviceId, ct);
            list.Add(new ConnectedDevice(
                device.Udid,
                string.IsNullOrWhiteSpace(name) ? "iOS Device" : name,
                IsPaired(device.Udid)));
        }
        // WMI is consulted only when usbmuxd lists nothing. With any device listed, Problem is
        // null and PluggedIn is false, so PluggedIn means Windows sees a device that usbmuxd does
        // not.
        return new DeviceSnapshot(true, list,
            list.Count == 0 ? _probe.Find() : null,
            list.Count == 0 && _probe.AnyPresent());
    }

    /// <summary>
    /// Trust is judged only by whether &lt;udid&gt;.plist exists. The file's contents are not read
    /// here.
    /// </summary>
    private bool IsPaired(string udid) =>
        File.Exists(Path.Combine(_lockdownDir, udid + ".plist"));

    /// <summary>
    /// This runs a full snapshot, including the WMI probe when no device is listed.
    /// </summary>
    public async Task<IReadOnlyList<ConnectedDevice>> ListAsync(CancellationToken ct = default) =>
        (await SnapshotAsync(ct)).Devices;

    // Developer Mode is a gate, not a file, so say plainly when it is off.
    public Task<bool?> DeveloperModeAsync(string udid, CancellationToken ct = default) =>
        new NativeInstaller(_usb, _lockdownDir).DeveloperModeAsync(udid, ct);

    public Task<string> ProductVersionAsync(string udid, CancellationToken ct = default) =>
        new NativeInstaller(_usb, _lockdownDir).ProductVersionAsync(udid, ct);

    // Developer Mode is an iOS 16+ gate. Where the gate does not exist, the
    // answer is reported as on.
    public async Task<DeveloperModeStatus> DeveloperModeStatusAsync(
        string udid, CancellationToken ct = default)
    {
        var version = await ProductVersionAsync(udid, ct);
        // The version is read first so a device without the gate never gets the lockdown session
        // that DeveloperModeAsync opens.
        if (!DeveloperModeRule.Applies(version))
            return new DeveloperModeStatus(false, true, version);
        return new DeveloperModeStatus(true, await DeveloperModeAsync(udid, ct), version);
    }

    public async Task<InstallResult> InstallAsync(string udid, string ipaPath,
        CancellationToken ct = default)
    {
        // This is checked before any device traffic, so a missing file fails without contacting
        // the device.
        if (!File.Exists(ipaPath))
            return new InstallResult(false, $"The build file is missing: {ipaPath}");
        return await new NativeInstaller(_usb, _lockdownDir).InstallAsync(udid, ipaPath, ct: ct);
    }

    // Turns raw tool output into something that points at the fix.
    public static string Explain(string output)
    {
        // Matching is case-insensitive and the first rule that matches wins. Output that mentions
        // both "pairing" and "developer mode" gets the trust message.
        var o = output.ToLowerInvariant();
        if (o.Contains("no device found") || o.Contains("device not found"))
            return "No iOS Device found. Plug it in with a USB cable, unlock it and " +
                   "tap 'Trust This Computer'.";
        if (o.Contains("lockdownd") || o.Contains("pairing") || o.Contains("passcode"))
            return "The iOS Device is locked or has not trusted this PC. Unlock it and tap 'Trust'.";
        if (o.Contains("developer mode"))
            return "Turn on Developer Mode on the iOS Device (Settings > Privacy & " +
                   "Security > Developer Mode) and restart it.";
        // The three words may appear anywhere in the output, not only as one phrase.
        if (o.Contains("profile") && o.Contains("not") && o.Contains("trusted"))
            return "The iOS Device does not trust this developer profile yet " +
                   "(Settings > General > VPN & Device Management).";
        if (o.Contains("could not be validated") || o.Contains("provisioning") ||
            o.Contains("not registered"))
            return "This iOS Device is not in the app's provisioning profile yet. " +
                   "Register the device, then build again.";

        // The fallback keeps the original casing and shows at most the first 400 characters.
        var trimmed = output.Trim();
        return trimmed.Length == 0
            ? "The install failed with no output."
            : "Install failed: " + (trimmed.Length > 400 ? trimmed[..400] : trimmed);
    }
}

// What an install came back with; BundleId names the installed app so it can be launched.
public sealed record InstallResult(bool Ok, string Message, string? BundleId = null);
