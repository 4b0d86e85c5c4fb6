namespace Velroria.Client;

// One device attached over USB.
public sealed record UsbDevice(int DeviceId, string Udid);
