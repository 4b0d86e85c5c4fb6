/*
 * Tests device status, registration, deployment and Developer Mode handling against a Rig, which
 * writes the connected devices to a devices.json that both UsbMuxStandIn and IosStandIn read.
 * Rig.App wires an AppServices from StubsFixture to that usbmux endpoint, a lockdown folder, an
 * IAppleUsbProbe and go-ios tools that run IosStandIn in process through IosProgram. Rig.Deploy
 * skips the server build: it writes an .ipa into the download folder and answers only the build
 * lookup through OneBuild, so DeployAsync runs against that file. The final theory drives
 * NativeInstaller over a raw TCP listener with MuxAsync to check that a cancelled request closes
 * its connection.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Claunia.PropertyList;
using Velroria.Client;
using Velroria.Contracts;
using Velroria.Stubs;

namespace Velroria.Tests;

[Collection("stubs")]
public class DeviceTests(StubsFixture stubs)
{
    /// <summary>
    /// Default device: trusted, on iOS 17.5; tests derive variants with `with`.
    /// </summary>
    private static readonly StubDevice Phone = new("00008110-0001", "Ana's iPhone", "17.5");
    private static readonly StubDevice Pad = new("00008110-0002", "Studio iPad", "17.5");

    [Fact]
    public async Task Device_status_names_the_connected_trusted_device()
    {
        using var rig = new Rig(Phone);
        var snap = await rig.App(stubs).Builds.GetDeviceSnapshotAsync();

        // The snapshot lists the phone by UDID and name, marked trusted.
        Assert.Equal(new[] { new ConnectedDevice(Phone.Udid, "Ana's iPhone", true) }, snap.Devices);
        Assert.Equal(DeviceSetupStage.Ready, DeviceSetup.Describe(snap).Stage);
    }

    [Fact]
    public async Task The_iOS_version_and_Developer_Mode_are_read_from_the_device()
    {
        // Developer Mode is off on a device whose iOS has that setting.
        using var rig = new Rig(Phone with { DeveloperMode = false });
        var builds = rig.App(stubs).Builds;

        Assert.Equal("17.5", (await builds.GetIosVersionAsync(Phone.Udid))?.ProductVersion);
        var mode = await builds.GetDeveloperModeAsync(Phone.Udid);
        Assert.False(mode!.Value.DeveloperMode);
        // The answer must come after less than 29 seconds of waiting.
        Assert.True(mode.Value.WaitedSeconds < 29);
    }

    [Fact]
    public async Task The_connected_device_is_registered_and_listed()
    {
        using var rig = new Rig(Phone);
        // Signs in the services built on this rig, so the device calls reach its usbmux endpoint.
        var app = await stubs.SignedInAsync(app: rig.App(stubs));

        var registered = await app.Builds.RegisterConnectedDeviceAsync();

        Assert.Equal((Phone.Udid, "Ana's iPhone"), (registered.Udid, registered.Name));
        Assert.Equal(new[] { Phone.Udid }, (await app.Api.GetDevicesAsync()).Select(d => d.Udid));
    }

    [Fact]
    public async Task Registering_with_nothing_connected_refuses_with_the_setup_text()
    {
        // No devices are connected.
        using var rig = new Rig();
        var app = await stubs.SignedInAsync(app: rig.App(stubs));

        var refused = await Assert.ThrowsAsync<DeliveryException>(() => app.Builds.RegisterConnectedDeviceAsync());

        Assert.Equal("Connect your iOS Device with a USB cable and unlock it.", refused.Message);
        // The refusal comes before anything is registered on the server.
        Assert.Empty(await app.Api.GetDevicesAsync());
    }

    [Fact]
    public async Task A_finished_build_is_downloaded_installed_and_launched()
    {
        using var rig = new Rig(Phone);
        var w = await GitWorld.CreateAsync();
        var app = await stubs.SignedInAsync(approved: true, paid: true, app: rig.App(stubs));
        var build = await app.Builds.StartAsync(new StartBuildOptions(w.Clone));
        // The build has to be finished before DeployAsync can install it.
        await app.Builds.WaitAsync(build.JobId, TimeSpan.FromSeconds(60), TimeSpan.FromMilliseconds(100));

        // DeployAsync downloads the build, installs it and launches it on the one connected
        // device.
        var outcome = await app.Builds.DeployAsync(build.JobId);

        Assert.True(outcome.Ok, outcome.Message);
        Assert.Equal(("Installed on Ana's iPhone.", "com.example.app", true), (outcome.Message, outcome.BundleId, outcome.Launched));
        Assert.True(File.Exists(outcome.IpaPath));
        // The device file now lists the bundle id as installed on the phone.
        Assert.Contains("com.example.app", rig.Devices.Installed(Phone.Udid));
    }

    // ----- the rules the jobs rest on ---------------------------------------------------------

    [Theory]
    [InlineData("service stopped", null, DeviceSetupStage.WaitingForService)]
    [InlineData("service stopped", false, DeviceSetupStage.NeedsAppleSoftware)]
    [InlineData("none", null, DeviceSetupStage.NoDevice)]
    [InlineData("seen by Windows only", null, DeviceSetupStage.NotVisibleToApple)]
    [InlineData("driver failed", true, DeviceSetupStage.NeedsDriverRepair)]
    [InlineData("untrusted", null, DeviceSetupStage.NeedsTrust)]
    [InlineData("one trusted of two", null, DeviceSetupStage.Ready)]
    public async Task The_setup_stage_follows_what_the_service_and_Windows_report(string situation, bool? appleSoftware,
        DeviceSetupStage expected)
    {
        // Only the untrusted and two-device cases have devices; every other case has none and
        // differs only in service, probe or Apple software.
        StubDevice[] devices = situation switch
        {
            "untrusted" => [Phone with { Trusted = false }],
            "one trusted of two" => [Phone with { Trusted = false }, Pad],
            _ => [],
        };
        using var rig = new Rig(devices);
        // Disposing UsbMux leaves nothing listening, as if the Apple service were stopped.
        if (situation == "service stopped") rig.UsbMux.Dispose();
        // The probe reports a failed Apple USB driver only in the driver case, and says an Apple
        // device is present only in the "seen by Windows only" case.
        var probe = new Probe(situation == "driver failed" ? new AppleUsbProblem(10, "Apple Mobile Device USB Driver", "USB\\VID_05AC") : null,
            situation == "seen by Windows only");

        // appleSoftware null means unknown; false selects NeedsAppleSoftware over
        // WaitingForService in the stopped-service case.
        var state = DeviceSetup.Describe(await rig.App(stubs, probe).Builds.GetDeviceSnapshotAsync(), appleSoftware);

        Assert.Equal(expected, state.Stage);
        // The title counts both devices, including the untrusted one.
        if (expected == DeviceSetupStage.Ready) Assert.Equal("2 iOS Devices connected", state.Title);
        // The store offer appears only when Apple software is missing.
        Assert.Equal(expected == DeviceSetupStage.NeedsAppleSoftware, state.OfferStore);
    }

    [Theory]
    [InlineData("15.7", false, true, true)] // no gate before iOS 16: reported as on
    [InlineData("16.0", false, true, false)]
    [InlineData("17.5", true, true, true)]
    [InlineData("17.5", true, false, null)] // no session without trust: unknown, not off
    public async Task Developer_Mode_is_the_device_answer_only_where_iOS_has_the_gate(string ios, bool on, bool trusted,
        bool? expected)
    {
        // Each row sets the device's iOS version, Developer Mode and trust.
        using var rig = new Rig(Phone with { IosVersion = ios, DeveloperMode = on, Trusted = trusted });
        var mode = await rig.App(stubs).Builds.GetDeveloperModeAsync(Phone.Udid);
        // An untrusted device yields no answer (null), and a device before iOS 16 reports on
        // whatever it holds.
        Assert.Equal(expected, mode?.DeveloperMode);
    }

    /// <summary>
    /// From 16.0 up the rule applies; empty, null and non-numeric versions also count as applying,
    /// and so does 0.1, so only a readable version such as 15.8 turns it off.
    /// </summary>
    [Theory]
    [InlineData("15.8", false)]
    [InlineData("16.0", true)]
    [InlineData("26.1", true)]
    [InlineData("", true)]
    [InlineData(null, true)]
    [InlineData("beta", true)]
    [InlineData("0.1", true)]
    public void Developer_Mode_applies_from_iOS_16_and_to_any_unreadable_version(string? version, bool applies) =>
        Assert.Equal(applies, DeveloperModeRule.Applies(version));

    [Fact]
    public async Task With_several_devices_a_build_goes_only_where_the_UDID_says()
    {
        using var rig = new Rig(Phone, Pad);
        // Both devices are connected, so the deploy must be told a UDID.
        var deploy = rig.Deploy("com.example.demo");

        // Without a UDID nothing is installed and the message names both devices.
        var unsaid = await deploy.Run();
        Assert.False(unsaid.Ok);
        Assert.Equal("Several devices are connected (Ana's iPhone, Studio iPad); say which UDID to use.", unsaid.Message);
        Assert.Equal("No iOS Device with UDID 00008110-0009 is connected. Connect it with a USB cable, unlock it and select Trust.",
            (await deploy.Run("00008110-0009")).Message);

        // A lower-case UDID still matches the iPad, so UDIDs are compared without regard to case.
        var chosen = await deploy.Run(Pad.Udid.ToLowerInvariant());
        Assert.Equal("Studio iPad", chosen.DeviceName);
        // The phone got nothing, so only the chosen device was installed to.
        Assert.Empty(rig.Devices.Installed(Phone.Udid));
        Assert.Contains("com.example.demo", rig.Devices.Installed(Pad.Udid));
    }

    [Theory]
    [InlineData("untrusted", "The iOS Device is locked or has not trusted this PC. Unlock it and tap 'Trust'.")]
    [InlineData("not in the profile", "This iOS Device is not in the app's provisioning profile yet. Register the device, then build again.")]
    [InlineData("not an app", "Install failed: The build has no Payload/<app>/Info.plist; it is not an iOS app.")]
    [InlineData("file gone", "The build file is no longer available (builds are kept for 60 minutes). Build again.")]
    public async Task A_failed_install_comes_back_as_advice(string situation, string message)
    {
        // Only the untrusted case has an untrusted phone.
        using var rig = new Rig(Phone with { Trusted = situation != "untrusted" });
        // A null bundle id writes an .ipa without Info.plist; "not in the profile" lists only the
        // iPad's UDID in the provisioning profile.
        var deploy = rig.Deploy(situation == "not an app" ? null : "com.example.demo",
            profileUdid: situation == "not in the profile" ? Pad.Udid : Phone.Udid);
        // Deleting the .ipa leaves the server, which OneBuild answers with 404 for anything but
        // the build.
        if (situation == "file gone") File.Delete(deploy.Ipa);

        var outcome = await deploy.Run();

        Assert.False(outcome.Ok);
        Assert.Equal(message, outcome.Message);
        // Every failed case leaves nothing installed on the phone.
        Assert.Empty(rig.Devices.Installed(Phone.Udid));
    }

    [Fact]
    public async Task A_build_file_that_is_not_there_is_named()
    {
        using var rig = new Rig(Phone);
        // Installs straight through the device service with a path that was never written.
        var result = await rig.App(stubs).Devices.InstallAsync(Phone.Udid, Path.Combine(rig.Folder, "none.ipa"));
        Assert.Equal($"The build file is missing: {Path.Combine(rig.Folder, "none.ipa")}", result.Message);
    }

    [Fact]
    public async Task An_installed_app_that_will_not_start_says_Developer_Mode_is_off()
    {
        using var rig = new Rig(Phone with { DeveloperMode = false });

        // The install succeeds, but launching fails because Developer Mode is off.
        var outcome = await rig.Deploy("com.example.demo").Run();

        Assert.True(outcome.Ok);
        Assert.False(outcome.Launched);
        // The launch note is the same advice DeviceTools.Explain gives for Developer Mode.
        Assert.Equal(DeviceTools.Explain("developer mode"), outcome.LaunchNote);
    }

    [Theory]
    [InlineData("Connect")]
    [InlineData("StartSession")]
    public async Task A_device_connection_that_stops_midway_is_let_go(string unanswered)
    {
        // A plain TCP listener on a free loopback port plays usbmuxd, so the test controls exactly
        // which requests get answers.
        var usbmuxd = new TcpListener(IPAddress.Loopback, 0);
        usbmuxd.Start();
        var lockdown = Directory.CreateTempSubdirectory().FullName;
        // Pair record for the phone, named by its UDID, so the installer has what it needs to open
        // a session.
        File.WriteAllText(Path.Combine(lockdown, Phone.Udid + ".plist"),
            new NSDictionary { { "HostID", "host" }, { "SystemBUID", "buid" } }.ToXmlPropertyList());
        using var cancel = new CancellationTokenSource();
        // Started before any connection is accepted; it runs while the test answers on the
        // listener.
        var asking = new NativeInstaller(new UsbMuxClient((IPEndPoint)usbmuxd.LocalEndpoint), lockdown)
            .DeveloperModeAsync(Phone.Udid, cancel.Token);

        // First connection: the device list, with one USB device whose DeviceID is 1 and whose
        // serial number is the phone's UDID.
        using (var list = await usbmuxd.AcceptTcpClientAsync())
            await MuxAsync(list.GetStream(), new NSDictionary { { "DeviceList", new NSArray(new NSDictionary {
                { "Properties", new NSDictionary { { "ConnectionType", "USB" }, { "DeviceID", 1 }, { "SerialNumber", Phone.Udid } } } }) } });
        using var device = await usbmuxd.AcceptTcpClientAsync();
        var s = device.GetStream();
        // Second connection: the Connect request is left unanswered, or answered with Number 0 so
        // the installer goes on.
        await MuxAsync(s, unanswered == "Connect" ? null : new NSDictionary { { "Number", 0 } });
        if (unanswered == "StartSession")
        {
            // After Connect the stream carries lockdown messages, each prefixed with a 4-byte
            // big-endian length; one is read and never answered.
            var length = new byte[4];
            await s.ReadExactlyAsync(length);
            await s.ReadExactlyAsync(new byte[BinaryPrimitives.ReadInt32BigEndian(length)]);
        }
        cancel.Cancel();

        // ThrowsAny also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => asking);
        // Reading 0 bytes means the installer closed its socket after cancelling; the five-second
        // limit keeps a hang from stalling the test.
        Assert.Equal(0, await s.ReadAsync(new byte[16]).AsTask().WaitAsync(TimeSpan.FromSeconds(5)));
        usbmuxd.Stop();
    }

    // Reads one usbmux request and answers it, when there is an answer.
    private static async Task MuxAsync(Stream s, NSDictionary? reply)
    {
        // A usbmux message starts with a 16-byte header whose first field is the whole message
        // length, little-endian, header included.
        var header = new byte[16];
        await s.ReadExactlyAsync(header);
        // The length minus the header is the body, read and discarded.
        await s.ReadExactlyAsync(new byte[BinaryPrimitives.ReadInt32LittleEndian(header) - 16]);
        if (reply is null) return;
        var body = Encoding.UTF8.GetBytes(reply.ToXmlPropertyList());
        // Only the length is rewritten; the other 12 header bytes are sent back as the request had
        // them.
        BinaryPrimitives.WriteInt32LittleEndian(header, 16 + body.Length);
        await s.WriteAsync(header.Concat(body).ToArray());
    }

    // ----- the rig: usbmuxd and go-ios stand-ins over one device file ---------------------------

    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// One scratch folder per rig holds the device file, the lockdown folder, downloads and
        /// config.
        /// </summary>
        public string Folder { get; } = Scratch.Folder();
        public DeviceFile Devices { get; }
        public UsbMuxStandIn UsbMux { get; }
        private string Lockdown => Path.Combine(Folder, "Lockdown");

        public Rig(params StubDevice[] devices)
        {
            Devices = new DeviceFile(Path.Combine(Folder, "devices.json"));
            // Writes the devices before UsbMuxStandIn starts reading them.
            Devices.Write(devices);
            // Port 0 lets the system pick a free port; UsbMux.Endpoint exposes the one chosen.
            UsbMux = new UsbMuxStandIn(Devices, Lockdown, new IPEndPoint(IPAddress.Loopback, 0));
        }

        /// <summary>
        /// Stops the usbmux listener; tests also dispose it early to take the service away.
        /// </summary>
        public void Dispose() => UsbMux.Dispose();

        /// <summary>
        /// Without a probe, an empty Probe reports no USB problem and no Windows-only device.
        /// </summary>
        public AppServices App(StubsFixture stubs, IAppleUsbProbe? probe = null) =>
            stubs.Services(usb: new UsbMuxClient(UsbMux.Endpoint), lockdownDir: Lockdown, usbProbe: probe ?? new Probe(),
                devTools: GoIos());

        /// <summary>
        /// go-ios calls run IosStandIn in this process over the same device file, and the iOS
        /// version is read over usbmux by DeviceTools.ProductVersionAsync.
        /// </summary>
        private GoIosDevTools GoIos() => new(new IosProgram(Devices), null, null, null,
            new DeviceTools(new UsbMuxClient(UsbMux.Endpoint), Lockdown, new Probe()).ProductVersionAsync);

        /// <summary>
        /// A finished device build of the app, already downloaded. Until the build stand-in is here the
        /// server's answer for the build is this test's own.
        /// </summary>
        public Deployment Deploy(string? bundleId, string? profileUdid = null)
        {
            // A succeeded device build whose job id is the only one the server here will answer
            // for.
            var build = new BuildDto(Guid.NewGuid(), JobStatus.Succeeded, "file:///repo", "main", "Demo", "Debug",
                BuildDestination.Device, InitiatedBy.Human, DateTimeOffset.UtcNow, null, null, null, default, 0m, false,
                null, null, null, [], null, false, null);
            var downloads = Path.Combine(Folder, "builds");
            // Its own AppServices over the rig's folder, with config kept by PlainProtector and
            // every API call sent to OneBuild.
            var app = AppServices.Create(new ConfigStore(Folder, new PlainProtector()),
                apiHttp: new HttpClient(new OneBuild(build)) { BaseAddress = new Uri("http://server.test/") },
                downloadDir: downloads, usb: new UsbMuxClient(UsbMux.Endpoint), lockdownDir: Lockdown,
                usbProbe: new Probe(), devTools: GoIos());
            // Named Velroria- plus the first 8 hex digits of the job id, inside the services'
            // download folder, so the deploy takes it as already downloaded.
            var ipa = Path.Combine(Directory.CreateDirectory(downloads).FullName, $"Velroria-{build.JobId.ToString("N")[..8]}.ipa");
            WriteIpa(ipa, bundleId, profileUdid);
            // Each run deploys that job to the given UDID, or to the one connected device when
            // none is given.
            return new Deployment(ipa, udid => app.Builds.DeployAsync(build.JobId, udid));
        }
    }

    private sealed record Deployment(string Ipa, Func<string?, Task<DeployOutcome>> RunWith)
    {
        /// <summary>
        /// Lets tests call Run() or Run(udid) without repeating the job id.
        /// </summary>
        public Task<DeployOutcome> Run(string? udid = null) => RunWith(udid);
    }

    /// <summary>An .ipa as Xcode makes one: a binary Info.plist, and a profile listing the devices.</summary>
    private static void WriteIpa(string path, string? bundleId, string? profileUdid)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // With no bundle id, the archive holds only an executable entry and no Info.plist.
        if (bundleId is null)
        {
            zip.CreateEntry("Payload/Demo.app/Demo");
            return;
        }
        using (var info = zip.CreateEntry("Payload/Demo.app/Info.plist").Open())
            info.Write(BinaryPropertyListWriter.WriteToArray(new NSDictionary { { "CFBundleIdentifier", bundleId } }));
        // Without a profile UDID, no provisioning profile is written.
        if (profileUdid is null) return;
        var profile = new NSDictionary { { "ProvisionedDevices", new NSArray(new NSString(profileUdid)) } };
        using var signed = new StreamWriter(zip.CreateEntry("Payload/Demo.app/embedded.mobileprovision").Open());
        // The profile's XML plist sits between text markers, so the reader has to find the plist
        // inside the envelope.
        signed.Write("(CMS envelope)" + profile.ToXmlPropertyList() + "(signature)");
    }

    private sealed class OneBuild(BuildDto build) : HttpMessageHandler
    {
        /// <summary>
        /// Answers only the lookup of this build, with web-style JSON such as camelCase names;
        /// every other path gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath == $"/api/v1/me/builds/{build.JobId}"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(build, options: new(JsonSerializerDefaults.Web)) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    /// <summary>Runs the go-ios stand-in in this process instead of starting stubs/ios.</summary>
    private sealed class IosProgram(DeviceFile devices) : IProcessRunner
    {
        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> args, string? workingDirectory = null,
            IReadOnlyDictionary<string, string>? environment = null, TimeSpan? timeout = null, CancellationToken ct = default)
        {
            // Every call from GoIosDevTools must be for the "ios" program.
            Assert.Equal("ios", fileName);
            StringWriter stdout = new(), stderr = new();
            // IosStandIn's exit code and captured output become the ProcessResult, as if a process
            // had run.
            var exit = IosStandIn.Run([.. args], stdout, stderr, devices);
            return Task.FromResult(new ProcessResult(exit, stdout.ToString(), stderr.ToString()));
        }
    }

    private sealed class Probe(AppleUsbProblem? problem = null, bool present = false) : IAppleUsbProbe
    {
        /// <summary>
        /// Returns the problem given to the constructor, null when none.
        /// </summary>
        public AppleUsbProblem? Find() => problem;
        /// <summary>
        /// Reports whether Windows sees an Apple device, as set by the constructor.
        /// </summary>
        public bool AnyPresent() => present;
    }
}
