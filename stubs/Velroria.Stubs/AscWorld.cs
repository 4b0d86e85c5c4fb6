// Stand-in, not the product: an account's App Store Connect team, in memory, as Apple keeps it.
// The account's Store builds feed it; the Velroria server's /me/asc routes (AscRoutes.cs) and the
// App Store Connect API stand-in (AppStoreConnectApi.cs) both read and change it.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Velroria.Contracts;

namespace Velroria.Stubs;

public sealed partial class StubAccount
{
    public AscTeam Asc { get; } = new();
}

/// <summary>An app in App Store Connect with its builds, versions and review submissions.</summary>
public sealed class AscApp(string id, string name, string bundleId)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public string BundleId { get; } = bundleId;
    public List<AscBuildDto> Builds { get; } = [];
    public List<AscVersionDto> Versions { get; } = [];
    public List<AscReviewSubmissionDto> Submissions { get; } = [];
}

/// <summary>
/// One team: its apps, the API keys it was issued (the public half only, as Apple keeps them) and
/// the API's other resources (beta groups and testers, Xcode Cloud) as JSON:API objects
/// <c>{type, id, attributes, relationships}</c>. Lock it while reading or changing it.
/// </summary>
public sealed class AscTeam
{
    /// <summary>How long Apple takes to process an upload, and Xcode Cloud to run an action.</summary>
    public static readonly TimeSpan Processing = TimeSpan.FromSeconds(1);

    public string IssuerId { get; } = Guid.NewGuid().ToString();
    public ConcurrentDictionary<string, byte[]> Keys { get; } = new();
    public List<AscApp> Apps { get; } = [];
    public List<JsonObject> Resources { get; } = [];
    public Dictionary<string, string> Files { get; } = [];
    public Queue<int> Faults { get; } = new();

    public static string NewId() => Guid.NewGuid().ToString();

    /// <summary>A Store build reaches App Store Connect: its app (made on the first upload, with
    /// an internal and an external TestFlight group and an Xcode Cloud product), its version and
    /// the build itself, which Apple then processes.</summary>
    public void Upload(StoreUpload u)
    {
        var now = DateTimeOffset.UtcNow;
        var app = Apps.FirstOrDefault(a => a.BundleId == u.BundleId);
        if (app is null)
        {
            Apps.Add(app = new AscApp(NewId(), u.BundleId.Split('.')[^1], u.BundleId));
            foreach (var (name, isInternal) in new[] { ("Internal Testers", true), ("External Testers", false) })
                Add("betaGroups", new() { ["name"] = name, ["isInternalGroup"] = isInternal, ["hasAccessToAllBuilds"] = false,
                    ["publicLinkEnabled"] = false, ["feedbackEnabled"] = true, ["createdDate"] = now }, "app", "apps", app.Id);
            Add("ciProducts", new() { ["name"] = app.Name, ["createdDate"] = now, ["productType"] = "APP" }, "app", "apps", app.Id);
        }
        if (app.Versions.All(v => v.VersionString != u.Version))
            app.Versions.Add(new AscVersionDto(NewId(), u.Version, "IOS", "PREPARE_FOR_SUBMISSION", now, "AFTER_APPROVAL"));
        app.Builds.Add(new AscBuildDto(NewId(), u.BuildNumber, u.Version, now, "PROCESSING", null, false,
            null, null, null, null, [], false));
    }

    /// <summary>Moves what time moves: processed builds become valid, and Xcode Cloud's running
    /// actions and runs complete, each action leaving its log as an artifact.</summary>
    public void Tick(string origin)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var app in Apps)
            for (var i = 0; i < app.Builds.Count; i++)
                if (app.Builds[i] is { ProcessingState: "PROCESSING" } b && now - b.UploadedDate >= Processing)
                    app.Builds[i] = b with { ProcessingState = "VALID" };

        foreach (var r in Resources.ToList())
        {
            var at = r["attributes"]!.AsObject();
            if ((string?)at["executionProgress"] != "RUNNING" || now - (DateTimeOffset)at["startedDate"]! < Processing) continue;
            at["executionProgress"] = "COMPLETE";
            at["completionStatus"] = "SUCCEEDED";
            at["finishedDate"] = now;
            if ((string?)r["type"] != "ciBuildActions") continue;
            var run = Find("ciBuildRuns", Parent(r, "buildRun")!)!;
            var log = $"{at["actionType"]} action \"{at["name"]}\" of build run {run["attributes"]!["number"]}: SUCCEEDED at {now:O}\n";
            var artifact = Add("ciArtifacts", new() { ["fileType"] = "LOG_BUNDLE", ["fileName"] = $"{at["name"]}.log",
                ["fileSize"] = Encoding.UTF8.GetByteCount(log) }, "buildAction", "ciBuildActions", (string)r["id"]!);
            artifact["attributes"]!["downloadUrl"] = $"{origin}/stub/asc/files/{artifact["id"]}";
            Files[(string)artifact["id"]!] = log;
        }
    }

    public JsonObject Add(string type, JsonObject attributes, string? rel = null, string? relType = null, string? relId = null)
    {
        var r = new JsonObject { ["type"] = type, ["id"] = NewId(), ["attributes"] = attributes, ["relationships"] = new JsonObject() };
        if (rel is not null) r["relationships"]![rel] = Ref(relType!, relId!);
        Resources.Add(r);
        return r;
    }

    public JsonObject? Find(string type, string id) =>
        Resources.FirstOrDefault(r => (string?)r["type"] == type && (string?)r["id"] == id);

    public bool Exists(string type, string id) => type == "apps" ? Apps.Any(a => a.Id == id) : Find(type, id) is not null;

    /// <summary>The id a to-one relationship points at.</summary>
    public static string? Parent(JsonObject r, string rel) =>
        r["relationships"]?[rel]?["data"] is JsonObject data ? (string?)data["id"] : null;

    public IEnumerable<JsonObject> Children(string type, string rel, string parentId) =>
        Resources.Where(r => (string?)r["type"] == type && Parent(r, rel) == parentId);

    public static JsonObject Ref(string type, string id) => new() { ["data"] = new JsonObject { ["type"] = type, ["id"] = id } };

    /// <summary>Removes a resource and everything that hangs off it.</summary>
    public void Remove(JsonObject r)
    {
        Resources.Remove(r);
        foreach (var child in Resources.Where(c => c["relationships"]!.AsObject()
                     .Any(p => p.Value?["data"] is JsonObject d && (string?)d["id"] == (string?)r["id"])).ToList())
            Remove(child);
    }

    /// <summary>The app a build belongs to and its place there; App is null for a build not on Apple.</summary>
    public (AscApp? App, int Index) Build(string id)
    {
        foreach (var app in Apps)
            if (app.Builds.FindIndex(b => b.Id == id) is >= 0 and var i) return (app, i);
        return (null, -1);
    }

    /// <summary>Processed, unexpired and with its export compliance answered: testers may get it.</summary>
    public static bool Distributable(AscBuildDto b) =>
        b.ProcessingState == "VALID" && !b.Expired && (b.UsesNonExemptEncryption is not null || b.HasEncryptionDeclaration);

    /// <summary>Runs a stand-in-only change on the team of the account with this email.</summary>
    public static IResult OfAccount(StubWorld w, string email, Func<AscTeam, IResult> change)
    {
        if (!w.Accounts.TryGetValue(email, out var a)) return StubServer.Error(404, ErrorCodes.NotFound, "No such account.");
        lock (a.Asc) return change(a.Asc);
    }
}
