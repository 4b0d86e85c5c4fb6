// Stand-in for the Velroria server's /me/asc routes: the account's App Store Connect team
// (AscWorld.cs) as the server reads and changes it with the account's API key, fed by the
// account's Store builds. Stand-in only: POST /stub/asc/{email}/review?bundleId=&version=&state=
// is App Review moving a version along, which nothing but a test's own call does.
using Velroria.Contracts;

namespace Velroria.Stubs;

public static class AscRoutes
{
    public static void MapAscRoutes(this WebApplication app)
    {
        app.Services.GetRequiredService<StubWorld>().StoreUploaded += (account, upload) =>
        {
            lock (account.Asc) account.Asc.Upload(upload);
        };
        var asc = app.MapGroup("/api/v1/me/asc");

        asc.MapGet("/overview", (string? bundleId, string? appId, HttpContext http, StubWorld w) => Team(http, w, t =>
        {
            var chosen = t.Apps.FirstOrDefault(a => a.Id == appId)
                         ?? t.Apps.FirstOrDefault(a => a.BundleId == bundleId);
            if (chosen is null && !string.IsNullOrEmpty(bundleId))
                return NotOnApple($"No app in your App Store Connect account uses the bundle id {bundleId}.");
            var groups = chosen is null ? [] : t.Children("betaGroups", "app", chosen.Id).Select(GroupDto).ToList();
            return Results.Ok(new AscOverviewDto(chosen is null ? null : Dto(chosen), t.Apps.Select(Dto).ToList(),
                chosen?.Builds.OrderByDescending(b => b.UploadedDate).ToList() ?? [], groups,
                chosen?.Versions.ToList() ?? [], chosen?.Submissions.ToList() ?? []));
        }));

        // The export compliance answer: "no" settles it; "yes" needs a description and files a declaration.
        asc.MapPost("/builds/{id}/encryption", (string id, EncryptionAnswerRequest r, HttpContext http, StubWorld w) => Team(http, w, t =>
        {
            if (t.Build(id) is not ({ } app, var i) || app.Id != r.AppId)
                return NotOnApple("This build is not one of your apps in App Store Connect.");
            if (r.UsesNonExemptEncryption && string.IsNullOrWhiteSpace(r.AppDescription))
                return StubServer.Error(400, ErrorCodes.InvalidRequest, "Describe how the app uses encryption.");
            app.Builds[i] = app.Builds[i] with
            {
                UsesNonExemptEncryption = r.UsesNonExemptEncryption,
                HasEncryptionDeclaration = app.Builds[i].HasEncryptionDeclaration || r.UsesNonExemptEncryption,
            };
            return Results.NoContent();
        }));

        asc.MapPost("/groups/{id}/builds", (string id, GroupBuildRequest r, HttpContext http, StubWorld w) => Team(http, w, t =>
        {
            if (t.Find("betaGroups", id) is not { } group)
                return StubServer.Error(404, ErrorCodes.NotFound, "That TestFlight group is not in App Store Connect.");
            if (t.Build(r.BuildId) is not ({ } app, var i) || AscTeam.Parent(group, "app") != app.Id)
                return NotOnApple("This build is not one of this group's app's builds.");
            var b = app.Builds[i];
            if (r.Add && !AscTeam.Distributable(b))
                return StubServer.Error(409, ErrorCodes.Conflict, "Testers can't get this build yet: Apple is processing it or it needs its export compliance answer.");
            app.Builds[i] = b with { GroupIds = r.Add ? b.GroupIds.Union([id]).ToList() : b.GroupIds.Where(g => g != id).ToList() };
            return Results.NoContent();
        }));

        // Beta App Review is for builds that external testers are to get, once per build.
        asc.MapPost("/builds/{id}/beta-review", (string id, HttpContext http, StubWorld w) => Team(http, w, t =>
        {
            if (t.Build(id) is not ({ } app, var i)) return NotOnApple("This build is not one of your apps in App Store Connect.");
            var b = app.Builds[i];
            var external = t.Children("betaGroups", "app", app.Id)
                .Any(g => (bool?)g["attributes"]!["isInternalGroup"] != true && b.GroupIds.Contains((string)g["id"]!));
            if (b.BetaReviewState is not null)
                return StubServer.Error(409, ErrorCodes.Conflict, "This build was already submitted for Beta App Review.");
            if (!external || !AscTeam.Distributable(b))
                return StubServer.Error(409, ErrorCodes.Conflict, "Add the build to an external group before submitting it for Beta App Review.");
            app.Builds[i] = b with { BetaReviewState = "WAITING_FOR_REVIEW", BetaSubmittedDate = DateTimeOffset.UtcNow };
            return Results.NoContent();
        }));

        app.MapPost("/stub/asc/{email}/review", (string email, string bundleId, string version, string state, StubWorld w) =>
            AscTeam.OfAccount(w, email, t =>
            {
                var chosen = t.Apps.FirstOrDefault(a => a.BundleId == bundleId);
                var v = chosen?.Versions.FindIndex(x => x.VersionString == version) ?? -1;
                if (v < 0) return StubServer.Error(404, ErrorCodes.NotFound, "No such version.");
                chosen!.Versions[v] = chosen.Versions[v] with { State = state };
                var submission = state switch
                {
                    "WAITING_FOR_REVIEW" or "IN_REVIEW" => state,
                    "REJECTED" or "METADATA_REJECTED" => "UNRESOLVED_ISSUES",
                    _ => "COMPLETE",
                };
                var s = chosen.Submissions.FindIndex(x => x.Versions.Contains(version));
                if (s < 0) chosen.Submissions.Insert(0, new AscReviewSubmissionDto(AscTeam.NewId(), "IOS", submission, DateTimeOffset.UtcNow, [version]));
                else chosen.Submissions[s] = chosen.Submissions[s] with { State = submission };
                return Results.NoContent();
            }));
    }

    /// <summary>Runs a call on the signed-in account's team: 409 until the account has an API key.</summary>
    private static IResult Team(HttpContext http, StubWorld w, Func<AscTeam, IResult> call)
    {
        if (w.Authed(http) is not { } a) return StubWorld.Unauthorized();
        if (a.ApiKey is null)
            return StubServer.Error(409, "asc_not_configured", "Add your App Store Connect API key to see your apps.");
        lock (a.Asc)
        {
            a.Asc.Tick(StubServer.Origin(http));
            return call(a.Asc);
        }
    }

    private static IResult NotOnApple(string message) => StubServer.Error(400, "not_on_apple", message);

    private static AscBetaGroupDto GroupDto(System.Text.Json.Nodes.JsonObject g)
    {
        var a = g["attributes"]!;
        return new((string)g["id"]!, (string)a["name"]!, (bool?)a["isInternalGroup"] ?? false,
            (bool?)a["hasAccessToAllBuilds"] ?? false, (string?)a["publicLink"]);
    }

    private static AscAppDto Dto(AscApp a) => new(a.Id, a.Name, a.BundleId, "en-US");
}
