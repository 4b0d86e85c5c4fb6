// Stand-in for the Velroria server's build routes (start, list, follow, cancel, preflight,
// download, git access, Xcode versions) and for the object storage its download links point at.
// The stand-in Mac (StandInMac.cs) runs the builds; `--StandInMac:StepMilliseconds` sets its pace.
using System.Security.Cryptography;
using Velroria.Contracts;

namespace Velroria.Stubs;

public static class BuildRoutes
{
    private static long _seq;

    public static void MapBuildRoutes(this WebApplication app)
    {
        var world = app.Services.GetRequiredService<StubWorld>();
        world.Mac = new StandInMac(world, TimeSpan.FromMilliseconds(app.Configuration.GetValue("StandInMac:StepMilliseconds", 400)));
        _ = world.Mac.RunAsync(app.Lifetime.ApplicationStopping);

        var api = app.MapGroup("/api/v1");

        api.MapPost("/builds", (BuildRequest r, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (!a.CanBuild(out var reason)) return StubServer.Error(402, RefusalCode(a), reason);
            if (string.IsNullOrWhiteSpace(r.RepoUrl)) return StubServer.Error(400, ErrorCodes.InvalidRepoUrl, "Give the repository to build.");
            if (string.IsNullOrWhiteSpace(r.Branch) || r.Branch.StartsWith('-') || r.Branch.Any(char.IsWhiteSpace))
                return StubServer.Error(400, ErrorCodes.InvalidBranch, "That branch name is not valid.");
            if (string.IsNullOrWhiteSpace(r.Scheme)) return StubServer.Error(400, ErrorCodes.InvalidRequest, "Give the scheme to build.");
            if (r.XcodeVersion is { } x && !StandInMac.Xcodes.Any(v => v.Key == x && v.Available))
                return StubServer.Error(400, ErrorCodes.InvalidRequest, "That Xcode version is not available. Choose another.");
            StubBuild b;
            lock (w.BuildLock)
            {
                b = new StubBuild(a, r, a.OwnBuilds.Count + 1, Interlocked.Increment(ref _seq));
                a.OwnBuilds.Add(b);
                w.Builds[b.JobId] = b;
            }
            w.Mac.Enqueue(b);
            return Results.Ok(Dto(w, b));
        });

        api.MapGet("/me/builds", (int? skip, int? take, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            int s = Math.Max(0, skip ?? 0), t = Math.Clamp(take ?? 25, 1, 100);
            lock (w.BuildLock)
            {
                var items = a.OwnBuilds.AsEnumerable().Reverse().Skip(s).Take(t).Select(b => Dto(w, b)).ToList();
                return Results.Ok(new Page<BuildDto>(items, a.OwnBuilds.Count, s, t));
            }
        });

        api.MapGet("/me/builds/{id:guid}", (Guid id, HttpContext http, StubWorld w) =>
            Own(http, w, id, (_, b) => Results.Ok(Dto(w, b))));

        api.MapPost("/builds/{id:guid}/cancel", (Guid id, HttpContext http, StubWorld w) => Own(http, w, id, (_, b) =>
        {
            if (b.Status != JobStatus.Queued)
                return StubServer.Error(409, ErrorCodes.Conflict, "Only a build that is still waiting for a Mac can be cancelled.");
            b.Status = JobStatus.Cancelled;
            b.FinishedAt = DateTimeOffset.UtcNow;
            return Results.NoContent();
        }));

        api.MapGet("/me/builds/preflight", (string? repoUrl, BuildDestination? destination, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (string.IsNullOrWhiteSpace(repoUrl)) return StubServer.Error(400, ErrorCodes.InvalidRepoUrl, "Give the repository to build.");
            var can = a.CanBuild(out var reason);
            lock (w.BuildLock)
            {
                var past = a.OwnBuilds.Where(b => b.Request.RepoUrl == repoUrl && b.BuildMinutes is not null).ToList();
                return Results.Ok(new PreflightDto(can, can ? "" : RefusalCode(a), reason,
                    past.Count > 0 ? past.Average(b => b.BuildMinutes!.Value) : null,
                    Math.Max(0, a.WindowMinutesTotal - a.WindowMinutesUsed) + Math.Max(0, a.CreditMinutes)));
            }
        });

        // The download link: the stand-in storage's URL for the build's .ipa, with its size and checksum.
        api.MapGet("/builds/{id:guid}/download", (Guid id, HttpContext http, StubWorld w) => Own(http, w, id, (_, b) =>
        {
            if (!IsFinished(b.Status)) return StubServer.Error(409, ErrorCodes.Conflict, "The build has not finished yet.");
            if (!b.ArtifactAvailable)
                return StubServer.Error(410, ErrorCodes.ArtifactUnavailable, "This build has no file to download (builds are kept for 60 minutes).");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            var expires = DateTimeOffset.UtcNow.AddMinutes(5);
            w.StorageLinks[token] = (b.JobId, expires);
            return Results.Ok(new ArtifactDownloadDto($"{StubServer.Origin(http)}/storage/{token}", expires, b.Ipa!.Length, b.Sha256));
        }));

        api.MapPost("/builds/{id:guid}/download-confirmed", (Guid id, HttpContext http, StubWorld w) => Own(http, w, id, (_, b) =>
        {
            b.Delivered = true;
            return Results.NoContent();
        }));

        // The bytes never arrived: what the build was charged goes back where it came from.
        api.MapPost("/builds/{id:guid}/delivery-failed", (Guid id, HttpContext http, StubWorld w) => Own(http, w, id, (a, b) =>
        {
            if (b.Delivered) return Results.NoContent();
            a.WindowMinutesUsed -= b.WindowCharge;
            a.CreditMinutes += b.CreditCharge;
            (b.WindowCharge, b.CreditCharge, b.ChargedTo) = (0, 0, ChargeTarget.None);
            return Results.NoContent();
        }));

        api.MapGet("/me/git-access", (string? repoUrl, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (string.IsNullOrWhiteSpace(repoUrl)) return StubServer.Error(400, ErrorCodes.InvalidRepoUrl, "Give the repository to check.");
            return Results.Ok(GitAccess(http, a, repoUrl.Trim()));
        });

        api.MapPost("/me/git-credential", (SubmitGitCredentialRequest r, HttpContext http, StubWorld w) =>
        {
            if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
            if (string.IsNullOrWhiteSpace(r.Token)) return StubServer.Error(400, ErrorCodes.InvalidRequest, "Enter the access token.");
            a.GitToken = r.Token.Trim();
            return Results.NoContent();
        });

        api.MapGet("/me/xcode-versions", (HttpContext http, StubWorld w) =>
            w.Authed(http) is null ? StubWorld.Unauthorized() : Results.Ok(StandInMac.Xcodes));

        // The stand-in object storage: a link serves the .ipa's bytes until it lapses.
        app.MapGet("/storage/{token}", (string token, StubWorld w) =>
        {
            if (!w.StorageLinks.TryGetValue(token, out var link) || !w.Builds.TryGetValue(link.JobId, out var b) || b.Ipa is null)
                return Results.NotFound();
            if (DateTimeOffset.UtcNow >= link.ExpiresAt) return Results.StatusCode(410);
            return Results.Bytes(b.Ipa, "application/octet-stream");
        });
    }

