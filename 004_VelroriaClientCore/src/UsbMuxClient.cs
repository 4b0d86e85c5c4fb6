using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Claunia.PropertyList;

namespace Velroria.Client;

// Talks to usbmuxd (Apple Mobile Device Service on Windows): which devices are attached, and a
// connection to a port on one of them.
public sealed class UsbMuxClient(IPEndPoint? endpoint = null)
{
    /// Where Apple Mobile Device Service listens on Windows.
    public static readonly IPEndPoint DefaultEndpoint = new(IPAddress.Loopback, 27015);

    /// lockdownd's port on every device.
    internal const int LockdownPort = 62078;
    private readonly IPEndPoint _endpoint = endpoint ?? DefaultEndpoint;

    // null when the service is not there.
    public async Task<IReadOnlyList<UsbDevice>?> ListDevicesAsync(CancellationToken ct = default)
    {
        // Only failing to reach usbmuxd gives null; a failure after connecting is thrown to the
        // caller.
        TcpClient tcp;
        try { tcp = await OpenAsync(ct); }
        catch (SocketException) { return null; }
        using (tcp)
        {
            var reply = await RequestAsync(tcp.GetStream(), Message("ListDevices"), ct);
            // A reply without DeviceList reads as no devices, so null always means the service did
            // not answer.
            var list = (NSArray?)reply.ObjectForKey("DeviceList") ?? new NSArray();
            return list.OfType<NSDictionary>()
                .Select(d => (NSDictionary)d["Properties"])
                // The same iPhone on Wi-Fi is listed again; only the cable counts here.
                .Where(p => p.ObjectForKey("ConnectionType")?.ToString() == "USB")
                .Select(p => new UsbDevice(((NSNumber)p["DeviceID"]).ToInt(), p["SerialNumber"].ToString()!))
                .ToList();
        }
    }

    public async Task<string?> GetDeviceNameAsync(int deviceId, CancellationToken ct = default)
    {
        try
        {
            // ConnectAsync's refusal is an IOException, so a closed port on the device also gives
            // null.
            await using var lockdown = await ConnectAsync(deviceId, LockdownPort, ct);
            var reply = await Lockdown.RequestAsync(lockdown, Lockdown.Request("GetValue", ("Key", "DeviceName")), ct);
            return reply.ObjectForKey("Value")?.ToString();
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            return null;
        }
    }

    /// A stream to a port on the device; usbmuxd relays it over the cable.
    public async Task<Stream> ConnectAsync(int deviceId, int port, CancellationToken ct = default)
    {
        var tcp = await OpenAsync(ct);
        var stream = tcp.GetStream();
        // PortNumber is the 16-bit port byte-swapped: 62078 (0xF27E) is sent as 0x7EF2, which is
        // 32498.
        var ask = Message("Connect");
        ask.Add("DeviceID", deviceId);
        // usbmuxd wants the port in network byte order.
        ask.Add("PortNumber", (int)BinaryPrimitives.ReverseEndianness((ushort)port));
        NSDictionary reply;
        // Nothing else holds the connection until the stream is returned, so each failure disposes
        // it here.
        try { reply = await RequestAsync(stream, ask, ct); }
        catch { tcp.Dispose(); throw; }
        // A reply without Number counts as success.
        if (reply.ObjectForKey("Number") is NSNumber n && n.ToInt() != 0)
        {
            tcp.Dispose();
            throw new IOException($"usbmuxd could not connect to port {port} on the device (error {n.ToInt()}).");
        }
        return stream;
    }

    /// The usbmux id of the device with this UDID, or null when it is not attached.
    internal async Task<int?> FindAsync(string udid, CancellationToken ct = default) =>
        (await ListDevicesAsync(ct))?.FirstOrDefault(d => d.Udid.Equals(udid, StringComparison.OrdinalIgnoreCase))?.DeviceId;

    private async Task<TcpClient> OpenAsync(CancellationToken ct)
    {
        var tcp = new TcpClient();
        // Dispose on failure so a refused connect leaks no socket; the SocketException still
        // reaches ListDevicesAsync.
        try { await tcp.ConnectAsync(_endpoint, ct); }
        catch { tcp.Dispose(); throw; }
        return tcp;
    }

    private static NSDictionary Message(string type) => new()
    {
        { "MessageType", type }, { "ProgName", "Velroria" }, { "ClientVersionString", "Velroria" },
    };

    // A usbmux packet: length, version 1, type 8 (plist), tag, little-endian; then an XML plist.
    private static async Task<NSDictionary> RequestAsync(Stream s, NSDictionary message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
        var packet = new byte[16 + body.Length];
        // The length includes the 16-byte header, so a 200-byte plist gives 216. The tag is always
        // 1, and the reply is the next packet read, not one matched by tag.
        BinaryPrimitives.WriteInt32LittleEndian(packet, packet.Length);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(8), 8);
        BinaryPrimitives.WriteInt32LittleEndian(packet.AsSpan(12), 1);
        body.CopyTo(packet, 16);
        await s.WriteAsync(packet, ct);

        var header = new byte[16];
        await s.ReadExactlyAsync(header, ct);
        var reply = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 16];
        await s.ReadExactlyAsync(reply, ct);
        return (NSDictionary)PropertyListParser.Parse(reply);
    }
}

// lockdownd's framing, also used by the services it starts: a big-endian length, then a plist.
internal static class Lockdown
{
    public static NSDictionary Request(string request, params (string Key, object Value)[] fields)
    {
        var d = new NSDictionary { { "Label", "Velroria" }, { "Request", request } };
        foreach (var (key, value) in fields) d.Add(key, value);
        return d;
    }

    public static async Task SendAsync(Stream s, NSDictionary message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
        var packet = new byte[4 + body.Length];
        // Unlike usbmux, this length counts only the body: a 300-byte plist is preceded by 00 00
        // 01 2C.
        BinaryPrimitives.WriteInt32BigEndian(packet, body.Length);
        body.CopyTo(packet, 4);
        await s.WriteAsync(packet, ct);
    }

    public static async Task<NSDictionary> ReadAsync(Stream s, CancellationToken ct)
    {
        var length = new byte[4];
        await s.ReadExactlyAsync(length, ct);
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
        await s.ReadExactlyAsync(body, ct);
        return (NSDictionary)PropertyListParser.Parse(body);
    }

    public static async Task<NSDictionary> RequestAsync(Stream s, NSDictionary message, CancellationToken ct)
    {
        // The reply is just the next frame, so a stream carries one request at a time.
        await SendAsync(s, message, ct);
        return await ReadAsync(s, ct);
    }
}
