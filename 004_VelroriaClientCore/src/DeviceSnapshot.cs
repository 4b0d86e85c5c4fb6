namespace Velroria.Client;

// What the client reports about its surroundings once a second.
public sealed record DeviceSnapshot(
    bool ServiceRunning,
    IReadOnlyList<ConnectedDevice> Devices,
    AppleUsbProblem? Problem = null,
    bool PluggedIn = false);

// Apple's USB driver, as Windows sees it when it cannot start.
public sealed record AppleUsbProblem(
    int ErrorCode, string DeviceName, string DeviceId);

// A device usbmuxd lists, with its name and whether this PC holds its pair record.
public sealed record ConnectedDevice(string Udid, string Name, bool Trusted);
