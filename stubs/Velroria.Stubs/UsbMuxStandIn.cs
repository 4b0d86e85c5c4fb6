// Stand-in, not the product: usbmuxd (Apple Mobile Device Service) with the devices of a DeviceFile
// attached over USB. usbmux on a loopback TCP port; on each device lockdownd (GetValue, StartSession
// with TLS, StartService), AFC (staging files) and installation_proxy (Install: the bundle id is read
// from the uploaded .ipa and recorded as installed). A trusted device writes its pair record to the
// lockdown folder it is given, as trusting a real PC does.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Claunia.PropertyList;

namespace Velroria.Stubs;

public sealed class UsbMuxStandIn : IDisposable
{
    public const string DefaultEndpoint = "127.0.0.1:27015";
    private const int LockdownPort = 62078;

    private readonly DeviceFile _devices;
    private readonly string _lockdownDir;
    private readonly TcpListener _listener;
    private readonly ConcurrentDictionary<string, Phone> _phones = new();

    public UsbMuxStandIn(DeviceFile devices, string lockdownDir, IPEndPoint endpoint)
    {
        _devices = devices;
        _lockdownDir = lockdownDir;
        _listener = new TcpListener(endpoint);
        _listener.Start();
        _ = AcceptAsync();
    }

    /// <summary>From the settings <c>usbmuxd</c> (endpoint), <c>devices</c> (file) and <c>lockdown</c> (folder).</summary>
    public static UsbMuxStandIn Start(IConfiguration c)
    {
        var devices = new DeviceFile(c["devices"] ?? DeviceFile.DefaultPath);
        var lockdown = c["lockdown"] ?? Path.Combine(Path.GetDirectoryName(devices.Path)!, "Lockdown");
        var usbmux = new UsbMuxStandIn(devices, lockdown, IPEndPoint.Parse(c["usbmuxd"] ?? DefaultEndpoint));
        Console.WriteLine($"[usbmuxd] on {usbmux.Endpoint}; devices from {devices.Path}; pair records in {lockdown}");
        return usbmux;
    }

