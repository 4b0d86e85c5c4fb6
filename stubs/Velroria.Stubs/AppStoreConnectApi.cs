// Stand-in for Apple's App Store Connect API (/v1/...): the calls AppStoreConnectClient makes
// (Xcode Cloud products, workflows, build runs, actions and artifacts; TestFlight beta groups and
// testers), in JSON:API shapes with `next` links and Apple's `errors` body, over the account's
// team (AscWorld.cs). Every request needs an ES256 bearer token signed with a key the team was
// issued and has not revoked; the stand-in keeps only each key's public half, as Apple does.
// Stand-in only, for what a person does on Apple's website and for tests:
//   POST   /stub/asc/{email}/keys            issues a key: {keyId, issuerId, privateKeyP8} (the .p8 download)
//   DELETE /stub/asc/{email}/keys/{keyId}    revokes it
//   POST   /stub/asc/{email}/faults?status=&count=   the team's next responses fail so, with Retry-After: 0
//   GET    /stub/asc/files/{id}              an artifact's file (its downloadUrl)
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Velroria.Contracts;

namespace Velroria.Stubs;

public static class AppStoreConnectApi
{
    // Each related list: the resource type listed and the to-one relationship that names its parent.
    private static readonly Dictionary<string, (string Type, string Rel)> Related = new()
    {
        ["workflows"] = ("ciWorkflows", "product"),
        ["buildRuns"] = ("ciBuildRuns", "workflow"),
        ["actions"] = ("ciBuildActions", "buildRun"),
        ["artifacts"] = ("ciArtifacts", "buildAction"),
    };

    // What a create needs: attributes, and relationships with the type they must point at (null: any id).
    private static readonly Dictionary<string, (string[] Attributes, (string Rel, string? Type)[] Relationships)> Creates = new()
    {
        ["ciWorkflows"] = (["name"], [("product", "ciProducts"), ("repository", null), ("xcodeVersion", null), ("macOsVersion", null)]),
        ["ciBuildRuns"] = ([], [("workflow", "ciWorkflows")]),
        ["betaGroups"] = (["name"], [("app", "apps")]),
        ["betaTesters"] = (["email"], []),
    };

    /// <summary>
    /// Apple also lists apps at GET /v1/apps, but only these three types are listed here, so any
    /// other type, apps included, answers 404.
    /// </summary>
    private static readonly string[] Listed = ["ciProducts", "betaGroups", "betaTesters"];

