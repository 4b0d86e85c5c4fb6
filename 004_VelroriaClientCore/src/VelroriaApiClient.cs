using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>
/// Every call the client makes to the backend.
///
/// It is deliberately dumb: one method per endpoint, each returns the contract type, and server
/// errors are re-thrown as <see cref="VelroriaApiException"/> carrying the service's
/// <c>ErrorResponse.Code</c>. Callers (the viewmodels) branch on the code, never the HTTP status.
///
/// Takes an <see cref="HttpClient"/>, so tests substitute a message handler and no file handle or
/// keychain is ever involved.
/// </summary>
public sealed class VelroriaApiClient
{
    private readonly HttpClient _http;

    public VelroriaApiClient(HttpClient http, string? token = null)
    {
        _http = http;
        // A null token leaves any Authorization header the HttpClient already had; an empty one
        // clears it.
        if (token is not null)
            SetToken(token);
    }

    /// <summary>Sets (or, with null/empty, clears) the bearer token used for every call.</summary>
    public void SetToken(string? token)
    {
        // DefaultRequestHeaders belong to the HttpClient, so the token applies to every request
        // sent through that instance, including requests from other code holding it.
        _http.DefaultRequestHeaders.Authorization = string.IsNullOrEmpty(token)
            ? null
            : new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>True once a token has been set. The UI uses this to skip a round trip on launch.</summary>
    public bool HasToken => _http.DefaultRequestHeaders.Authorization is not null;

    // ----- accounts -------------------------------------------------------

    public Task RegisterAsync(string email, string password, string? name, bool acceptedTerms,
        CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "/api/v1/auth/register",
            new RegisterRequest(email, password, name, acceptedTerms), ct);

    public Task<SignInResponse> VerifyEmailAsync(string email, string code,
        CancellationToken ct = default)
        => PostAsync<SignInResponse>("/api/v1/auth/verify-email", new VerifyEmailRequest(email, code), ct);

    public Task ResendVerificationAsync(string email, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "/api/v1/auth/resend-verification", new EmailRequest(email), ct);

    /// <summary>
    /// 403 <c>email_unverified</c> when the account exists but was never verified; the viewmodel
    /// uses that code to take the user to the code screen instead of an error.
    /// </summary>
    public Task<SignInResponse> LoginAsync(string email, string password,
        CancellationToken ct = default)
        => PostAsync<SignInResponse>("/api/v1/auth/login", new LoginRequest(email, password), ct);

    public Task ForgotPasswordAsync(string email, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "/api/v1/auth/forgot-password", new EmailRequest(email), ct);

    public Task ResetPasswordAsync(string email, string code, string newPassword,
        CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "/api/v1/auth/reset-password",
            new ResetPasswordRequest(email, code, newPassword), ct);

    /// <summary>401 <c>invalid_credentials</c> when the password given is wrong; the account is left
    /// untouched.</summary>
    public Task DeleteAccountAsync(string password, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "/api/v1/me/delete-account", new DeleteAccountRequest(password), ct);

    /// <summary>
    /// Submits the Apple "Provider API key" (App Store Connect .p8).
    /// 400 <c>invalid_api_key</c> when it fails the three live checks (JWT signature, key list, app
    /// owned by the key's team); 502 <c>apple_unreachable</c> when Apple could not be reached, in
    /// which case nothing was saved.
    /// </summary>
    public Task<ApiKeyResponse> SubmitApiKeyAsync(SubmitApiKeyRequest r, CancellationToken ct = default)
        => PostAsync<ApiKeyResponse>("/api/v1/me/api-key", r, ct);

    /// <summary>Stores the repository access token (encrypted on the server).</summary>
    public Task SetGitTokenAsync(string token, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, "/api/v1/me/git-credential", new SubmitGitCredentialRequest(token), ct);

    /// <summary>
    /// No body at all is sent, not an empty JSON object.
    /// </summary>
    public Task<SubscribeResponse> SubscribeAsync(CancellationToken ct = default)
        => PostAsync<SubscribeResponse>("/api/v1/me/subscribe", null, ct);

    /// <summary>404 when the account has never subscribed: a brand-new account is not an error,
    /// just a signal to Subscribe.</summary>
    public Task<SubscriptionDto> GetSubscriptionAsync(CancellationToken ct = default)
        => GetAsync<SubscriptionDto>("/api/v1/me/subscription", ct);

    public Task<AllowanceDto> GetAllowanceAsync(CancellationToken ct = default)
        => GetAsync<AllowanceDto>("/api/v1/me/allowance", ct);

    /// <summary>
    /// What a build to <paramref name="repoUrl"/> would cost and whether it would be accepted right
    /// now: 402 <c>no_credit</c> when the next build on that repo would need a credit and the account
    /// has none (the start screen offers the store). No build is recorded.
    /// </summary>
    public Task<PreflightDto> PreflightAsync(string repoUrl, BuildDestination destination, CancellationToken ct = default)
        => GetAsync<PreflightDto>(
            $"/api/v1/me/builds/preflight?repoUrl={Uri.EscapeDataString(repoUrl)}&destination={destination}", ct);

    /// <summary>
    /// This account's build history, newest first. Shows only the account's own builds: another
    /// account's build reads as not found rather than as empty.
    /// </summary>
    public Task<Page<UsageItemDto>> GetUsageAsync(int skip = 0, int take = 25, CancellationToken ct = default)
        => GetAsync<Page<UsageItemDto>>($"/api/v1/me/usage?skip={skip}&take={take}", ct);

    /// <summary>
    /// Switches the subscription now: an upgrade takes effect immediately (charged prorated), a
    /// downgrade is scheduled for the end of the current period. 409 <c>plan_change_too_soon</c>
    /// when the previous change was less than an hour ago.
    /// </summary>
    public Task<PlanChangeResult> ChangePlanAsync(string? planKey, CancellationToken ct = default)
        => PostAsync<PlanChangeResult>("/api/v1/me/plan", new ChangePlanRequest(planKey), ct);

    /// <summary>
    /// Opens Stripe's customer portal, where cards and invoices are managed. 409 when the account
    /// does not pay through Stripe (no customer); the client reads that as "Manage subscription in
    /// the App Store and Google Play".
    /// </summary>
    public Task<PortalSessionResult> ManagePaymentMethodsAsync(CancellationToken ct = default)
        => PostAsync<PortalSessionResult>("/api/v1/me/billing/payment-methods", null, ct);

    /// <summary>The Xcode versions the server builds with. Identifiers to echo back, never to compose.</summary>
    public Task<IReadOnlyList<XcodeVersionDto>> GetXcodeVersionsAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<XcodeVersionDto>>("/api/v1/me/xcode-versions", ct);

    /// <summary>
    /// The plan list and the credit packs from one request: they are sold together and the service
    /// validates an echoed pack against the very same set it offers, so they are fetched together.
    /// </summary>
    public Task<CatalogDto> GetCatalogAsync(CancellationToken ct = default)
        => GetAsync<CatalogDto>("/api/v1/me/catalog", ct);

    public Task<IReadOnlyList<CreditPackDto>> GetCreditPacksAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<CreditPackDto>>("/api/v1/me/credit-packs", ct);

    /// <summary>409 <c>no_subscription</c> until the account has subscribed at least once.</summary>
    public Task<CreditCheckoutResponse> StartCreditCheckoutAsync(string packId,
        CancellationToken ct = default)
        => PostAsync<CreditCheckoutResponse>("/api/v1/me/credits/checkout",
            new CreditCheckoutRequest(packId), ct);

    /// <summary>
    /// Starts a build. 402 <c>no_credit</c> when the account has no credit left for it.
    /// </summary>
    public Task<BuildDto> StartBuildAsync(BuildRequest r, CancellationToken ct = default)
        => PostAsync<BuildDto>("/api/v1/builds", r, ct);

    /// <summary>
    /// 404 (not 403) when the build belongs to another account: the service never confirms that
    /// another account's job id exists.
    /// </summary>
    public Task<BuildDto> GetBuildAsync(Guid id, CancellationToken ct = default)
        => GetAsync<BuildDto>($"/api/v1/me/builds/{id}", ct);

    public Task<Page<BuildDto>> ListBuildsAsync(int skip = 0, int take = 25, CancellationToken ct = default)
        => GetAsync<Page<BuildDto>>($"/api/v1/me/builds?skip={skip}&take={take}", ct);

    /// <summary>A queued build is cancelled for free; a running or finished one is not.</summary>
    public Task CancelBuildAsync(Guid id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"/api/v1/builds/{id}/cancel", null, ct);

    /// <summary>
    /// 410 <c>artifact_expired</c> once the retention window passes, and also for a build that
    /// never finished (this account's). 409 while the build is still running.
    /// </summary>
    public Task<ArtifactDownloadDto> GetDownloadAsync(Guid id, CancellationToken ct = default)
        => GetAsync<ArtifactDownloadDto>($"/api/v1/builds/{id}/download", ct);

    public Task ConfirmDownloadAsync(Guid id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"/api/v1/builds/{id}/download-confirmed", null, ct);

    /// <summary>
    /// Tells the service the client could not receive the artifact, so the credit is handed back:
    /// otherwise a user with no network but a released download would be charged for a file they
    /// never got.
    /// </summary>
    public Task ReportDeliveryFailedAsync(Guid id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"/api/v1/builds/{id}/delivery-failed", null, ct);

    /// <summary>Whether the service can reach the repository at <paramref name="repoUrl"/>.</summary>
    public Task<GitAccessDto> GetGitAccessAsync(string repoUrl, CancellationToken ct = default)
        => GetAsync<GitAccessDto>("/api/v1/me/git-access?repoUrl=" + Uri.EscapeDataString(repoUrl), ct);

    // ----- devices --------------------------------------------------------

    /// <summary>The caller's devices, latest connection first. 401 when unauthenticated.</summary>
    public Task<IReadOnlyList<DeviceDto>> GetDevicesAsync(CancellationToken ct = default)
        => GetAsync<IReadOnlyList<DeviceDto>>("/api/v1/me/devices", ct);

    /// <summary>
    /// Registers a phone (or updates it if its udid is already known), keyed by udid: the same
    /// iPhone is one device however many times it connects.
    /// </summary>
    public Task<DeviceDto> RegisterDeviceAsync(RegisterDeviceRequest r, CancellationToken ct = default)
        => PostAsync<DeviceDto>("/api/v1/me/devices", r, ct);

    // ----- automatic distribution -----------------------------------------

    /// <summary>
    /// The account's app in App Store Connect and its beta state. 409 <c>asc_not_configured</c>
    /// when the Apple key is not set up; 400 <c>not_on_apple</c> when this bundle id is not one of
    /// the account's Apple apps; 502 <c>apple_unreachable</c> when Apple cannot be reached.
    /// <paramref name="appId"/> lets the app pick between several apps on one bundle id.
    /// </summary>
    public Task<AscOverviewDto> GetAscOverviewAsync(string? bundleId, string? appId = null, CancellationToken ct = default)
        => GetAsync<AscOverviewDto>($"/api/v1/me/asc/overview?bundleId={Uri.EscapeDataString(bundleId ?? "")}&appId={Uri.EscapeDataString(appId ?? "")}", ct);

    /// <summary>
    /// Answers an Ad-Hoc build's export-compliance question (the apps distributed here use no
    /// encryption) so the build can join the group. 400 <c>not_on_apple</c> when the build is not
    /// one of the account's Apple apps.
    /// </summary>
    public Task AnswerEncryptionAsync(string buildId, EncryptionAnswerRequest r, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"/api/v1/me/asc/builds/{Uri.EscapeDataString(buildId)}/encryption", r, ct);

    public Task SetBuildGroupAsync(string groupId, string buildId, bool add, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"/api/v1/me/asc/groups/{Uri.EscapeDataString(groupId)}/builds",
            new GroupBuildRequest(buildId, add), ct);

    /// <summary>Starts Beta App Review for the build.</summary>
    public Task SubmitBetaReviewAsync(string buildId, CancellationToken ct = default)
        => SendAsync(HttpMethod.Post, $"/api/v1/me/asc/builds/{Uri.EscapeDataString(buildId)}/beta-review",
            null, ct);

    /// <summary>
    /// Every one of the caller's builds, newest first, across as many pages as needed (capped at
    /// <paramref name="max"/> so a prolific account cannot pull an unbounded amount into memory).
    /// </summary>
    public async Task<IReadOnlyList<BuildDto>> ListAllBuildsAsync(int max = 500,
        CancellationToken ct = default)
    {
        // Pages hold at most 100. With max 500 and a Total of 230, this asks for take=100 three
        // times, gets 100, 100 and 30, and stops at 230. A max of zero or less returns an empty
        // list without a request.
        var all = new List<BuildDto>();
        while (all.Count < max)
        {
            var page = await ListBuildsAsync(skip: all.Count, take: Math.Min(100, max - all.Count), ct: ct);
            all.AddRange(page.Items);
            // An empty page ends the loop even when Total says more remain, so a shrinking list
            // cannot keep it spinning. Paging is by offset, so a change between requests can
            // repeat or skip an item.
            if (page.Items.Count == 0 || all.Count >= page.Total) break;
        }
        return all;
    }

    private async Task<T> GetAsync<T>(string path, CancellationToken ct)
    {
        using var res = await _http.GetAsync(path, ct);
        return await ReadAsync<T>(res, ct);
    }

    private async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct)
    {
        // A null body sends no content; any other body is serialized with the shared Web options.
        using var res = body is null
            ? await _http.PostAsync(path, content: null, ct)
            : await _http.PostAsJsonAsync(path, body, Json, ct);
        return await ReadAsync<T>(res, ct);
    }

