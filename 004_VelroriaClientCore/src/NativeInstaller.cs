using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Claunia.PropertyList;

namespace Velroria.Client;

// Lockdown, AFC and installation_proxy over usbmuxd: what Apple's own tools do to read a
// device and put an app on it, without them.
public sealed class NativeInstaller(UsbMuxClient usb, string lockdownDir)
{
    // null when the device cannot be asked: not attached, not trusted, or it did not answer.
    public async Task<bool?> DeveloperModeAsync(string udid, CancellationToken ct = default)
    {
        try
        {
            // The AMFI value is read inside a paired session, so an untrusted device gives null
            // through DeviceRefusedException.
            await using var session = await StartSessionAsync(udid, ct);
            var reply = await Lockdown.RequestAsync(session, Lockdown.Request("GetValue",
                ("Domain", "com.apple.security.mac.amfi"), ("Key", "DeveloperModeStatus")), ct);
            // A reply without a numeric Value reads as null, the same as a device that could not
            // be asked.
            return reply.ObjectForKey("Value") is NSNumber on ? on.ToBool() : null;
        }
        catch (Exception ex) when (ex is DeviceRefusedException or IOException or SocketException or AuthenticationException)
        {
            return null;
        }
    }

    // "" when the version cannot be read; DeveloperModeRule takes that as a current iOS.
    public async Task<string> ProductVersionAsync(string udid, CancellationToken ct = default)
    {
        try
        {
            // Read over plain lockdown with no StartSession, so no pair record is used and no TLS
            // is involved.
            await using var lockdown = await ConnectAsync(udid, UsbMuxClient.LockdownPort, ct);
            var reply = await Lockdown.RequestAsync(lockdown, Lockdown.Request("GetValue", ("Key", "ProductVersion")), ct);
            return reply.ObjectForKey("Value")?.ToString() ?? "";
        }
        catch (Exception ex) when (ex is DeviceRefusedException or IOException or SocketException)
        {
            return "";
        }
    }

    public async Task<InstallResult> InstallAsync(string udid, string ipaPath, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        try
        {
            // The bundle id is read first, so a file that is not an app fails before anything is
            // copied.
            var bundleId = ReadBundleId(ipaPath);
            var staged = "PublicStaging/" + Path.GetFileName(ipaPath);

            progress?.Report("Copying the app to the device");
            // The AFC connection is closed before the installation proxy is started.
            await using (var afc = await StartServiceAsync(udid, "com.apple.afc", ct))
                await UploadAsync(afc, ipaPath, staged, ct);

            progress?.Report("Installing");
            await using var proxy = await StartServiceAsync(udid, "com.apple.mobile.installation_proxy", ct);
            await Lockdown.SendAsync(proxy, new NSDictionary { { "Command", "Install" }, { "PackagePath", staged } }, ct);
            // Each read is one progress message. The loop ends only on Complete, an Error entry,
            // or an exception from the read.
            while (true)
            {
                var step = await Lockdown.ReadAsync(proxy, ct);
                if (step.ObjectForKey("Error") is { } error)
                    throw new DeviceRefusedException($"{error}: {step.ObjectForKey("ErrorDescription")}");
                var status = step.ObjectForKey("Status")?.ToString();
                if (status == "Complete")
                    return new InstallResult(true, $"Installed {bundleId}.", bundleId);
                // Any other status is reported with its PercentComplete, which may be empty.
                if (status is not null)
                    progress?.Report($"{status} {step.ObjectForKey("PercentComplete")}%");
            }
        }
        catch (Exception ex) when (ex is DeviceRefusedException or IOException or SocketException
                                       or AuthenticationException or InvalidDataException)
        {
            // The message goes through Explain, so lockdownd and pairing errors become the trust
            // hint.
            return new InstallResult(false, DeviceTools.Explain(ex.Message));
        }
    }

    // The app's id from Payload/<Name>.app/Info.plist, binary or XML.
    private static string ReadBundleId(string ipaPath)
    {
        using var zip = ZipFile.OpenRead(ipaPath);
        // Only an Info.plist exactly three segments deep matches, so plists inside frameworks are
        // skipped. The first match wins.
        var entry = zip.Entries.FirstOrDefault(e =>
                        e.FullName.Split('/') is ["Payload", var app, "Info.plist"] && app.EndsWith(".app"))
                    ?? throw new InvalidDataException("The build has no Payload/<app>/Info.plist; it is not an iOS app.");
        using var read = entry.Open();
        var plist = (NSDictionary)PropertyListParser.Parse(read);
        return plist.ObjectForKey("CFBundleIdentifier")?.ToString()
               ?? throw new InvalidDataException("The app's Info.plist has no CFBundleIdentifier.");
    }

    /// <summary>
    /// usbmuxd's id for the UDID is looked up on every connect. Not finding one becomes
    /// DeviceRefusedException, so callers catch one type.
    /// </summary>
    private async Task<Stream> ConnectAsync(string udid, int port, CancellationToken ct) =>
        await usb.FindAsync(udid, ct) is { } id
            ? await usb.ConnectAsync(id, port, ct)
            : throw new DeviceRefusedException("No device found with UDID " + udid + ".");