    public static void MapAppStoreConnectApi(this WebApplication app)
    {
        var v1 = app.MapGroup("/v1");

        v1.MapGet("/{type}", (string type, HttpContext http, StubWorld w) => Call(http, w, t =>
            Listed.Contains(type) ? Page(http, t.Resources.Where(r => (string?)r["type"] == type)) : NotFound(type, "")));

        // Find searches only Resources, and the team keeps its apps in Apps instead, so GET
        // /v1/apps/{id} answers 404 here although Apple serves it.
        v1.MapGet("/{type}/{id}", (string type, string id, HttpContext http, StubWorld w) => Call(http, w, t =>
            t.Find(type, id) is { } r ? One(r) : NotFound(type, id)));

        // Apple routes each related list under its own parent type, but here any name in Related
        // is served under any existing resource, matching children by parent id alone.
        v1.MapGet("/{type}/{id}/{related}", (string type, string id, string related, HttpContext http, StubWorld w) => Call(http, w, t =>
            Related.TryGetValue(related, out var list) && t.Find(type, id) is not null
                ? Page(http, t.Children(list.Type, list.Rel, id))
                : NotFound(type, id)));

        v1.MapDelete("/{type}/{id}", (string type, string id, HttpContext http, StubWorld w) => Call(http, w, t =>
        {
            if (t.Find(type, id) is not { } r) return NotFound(type, id);
            t.Remove(r);
            return Results.NoContent();
        }));

        v1.MapPost("/{type}", async (string type, HttpContext http, StubWorld w) =>
        {
            var data = await Data(http);
            return Call(http, w, t => Create(http, t, type, data));
        });

        // Every attribute in the body is copied on with no check of which ones the type lets a
        // client change, and relationships in the body are ignored.
        v1.MapMethods("/{type}/{id}", ["PATCH"], async (string type, string id, HttpContext http, StubWorld w) =>
        {
            var data = await Data(http);
            return Call(http, w, t =>
            {
                if (t.Find(type, id) is not { } r) return NotFound(type, id);
                if ((string?)data?["type"] != type || (string?)data["id"] != id)
                    return Error(409, "ENTITY_ERROR.INCLUDED.INVALID_ID", "The provided entity id or type does not match the request.", $"Expected {type} with id {id}.");
                foreach (var (name, value) in data["attributes"]?.AsObject() ?? [])
                    r["attributes"]![name] = value?.DeepClone();
                return One(r);
            });
        });

        // Linkage: each side of a many-to-many relationship (a group's testers, a tester's groups) lists the other.
        v1.MapPost("/{type}/{id}/relationships/{rel}", async (string type, string id, string rel, HttpContext http, StubWorld w) =>
        {
            var body = await JsonNode.ParseAsync(http.Request.Body);
            return Call(http, w, t =>
            {
                if (t.Find(type, id) is not { } r) return NotFound(type, id);
                var others = (body?["data"] as JsonArray ?? []).Select(d => t.Find((string?)d?["type"] ?? "", (string?)d?["id"] ?? "")).ToList();
                if (others.Any(o => o is null || (string?)o["type"] != rel))
                    return Error(409, "ENTITY_ERROR.RELATIONSHIP.INVALID", "The relationship is invalid.", $"Every item must be an existing {rel}.");
                foreach (var other in others)
                {
                    Link(r, rel, other!);
                    Link(other!, type, r);
                }
                return Results.NoContent();
            });
        });

        var stub = app.MapGroup("/stub/asc");
        stub.MapPost("/{email}/keys", (string email, StubWorld w) => AscTeam.OfAccount(w, email, t =>
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var keyId = Convert.ToHexString(RandomNumberGenerator.GetBytes(5));
            t.Keys[keyId] = key.ExportSubjectPublicKeyInfo();
            return Results.Ok(new SubmitApiKeyRequest(keyId, t.IssuerId, key.ExportPkcs8PrivateKeyPem()));
        }));
        stub.MapDelete("/{email}/keys/{keyId}", (string email, string keyId, StubWorld w) => AscTeam.OfAccount(w, email, t =>
            t.Keys.TryRemove(keyId, out _) ? Results.NoContent() : StubServer.Error(404, ErrorCodes.NotFound, "No such key.")));
        stub.MapPost("/{email}/faults", (string email, int status, int count, StubWorld w) => AscTeam.OfAccount(w, email, t =>
        {
            for (var i = 0; i < count; i++) t.Faults.Enqueue(status);
            return Results.NoContent();
        }));
        stub.MapGet("/files/{id}", (string id, StubWorld w) =>
        {
            foreach (var a in w.Accounts.Values)
                lock (a.Asc)
                    if (a.Asc.Files.TryGetValue(id, out var file)) return Results.Text(file);
            return Results.NotFound();
        });
    }

    private static IResult Create(HttpContext http, AscTeam t, string type, JsonNode? data)
    {
        if (!Creates.TryGetValue(type, out var needs)) return NotFound(type, "");
        if ((string?)data?["type"] != type)
            return Error(409, "ENTITY_ERROR.ATTRIBUTE.INVALID", "The resource type is invalid.", $"Expected a {type} resource.");
        var attributes = data["attributes"]?.DeepClone().AsObject() ?? [];
        var relationships = data["relationships"]?.DeepClone().AsObject() ?? [];
        foreach (var name in needs.Attributes.Where(n => string.IsNullOrWhiteSpace((string?)attributes[n])))
            return Error(409, "ENTITY_ERROR.ATTRIBUTE.REQUIRED", "You must provide a value for the attribute.", $"'{name}' is required.");
        foreach (var (rel, relType) in needs.Relationships)
        {
            var id = relationships[rel]?["data"] is JsonObject d ? (string?)d["id"] : null;
            if (id is null || relType is not null && !t.Exists(relType, id))
                return Error(409, "ENTITY_ERROR.RELATIONSHIP.INVALID", "The relationship is invalid.", $"'{rel}' must point at an existing resource of type '{relType ?? rel}'.");
        }

        var now = DateTimeOffset.UtcNow;
        attributes["createdDate"] = now;
        if (type == "betaGroups" && (bool?)attributes["publicLinkEnabled"] == true)
        {
            attributes["publicLinkId"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            attributes["publicLink"] = $"{StubServer.Origin(http)}/join/{attributes["publicLinkId"]}";
        }

        var created = t.Add(type, attributes);
        created["relationships"] = relationships;
        if (type == "ciBuildRuns")
        {
            // A run starts at once and runs the workflow's actions; each action's log becomes an artifact.
            var workflow = t.Find("ciWorkflows", AscTeam.Parent(created, "workflow")!)!;
            attributes["number"] = t.Children("ciBuildRuns", "workflow", (string)workflow["id"]!).Count();
            attributes["clean"] ??= workflow["attributes"]!["clean"]?.DeepClone();
            foreach (var (name, value) in new JsonObject { ["startedDate"] = now, ["executionProgress"] = "RUNNING",
                         ["isPullRequestBuild"] = false, ["startReason"] = "MANUAL" })
                attributes[name] = value?.DeepClone();
            // Actions come only from the workflow's actions attribute, and Tick later marks each
            // one, and the run, SUCCEEDED, so a run here never fails.
            foreach (var action in workflow["attributes"]!["actions"] as JsonArray ?? [])
                t.Add("ciBuildActions", new()
                {
                    ["name"] = (string?)action?["name"], ["actionType"] = (string?)action?["actionType"], ["startedDate"] = now,
                    ["executionProgress"] = "RUNNING", ["isRequiredToPass"] = (bool?)action?["isRequiredToPass"] ?? true,
                }, "buildRun", "ciBuildRuns", (string)created["id"]!);
        }
        return One(created, 201);
    }

    private static void Link(JsonObject r, string rel, JsonObject other)
    {
        var list = (r["relationships"]![rel] ??= new JsonObject { ["data"] = new JsonArray() })["data"]!.AsArray();
        if (list.All(x => (string?)x?["id"] != (string?)other["id"]))
            list.Add(new JsonObject { ["type"] = other["type"]!.DeepClone(), ["id"] = other["id"]!.DeepClone() });
    }

    private static async Task<JsonNode?> Data(HttpContext http)
    {
        try { return (await JsonNode.ParseAsync(http.Request.Body))?["data"]; }
        catch (JsonException) { return null; }
    }

    /// <summary>Authenticates the call and runs it on the token's team; the team's queued faults come first.</summary>
    private static IResult Call(HttpContext http, StubWorld w, Func<AscTeam, IResult> call)
    {
        if (Verify(w, http.Request.Headers.Authorization.ToString()) is not { } team)
            return Error(401, "NOT_AUTHORIZED", "Authentication credentials are missing or invalid.",
                "Provide a properly configured and signed bearer token, and make sure that it has not expired.");
        lock (team)
        {
            if (team.Faults.TryDequeue(out var status))
            {
                http.Response.Headers.RetryAfter = "0";
                return status == 429
                    ? Error(429, "RATE_LIMIT_EXCEEDED", "The request rate limit has been reached.", "Wait and try again.")
                    : Error(status, "UNEXPECTED_ERROR", "An unexpected error occurred.", "The server could not answer. Try again.");
            }
            team.Tick(StubServer.Origin(http));
            return call(team);
        }
    }

    /// <summary>The team whose unrevoked key signed this ES256 token, with Apple's audience and at
    /// most a 20-minute lifetime that has not run out; null when any of that fails.</summary>
    private static AscTeam? Verify(StubWorld w, string authorization)
    {
        var parts = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization[7..].Split('.') : [];
        if (parts.Length != 3) return null;
        try
        {
            var header = JsonNode.Parse(Base64Url.DecodeFromChars(parts[0]))!;
            var claims = JsonNode.Parse(Base64Url.DecodeFromChars(parts[1]))!;
            var (kid, iss, iat, exp) = ((string?)header["kid"] ?? "", (string?)claims["iss"], (long?)claims["iat"] ?? 0, (long?)claims["exp"] ?? 0);
            if ((string?)header["alg"] != "ES256" || (string?)claims["aud"] != "appstoreconnect-v1"
                || exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() || exp - iat > 20 * 60)
                return null;
            var team = w.Accounts.Values.Select(a => a.Asc).FirstOrDefault(t => t.IssuerId == iss && t.Keys.ContainsKey(kid));
            if (team is null || !team.Keys.TryGetValue(kid, out var publicKey)) return null;
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), Base64Url.DecodeFromChars(parts[2]),
                HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation) ? team : null;
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>A list page: `limit` items (25 unless asked) from the `cursor`, and a `next` link while more remain.</summary>
    private static IResult Page(HttpContext http, IEnumerable<JsonObject> all)
    {
        var q = http.Request.Query;
        // The only query parameters read are limit and cursor, so Apple's filter, sort, include
        // and fields parameters are ignored. The cursor is a plain item offset rather than Apple's
        // opaque token.
        var limit = int.TryParse(q["limit"], out var l) ? Math.Clamp(l, 1, 200) : 25;
        var from = int.TryParse(q["cursor"], out var c) ? Math.Max(c, 0) : 0;
        var items = all.ToList();
        var path = StubServer.Origin(http) + http.Request.Path;
        var links = new JsonObject { ["self"] = path + http.Request.QueryString };
        if (from + limit < items.Count) links["next"] = $"{path}?cursor={from + limit}&limit={limit}";
        return Json(new JsonObject
        {
            ["data"] = new JsonArray(items.Skip(from).Take(limit).Select(r => (JsonNode)r.DeepClone()).ToArray()),
            ["links"] = links,
            ["meta"] = new JsonObject { ["paging"] = new JsonObject { ["total"] = items.Count, ["limit"] = limit } },
        });
    }

    private static IResult One(JsonObject r, int status = 200) => Json(new JsonObject { ["data"] = r.DeepClone() }, status);

    private static IResult NotFound(string type, string id) =>
        Error(404, "NOT_FOUND", "The specified resource does not exist.", $"There is no resource of type '{type}' with id '{id}'.");

    private static IResult Error(int status, string code, string title, string detail) => Json(new JsonObject
    {
        ["errors"] = new JsonArray(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["status"] = status.ToString(), ["code"] = code, ["title"] = title, ["detail"] = detail,
        }),
    }, status);

    // Written while the team is locked, so the answer is the state at that moment.
    private static IResult Json(JsonNode body, int status = 200) =>
        Results.Text(body.ToJsonString(), "application/json", Encoding.UTF8, status);
}
