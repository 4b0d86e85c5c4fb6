using System.IO.Compression;
using Claunia.PropertyList;
using Velroria.Client;
using Velroria.Contracts;
using Velroria.ProjectMetadata;
using Velroria.Stubs;

namespace Velroria.Tests;

/// <summary>Projects and builds, with real git on local repositories and the stand-in server and Mac.</summary>
[Collection("stubs")]
public class BuildTests(StubsFixture stubs)
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(100);

    private static Task<BuildDto> FinishAsync(AppServices app, Guid id) =>
        app.Builds.WaitAsync(id, TimeSpan.FromSeconds(60), Poll);

    [Fact]
    public async Task A_local_clone_is_added_with_its_scheme_once_and_by_a_free_name()
    {
        var w = await GitWorld.CreateAsync();
        var app = stubs.Services();

        var added = await app.Projects.AddLocalAsync(w.Clone);
        Assert.Null(added.Warning);
        Assert.Equal(("App", "App", w.Origin), (added.Project.Name, added.Project.Scheme, added.Project.RemoteUrl));
        Assert.True((await app.Projects.AddLocalAsync(w.Clone + "/")).AlreadyAdded);

        var other = await GitWorld.CreateAsync(project: false);
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Projects.AddLocalAsync(other.Clone));
        await Assert.ThrowsAsync<GitSyncException>(() => app.Projects.AddLocalAsync(Path.Combine(w.Root, "missing")));
    }

    [Fact]
    public async Task Adding_warns_of_a_missing_Xcode_project_or_origin_and_refuses_a_folder_without_git()
    {
        var app = stubs.Services();
        var noProject = await GitWorld.CreateAsync(project: false);
        Assert.StartsWith("No .xcodeproj", (await app.Projects.AddLocalAsync(noProject.Clone, name: "One")).Warning);

        var noOrigin = Scratch.Folder();
        await GitWorld.Git(noOrigin, "init", "-q");
        GitWorld.WriteProject(noOrigin);
        var added = await app.Projects.AddLocalAsync(noOrigin, name: "Two");
        Assert.Contains("no 'origin' remote", added.Warning);
        Assert.Null(added.Project.RemoteUrl);

        var ex = await Assert.ThrowsAsync<GitSyncException>(() => app.Projects.AddLocalAsync(Scratch.Folder(), name: "Three"));
        Assert.Contains("not a git clone", ex.Message);
    }

    [Fact]
    public async Task A_repository_is_cloned_as_a_project_and_bad_addresses_or_full_folders_are_refused()
    {
        var w = await GitWorld.CreateAsync();
        const string url = "https://git.example.test/team/App.git";
        // git itself sends the address to the local origin.
        var app = stubs.Services(runner: new TestRunner(env: new()
        {
            ["GIT_CONFIG_COUNT"] = "1", ["GIT_CONFIG_KEY_0"] = $"url.{w.Origin}.insteadOf", ["GIT_CONFIG_VALUE_0"] = url,
        }));
        var parent = Scratch.Folder();

        var cloned = await app.Projects.CloneAsync(url, parent);
        Assert.Equal((Path.Combine(parent, "App"), "App"), (cloned.Project.LocalPath, cloned.Project.Scheme));

        await Assert.ThrowsAsync<GitSyncException>(() => app.Projects.CloneAsync("not an address", parent));
        var full = await Assert.ThrowsAsync<GitSyncException>(() => app.Projects.CloneAsync(url, parent));
        Assert.Contains("not empty", full.Message);
        var noGit = stubs.Services(runner: new TestRunner(program: "git-not-installed"));
        var missing = await Assert.ThrowsAsync<GitSyncException>(() => noGit.Projects.CloneAsync(url, Scratch.Folder()));
        Assert.StartsWith("git was not found", missing.Message);
    }

    [Fact]
    public async Task A_project_is_renamed_cleared_linked_and_removed()
    {
        var app = stubs.Services();
        var a = (await app.Projects.AddLocalAsync((await GitWorld.CreateAsync()).Clone)).Project;
        var b = (await app.Projects.AddLocalAsync((await GitWorld.CreateAsync(project: false)).Clone, name: "Other")).Project;

        Assert.Equal("My App", app.Projects.Rename(a.Id, "  My   App ").Name);
        Assert.Throws<InvalidOperationException>(() => app.Projects.Rename(b.Id, "my app"));
        var at = DateTimeOffset.UtcNow;
        app.Projects.ClearHistory(a.Id, at, archive: true);
        Assert.Equal("app-1", app.Projects.SetAscApp(a.Id, "app-1")!.AscAppId);
        var saved = app.Projects.Find(a.Id)!;
        Assert.Equal((at, null), (saved.ArchiveHistoryClearedAt, saved.HistoryClearedAt));
        app.Projects.Remove(a.Id);
        Assert.Equal(["Other"], app.Projects.List().Select(p => p.Name));
    }

    /// <summary>The end to end: pushed, built by the stand-in, followed to Succeeded, downloaded and verified.</summary>
    [Fact]
    public async Task A_build_from_a_local_clone_is_pushed_built_followed_and_downloaded()
    {
        var w = await GitWorld.CreateAsync();
        await GitWorld.Git(w.Clone, "checkout", "-q", "-b", "feature/login");
        File.WriteAllText(Path.Combine(w.Clone, "Login.swift"), "// sign in\n");
        var app = await stubs.SignedInAsync(approved: true, paid: true);
        Assert.Equal(["feature/login", "main"], await app.Git.ListBranchesAsync(w.Clone));
        var xcode = XcodeChoices.Pick(XcodeChoices.From(await app.Api.GetXcodeVersionsAsync()), null);

        var build = await app.Builds.StartAsync(new StartBuildOptions(w.Clone, SentBy: "Dev", XcodeVersion: xcode));
        Assert.Equal("Velroria build 1", await GitWorld.Git(w.Origin, "log", "-1", "--format=%s", "feature/login"));
        Assert.Equal((w.Origin, "feature/login", "App"), (build.RepoUrl, build.Branch, build.Scheme));

        var done = await FinishAsync(app, build.JobId);
        Assert.Equal(JobStatus.Succeeded, done.Status);
        var row = DashboardModel.ToRow(done);
        Assert.Equal(("Succeeded", false), (row.Label, row.CanCancel));
        Assert.Contains("Charged to: Allowance", row.Details);
        Assert.Equal(done.BuildMinutes, (await app.Api.GetAllowanceAsync()).WindowMinutesUsed);

        var ipa = await app.Builds.EnsureDownloadedAsync(done);
        using var zip = ZipFile.OpenRead(ipa!);
        using var plist = new MemoryStream();
        zip.GetEntry("Payload/App.app/Info.plist")!.Open().CopyTo(plist);
        Assert.Equal("com.example.app", ((NSDictionary)PropertyListParser.Parse(plist.ToArray()))["CFBundleIdentifier"].ToString());
    }

    [Fact]
    public async Task Start_is_refused_before_any_work_when_the_account_cannot_build()
    {
        var w = await GitWorld.CreateAsync();
        File.WriteAllText(Path.Combine(w.Clone, "New.swift"), "");
        var app = await stubs.SignedInAsync(approved: true);
        var ex = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Builds.StartAsync(new StartBuildOptions(w.Clone)));
        Assert.True(ex.IsPaymentRequired);
        Assert.NotEmpty(await GitWorld.Git(w.Clone, "status", "--porcelain"));
    }

    [Fact]
    public async Task Work_in_progress_is_not_committed_onto_a_protected_branch_unless_allowed()
    {
        var w = await GitWorld.CreateAsync();
        var git = stubs.Services().Git;
        var clean = await git.PrepareAsync(w.Clone, 3, "Dev", SyncPolicy.Default);
        Assert.False(clean.Committed);

        File.WriteAllText(Path.Combine(w.Clone, "New.swift"), "");
        var ex = await Assert.ThrowsAsync<GitSyncException>(() => git.PrepareAsync(w.Clone, 4, "Dev", SyncPolicy.Default));
        Assert.Contains("'main' has uncommitted changes", ex.Message);

        var allowed = await git.PrepareAsync(w.Clone, 4, "Dev", SyncPolicy.Default with { AllowCommitToProtected = true });
        Assert.True(allowed.Committed);
        Assert.Equal(allowed.Commit, await GitWorld.Git(w.Origin, "rev-parse", "main"));
        Assert.Equal("Velroria build 4\n\nSent by Dev.", await GitWorld.Git(w.Origin, "log", "-1", "--format=%B", "main"));
    }

    [Fact]
    public async Task Another_branch_is_built_from_origin_and_pushed_first_when_only_the_clone_has_it()
    {
        var w = await GitWorld.CreateAsync();
        var git = stubs.Services().Git;
        await GitWorld.Git(w.Clone, "branch", "release");
        File.WriteAllText(Path.Combine(w.Clone, "Draft.swift"), "");

        var result = await git.PrepareOtherBranchAsync(w.Clone, "release");
        Assert.Equal((w.Origin, "release", false), (result.RepoUrl, result.Branch, result.Committed));
        Assert.Equal(result.Commit, await GitWorld.Git(w.Origin, "rev-parse", "release"));
        Assert.NotEmpty(await GitWorld.Git(w.Clone, "status", "--porcelain"));
        await Assert.ThrowsAsync<GitSyncException>(() => git.PrepareOtherBranchAsync(w.Clone, "nowhere"));
    }

    [Theory]
    [InlineData("git@github.com:owner/app.git", "https://github.com/owner/app.git")]
    [InlineData("ssh://git@github.com:22/owner/app.git", "https://github.com/owner/app.git")]
    [InlineData("https://gitlab.com/owner/app", "https://gitlab.com/owner/app")]
    [InlineData("file:///srv/git/app.git", null)]
    [InlineData("/srv/git/app.git", null)]
    public void Remotes_become_https_where_they_can(string remote, string? https) =>
        Assert.Equal(https, GitSync.ToHttpsUrl(remote));

    [Theory]
    [InlineData("git@github.com:owner/app.git", "https://github.com/Owner/app/", true)]
    [InlineData("https://github.com/owner/app.git-tools", "https://github.com/owner/app-tools", false)]
    public void Remotes_are_the_same_repository_across_forms_but_not_across_names(string a, string b, bool same) =>
        Assert.Equal(same, ProjectService.SameRepo(a, b));

    [Fact]
    public async Task A_failed_build_says_why_a_queued_one_cancels_and_analytics_count_both()
    {
        var w = await GitWorld.CreateAsync();
        var app = await stubs.SignedInAsync(approved: true, paid: true);
        var failing = await app.Api.StartBuildAsync(new BuildRequest("https://github.com/example/app.git", "main", "App"));
        var queued = await app.Api.StartBuildAsync(new BuildRequest(w.Origin, "main", "App"));
        Assert.Equal("Waiting for a Mac (#2 in line)", DashboardModel.StageLabel(queued));

        await app.Api.CancelBuildAsync(queued.JobId);
        var cancelled = DashboardModel.ToRow(await app.Api.GetBuildAsync(queued.JobId));
        Assert.Equal((true, "Cancelled", false), (cancelled.Cancelled, cancelled.Label, cancelled.Active));

        var failed = await FinishAsync(app, failing.JobId);
        Assert.Equal(FailureStages.Fetch, failed.ErrorStage);
        var row = DashboardModel.ToRow(failed);
        Assert.Equal("fetch: fatal: unable to access 'https://github.com/example/app.git': Could not resolve host: github.com", row.Reason);
        Assert.Contains("Failed at: fetch", row.Details);
        Assert.Contains("Charged: nothing", row.Details);
        var refused = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.CancelBuildAsync(failing.JobId));
        Assert.Equal(409, refused.Status);

        var stats = BuildAnalytics.Compute(await app.Api.ListAllBuildsAsync(), DateTimeOffset.UtcNow, 7);
        Assert.Equal((2, 1, 1, 0d), (stats.Total, stats.Failed, stats.Cancelled, stats.SuccessRate));
        Assert.Equal("Fetching Source", AnalyticsText.Stage(stats.FailureStages.Single().Stage));
        Assert.Single(await app.Api.ListAllBuildsAsync(max: 1));
    }

    [Fact]
    public async Task A_store_build_goes_to_App_Store_Connect_and_remembers_where()
    {
        var w = await GitWorld.CreateAsync();
        var app = await stubs.SignedInAsync(approved: true, paid: true);
        using var key = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        await app.Api.SubmitApiKeyAsync(new SubmitApiKeyRequest("ABCDE12345", Guid.NewGuid().ToString(), key.ExportPkcs8PrivateKeyPem()));

        var build = await app.Builds.StartAsync(new StartBuildOptions(w.Clone, Destination: DistributionText.Destination));
        app.Distributions.Remember(build.JobId, Distribution.TestFlight);
        var done = await FinishAsync(app, build.JobId);

        Assert.Equal("Uploaded to App Store Connect", DashboardModel.StageLabel(done));
        var uploaded = Assert.Single((await app.Api.GetAscOverviewAsync("com.example.app")).Builds);
        Assert.Equal(("1", "1.2"), (uploaded.Version, uploaded.TrainVersion));
        Assert.Null(await app.Builds.EnsureDownloadedAsync(done));
        Assert.Equal("Uploaded to TestFlight", DistributionText.Uploaded(app.Distributions.For(done.JobId)));
        Assert.Equal(Distribution.AppStoreConnect, app.Distributions.For(Guid.NewGuid()));
    }

    [Fact]
    public async Task A_bad_download_is_retried_with_a_fresh_link_and_one_that_never_arrives_is_reported()
    {
        var w = await GitWorld.CreateAsync();
        var app = await stubs.SignedInAsync(approved: true, paid: true);
        var done = await FinishAsync(app, (await app.Builds.StartAsync(new StartBuildOptions(w.Clone))).JobId);

        var lost = new ArtifactDownloader(app.Api, new HttpClient(new Damage(Damage.Truncate, times: 9)), 2, TimeSpan.Zero);
        var ex = await Assert.ThrowsAsync<DeliveryException>(() => lost.DownloadAsync(done.JobId, Scratch.Folder()));
        Assert.Contains("Size mismatch", ex.Message);
        Assert.Equal((ChargeTarget.None, 0m), ((await app.Api.GetBuildAsync(done.JobId)).ChargedTo, (await app.Api.GetAllowanceAsync()).WindowMinutesUsed));

        foreach (var kind in new[] { Damage.Truncate, Damage.Flip })
        {
            var damage = new Damage(kind, times: 1);
            var path = await new ArtifactDownloader(app.Api, new HttpClient(damage), 2, TimeSpan.Zero).DownloadAsync(done.JobId, Scratch.Folder());
            Assert.True(File.Exists(path));
            Assert.Equal(2, damage.Urls.Distinct().Count());
        }
    }

    [Fact]
    public async Task Git_access_reads_as_a_card_and_a_token_opens_a_private_repository()
    {
        var app = await stubs.SignedInAsync();
        const string repo = "https://github.com/owner/private.git";
        var needs = GitAccessCard.From(await app.Api.GetGitAccessAsync(repo));
        Assert.Equal(("Permission needed", false, true), (needs.Title, needs.BuildAllowed, needs.ShowConnect));

        await app.Api.SetGitTokenAsync("ghp_readonly");
        var token = GitAccessCard.From(await app.Api.GetGitAccessAsync(repo));
        Assert.Equal(("Using your access token", true, "Change access token"), (token.Title, token.BuildAllowed, token.TokenLinkText));
    }

    [Theory]
    [InlineData(true, null, "App")]
    [InlineData(false, null, "App")]
    [InlineData(true, "apptests", null)]
    public void Detection_takes_the_shared_scheme_else_the_app_target(bool sharedScheme, string? asked, string? scheme)
    {
        var root = Scratch.Folder();
        GitWorld.WriteProject(root);
        if (!sharedScheme) Directory.Delete(Path.Combine(root, "App.xcodeproj", "xcshareddata"), recursive: true);
        if (scheme is null)
        {
            Assert.Contains("Available: App", Assert.Throws<ProjectDetectionException>(() => ProjectDetector.Detect(root, asked)).Message);
            return;
        }
        var found = ProjectDetector.Detect(root, asked);
        Assert.Equal((scheme, "App.xcodeproj", "ABCDE12345"), (found.Scheme, found.ProjectPath, found.TeamId));
        var targets = XcodeProjectReader.ReadTargets(GitWorld.Pbxproj);
        Assert.Equal(new XcodeTarget("App", "com.apple.product-type.application", "com.example.app", "iOS", "17.0"), targets[0]);
        Assert.Equal("com.example.appTests", targets[1].BundleIdentifier);
    }

    [Fact]
    public void Analytics_windows_are_calendar_days_with_the_days_before_as_baseline()
    {
        var now = new DateTimeOffset(2026, 8, 29, 12, 0, 0, TimeSpan.Zero);
        BuildDto At(int day, int hour, decimal minutes) => new(Guid.NewGuid(), JobStatus.Succeeded, "r", "main", "App", "Release",
            BuildDestination.Device, InitiatedBy.Human, new DateTimeOffset(2026, 8, day, hour, 0, 0, TimeSpan.Zero), null, null,
            minutes, ChargeTarget.Allowance, minutes, false, null, null, null, [], null, false, null);
        BuildDto[] all = [At(23, 0, 4), At(29, 11, 2), At(22, 23, 2), At(16, 0, 1), At(15, 23, 50)];

        var week = BuildAnalytics.Compute(all, now, 7, TimeZoneInfo.Utc);
        Assert.Equal((2, 3m), (week.Total, week.AverageMinutes));
        Assert.Equal(new DateOnly(2026, 8, 23), week.PerDay[0].Day);
        Assert.Equal(7, week.PerDay.Count);
        Assert.Equal("100% slower than the previous 7 days", AnalyticsText.Change(week.AverageMinutesChange, 7));

        var ever = BuildAnalytics.Compute(all, now, 0, TimeZoneInfo.Utc);
        Assert.Equal((5, null, 2m), (ever.Total, ever.AverageMinutesChange, ever.MedianMinutes));
    }
}

/// <summary>The real runner, under another program name or with more environment.</summary>
public sealed class TestRunner(string program = "git", Dictionary<string, string>? env = null) : IProcessRunner
{
    public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> args, string? workingDirectory = null,
        IReadOnlyDictionary<string, string>? environment = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var all = new Dictionary<string, string>(env ?? []);
        foreach (var (k, v) in environment ?? new Dictionary<string, string>()) all[k] = v;
        return new ProcessRunner().RunAsync(program, args, workingDirectory, all, timeout, ct);
    }
}

/// <summary>Damages the storage's answer the first <c>times</c> it is asked, and notes each link asked for.</summary>
public sealed class Damage(string kind, int times) : DelegatingHandler(new HttpClientHandler())
{
    public const string Truncate = "truncate", Flip = "flip";
    public List<string> Urls { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Urls.Add(request.RequestUri!.ToString());
        var response = await base.SendAsync(request, ct);
        if (Urls.Count > times) return response;
        var bytes = await response.Content.ReadAsByteArrayAsync(ct);
        bytes = kind == Truncate ? bytes[..^1] : [.. bytes[..^1], (byte)(bytes[^1] ^ 0xFF)];
        response.Content = new ByteArrayContent(bytes);
        return response;
    }
}