    /// <summary>For endpoints that return nothing (cancel, confirm): non-2xx is still an error.</summary>
    private async Task SendAsync(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        // A null mediaType gives the default application/json content type.
        if (body is not null) req.Content = JsonContent.Create(body, mediaType: null, Json);

        using var res = await _http.SendAsync(req, ct);
        // On success the body is never read, so anything the endpoint returns is dropped.
        if (!res.IsSuccessStatusCode) throw await ToExceptionAsync(res, ct);
    }

    /// <summary>
    /// Shared by GetAsync and PostAsync; SendAsync checks the status itself because it reads no
    /// body.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        // The status is checked first so an error body is never parsed as T.
        if (!res.IsSuccessStatusCode) throw await ToExceptionAsync(res, ct);

        try
        {
            // A body that is the JSON literal null comes back as null despite the non-null T.
            return (await res.Content.ReadFromJsonAsync<T>(Json, ct))!;
        }
        // A JSON body that does not match the model is a version mismatch or a misbehaving proxy,
        // not an HTTP failure: rephrase it rather than leaking "could not decode" into the UI.
        catch (JsonException)
        {
            // Status is the 2xx the server sent; only the code marks the reply as unreadable.
            throw new VelroriaApiException((int)res.StatusCode, "bad_response",
                "The Velroria server sent a reply this version of the app cannot read. The server may need to be updated.");
        }
    }

    private static async Task<VelroriaApiException> ToExceptionAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // An error body is usually JSON, but a reverse proxy answering for a dead backend returns
        // HTML: guard so the real status survives rather than being replaced by a parse failure.
        var body = await res.Content.ReadAsStringAsync(ct);
        // An empty body, HTML, or JSON with a null or empty code all fall through to the generic
        // error below.
        try
        {
            var err = JsonSerializer.Deserialize<ErrorResponse>(body, Json);
            if (err is { Code.Length: > 0 })
                return new VelroriaApiException((int)res.StatusCode, err.Code, err.Message);
        }
        catch (JsonException) { }

        // The fallback code is built from the status: a 502 from a proxy becomes "http_502".
        return new VelroriaApiException((int)res.StatusCode, $"http_{(int)res.StatusCode}",
            $"The Velroria server returned HTTP {(int)res.StatusCode}.");
    }

    /// <summary>
    /// Web defaults mean camelCase names on write, case-insensitive reads, and numbers accepted as
    /// strings. The instance is shared by every call and is locked once first used, so it cannot be
    /// changed afterwards.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

/// <summary>A refusal from the Velroria server: the HTTP status and its <c>ErrorResponse.Code</c>.</summary>
public sealed class VelroriaApiException(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    /// <summary>
    /// Callers branch on this. For replies that carried no code, it is "http_" plus the status.
    /// </summary>
    public string Code { get; } = code;

    /// <summary>The account has to pay before it can build.</summary>
    public bool IsPaymentRequired => Code == ErrorCodes.PaymentRequired;

    /// <summary>The build minutes have run out; usage credit would start it.</summary>
    public bool IsInsufficientUsage => Code is ErrorCodes.InsufficientUsage or ErrorCodes.AllowanceExhausted;
}
