namespace Velroria.Client;

using Velroria.Contracts;

/// <summary>The options for starting a build.</summary>
public sealed record StartBuildOptions(
    string RepoDir,
    string? Scheme = null,
    string? ProjectPath = null,
    string? Configuration = null,
    BuildDestination Destination = BuildDestination.Device,
    bool AllowCommitToProtectedBranch = false,
    string SentBy = "human",
    string? Branch = null,
    /// <summary>Which installed Xcode should do the build (null = server default).</summary>
    string? XcodeVersion = null);

/// <summary>The outcome of installing a finished build on a connected device.</summary>
public sealed record DeployOutcome(
    bool Ok,
    string Message,
    string? IpaPath,
    string? DeviceName,
    string? BundleId = null,
    bool Launched = false,
    string? LaunchNote = null);

/// <summary>A connected device's iOS version, e.g. "17.5".</summary>
public sealed record IosVersion(string ProductVersion);

/// <summary>Whether Developer Mode is on, and how long the device took to answer.</summary>
public readonly record struct DeveloperModeReading(bool DeveloperMode, double WaitedSeconds);

/// <summary>
/// The round trip the product is: clone this repo, ask the server to build it,
/// wait, and hand back the IPA. Same flow whether the customer asks, the agent
/// asks or a developer asks.
/// </summary>
public sealed class BuildService
{
    private readonly VelroriaApiClient api;
    private readonly GitSync git;
    private readonly ArtifactDownloader downloader;
    private readonly DeviceTools devices;
    private readonly IDeviceDevTools devTools;
    private readonly string downloadDir;

    public BuildService(VelroriaApiClient api, GitSync git, ArtifactDownloader downloader,
        DeviceTools devices, IDeviceDevTools devTools, string downloadDir)
    {
        this.api = api;
        this.git = git;
        this.downloader = downloader;
        this.devices = devices;
        this.devTools = devTools;
        this.downloadDir = downloadDir;
    }

    /// <summary>
    /// Queued, Assigned and Running count as unfinished. WaitAsync stops polling on this, and the
    /// dashboard's Active and CanCancel flags use it too, so a new terminal status must be added
    /// here.
    /// </summary>
    public static bool IsTerminal(JobStatus s) => s is JobStatus.Succeeded or JobStatus.Failed or JobStatus.Cancelled;

    /// <summary>
    /// Commits and pushes this Mac's work, then asks the server to build it. Refuses
    /// before doing any work when the caller cannot start - there is no point
    /// pushing a commit nobody is going to build and nobody is going to pay for.
    /// </summary>
    public async Task<BuildDto> StartAsync(StartBuildOptions o, InitiatedBy by = InitiatedBy.Human, CancellationToken ct = default)
    {
        // Cheapest gate first: the allowance, then the subscription to explain a refusal.
        AllowanceDto allowance = await api.GetAllowanceAsync(ct);
        // The subscription is fetched only on refusal, to pick the error code. PaymentRequired
        // wins over AllowanceExhausted, and both go out as 402.
        if (!allowance.CanBuild)
        {
            SubscriptionDto subscription = await api.GetSubscriptionAsync(ct);
            if (subscription.PaymentRequired)
                throw new VelroriaApiException(402, ErrorCodes.PaymentRequired, subscription.Message);
            throw new VelroriaApiException(402, ErrorCodes.AllowanceExhausted, allowance.Reason ?? "You cannot build right now.");
        }

        GitState state = await git.GetStateAsync(o.RepoDir, ct);

        // Ask the server whether this repository may be built before any work is done.
        if (state.RemoteUrl is { } remote && GitSync.ToHttpsUrl(remote) is { } repoUrl)
        {
            // Preflight runs only when the remote converts to an HTTPS URL. A repo with no usable
            // remote skips it.
            PreflightDto? pf = null;
            // A 404 leaves pf null and the build goes ahead. Any other API error propagates before
            // anything is pushed.
            try { pf = await api.PreflightAsync(repoUrl, o.Destination, ct); }
            catch (VelroriaApiException ex) when (ex.Status == 404) { /* refused at start anyway */ }
            if (pf is not null && !pf.CanStart)
                throw new VelroriaApiException(402, pf.Code ?? ErrorCodes.AllowanceExhausted, pf.Reason ?? "You cannot build right now.");
        }

        DetectedProject project = ProjectDetector.Detect(state.Root, o.Scheme, o.ProjectPath);

        // Count-based build numbering, no file written into the developer's repo.
        Page<BuildDto> recent = await api.ListBuildsAsync(0, 1, ct);
        // Only Total is read, hence a page size of 1. For example, 41 builds on the server makes
        // this build 42.
        int number = recent.Total + 1;

        // The developer picked a branch other than the checked-out one by name.
        SyncResult result;
        string? asked = o.Branch;
        // An empty Branch counts as unset. Naming the checked-out branch takes the normal path, so
        // that path alone gets the number, SentBy and the protected-branch override.
        if (asked is { Length: > 0 } && asked != state.Branch)
        {
            result = await git.PrepareOtherBranchAsync(state.Root, asked, ct);
        }
        else
        {
            result = await git.PrepareAsync(state.Root, number, o.SentBy,
                SyncPolicy.Default with { AllowCommitToProtected = o.AllowCommitToProtectedBranch }, ct);
        }

        // Scheme and ProjectPath come from detection, with the options only as hints.
        // Configuration and XcodeVersion pass straight through, and null leaves the choice to the
        // server.
        return await api.StartBuildAsync(new BuildRequest(
            RepoUrl: result.RepoUrl,
            Branch: result.Branch,
            Scheme: project.Scheme,
            Configuration: o.Configuration,
            ProjectPath: project.ProjectPath,
            TeamId: project.TeamId,
            Commit: result.Commit,
            Destination: o.Destination,
            InitiatedBy: by,
            XcodeVersion: o.XcodeVersion), ct);
    }

