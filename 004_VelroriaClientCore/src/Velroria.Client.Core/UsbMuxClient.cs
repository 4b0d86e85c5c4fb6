namespace Velroria.Client;

// Talks to usbmuxd (Apple Mobile Device Service on Windows): which devices are attached, and a
// connection to a port on one of them.
public sealed class UsbMuxClient
{
    // null when the service is not there.
    public Task<IReadOnlyList<UsbDevice>?> ListDevicesAsync(CancellationToken ct = default) =>
        throw new NotImplementedException("issue 5: UsbMuxClient");

    public Task<string?> GetDeviceNameAsync(int deviceId, CancellationToken ct = default) =>
        throw new NotImplementedException("issue 5: UsbMuxClient");
}
