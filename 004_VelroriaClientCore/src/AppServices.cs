using System.Net.Http.Headers;

namespace Velroria.Client;

/// <summary>
/// The composition root for the client: the one place a viewmodel gets its services from, built once
/// so the backend half and the desktop half cannot disagree about where the server is or where builds
/// are saved.
/// </summary>
public sealed class AppServices
{
    public required ConfigStore Config { get; init; }
    public required VelroriaApiClient Api { get; init; }
    public required BuildService Builds { get; init; }
    public required DeviceTools Devices { get; init; }
    /// <summary>The developer tooling for connected devices.</summary>
    public required IDeviceDevTools DevTools { get; init; }
    public required ProjectService Projects { get; init; }
    public required GitSync Git { get; init; }
    public required DistributionLog Distributions { get; init; }

    /// <param name="apiHttp">Defaults to an <see cref="HttpClient"/> at the configured server. Tests
    /// supply one backed by a message handler.</param>
    /// <param name="devTools">
    /// Tests supply one so no test launches go-ios. When null a go-ios based one is built that reads
    /// the product version through the device tools.
    /// </param>
    public static AppServices Create(ConfigStore config, HttpClient? apiHttp = null,
        HttpClient? downloadHttp = null, IProcessRunner? runner = null, string? downloadDir = null,
        UsbMuxClient? usb = null, string? lockdownDir = null, IAppleUsbProbe? usbProbe = null,
        IDeviceDevTools? devTools = null)
    {
        var settings = config.Load();
        apiHttp ??= new HttpClient
        {
            BaseAddress = new Uri(settings.ServerUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
        // The 10-minute timeout applies per response, and the artifact is streamed to disk, so a
        // large ipa downloads as long as bytes keep arriving.
        downloadHttp ??= new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // One runner serves every GitSync and the default device tooling, so a supplied runner
        // receives all of their process launches.
        runner ??= new ProcessRunner();

        var api = new VelroriaApiClient(apiHttp, config.LoadToken());
        var devices = new DeviceTools(usb, lockdownDir, usbProbe);
        // Real tooling only when the caller gave none: tests pass an IDeviceDevTools and must not
        // launch go-ios.
        devTools ??= new GoIosDevTools(runner, null, null, null, devices.ProductVersionAsync);
        var downloadCache = downloadDir ?? ConfigStore.DefaultDownloadDirectory;

        var builds = new BuildService(api,
            new GitSync(runner),
            new ArtifactDownloader(api, downloadHttp),
            devices, devTools, downloadCache);

        // This GitSync is separate from the one inside BuildService. Projects and the exposed Git
        // share this instance.
        var git = new GitSync(runner);
        var projects = new ProjectService(new ProjectStore(config.HomeDirectory), git, runner);

        return new AppServices
        {
            Config = config,
            Api = api,
            Builds = builds,
            Devices = devices,
            DevTools = devTools,
            Projects = projects,
            Git = git,
            Distributions = new DistributionLog(config.HomeDirectory),
        };
    }
}