    // A lockdown session: the host proves who it is with the pair record, and the rest is TLS.
    private async Task<Stream> StartSessionAsync(string udid, CancellationToken ct)
    {
        var path = Path.Combine(lockdownDir, udid + ".plist");
        // The pair record is the only proof of trust. Without it, no session is attempted.
        if (!File.Exists(path))
            throw new DeviceRefusedException("No pairing record for this device: it has not trusted this PC.");
        var pair = (NSDictionary)PropertyListParser.Parse(path);

        var lockdown = await ConnectAsync(udid, UsbMuxClient.LockdownPort, ct);
        NSDictionary reply;
        try
        {
            reply = await Lockdown.RequestAsync(lockdown, Lockdown.Request("StartSession",
                ("HostID", pair["HostID"].ToString()!), ("SystemBUID", pair["SystemBUID"].ToString()!)), ct);
        }
        catch { await lockdown.DisposeAsync(); throw; }
        // An error reply closes the connection before throwing, as a failed request does above.
        if (reply.ObjectForKey("Error") is { } error)
        {
            await lockdown.DisposeAsync();
            throw new DeviceRefusedException($"lockdownd refused the session: {error}");
        }
        // Without a TLS request, the plain lockdown connection is the session.
        if (reply.ObjectForKey("EnableSessionSSL") is not NSNumber { } ssl || !ssl.ToBool())
            return lockdown;

        // The pair record stores the PEM text as data bytes, which Pem decodes as UTF-8.
        var host = X509Certificate2.CreateFromPem(Pem(pair, "HostCertificate"), Pem(pair, "HostPrivateKey"));
        // Windows' TLS wants the key in a store-backed certificate, which a PFX round trip gives it.
        var client = X509CertificateLoader.LoadPkcs12(host.Export(X509ContentType.Pfx), null);
        var device = X509Certificate2.CreateFromPem(Pem(pair, "DeviceCertificate"));
        // SslStream owns the lockdown connection, so disposing the session closes both.
        var tls = new SslStream(lockdown);
        try
        {
            // TargetHost is nominal. The device is accepted only when its certificate matches the
            // pair record byte for byte.
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = udid,
                ClientCertificates = [client],
                LocalCertificateSelectionCallback = (_, _, _, _, _) => client,
                // The device's certificate is the one in the pair record, not one a CA vouches for.
                RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null && device.RawData.AsSpan().SequenceEqual(cert.GetRawCertData()),
            }, ct);
        }
        catch { await tls.DisposeAsync(); throw; }
        return tls;
    }

    private static string Pem(NSDictionary pair, string key) => Encoding.UTF8.GetString(((NSData)pair[key]).Bytes);

    private async Task<Stream> StartServiceAsync(string udid, string service, CancellationToken ct)
    {
        int port;
        // The session is closed before connecting to the service port, which is a separate usbmuxd
        // connection.
        await using (var session = await StartSessionAsync(udid, ct))
        {
            var reply = await Lockdown.RequestAsync(session, Lockdown.Request("StartService", ("Service", service)), ct);
            if (reply.ObjectForKey("Error") is { } error)
                throw new DeviceRefusedException($"lockdownd could not start {service}: {error}");
            port = ((NSNumber)reply["Port"]).ToInt();
        }
        return await ConnectAsync(udid, port, ct);
    }

    // AFC: make the staging folder, open the file for writing, write it in pieces, close it.
    private static async Task UploadAsync(Stream afc, string ipaPath, string staged, CancellationToken ct)
    {
        // Packet numbers start at 0 and rise by one per request within this upload.
        ulong packet = 0;
        async Task<byte[]> Afc(ulong op, byte[] header, ReadOnlyMemory<byte> data = default)
        {
            // The header is 8 magic bytes, then total length, header length, packet number and
            // operation, each a little-endian 64-bit value. A 1 MiB write with an 8-byte handle
            // gives a total of 40 + 8 + 1,048,576 = 1,048,624 and a header length of 48.
            var head = new byte[40];
            "CFA6LPAA"u8.CopyTo(head);
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(8), (ulong)(40 + header.Length + data.Length));
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(16), (ulong)(40 + header.Length));
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(24), packet++);
            BinaryPrimitives.WriteUInt64LittleEndian(head.AsSpan(32), op);
            await afc.WriteAsync((byte[])[.. head, .. header, .. data.Span], ct);

            // The reply header reuses the buffer. The body length is the reply's total length
            // minus its 40-byte header.
            await afc.ReadExactlyAsync(head, ct);
            var reply = new byte[BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(8)) - 40];
            await afc.ReadExactlyAsync(reply, ct);
            // Operation 1 is a status; anything but 0 is a failure.
            if (BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(32)) == 1 && BinaryPrimitives.ReadUInt64LittleEndian(reply) != 0)
                throw new DeviceRefusedException($"AFC error {BinaryPrimitives.ReadUInt64LittleEndian(reply)} writing {staged}.");
            return reply;
        }
        static byte[] PathBytes(string p) => Encoding.UTF8.GetBytes(p + "\0");

        // The steps run in the order the comment above lists, each waiting for its reply before
        // the next.
        await Afc(0x09, PathBytes("PublicStaging"));
        // The first 8 bytes of this reply are the file handle used by every write and by the
        // close.
        var handle = (await Afc(0x0D, [.. BitConverter.GetBytes(3UL), .. PathBytes(staged)]))[..8];
        await using (var file = File.OpenRead(ipaPath))
        {
            // Chunks are 1 << 20 = 1,048,576 bytes. Only the n bytes read are sent, so the last
            // write may be shorter.
            var chunk = new byte[1 << 20];
            int n;
            while ((n = await file.ReadAsync(chunk, ct)) > 0)
                await Afc(0x10, handle, chunk.AsMemory(0, n));
        }
        await Afc(0x14, handle);
    }

    /// <summary>
    /// Private to this class. Its message reaches the user through Explain.
    /// </summary>
    private sealed class DeviceRefusedException(string message) : Exception(message);
}
