// Stand-in for the build Mac: it takes the queued builds one at a time, fetches the pushed branch
// and commit with git from the build's repository URL (a local path or file:// URL here; any other
// host fails at the fetch stage, as a fetch with no network does), finds the scheme and the app's
// bundle id in the project's own files, packs a small .ipa and charges the minutes it ran.
using System.Diagnostics;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Velroria.Contracts;

namespace Velroria.Stubs;

public sealed partial class StandInMac(StubWorld world, TimeSpan step)
{
    /// <summary>The Xcodes on the stand-in Mac, the default first.</summary>
    public static readonly XcodeVersionDto[] Xcodes =
    [
        new("xcode-26.0", "Xcode 26.0", true, ""),
        new("xcode-16.4", "Xcode 16.4", true, ""),
        new("xcode-15.4", "Xcode 15.4", false, "no Mac has it right now"),
    ];

    /// <summary>How long a downloaded .ipa is kept after the build.</summary>
    public static readonly TimeSpan Retention = TimeSpan.FromMinutes(60);

    private readonly Channel<StubBuild> _queue = Channel.CreateUnbounded<StubBuild>();

    public void Enqueue(StubBuild b) => _queue.Writer.TryWrite(b);

    public async Task RunAsync(CancellationToken stop)
    {
        try
        {
            await foreach (var b in _queue.Reader.ReadAllAsync(stop))
            {
                try { await BuildAsync(b, stop); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
                                           or System.ComponentModel.Win32Exception)
                {
                    Fail(b, FailureStages.Build, "error: " + ex.Message);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task BuildAsync(StubBuild b, CancellationToken stop)
    {
        await Task.Delay(step, stop);
        lock (world.BuildLock)
        {
            if (b.Status != JobStatus.Queued) return; // cancelled while it waited
            b.Status = JobStatus.Assigned;
        }
        await Task.Delay(step, stop);
        lock (world.BuildLock) (b.Status, b.StartedAt) = (JobStatus.Running, DateTimeOffset.UtcNow);

        var r = b.Request;
        var work = Directory.CreateTempSubdirectory("velroria-mac-");
        try
        {
            Say(b, $"Fetching {r.Branch} from {r.RepoUrl}");
            var (fetched, output) = await FetchAsync(r, work.FullName, stop);
            if (!fetched) { Fail(b, FailureStages.Fetch, output); return; }
            Say(b, output);

            var (app, error) = ReadProject(work.FullName, r);
            if (app is null) { Fail(b, FailureStages.Build, error!); return; }
            var xcode = Xcodes.First(x => x.Key == (r.XcodeVersion ?? Xcodes[0].Key));
            Say(b, $"Building scheme {r.Scheme} ({r.Configuration ?? "Release"}) with {xcode.Label}: {app.BundleId} {app.Version} ({b.Number})");
            // No compiler or xcodebuild runs here, and the build is this single wait of one step.
            await Task.Delay(step, stop);

            if (r.Destination == BuildDestination.Store)
            {
                // Uploaded before the build reads as finished, so App Store Connect already has it.
                world.UploadToStore(b.Owner, new StoreUpload(app.BundleId, app.Version, b.Number.ToString()));
                Say(b, "Uploaded to App Store Connect");
                Finish(b, null);
                return;
            }
            var ipa = Pack(r.Scheme, app, b.Number);
            Say(b, $"Packed {r.Scheme}.ipa ({ipa.Length} bytes)");
            Finish(b, ipa);
        }
        finally
        {
            try { work.Delete(recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    private void Say(StubBuild b, string line)
    {
        lock (world.BuildLock) b.Log.Add(line);
    }

    private void Finish(StubBuild b, byte[]? ipa)
    {
        lock (world.BuildLock)
        {
            b.Status = JobStatus.Succeeded;
            b.FinishedAt = DateTimeOffset.UtcNow;
            Charge(b);
            if (ipa is null) return;
            b.Ipa = ipa;
            b.Sha256 = Convert.ToHexString(SHA256.HashData(ipa)).ToLowerInvariant();
            b.ArtifactExpiresAt = b.FinishedAt + Retention;
        }
    }

    private void Fail(StubBuild b, string stage, string error)
    {
        lock (world.BuildLock)
        {
            b.Status = JobStatus.Failed;
            b.FinishedAt = DateTimeOffset.UtcNow;
            b.ErrorStage = stage;
            b.ErrorMessage = error;
            b.Log.Add(error);
            if (FailureStages.IsMetered(stage)) Charge(b);
        }
    }

    /// <summary>The minutes it ran, from the session window first and then from credit.</summary>
    private static void Charge(StubBuild b)
    {
        var a = b.Owner;
        var minutes = Math.Max(0.01m, Math.Ceiling((decimal)(b.FinishedAt!.Value - b.StartedAt!.Value).TotalMinutes * 100) / 100);
        b.BuildMinutes = minutes;
        b.WindowCharge = Math.Min(minutes, Math.Max(0, a.WindowMinutesTotal - a.WindowMinutesUsed));
        b.CreditCharge = Math.Min(minutes - b.WindowCharge, Math.Max(0, a.CreditMinutes));
        a.WindowMinutesUsed += b.WindowCharge;
        a.CreditMinutes -= b.CreditCharge;
        b.ChargedTo = b.WindowCharge > 0 ? ChargeTarget.Allowance : b.CreditCharge > 0 ? ChargeTarget.Payg : ChargeTarget.None;
    }

    // ----- the work -----------------------------------------------------

    private static async Task<(bool Ok, string Output)> FetchAsync(BuildRequest r, string dir, CancellationToken stop)
    {
        if (LocalPath(r.RepoUrl) is not { } source)
            return (false, $"fatal: unable to access '{r.RepoUrl}': Could not resolve host: {Host(r.RepoUrl)}");
        string[][] steps =
        [
            ["init", "-q"],
            ["fetch", "-q", source, $"+refs/heads/{r.Branch}:refs/remotes/origin/{r.Branch}"],
            ["checkout", "-q", "--detach", r.Commit ?? $"origin/{r.Branch}"],
            ["log", "-1", "--format=HEAD is now at %h %s"],
        ];
        var output = "";
        foreach (var args in steps)
        {
            (var code, output) = await GitAsync(dir, args, stop);
            if (code != 0) return (false, output);
        }
        return (true, output);
    }

    /// <summary>A repository this Mac reads from its disk: a path or a file:// URL.</summary>
    private static string? LocalPath(string repoUrl) =>
        Uri.TryCreate(repoUrl, UriKind.Absolute, out var u) && u.IsFile ? u.LocalPath
        : Path.IsPathRooted(repoUrl) ? repoUrl
        : null;

    private static string Host(string repoUrl) =>
        Uri.TryCreate(repoUrl, UriKind.Absolute, out var u) ? u.Host : repoUrl.Split('@')[^1].Split(':')[0];

    private static async Task<(int Code, string Output)> GitAsync(string dir, string[] args, CancellationToken stop)
    {
        var psi = new ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEndAsync(stop);
        var stderr = p.StandardError.ReadToEndAsync(stop);
        await p.WaitForExitAsync(stop);
        return (p.ExitCode, ((await stdout) + (await stderr)).Trim());
    }

    private sealed record App(string BundleId, string Version);

    /// <summary>What xcodebuild would find: the project, the scheme asked for, the app's bundle id and version.</summary>
    private static (App? App, string? Error) ReadProject(string root, BuildRequest r)
    {
        var project = r.ProjectPath is { Length: > 0 } given
            ? Path.ChangeExtension(Path.Combine(root, given), ".xcodeproj")
            : Directory.EnumerateDirectories(root, "*.xcodeproj", new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4 })
                .Where(p => !p.Contains(Path.DirectorySeparatorChar + ".git" + Path.DirectorySeparatorChar))
                .OrderBy(p => p.Count(c => c == Path.DirectorySeparatorChar)).FirstOrDefault();
        var pbxproj = project is null ? null : Path.Combine(project, "project.pbxproj");
        if (pbxproj is null || !File.Exists(pbxproj))
            return (null, "xcodebuild: error: The directory does not contain an Xcode project.");
        var pbx = File.ReadAllText(pbxproj);

        var shared = Path.Combine(project!, "xcshareddata", "xcschemes");
        var schemes = (Directory.Exists(shared) ? Directory.GetFiles(shared, "*.xcscheme").Select(Path.GetFileNameWithoutExtension) : [])
            .Concat(TargetRx().Matches(pbx).Select(m => m.Groups[1].Value));
        if (!schemes.Contains(r.Scheme))
            return (null, $"xcodebuild: error: The project named \"{Path.GetFileNameWithoutExtension(project)}\" does not contain a scheme named \"{r.Scheme}\".");

        // xcodebuild takes the bundle id from the scheme's target, but here it is the first
        // literal PRODUCT_BUNDLE_IDENTIFIER in the file that does not end in Tests, whichever
        // target it belongs to.
        var bundleId = BundleRx().Matches(pbx).Select(m => m.Groups[1].Value)
            .FirstOrDefault(v => !v.Contains("$(") && !v.EndsWith("Tests", StringComparison.Ordinal));
        if (bundleId is null) return (null, "error: PRODUCT_BUNDLE_IDENTIFIER is not set for the app target.");
        var version = VersionRx().Match(pbx) is { Success: true } m ? m.Groups[1].Value : "1.0";
        return (new App(bundleId, version), null);
    }

    /// <summary>The .ipa: a zip with Payload/&lt;Scheme&gt;.app/Info.plist (an XML plist).</summary>
    private static byte[] Pack(string scheme, App app, int number)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var w = new StreamWriter(zip.CreateEntry($"Payload/{scheme}.app/Info.plist").Open()))
        {
            string Entry(string key, string value) => $"  <key>{key}</key><string>{SecurityElement.Escape(value)}</string>\n";
            // Unlike a real .ipa, the app folder holds only this text Info.plist, with no
            // executable, code signature or embedded provisioning profile.
            w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">\n<dict>\n"
                    + Entry("CFBundleIdentifier", app.BundleId) + Entry("CFBundleName", scheme)
                    + Entry("CFBundleExecutable", scheme) + Entry("CFBundleShortVersionString", app.Version)
                    + Entry("CFBundleVersion", number.ToString()) + "</dict>\n</plist>\n");
        }
        return ms.ToArray();
    }

    [GeneratedRegex(@"isa = PBXNativeTarget;[^}]*?\bname = ""?([^"";]+)""?;", RegexOptions.Singleline)]
    private static partial Regex TargetRx();

    [GeneratedRegex(@"PRODUCT_BUNDLE_IDENTIFIER = ""?([^"";\s]+)""?;")]
    private static partial Regex BundleRx();

    [GeneratedRegex(@"MARKETING_VERSION = ""?([^"";\s]+)""?;")]
    private static partial Regex VersionRx();
}