    /// <summary>
    /// Polled rather than streamed: a build that takes minutes is well inside what a
    /// 3-second poll handles. The deadline exists so the tool returns something a host
    /// with its own time limits can cope with.
    /// </summary>
    public async Task<BuildDto> WaitAsync(Guid id, TimeSpan max, TimeSpan? poll = null, CancellationToken ct = default)
    {
        // The first status is read before any delay, so a finished build returns at once. The
        // result can still be unfinished when the deadline passes, so callers must check
        // IsTerminal. The last poll can overrun the deadline by up to one interval.
        DateTimeOffset deadline = DateTimeOffset.UtcNow + max;
        BuildDto current = await api.GetBuildAsync(id, ct);
        while (!IsTerminal(current.Status) && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(poll ?? TimeSpan.FromSeconds(3), ct);
            current = await api.GetBuildAsync(id, ct);
        }
        return current;
    }

    /// <summary>
    /// Pulls the finished IPA down when the build said to download - the only
    /// destination a local Mac can do anything with. Returns the local file when it
    /// is already here, and null for every other destination or when the server no
    /// longer has the artifact.
    /// </summary>
    public async Task<string?> EnsureDownloadedAsync(BuildDto b, CancellationToken ct = default)
    {
        if (b.Status != JobStatus.Succeeded || b.Destination != BuildDestination.Device)
            return null;

        // The name uses the first 8 hex digits of the job id, e.g. "Velroria-1a2b3c4d.ipa". A file
        // at this name is returned without asking the server, even when ArtifactAvailable is
        // false.
        string candidate = Path.Combine(downloadDir, "Velroria-" + b.JobId.ToString("N")[..8] + ".ipa");
        if (File.Exists(candidate))
            return candidate;

        if (!b.ArtifactAvailable)
            return null;

        return await downloader.DownloadAsync(b.JobId, downloadDir, ct);
    }

