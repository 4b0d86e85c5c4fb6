/*
 * Tests the App Store Connect features end to end against the shared stub world. The server's
 * overview, encryption answers, TestFlight group membership and beta review are covered, along
 * with the pure SubmissionModel rules and the AppStoreConnectClient's tokens, paging, retries and
 * Xcode Cloud calls. Each test signs in through the fixture and gives the account a key issued by
 * the stub's key route. It then changes state by uploading to the store world directly or by
 * calling stub/asc control routes, and reads results through app.Api or the client. Client tests
 * share a MemoryStore with the client, so saving or deleting credentials mid-test changes what the
 * next request is signed with.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json.Nodes;
using Velroria.AppStoreConnect;
using Velroria.Client;
using Velroria.Contracts;
using Velroria.Stubs;

namespace Velroria.Tests;

/// <summary>App Store Connect: the Review tab's jobs through the Velroria server, and the App Store Connect client.</summary>
[Collection("stubs")]
public class AscTests(StubsFixture stubs)
{
    /// <summary>
    /// Every server test uploads under this bundle id and looks the overview up by it.
    /// </summary>
    private const string Bundle = "com.example.Hello";

    // ----- through the Velroria server -----

    [Fact]
    public async Task Overview_shows_the_uploaded_app_and_follows_its_version_through_review()
    {
        // The key must be in place first; without one the overview call fails with
        // asc_not_configured, as the next test shows.
        var (app, account, _) = await KeyedAsync();
        stubs.World.UploadToStore(account, new StoreUpload(Bundle, "1.0", "1"));
        var before = await app.Api.GetAscOverviewAsync(Bundle);
        Assert.Equal(("Hello", Bundle), (before.App!.Name, before.App.BundleId));
        // With no review submissions, the current line is the uploaded version in its own
        // preparing state.
        Assert.Equal("Version 1.0: Preparing for Submission", SubmissionModel.Current(before.Versions, before.Submissions).Title);

        // Moves version 1.0 to IN_REVIEW through the stub control route. The second overview is
        // fetched by app id instead of bundle id, which covers the other lookup.
        await StubAsync(HttpMethod.Post, $"stub/asc/{account.Email}/review?bundleId={Bundle}&version=1.0&state=IN_REVIEW");
        var after = await app.Api.GetAscOverviewAsync(null, before.App.Id);
        var line = SubmissionModel.Current(after.Versions, after.Submissions);
        Assert.Equal(("Version 1.0: In Review", StatusTone.Busy), (line.Title, line.Tone));
        Assert.Equal(SubmissionModel.Explain("IN_REVIEW"), line.Text);
        // Change compares the version lists before and after and words the one state move as a
        // sentence.
        Assert.Equal("Version 1.0 is now In Review.", SubmissionModel.Change(before.Versions, after.Versions));
    }

    [Fact]
    public async Task The_server_refuses_without_an_api_key_and_for_what_is_not_on_Apple()
    {
        var app = await stubs.SignedInAsync();
        // Before any key is submitted, the server answers 409 with code asc_not_configured.
        var e = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.GetAscOverviewAsync(Bundle));
        Assert.Equal((409, "asc_not_configured"), (e.Status, e.Code));

        await KeyAsync(app);
        // Once a key exists, a bundle that was never uploaded and an unknown build id for an
        // encryption answer both map to 400 not_on_apple.
        e = await Assert.ThrowsAsync<VelroriaApiException>(() => app.Api.GetAscOverviewAsync("com.example.Elsewhere"));
        Assert.Equal((400, "not_on_apple"), (e.Status, e.Code));
        e = await Assert.ThrowsAsync<VelroriaApiException>(() =>
            app.Api.AnswerEncryptionAsync("no-such-build", new EncryptionAnswerRequest("no-such-app", false)));
        Assert.Equal((400, "not_on_apple"), (e.Status, e.Code));
    }

    [Fact]
    public async Task A_build_is_processed_then_needs_and_gets_its_export_compliance_answer()
    {
        var (app, account, _) = await KeyedAsync();
        stubs.World.UploadToStore(account, new StoreUpload(Bundle, "1.0", "7"));
        // Right after upload the build is still processing, so its title reads Processing at
        // Apple.
        Assert.Equal("Processing at Apple", SubmissionModel.BuildStatus((await app.Api.GetAscOverviewAsync(Bundle)).Builds[0]).Title);

        // Waits for processing to finish. The build then has no encryption answer, which puts it
        // in the compliance stage with Attention tone.
        var o = await ProcessedAsync(app);
        var b = o.Builds[0];
        Assert.True(SubmissionModel.NeedsCompliance(b));
        Assert.Equal(StatusTone.Attention, SubmissionModel.BuildStatus(b).Tone);
        // Saying yes to encryption with a blank description is refused both by the local
        // ValidateEncryption and by the server below, with InvalidRequest.
        Assert.NotNull(SubmissionModel.ValidateEncryption(true, " "));
        var refused = await Assert.ThrowsAsync<VelroriaApiException>(() =>
            app.Api.AnswerEncryptionAsync(b.Id, new EncryptionAnswerRequest(o.App!.Id, true)));
        Assert.Equal(ErrorCodes.InvalidRequest, refused.Code);

        Assert.Null(SubmissionModel.ValidateEncryption(true, "AES for saved notes"));
        await app.Api.AnswerEncryptionAsync(b.Id, new EncryptionAnswerRequest(o.App!.Id, true, "AES for saved notes"));
        b = (await app.Api.GetAscOverviewAsync(Bundle)).Builds[0];
        // A yes with a description records both the non-exempt flag and a declaration, and the
        // build becomes Ready.
        Assert.Equal((BuildStage.Ready, true, true), (SubmissionModel.Stage(b), b.UsesNonExemptEncryption, b.HasEncryptionDeclaration));
        Assert.Equal("Add it to a TestFlight group so testers can install it.", SubmissionModel.BuildStatus(b).Text);
    }

    [Fact]
    public async Task A_ready_build_joins_groups_and_only_an_external_one_opens_beta_review()
    {
        var (app, account, _) = await KeyedAsync();
        stubs.World.UploadToStore(account, new StoreUpload(Bundle, "1.0", "3"));
        var o = await ProcessedAsync(app);
        // Answering no to encryption makes the build Ready without a declaration, so it can join
        // groups.
        await app.Api.AnswerEncryptionAsync(o.Builds[0].Id, new EncryptionAnswerRequest(o.App!.Id, false));
        // Single throws unless the app has exactly one internal and one external group.
        var (inside, outside) = (o.Groups.Single(g => g.IsInternal), o.Groups.Single(g => !g.IsInternal));

        await app.Api.SetBuildGroupAsync(inside.Id, o.Builds[0].Id, add: true);
        var b = (await app.Api.GetAscOverviewAsync(Bundle)).Builds[0];
        Assert.Equal("Available to the groups it belongs to.", SubmissionModel.BuildStatus(b).Text);
        // Being in an internal group alone does not open beta review.
        Assert.False(SubmissionModel.CanSubmitBetaReview(b, o.Groups));

        await app.Api.SetBuildGroupAsync(outside.Id, b.Id, add: true);
        b = (await app.Api.GetAscOverviewAsync(Bundle)).Builds[0];
        Assert.True(SubmissionModel.CanSubmitBetaReview(b, o.Groups));
        // Once the build is submitted, CanSubmitBetaReview turns false again even though the build
        // stays in the external group.
        await app.Api.SubmitBetaReviewAsync(b.Id);
        // Removing the internal group after submission leaves only the external group in GroupIds.
        await app.Api.SetBuildGroupAsync(inside.Id, b.Id, add: false);

        b = (await app.Api.GetAscOverviewAsync(Bundle)).Builds[0];
        Assert.Equal([outside.Id], b.GroupIds);
        Assert.Equal("Beta Review: Waiting", SubmissionModel.BetaReviewName(b.BetaReviewState));
        Assert.False(SubmissionModel.CanSubmitBetaReview(b, o.Groups));
    }

    [Theory]
    [InlineData(true, "VALID", null, false, BuildStage.Expired)]
    [InlineData(false, "INVALID", null, false, BuildStage.ProcessingFailed)]
    [InlineData(false, "PROCESSING", null, false, BuildStage.Processing)]
    [InlineData(false, "VALID", null, false, BuildStage.NeedsCompliance)]
    [InlineData(false, "VALID", null, true, BuildStage.Ready)]
    [InlineData(false, "VALID", false, false, BuildStage.Ready)]
    public void A_builds_stage_follows_expiry_processing_and_compliance(bool expired, string state, bool? uses, bool declared, BuildStage stage)
    {
        // The with expression overrides the three inputs Stage checks. The rows show the order:
        // expiry wins over any state, then INVALID or PROCESSING, and a VALID build is Ready when
        // encryption was answered false or a declaration exists, and NeedsCompliance otherwise.
        var b = Build(state, [], null) with { Expired = expired, UsesNonExemptEncryption = uses, HasEncryptionDeclaration = declared };
        Assert.Equal(stage, SubmissionModel.Stage(b));
        // In every row, NeedsCompliance is true only for the NeedsCompliance stage.
        Assert.Equal(stage == BuildStage.NeedsCompliance, SubmissionModel.NeedsCompliance(b));
    }

    [Theory]
    [InlineData("VALID", "external", null, true)]
    [InlineData("VALID", "internal", null, false)]
    [InlineData("VALID", "external", "REJECTED", false)]
    [InlineData("PROCESSING", "external", null, false)]
    public void Beta_review_is_for_a_ready_build_in_an_external_group_not_yet_submitted(string state, string group, string? review, bool can)
    {
        // The group ids are literally "internal" and "external", so the group column of each row
        // picks which one the build belongs to.
        AscBetaGroupDto[] groups = [new("internal", "Team", true, true, null), new("external", "Public", false, false, null)];
        // Setting UsesNonExemptEncryption to false makes VALID builds Ready, which isolates state,
        // group kind and prior review. Only a VALID build in the external group with no review yet
        // returns true.
        Assert.Equal(can, SubmissionModel.CanSubmitBetaReview(Build(state, [group], review) with { UsesNonExemptEncryption = false }, groups));
    }

    [Fact]
    public void The_current_version_is_the_one_in_review_unless_its_own_state_is_decided()
    {
        // With no versions the title is No Versions Yet, even when a completed submission names a
        // version.
        Assert.Equal("No Versions Yet", SubmissionModel.Current([], []).Title);
        var start = DateTimeOffset.UtcNow;
        Assert.Equal("No Versions Yet", SubmissionModel.Current([], [new("s0", "IOS", "COMPLETE", start, ["0.9"])]).Title);
        AscVersionDto[] versions = [new("v1", "1.0", "IOS", "WAITING_FOR_REVIEW", start, null),
            new("v2", "1.1", "IOS", "PREPARE_FOR_SUBMISSION", start.AddDays(1), null)];
        AscReviewSubmissionDto[] waiting = [new("s1", "IOS", "WAITING_FOR_REVIEW", start, ["1.0"])];
        // A waiting submission that names 1.0 makes 1.0 current although 1.1 is a day newer. With
        // no submissions, the newest version, 1.1, is current.
        Assert.Equal("Version 1.0: Waiting for Review", SubmissionModel.Current(versions, waiting).Title);
        Assert.Equal("Version 1.1: Preparing for Submission", SubmissionModel.Current(versions, []).Title);

        // A decided state on the version itself (REJECTED) wins over the submission's
        // UNRESOLVED_ISSUES, giving Rejected with Bad tone.
        versions[0] = versions[0] with { State = "REJECTED" };
        var line = SubmissionModel.Current(versions, [waiting[0] with { State = "UNRESOLVED_ISSUES" }]);
        Assert.Equal(("Version 1.0: Rejected", StatusTone.Bad), (line.Title, line.Tone));
        // An unknown state code is turned into title-case words rather than rejected.
        Assert.Equal("Something New", SubmissionModel.StateName("SOMETHING_NEW"));
        // Change returns null when no version moved.
        Assert.Null(SubmissionModel.Change(versions, versions));
    }

    // ----- the App Store Connect client -----

    [Fact]
    public async Task A_token_is_ES256_for_the_key_kept_while_fresh_and_renewed_before_it_lapses()
    {
        // The token provider uses the same credentials that were submitted to the server, so the
        // stub accepts its tokens.
        var (_, _, key) = await KeyedAsync();
        var tokens = new AppStoreConnectTokenProvider(new MemoryStore(Credentials(key)));
        var token = tokens.GetToken();
        // The JWT header is the first dot-separated segment, in base64url without padding. It must
        // name ES256 and the key id.
        var header = JsonNode.Parse(Base64Url.DecodeFromChars(token.Split('.')[0]))!;
        Assert.Equal(("ES256", key.KeyId), ((string?)header["alg"], (string?)header["kid"]));
        await AcceptedAsync(token);
        // A second call within the token's life returns the same cached string.
        Assert.Equal(token, tokens.GetToken());

        // Less than the refresh margin (a minute) left: a new token, which Apple accepts too.
        typeof(AppStoreConnectTokenProvider).GetField("_cachedTokenExpiry", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(tokens, DateTimeOffset.UtcNow.AddSeconds(30));
        // The reflection above sets the private _cachedTokenExpiry 30 seconds ahead, so GetToken
        // signs a new token. This test depends on that field's name and type.
        var renewed = tokens.GetToken();
        Assert.NotEqual(token, renewed);
        await AcceptedAsync(renewed);

        // Missing credentials and an unparsable PEM both raise AppStoreConnectAuthException at
        // GetToken, not when the provider is built.
        Assert.Throws<AppStoreConnectAuthException>(() => new AppStoreConnectTokenProvider(new MemoryStore(null)).GetToken());
        Assert.Throws<AppStoreConnectAuthException>(() =>
            new AppStoreConnectTokenProvider(new MemoryStore(Credentials(key) with { PrivateKeyPem = "not a key" })).GetToken());
    }

    [Fact]
    public async Task Xcode_Cloud_products_workflows_runs_actions_and_artifacts()
    {
        var (client, account, _) = await ClientAsync();
        stubs.World.UploadToStore(account, new StoreUpload(Bundle, "1.0", "1"));
        // The uploaded app appears as the single Xcode Cloud product.
        var product = Assert.Single((await client.ListProductsAsync()).Data);
        Assert.Equal("Hello", (await client.GetProductAsync(product.Id)).Data.Attributes!.Name);

        var workflow = (await client.CreateWorkflowAsync(new CiWorkflowAttributes
        {
            Name = "Nightly", Clean = false,
            Actions = [new() { Name = "Archive - iOS", ActionType = "ARCHIVE", Scheme = "Hello", Platform = "IOS", IsRequiredToPass = true }],
        }, product.Id, "repository-1", "xcode-16", "macos-15")).Data;
        Assert.Equal(workflow.Id, Assert.Single((await client.ListWorkflowsForProductAsync(product.Id)).Data).Id);
        // The update sends only Description, yet the Name read back is still Nightly, so updates
        // leave unsent attributes alone.
        await client.UpdateWorkflowAsync(workflow.Id, new CiWorkflowAttributes { Description = "Every night" });
        var attributes = (await client.GetWorkflowAsync(workflow.Id)).Data.Attributes!;
        Assert.Equal(("Nightly", "Every night"), (attributes.Name, attributes.Description));

        var run = (await client.CreateBuildRunAsync(workflow.Id, clean: true)).Data;
        // A workflow's first run is number 1, starts RUNNING and records the clean flag it was
        // started with.
        Assert.Equal((1, "RUNNING", true), (run.Attributes!.Number, run.Attributes.ExecutionProgress, run.Attributes.Clean));
        Assert.Equal(run.Id, Assert.Single((await client.ListBuildRunsForWorkflowAsync(workflow.Id)).Data).Id);
        // Waits past the stub's AscTeam.Processing delay so the run has finished; a shorter wait
        // would still see it running.
        await Task.Delay(AscTeam.Processing + TimeSpan.FromMilliseconds(200));
        Assert.Equal("SUCCEEDED", (await client.GetBuildRunAsync(run.Id)).Data.Attributes!.CompletionStatus);
        var action = Assert.Single((await client.ListBuildActionsAsync(run.Id)).Data);
        Assert.Equal(("Archive - iOS", "COMPLETE"), (action.Attributes!.Name, (await client.GetBuildActionAsync(action.Id)).Data.Attributes!.ExecutionProgress));
        var artifact = (await client.GetArtifactAsync(Assert.Single((await client.ListArtifactsAsync(action.Id)).Data).Id)).Data.Attributes!;
        // The artifact is downloaded with a plain HttpClient carrying no token, and its byte count
        // must match FileSize.
        using (var http = new HttpClient())
            Assert.Equal(artifact.FileSize, (await http.GetByteArrayAsync(artifact.DownloadUrl)).Length);

        await client.DeleteProductAsync(product.Id);
        // Deleting the product also removes its workflows, so the fetch yields 404 NOT_FOUND, and
        // the exception's Message is the first error's Detail.
        var gone = await Assert.ThrowsAsync<AppStoreConnectApiException>(() => client.GetWorkflowAsync(workflow.Id));
        Assert.Equal((404, "NOT_FOUND"), (gone.StatusCode, gone.Errors[0].Code));
        Assert.Equal(gone.Errors[0].Detail, gone.Message);
    }

    [Fact]
    public async Task TestFlight_groups_and_testers_page_through_next_links_and_join_up()
    {
        var (client, account, app) = await ClientAsync();
        stubs.World.UploadToStore(account, new StoreUpload(Bundle, "1.0", "1"));
        var appId = (await app.Api.GetAscOverviewAsync(Bundle)).App!.Id;
        // A newly uploaded app already has two beta groups, the internal and external ones the
        // server tests rely on.
        Assert.Equal(2, (await client.ListBetaGroupsAsync()).Data.Count);
        var group = (await client.CreateBetaGroupAsync(new BetaGroupAttributes { Name = "Friends", PublicLinkEnabled = true }, appId)).Data;
        // A group created with PublicLinkEnabled gets a link on the stub server's own URL and
        // shows in the server overview as external.
        Assert.StartsWith(stubs.Url, group.Attributes!.PublicLink);
        Assert.Contains((await app.Api.GetAscOverviewAsync(Bundle)).Groups, g => g.Id == group.Id && !g.IsInternal);

        var ids = new List<string>();
        // Twenty-seven testers fill more than one page, so the first list carries a Next link.
        // GetPageAsync follows it, and the two pages together hold every id in creation order,
        // with no further Next.
        for (var i = 0; i < 27; i++)
            ids.Add((await client.CreateBetaTesterAsync(new BetaTesterAttributes { Email = $"tester{i}@example.com" })).Data.Id);
        var first = await client.ListBetaTestersAsync();
        var rest = await client.GetPageAsync<BetaTesterAttributes>(first.Links!.Next!);
        Assert.Equal(ids, first.Data.Concat(rest.Data).Select(t => t.Id));
        Assert.Null(rest.Links!.Next);

        // Testers join from both sides, two through the group and one through the tester. The
        // group's betaTesters relationship then lists all three in order.
        await client.AddTestersToBetaGroupAsync(group.Id, [ids[0], ids[1]]);
        await client.AddBetaGroupsToBetaTesterAsync(ids[2], [group.Id]);
        var linked = (await client.GetBetaGroupAsync(group.Id)).Data.Relationships!.Value.GetProperty("betaTesters").GetProperty("data");
        Assert.Equal(ids[..3], linked.EnumerateArray().Select(t => t.GetProperty("id").GetString()));
        Assert.Equal("tester2@example.com", (await client.GetBetaTesterAsync(ids[2])).Data.Attributes!.Email);
    }

    [Fact]
    public async Task A_refused_token_is_retried_fresh_and_a_revoked_key_ends_in_an_error()
    {
        // The client and the test hold the same store, so the Save below changes which key the
        // client signs with next.
        var (client, account, _, store, key) = await ClientWithStoreAsync();
        // The first call caches a token for the original key.
        await client.ListBetaGroupsAsync();
        var next = await IssueKeyAsync(account);
        store.Save(Credentials(next));
        // Revoking the original key makes the cached token refused. The call still succeeds
        // because the client retries with a fresh token built from the newly saved key.
        await StubAsync(HttpMethod.Delete, $"stub/asc/{account.Email}/keys/{key.KeyId}");
        await client.ListBetaGroupsAsync();

        // Once the second key is also revoked, the retry fails too, and the 401 surfaces as
        // NOT_AUTHORIZED.
        await StubAsync(HttpMethod.Delete, $"stub/asc/{account.Email}/keys/{next.KeyId}");
        var e = await Assert.ThrowsAsync<AppStoreConnectApiException>(() => client.ListBetaGroupsAsync());
        Assert.Equal((401, "NOT_AUTHORIZED"), (e.StatusCode, e.Errors[0].Code));
        Assert.StartsWith("App Store Connect rejected the API token", e.Message);
        // After the credentials are deleted, the call fails with AppStoreConnectAuthException
        // rather than an API error.
        store.Delete();
        await Assert.ThrowsAsync<AppStoreConnectAuthException>(() => client.ListBetaGroupsAsync());
    }

    [Theory]
    [InlineData(429)]
    [InlineData(503)]
    public async Task A_busy_answer_is_retried_after_Retry_After_up_to_four_attempts(int status)
    {
        var (client, account, _) = await ClientAsync();
        // Three injected faults followed by success make four attempts, so the call returns the
        // empty tester list. Four faults use up every attempt and the fault's status surfaces.
        await StubAsync(HttpMethod.Post, $"stub/asc/{account.Email}/faults?status={status}&count=3");
        Assert.Empty((await client.ListBetaTestersAsync()).Data);
        await StubAsync(HttpMethod.Post, $"stub/asc/{account.Email}/faults?status={status}&count=4");
        Assert.Equal(status, (await Assert.ThrowsAsync<AppStoreConnectApiException>(() => client.ListBetaTestersAsync())).StatusCode);
    }

    // ----- helpers -----

    /// <summary>Gives the account a key the App Store Connect stand-in issued. The server is given it
    /// directly here: this branch has no POST /me/api-key route yet.</summary>
    private async Task<(StubAccount, SubmitApiKeyRequest)> KeyAsync(AppServices app)
    {
        // The fixture's account map is keyed by email, which is read from the signed-in
        // subscription.
        var account = stubs.World.Accounts[(await app.Api.GetSubscriptionAsync()).Email!];
        var key = await IssueKeyAsync(account);
        await app.Api.SubmitApiKeyAsync(key);
        return (account, key);
    }

    private async Task<(AppServices, StubAccount, SubmitApiKeyRequest)> KeyedAsync()
    {
        var app = await stubs.SignedInAsync();
        var (account, key) = await KeyAsync(app);
        return (app, account, key);
    }

    private async Task<(AppStoreConnectClient, StubAccount, AppServices, MemoryStore, SubmitApiKeyRequest)> ClientWithStoreAsync()
    {
        var (app, account, key) = await KeyedAsync();
        // This store is separate from the server's copy of the key. The client talks to the stub
        // URL directly, not through the Velroria server.
        var store = new MemoryStore(Credentials(key));
        return (new AppStoreConnectClient(store, baseUrl: stubs.Url), account, app, store, key);
    }

    private async Task<(AppStoreConnectClient, StubAccount, AppServices)> ClientAsync()
    {
        var (client, account, app, _, _) = await ClientWithStoreAsync();
        return (client, account, app);
    }

    private async Task<SubmitApiKeyRequest> IssueKeyAsync(StubAccount account)
    {
        using var http = stubs.Http();
        // A bodiless POST makes the stub issue a key, which is returned in SubmitApiKeyRequest
        // shape.
        using var res = await http.PostAsync($"stub/asc/{account.Email}/keys", null);
        return (await res.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<SubmitApiKeyRequest>())!;
    }

    private async Task StubAsync(HttpMethod method, string path)
    {
        // A failed control call fails the test at once instead of leaving the stub world half set
        // up.
        using var http = stubs.Http();
        (await http.SendAsync(new HttpRequestMessage(method, path))).EnsureSuccessStatusCode();
    }

    private async Task AcceptedAsync(string token)
    {
        using var http = stubs.Http();
        // Sends the token straight to the stub's betaGroups route; a success status means the
        // token was accepted.
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        (await http.GetAsync("v1/betaGroups")).EnsureSuccessStatusCode();
    }

    private static async Task<AscOverviewDto> ProcessedAsync(AppServices app)
    {
        // Polls every 100 ms and stops after 41 reads, about four seconds. The last overview is
        // returned whatever its state, so a build still processing shows up as a failed assert in
        // the caller.
        for (var i = 0; ; i++)
        {
            var o = await app.Api.GetAscOverviewAsync(Bundle);
            if (o.Builds[0].ProcessingState == "VALID" || i == 40) return o;
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Builds a fixed test build with id b1. The state, group ids and beta review state come from
    /// the caller, and the tests override Expired and the encryption fields with with-expressions.
    /// </summary>
    private static AscBuildDto Build(string state, IReadOnlyList<string> groups, string? review) =>
        new("b1", "1", "1.0", DateTimeOffset.UtcNow, state, null, false, null, null, review, null, groups, false);

    /// <summary>
    /// Maps a stub-issued key onto client credentials, with PrivateKeyP8 passed as the PEM.
    /// </summary>
    private static AppStoreConnectCredentials Credentials(SubmitApiKeyRequest key) => new(key.IssuerId, key.KeyId, key.PrivateKeyP8);

    /// <summary>
    /// Keeps the credentials in the captured primary-constructor parameter, so Save and Delete
    /// change what later Load calls return.
    /// </summary>
    private sealed class MemoryStore(AppStoreConnectCredentials? credentials) : ICredentialStore
    {
        public void Save(AppStoreConnectCredentials c) => credentials = c;
        public AppStoreConnectCredentials? Load() => credentials;
        public void Delete() => credentials = null;
    }
}