    public IPEndPoint Endpoint => (IPEndPoint)_listener.LocalEndpoint;

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = await _listener.AcceptTcpClientAsync(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                using (tcp)
                    try { await ServeAsync(tcp.GetStream()); }
                    catch (Exception ex) when (ex is IOException or EndOfStreamException or SocketException
                                                   or System.Security.Authentication.AuthenticationException) { }
            });
        }
    }

    /// <summary>The devices the file lists now, numbered from 1; a trusted one is paired with this PC.</summary>
    private List<(int Id, StubDevice Device)> Attached()
    {
        var list = _devices.Devices().Select((d, i) => (i + 1, d)).ToList();
        foreach (var (_, d) in list.Where(x => x.d.Trusted))
            _phones.AddOrUpdate(d.Udid, udid => Phone.Pair(udid, _lockdownDir),
                (udid, known) => known.HostId is null ? Phone.Pair(udid, _lockdownDir) : known);
        return list;
    }

    private async Task ServeAsync(Stream s)
    {
        var header = new byte[16];
        await s.ReadExactlyAsync(header);
        var tag = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 16];
        await s.ReadExactlyAsync(body);
        var ask = (NSDictionary)PropertyListParser.Parse(body);
        var attached = Attached();

        switch (ask.ObjectForKey("MessageType")?.ToString())
        {
            case "ListDevices":
                var list = new NSArray(attached.Select(x => (NSObject)new NSDictionary
                {
                    { "DeviceID", x.Id }, { "MessageType", "Attached" },
                    { "Properties", new NSDictionary { { "ConnectionType", "USB" }, { "DeviceID", x.Id }, { "SerialNumber", x.Device.Udid } } },
                }).ToArray());
                await ReplyAsync(s, tag, new NSDictionary { { "DeviceList", list } });
                return;
            case "Connect":
                var id = ((NSNumber)ask["DeviceID"]).ToInt();
                var port = BinaryPrimitives.ReverseEndianness((ushort)((NSNumber)ask["PortNumber"]).ToInt());
                var device = attached.FirstOrDefault(x => x.Id == id).Device;
                var phone = device is null ? null : _phones.GetOrAdd(device.Udid, _ => new Phone());
                var service = port == LockdownPort ? "lockdown" : phone?.Services.GetValueOrDefault(port);
                // Result 0 and the connection is the device's; 3 is "connection refused".
                await ReplyAsync(s, tag, new NSDictionary { { "MessageType", "Result" }, { "Number", service is null ? 3 : 0 } });
                if (service is null) return;
                await (service switch
                {
                    "lockdown" => LockdownAsync(s, device!, phone!),
                    "com.apple.afc" => AfcAsync(s, phone!),
                    _ => InstallProxyAsync(s, device!, phone!),
                });
                return;
        }
    }

    private static async Task ReplyAsync(Stream s, int tag, NSDictionary reply)
    {
        var body = Encoding.UTF8.GetBytes(reply.ToXmlPropertyList());
        var header = new byte[16];
        BinaryPrimitives.WriteInt32LittleEndian(header, 16 + body.Length);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), 8);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), tag);
        await s.WriteAsync(header.Concat(body).ToArray());
    }

    // lockdownd and installation_proxy: a big-endian length, then a plist.
    private static async Task<NSDictionary> ReadAsync(Stream s)
    {
        var length = new byte[4];
        await s.ReadExactlyAsync(length);
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
        await s.ReadExactlyAsync(body);
        return (NSDictionary)PropertyListParser.Parse(body);
    }

    private static async Task SendAsync(Stream s, NSDictionary message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToXmlPropertyList());
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, body.Length);
        await s.WriteAsync(length.Concat(body).ToArray());
    }

    private async Task LockdownAsync(Stream s, StubDevice device, Phone phone)
    {
        var session = false;
        while (true)
        {
            var ask = await ReadAsync(s);
            var request = ask.ObjectForKey("Request")?.ToString();
            var reply = new NSDictionary { { "Request", request ?? "" } };
            var key = ask.ObjectForKey("Key")?.ToString();
            var domain = ask.ObjectForKey("Domain")?.ToString();
            object? error = null;
            switch (request)
            {
                // Only these three keys are answered without a domain. Real lockdownd gives many
                // more values, and answers a GetValue with no key with all of them; this stub
                // answers that with MissingValue.
                case "GetValue" when domain is null && key is "DeviceName" or "ProductVersion" or "UniqueDeviceID":
                    reply.Add("Value", key switch { "DeviceName" => device.Name, "ProductVersion" => device.IosVersion, _ => device.Udid });
                    break;
                case "GetValue" when domain == "com.apple.security.mac.amfi" && key == "DeveloperModeStatus":
                    // Developer Mode exists from iOS 16 on; earlier there is no such value.
                    if (!session) error = "NoRunningSession";
                    else if (int.Parse(device.IosVersion.Split('.')[0]) < 16) error = "MissingValue";
                    else reply.Add("Value", device.DeveloperMode);
                    break;
                case "StartSession":
                    // Only a device that trusts this PC knows the host in its pair record.
                    if (!device.Trusted || phone.HostId is null || ask.ObjectForKey("HostID")?.ToString() != phone.HostId)
                        error = "InvalidHostID";
                    else
                    {
                        reply.Add("SessionID", Guid.NewGuid().ToString());
                        reply.Add("EnableSessionSSL", true);
                    }
                    break;
                case "StartService" when ask.ObjectForKey("Service")?.ToString() is "com.apple.afc" or "com.apple.mobile.installation_proxy":
                    if (!session) { error = "NoRunningSession"; break; }
                    var port = 49152 + phone.Services.Count;
                    phone.Services[port] = ask["Service"].ToString()!;
                    reply.Add("Port", port);
                    reply.Add("Service", ask["Service"]);
                    break;
                // Any other request, QueryType included, gets InvalidService here, unlike real
                // lockdownd, which answers QueryType with its type.
                default:
                    error = request == "GetValue" ? "MissingValue" : "InvalidService";
                    break;
            }
            if (error is not null) reply.Add("Error", error);
            await SendAsync(s, reply);

            if (request == "StartSession" && error is null)
            {
                var tls = new SslStream(s);
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = phone.DeviceCertificate,
                    ClientCertificateRequired = true,
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                        cert is not null && cert.GetRawCertData().AsSpan().SequenceEqual(phone.HostCertificate!.RawData),
                });
                (s, session) = (tls, true);
            }
        }
    }

    // AFC: 40-byte header ("CFA6LPAA", whole length, header length, packet number, operation).
    private static async Task AfcAsync(Stream s, Phone phone)
    {
        var handles = new Dictionary<ulong, string>();
        while (true)
        {
            var head = new byte[40];
            await s.ReadExactlyAsync(head);
            var whole = (int)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(8));
            var headerLength = (int)BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(16));
            var op = BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(32));
            var rest = new byte[whole - 40];
            await s.ReadExactlyAsync(rest);
            var header = rest.AsSpan(0, headerLength - 40);
            var data = rest.AsMemory(headerLength - 40);
            string PathAt(int offset) => Encoding.UTF8.GetString(rest, offset, Array.IndexOf(rest, (byte)0, offset) - offset);

            ulong status = 0;
            byte[]? opened = null;
            switch (op)
            {
                case 0x09: // make a folder
                    phone.Folders.Add(PathAt(0));
                    break;
                // The open mode at offset 0 is ignored, so every open makes a new empty file, even
                // a read-only one. Real AFC opens the file as the mode asks.
                case 0x0D: // open a file: mode, then the path
                    var path = PathAt(8);
                    if (!phone.Folders.Contains(Path.GetDirectoryName(path)!.Replace('\\', '/'))) { status = 8; break; }
                    phone.Files[path] = new MemoryStream();
                    opened = BitConverter.GetBytes((ulong)handles.Count + 1);
                    handles[(ulong)handles.Count + 1] = path;
                    break;
                case 0x10: // write to an open file
                    if (handles.TryGetValue(BinaryPrimitives.ReadUInt64LittleEndian(header), out var file)) phone.Files[file].Write(data.Span);
                    else status = 9;
                    break;
                case 0x14: // close a file
                    handles.Remove(BinaryPrimitives.ReadUInt64LittleEndian(header));
                    break;
                // Reading, file info, folder listing and every other operation besides these four
                // get an error status here, where real AFC serves them.
                default:
                    status = 2;
                    break;
            }
            var payload = opened ?? BitConverter.GetBytes(status);
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(8), (ulong)(40 + payload.Length));
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(16), (ulong)(40 + payload.Length));
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(32), opened is null ? 1UL : 0x0E);
            await s.WriteAsync(head.Concat(payload).ToArray());
        }
    }

    private async Task InstallProxyAsync(Stream s, StubDevice device, Phone phone)
    {
        var ask = await ReadAsync(s);
        var path = ask.ObjectForKey("PackagePath")?.ToString() ?? "";
        // Only Install is handled, and only one command per connection. Browse, Lookup and
        // Uninstall, which real installation_proxy serves, get PackageNotFound here.
        if (ask.ObjectForKey("Command")?.ToString() != "Install" || !phone.Files.TryGetValue(path, out var package))
        {
            await SendAsync(s, new NSDictionary { { "Error", "PackageNotFound" }, { "ErrorDescription", $"No package at {path}." } });
            return;
        }
        await SendAsync(s, new NSDictionary { { "Status", "VerifyingApplication" }, { "PercentComplete", 40 } });
        string? bundleId = null, refused = null;
        try
        {
            using var zip = new ZipArchive(new MemoryStream(package.ToArray()));
            var app = zip.Entries.FirstOrDefault(e => e.FullName.Split('/') is ["Payload", var a, "Info.plist"] && a.EndsWith(".app"));
            if (app is not null)
            {
                using (var info = app.Open())
                    bundleId = ((NSDictionary)PropertyListParser.Parse(info)).ObjectForKey("CFBundleIdentifier")?.ToString();
                // A development build runs only on the devices its provisioning profile lists.
                if (zip.GetEntry(app.FullName.Replace("Info.plist", "embedded.mobileprovision")) is { } profile
                    && ProvisionedDevices(profile) is { } udids && !udids.Contains(device.Udid))
                    refused = "A valid provisioning profile for this executable was not found.";
            }
        }
        catch (InvalidDataException) { }
        if (refused is not null || bundleId is null)
        {
            await SendAsync(s, refused is not null
                ? new NSDictionary { { "Error", "ApplicationVerificationFailed" }, { "ErrorDescription", refused } }
                : new NSDictionary { { "Error", "PackageExtractionFailed" }, { "ErrorDescription", "The package is not an iOS app." } });
            return;
        }
        _devices.Install(device.Udid, bundleId);
        await SendAsync(s, new NSDictionary { { "Status", "Complete" } });
    }

    // The profile is a signed message with its plist inside in plain text.
    private static string[]? ProvisionedDevices(ZipArchiveEntry profile)
    {
        using var read = profile.Open();
        var text = new StreamReader(read, Encoding.Latin1).ReadToEnd();
        int start = text.IndexOf("<?xml", StringComparison.Ordinal), end = text.IndexOf("</plist>", StringComparison.Ordinal);
        if (start < 0 || end < start) return null;
        var plist = (NSDictionary)PropertyListParser.Parse(Encoding.Latin1.GetBytes(text[start..(end + 8)]));
        return (plist.ObjectForKey("ProvisionedDevices") as NSArray)?.Select(o => o.ToString()!).ToArray();
    }

    /// <summary>One device's side: its pairing with this PC, started services and staged files.</summary>
    private sealed class Phone
    {
        public string? HostId { get; private init; }
        public X509Certificate2? DeviceCertificate { get; private init; }
        public X509Certificate2? HostCertificate { get; private init; }
        public ConcurrentDictionary<int, string> Services { get; } = new();
        public ConcurrentDictionary<string, MemoryStream> Files { get; } = new();
        public HashSet<string> Folders { get; } = [""];

        /// <summary>Trusting the PC: a root, a device and a host certificate, the pair record written.</summary>
        public static Phone Pair(string udid, string lockdownDir)
        {
            // P-256 keys rather than a real device's RSA ones: as good for TLS, and made in a moment.
            using var rootKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var rootRequest = new CertificateRequest("CN=Stand-in Root", rootKey, HashAlgorithmName.SHA256);
            rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using var root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            X509Certificate2 Issue(string name, ECDsa key)
            {
                var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
                using var cert = request.Create(root, root.NotBefore, root.NotAfter, RandomNumberGenerator.GetBytes(8));
                using var withKey = cert.CopyWithPrivateKey(key);
                return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
            }
            using ECDsa deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256), hostKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var phone = new Phone
            {
                HostId = Guid.NewGuid().ToString().ToUpperInvariant(),
                DeviceCertificate = Issue("Device", deviceKey),
                HostCertificate = Issue("Host", hostKey),
            };
            static NSData Pem(string pem) => new(Encoding.UTF8.GetBytes(pem));
            // The record has no RootPrivateKey, EscrowBag or WiFiMACAddress, which a pair record
            // written by trusting a real PC holds.
            var record = new NSDictionary
            {
                { "HostID", phone.HostId }, { "SystemBUID", Guid.NewGuid().ToString().ToUpperInvariant() },
                { "DeviceCertificate", Pem(phone.DeviceCertificate.ExportCertificatePem()) },
                { "HostCertificate", Pem(phone.HostCertificate.ExportCertificatePem()) },
                { "HostPrivateKey", Pem(hostKey.ExportPkcs8PrivateKeyPem()) },
                { "RootCertificate", Pem(root.ExportCertificatePem()) },
            };
            Directory.CreateDirectory(lockdownDir);
            File.WriteAllText(Path.Combine(lockdownDir, udid + ".plist"), record.ToXmlPropertyList());
            return phone;
        }
    }
}