    /// <summary>
    /// Downloads the finished IPA if needed and installs it on a connected device.
    /// Needs exactly one device attached unless <paramref name="udid"/> says which -
    /// guessing wrong puts an app on someone else's phone.
    /// </summary>
    public async Task<DeployOutcome> DeployAsync(Guid jobId, string? udid = null,
        CancellationToken ct = default, bool launch = true)
    {
        BuildDto b = await api.GetBuildAsync(jobId, ct);
        if (b.Status != JobStatus.Succeeded)
            return new DeployOutcome(false, $"That build is {b.Status.ToString().ToLowerInvariant()}, not finished successfully.", null, null);

        // A delivery that went wrong should come back as a sentence on this outcome
        // like every other failure in here, not an exception for the caller to catch.
        string? ipa;
        // Only DeliveryException becomes an outcome. Any other exception still reaches the caller.
        try { ipa = await EnsureDownloadedAsync(b, ct); }
        catch (DeliveryException ex) { return new DeployOutcome(false, ex.Message, null, null); }

        if (ipa is null)
            return new DeployOutcome(false,
                "The build file is no longer available (builds are kept for 60 minutes). Build again.", null, null);

        IReadOnlyList<ConnectedDevice> attached = await devices.ListAsync(ct);
        // Without a UDID, only a lone attached device is used. With one, the match ignores case.
        ConnectedDevice? target = udid is null
            ? (attached.Count == 1 ? attached[0] : null)
            : attached.FirstOrDefault(d => d.Udid.Equals(udid, StringComparison.OrdinalIgnoreCase));

        if (target is null)
        {
            // Wording priority: nothing attached, then a named UDID not found, then several
            // devices with none chosen.
            string why = attached.Count == 0
                ? "No iOS Device found. Connect it with a USB cable, unlock it and select Trust."
                : udid is not null
                ? $"No iOS Device with UDID {udid} is connected. Connect it with a USB cable, unlock it and select Trust."
                : "Several devices are connected (" + string.Join(", ", attached.Select(d => d.Name)) + "); say which UDID to use.";
            // The IPA path is returned even on failure, because the file is already downloaded.
            return new DeployOutcome(false, why, ipa, null);
        }

        InstallResult install = await devices.InstallAsync(target.Udid, ipa, ct);
        if (!install.Ok)
            return new DeployOutcome(false, install.Message, ipa, target.Name);

        string message = $"Installed on {target.Name}.";

        // Install only copies the app onto the device; launching it is a separate step.
        if (!launch || install.BundleId is null)
            return new DeployOutcome(true, message, ipa, target.Name, install.BundleId);

        // Launching passes true, so a running copy is restarted on the new build. A failed launch
        // still reports Ok, with the reason in LaunchNote. Nothing is launched when launch is
        // false or no bundle id came back.
        DevToolResult started = await devTools.LaunchAsync(target.Udid, install.BundleId, true, ct);
        return new DeployOutcome(true, message, ipa, target.Name, install.BundleId, started.Ok,
            started.Ok ? null : started.Message);
    }

    /// <summary>
    /// Everything currently attached. Never throws for "nothing connected" - an empty
    /// list is a normal answer here.
    /// </summary>
    public Task<IReadOnlyList<ConnectedDevice>> ListConnectedDevicesAsync(CancellationToken ct = default)
        => devices.ListAsync(ct);

    /// <summary>
    /// Everything the Device page shows in one call, so a caller does not have to
    /// assemble it from several. Never throws for "nothing connected".
    /// </summary>
    public Task<DeviceSnapshot> GetDeviceSnapshotAsync(CancellationToken ct = default)
        => devices.SnapshotAsync(ct);

    /// <summary>The device's iOS version; null when it cannot be read.</summary>
    public async Task<IosVersion?> GetIosVersionAsync(string udid, CancellationToken ct = default)
    {
        string version = await devices.ProductVersionAsync(udid, ct);
        // An empty version string means the device did not answer.
        return version.Length == 0 ? null : new IosVersion(version);
    }

    /// <summary>
    /// Whether Developer Mode is on (always on where iOS has no such gate); null when the
    /// device did not say, for instance before it trusts this PC.
    /// </summary>
    public async Task<DeveloperModeReading?> GetDeveloperModeAsync(string udid, CancellationToken ct = default)
    {
        // Timing starts before the call, so WaitedSeconds covers the full round trip.
        var asked = System.Diagnostics.Stopwatch.StartNew();
        DeveloperModeStatus status = await devices.DeveloperModeStatusAsync(udid, ct);
        // When the device gives no answer, the elapsed time is discarded along with the reading.
        return status.On is { } on ? new DeveloperModeReading(on, asked.Elapsed.TotalSeconds) : null;
    }

    /// <summary>
    /// Registers the first connected device with the server and returns it.
    ///
    /// Refuses when nothing is connected rather than recording a device nobody plugged
    /// in - a registration with no UDID is worse than no registration.
    /// </summary>
    public async Task<DeviceDto> RegisterConnectedDeviceAsync(CancellationToken ct = default)
    {
        DeviceSnapshot snap = await devices.SnapshotAsync(ct);
        // Computed before the count check so the thrown message explains why nothing is connected
        // (driver, service, trust). With several devices only the first is registered, and trust
        // is not checked.
        DeviceSetupState why = DeviceSetup.Describe(snap);
        if (snap.Devices.Count == 0)
            throw new DeliveryException(why.Text);

        ConnectedDevice first = snap.Devices[0];
        return await api.RegisterDeviceAsync(new RegisterDeviceRequest(first.Udid, first.Name, "IOS"), ct);
    }
}