    private static bool IsFinished(JobStatus s) => s is JobStatus.Succeeded or JobStatus.Failed or JobStatus.Cancelled;

    private static BuildDto Dto(StubWorld w, StubBuild b)
    {
        lock (w.BuildLock) return b.ToDto(w.QueuePosition(b));
    }

    /// <summary>The signed-in account's own build, under the build lock; another account's reads as not found.</summary>
    private static IResult Own(HttpContext http, StubWorld w, Guid id, Func<StubAccount, StubBuild, IResult> then)
    {
        if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
        lock (w.BuildLock)
            return w.BuildOf(a, id) is { } b ? then(a, b) : StubServer.Error(404, ErrorCodes.NotFound, "No such build.");
    }

    private static string RefusalCode(StubAccount a) =>
        a.Status != MemberStatus.Active ? ErrorCodes.NotActive
        : !a.Paying ? ErrorCodes.PaymentRequired
        : ErrorCodes.AllowanceExhausted;

    /// <summary>
    /// Whether a build Mac can fetch the repository: one on the Mac's own disk can always be read; a
    /// token on file is used for any host; GitHub needs the app installed (or a token); other hosts
    /// cannot be asked.
    /// </summary>
    private static GitAccessDto GitAccess(HttpContext http, StubAccount a, string repoUrl)
    {
        var uri = Uri.TryCreate(repoUrl, UriKind.Absolute, out var u) ? u : null;
        if (uri?.IsFile == true || (uri is null && Path.IsPathRooted(repoUrl)))
            return new GitAccessDto(GitAccessStatus.Public, false, null, null);
        var host = uri?.Host ?? repoUrl.Split('@')[^1].Split(':')[0];
        var gitHub = host.Equals("github.com", StringComparison.OrdinalIgnoreCase);
        var install = gitHub ? $"{StubServer.Origin(http)}/stub/github/install?repo={Uri.EscapeDataString(repoUrl)}" : null;
        if (a.GitToken is not null) return new GitAccessDto(GitAccessStatus.TokenOnFile, gitHub, null, install);
        return gitHub
            ? new GitAccessDto(GitAccessStatus.NeedsAccess, true,
                "The build Mac cannot read this repository yet. Give Velroria access to it on GitHub, or use an access token.", install)
            : new GitAccessDto(GitAccessStatus.Unknown, false,
                $"Access to {host} cannot be checked from here. If the repository is private, add an access token.", null);
    }
}
