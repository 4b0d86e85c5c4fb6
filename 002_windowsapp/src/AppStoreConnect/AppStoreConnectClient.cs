/*
 * Wraps App Store Connect REST endpoints for Xcode Cloud and TestFlight as typed async calls. Each
 * public method builds a path with escaped ids. Create, update and link methods also build a
 * JSON:API request body from resource types, ids and relationship references. All of them go
 * through SendAsync, which attaches a bearer token from the token provider, retries some failures
 * and returns the raw response body. GetAsync and the create/update methods then deserialize that
 * body with the shared AppStoreConnectJson options. A non-success response becomes an
 * AppStoreConnectApiException built from the body's errors array.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Velroria.AppStoreConnect;

public sealed class AppStoreConnectClient : IDisposable
{
    /// <summary>
    /// Used when the caller passes no base URL. Relative paths such as "/v1/ciProducts" are
    /// appended to whichever base URL is in effect.
    /// </summary>
    private const string DefaultBaseUrl = "https://api.appstoreconnect.apple.com";
    /// <summary>
    /// Counts every request sent, including the first. 401 refreshes and transient retries share
    /// this budget, so one call makes at most three retries in total.
    /// </summary>
    private const int MaxAttempts = 4;

    private readonly string _baseUrl;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so Dispose leaves a
    /// caller-supplied client for the caller to manage.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly AppStoreConnectTokenProvider _tokenProvider;

    public AppStoreConnectClient(ICredentialStore credentialStore, HttpClient? httpClient = null, string baseUrl = DefaultBaseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        // Each client gets its own token provider, and therefore its own token cache, over the
        // given credential store.
        _tokenProvider = new AppStoreConnectTokenProvider(credentialStore);
        _http = httpClient ?? new HttpClient();
        _ownsHttpClient = httpClient is null;
    }

    public void Dispose()
    {
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }

    // ---------------------------------------------------------------
    // Xcode Cloud (ciProducts / ciWorkflows / ciBuildRuns / ...)
    // ---------------------------------------------------------------

    public Task<JsonApiListResponse<CiProductAttributes>> ListProductsAsync(CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<CiProductAttributes>>("/v1/ciProducts", ct);

    /// <summary>
    /// Uri.EscapeDataString keeps an id containing characters such as "/" or "?" inside one path
    /// segment instead of changing the route or adding a query.
    /// </summary>
    public Task<JsonApiSingleResponse<CiProductAttributes>> GetProductAsync(
        string id, CancellationToken ct = default)
        => GetAsync<JsonApiSingleResponse<CiProductAttributes>>(
            "/v1/ciProducts/" + Uri.EscapeDataString(id), ct);

    /// <summary>
    /// The response body is read inside SendAsync and then discarded, so success is signalled only
    /// by the task completing without an exception.
    /// </summary>
    public Task DeleteProductAsync(string id, CancellationToken ct = default)
        => SendAsync(HttpMethod.Delete, "/v1/ciProducts/" + Uri.EscapeDataString(id), body: null, ct);

    public Task<JsonApiListResponse<CiWorkflowAttributes>> ListWorkflowsForProductAsync(
        string productId, CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<CiWorkflowAttributes>>(
            "/v1/ciProducts/" + Uri.EscapeDataString(productId) + "/workflows", ct);

    public Task<JsonApiSingleResponse<CiWorkflowAttributes>> GetWorkflowAsync(
        string id, CancellationToken ct = default)
        => GetAsync<JsonApiSingleResponse<CiWorkflowAttributes>>(
            "/v1/ciWorkflows/" + Uri.EscapeDataString(id), ct);

    /// <summary>
    /// The four ids become relationship objects of the form {"data":{"type":...,"id":...}}, keyed
    /// by relationship name, next to the supplied attributes.
    /// </summary>
    public async Task<JsonApiSingleResponse<CiWorkflowAttributes>> CreateWorkflowAsync(
        CiWorkflowAttributes attributes, string productId, string repositoryId,
        string xcodeVersionId, string macOsVersionId, CancellationToken ct = default)
    {
        var envelope = new JsonApiRequestEnvelope<CiWorkflowAttributes>
        {
            Data = new JsonApiRequestData<CiWorkflowAttributes>
            {
                Type = "ciWorkflows",
                Attributes = attributes,
                Relationships = new Dictionary<string, object?>
                {
                    ["product"] = SingleRelationship("ciProducts", productId),
                    ["repository"] = SingleRelationship("scmRepositories", repositoryId),
                    ["xcodeVersion"] = SingleRelationship("ciXcodeVersions", xcodeVersionId),
                    ["macOsVersion"] = SingleRelationship("ciMacOsVersions", macOsVersionId),
                },
            },
        };

        var json = await SendAsync(HttpMethod.Post, "/v1/ciWorkflows", envelope, ct).ConfigureAwait(false);
        return Deserialize<JsonApiSingleResponse<CiWorkflowAttributes>>(json);
    }

    /// <summary>
    /// The envelope carries type, id and attributes but sets no relationships, so the workflow's
    /// product, repository and version links are not part of this request.
    /// </summary>
    public async Task<JsonApiSingleResponse<CiWorkflowAttributes>> UpdateWorkflowAsync(
        string id, CiWorkflowAttributes attributes, CancellationToken ct = default)
    {
        var envelope = new JsonApiRequestEnvelope<CiWorkflowAttributes>
        {
            Data = new JsonApiRequestData<CiWorkflowAttributes>
            {
                Type = "ciWorkflows",
                Id = id,
                Attributes = attributes,
            },
        };

        var json = await SendAsync(HttpMethod.Patch, "/v1/ciWorkflows/" + Uri.EscapeDataString(id), envelope, ct)
            .ConfigureAwait(false);
        return Deserialize<JsonApiSingleResponse<CiWorkflowAttributes>>(json);
    }

    public async Task<JsonApiSingleResponse<CiBuildRunAttributes>> CreateBuildRunAsync(
        string workflowId, string? sourceBranchOrTagId = null, bool? clean = null, CancellationToken ct = default)
    {
        var relationships = new Dictionary<string, object?>
        {
            ["workflow"] = SingleRelationship("ciWorkflows", workflowId),
        };
        // The sourceBranchOrTag relationship is added only when an id is given; otherwise that key
        // is absent from the dictionary rather than present with a null value.
        if (sourceBranchOrTagId is not null)
        {
            relationships["sourceBranchOrTag"] = SingleRelationship("scmGitReferences", sourceBranchOrTagId);
        }

        var envelope = new JsonApiRequestEnvelope<CiBuildRunAttributes>
        {
            Data = new JsonApiRequestData<CiBuildRunAttributes>
            {
                Type = "ciBuildRuns",
                Attributes = new CiBuildRunAttributes { Clean = clean },
                Relationships = relationships,
            },
        };

        var json = await SendAsync(HttpMethod.Post, "/v1/ciBuildRuns", envelope, ct).ConfigureAwait(false);
        return Deserialize<JsonApiSingleResponse<CiBuildRunAttributes>>(json);
    }

    public Task<JsonApiSingleResponse<CiBuildRunAttributes>> GetBuildRunAsync(
        string id, CancellationToken ct = default)
        => GetAsync<JsonApiSingleResponse<CiBuildRunAttributes>>(
            "/v1/ciBuildRuns/" + Uri.EscapeDataString(id), ct);

    public Task<JsonApiListResponse<CiBuildRunAttributes>> ListBuildRunsForWorkflowAsync(
        string workflowId, CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<CiBuildRunAttributes>>(
            "/v1/ciWorkflows/" + Uri.EscapeDataString(workflowId) + "/buildRuns", ct);

    public Task<JsonApiListResponse<CiBuildActionAttributes>> ListBuildActionsAsync(
        string buildRunId, CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<CiBuildActionAttributes>>(
            "/v1/ciBuildRuns/" + Uri.EscapeDataString(buildRunId) + "/actions", ct);

    public Task<JsonApiSingleResponse<CiBuildActionAttributes>> GetBuildActionAsync(
        string id, CancellationToken ct = default)
        => GetAsync<JsonApiSingleResponse<CiBuildActionAttributes>>(
            "/v1/ciBuildActions/" + Uri.EscapeDataString(id), ct);

    public Task<JsonApiListResponse<CiArtifactAttributes>> ListArtifactsAsync(
        string buildActionId, CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<CiArtifactAttributes>>(
            "/v1/ciBuildActions/" + Uri.EscapeDataString(buildActionId) + "/artifacts", ct);

    public Task<JsonApiSingleResponse<CiArtifactAttributes>> GetArtifactAsync(
        string id, CancellationToken ct = default)
        => GetAsync<JsonApiSingleResponse<CiArtifactAttributes>>(
            "/v1/ciArtifacts/" + Uri.EscapeDataString(id), ct);

    // ---------------------------------------------------------------
    // TestFlight (betaGroups / betaTesters)
    // ---------------------------------------------------------------

    public Task<JsonApiListResponse<BetaGroupAttributes>> ListBetaGroupsAsync(CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<BetaGroupAttributes>>("/v1/betaGroups", ct);

    public Task<JsonApiSingleResponse<BetaGroupAttributes>> GetBetaGroupAsync(
        string id, CancellationToken ct = default)
        => GetAsync<JsonApiSingleResponse<BetaGroupAttributes>>(
            "/v1/betaGroups/" + Uri.EscapeDataString(id), ct);

    public async Task<JsonApiSingleResponse<BetaGroupAttributes>> CreateBetaGroupAsync(
        BetaGroupAttributes attributes, string appId, CancellationToken ct = default)
    {
        var envelope = new JsonApiRequestEnvelope<BetaGroupAttributes>
        {
            Data = new JsonApiRequestData<BetaGroupAttributes>
            {
                Type = "betaGroups",
                Attributes = attributes,
                Relationships = new Dictionary<string, object?>
                {
                    ["app"] = SingleRelationship("apps", appId),
                },
            },
        };

        var json = await SendAsync(HttpMethod.Post, "/v1/betaGroups", envelope, ct).ConfigureAwait(false);
        return Deserialize<JsonApiSingleResponse<BetaGroupAttributes>>(json);
    }

    /// <summary>
    /// Posts a linkage array to the betaTesters relationship endpoint of the group. An empty tester
    /// list still sends a request, with an empty data array.
    /// </summary>
    public Task AddTestersToBetaGroupAsync(
        string betaGroupId, IReadOnlyList<string> testerIds, CancellationToken ct = default)
        => PostRelationshipLinkageAsync(
            "/v1/betaGroups/" + Uri.EscapeDataString(betaGroupId) + "/relationships/betaTesters",
            "betaTesters", testerIds, ct);

    public Task<JsonApiListResponse<BetaTesterAttributes>> ListBetaTestersAsync(CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<BetaTesterAttributes>>("/v1/betaTesters", ct);

    public Task<JsonApiSingleResponse<BetaTesterAttributes>> GetBetaTesterAsync(
        string id, CancellationToken ct = default)
        => GetAsync<JsonApiSingleResponse<BetaTesterAttributes>>(
            "/v1/betaTesters/" + Uri.EscapeDataString(id), ct);

    public async Task<JsonApiSingleResponse<BetaTesterAttributes>> CreateBetaTesterAsync(
        BetaTesterAttributes attributes, CancellationToken ct = default)
    {
        var envelope = new JsonApiRequestEnvelope<BetaTesterAttributes>
        {
            Data = new JsonApiRequestData<BetaTesterAttributes>
            {
                Type = "betaTesters",
                Attributes = attributes,
            },
        };

        var json = await SendAsync(HttpMethod.Post, "/v1/betaTesters", envelope, ct).ConfigureAwait(false);
        return Deserialize<JsonApiSingleResponse<BetaTesterAttributes>>(json);
    }

    public Task AddBetaGroupsToBetaTesterAsync(
        string testerId, IReadOnlyList<string> betaGroupIds, CancellationToken ct = default)
        => PostRelationshipLinkageAsync(
            "/v1/betaTesters/" + Uri.EscapeDataString(testerId) + "/relationships/betaGroups",
            "betaGroups", betaGroupIds, ct);

    /// <summary>
    /// Accepts either a relative path or an absolute URL such as a previous page's Links.Next.
    /// SendAsync uses a value starting with "http" unchanged instead of prefixing the base URL.
    /// </summary>
    public Task<JsonApiListResponse<TAttributes>> GetPageAsync<TAttributes>(
        string pageUrl, CancellationToken ct = default)
        => GetAsync<JsonApiListResponse<TAttributes>>(pageUrl, ct);

    // ---------------------------------------------------------------
    // Internals
    // ---------------------------------------------------------------

    private static object SingleRelationship(string type, string id)
        => new
        {
            data = new { type, id },
        };

    private Task PostRelationshipLinkageAsync(
        string path, string type, IReadOnlyList<string> ids, CancellationToken ct)
    {
        // Builds one {type, id} item per id, all with the same type. For example, ids ["a","b"]
        // with type "betaGroups" produce
        // {"data":[{"type":"betaGroups","id":"a"},{"type":"betaGroups","id":"b"}]}.
        var data = ids.Select(id => new { type, id }).ToArray();
        return SendAsync(HttpMethod.Post, path, new { data }, ct);
    }

    private async Task<T> GetAsync<T>(string pathOrUrl, CancellationToken ct)
    {
        // A null body means SendAsync attaches no request content to the GET.
        var json = await SendAsync(HttpMethod.Get, pathOrUrl, body: null, ct).ConfigureAwait(false);
        return Deserialize<T>(json);
    }

    /// <summary>
    /// Status 0 in the thrown exception marks a failure that came from the body rather than from an
    /// HTTP status. The exception is thrown when deserialization yields null, for example for a
    /// body that is the JSON literal null.
    /// </summary>
    private static T Deserialize<T>(string json)
        => JsonSerializer.Deserialize<T>(json, AppStoreConnectJson.Options)
           ?? throw new AppStoreConnectApiException(0, Array.Empty<AppStoreConnectApiError>(),
               "App Store Connect returned an empty or unparseable response body.");

    /// <summary>
    /// Sends an authenticated request, retrying transient failures (HTTP 429 and 5xx) with
    /// exponential backoff or the server's Retry-After delay, and retrying with a fresh token on a
    /// 401, up to <see cref="MaxAttempts"/> attempts in total. Returns the raw response body. Throws
    /// <see cref="AppStoreConnectApiException"/> on a non-success response.
    /// </summary>
    private async Task<string> SendAsync(
        HttpMethod method, string pathOrUrl, object? body, CancellationToken ct)
    {
        var url = pathOrUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? pathOrUrl
            : _baseUrl + pathOrUrl;

        // Attempt numbering starts at 1 and is compared with MaxAttempts before each retry.
        var attempt = 1;
        // Without a Retry-After delta, the waits before the three possible retries are 1, 2 and 4
        // seconds, because the value doubles after each transient wait.
        var backoff = TimeSpan.FromSeconds(1);

        while (true)
        {
            // The token is fetched on every pass, so the retry after a 401 picks up the freshly
            // generated token, while successful passes reuse the cached one.
            var token = _tokenProvider.GetToken();

            // A new request message is built on each attempt because HttpClient refuses to send
            // the same HttpRequestMessage twice. The using declarations dispose the request and
            // response at the end of each loop pass.
            using var request = new HttpRequestMessage(method, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null)
            {
                // The body is serialized again for every attempt, since each new request needs its
                // own content.
                var json = JsonSerializer.Serialize(body, AppStoreConnectJson.Options);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // The body is read before the status is checked so that error responses can be parsed
            // for their errors array.
            var responseBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return responseBody;
            }

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                // Clearing the cache forces the next GetToken call to sign a new JWT. This retry
                // happens immediately, with no delay, and uses up one attempt.
                _tokenProvider.InvalidateCache();
                if (attempt < MaxAttempts)
                {
                    attempt++;
                    continue;
                }

                // alwaysPrependFallback keeps the credential guidance in front of any
                // server-provided details, giving a message of the form "guidance (server
                // detail)".
                throw BuildException(response, responseBody,
                    "App Store Connect rejected the API token as expired or invalid, even after generating a fresh one. "
                    + "Check that the stored Issuer ID, Key ID, and private key are correct and that the key hasn't been revoked.",
                    alwaysPrependFallback: true);
            }

            // 429 and every status from 500 upward count as transient. Other 4xx responses fail
            // without a retry.
            var isTransient = response.StatusCode == System.Net.HttpStatusCode.TooManyRequests
                              || (int)response.StatusCode >= 500;
            if (isTransient && attempt < MaxAttempts)
            {
                // Only the delta form of Retry-After is used; a header given as a date has no
                // Delta and falls back to the backoff. The wait honours the cancellation token,
                // and the backoff doubles even when the server's delay was used.
                var delay = response.Headers.RetryAfter?.Delta ?? backoff;
                await Task.Delay(delay, ct).ConfigureAwait(false);
                backoff *= 2;
                attempt++;
                continue;
            }

            // Reached for non-transient failures, and for a transient failure on the fourth
            // attempt.
            throw BuildException(response, responseBody,
                $"App Store Connect API request failed with status {(int)response.StatusCode}.");
        }
    }

    private static AppStoreConnectApiException BuildException(
        HttpResponseMessage response, string body, string fallbackMessage, bool alwaysPrependFallback = false)
    {
        var errors = TryParseErrors(body);
        // Each error contributes its detail, else its title, else its code, else "Unknown error",
        // joined with "; ". Two errors with details "A" and "B" give "A; B". The fallback message
        // is used only when no errors were parsed.
        var message = errors.Count > 0
            ? string.Join("; ", errors.Select(e => e.Detail ?? e.Title ?? e.Code ?? "Unknown error"))
            : fallbackMessage;

        if (alwaysPrependFallback && errors.Count > 0)
        {
            message = $"{fallbackMessage} ({message})";
        }

        return new AppStoreConnectApiException((int)response.StatusCode, errors, message);
    }

    /// <summary>
    /// Returns an empty list for a blank body, a body that is not JSON, a body without an errors
    /// member, or one where errors is not an array.
    /// </summary>
    private static IReadOnlyList<AppStoreConnectApiError> TryParseErrors(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return Array.Empty<AppStoreConnectApiError>();
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("errors", out var errorsElement)
                || errorsElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<AppStoreConnectApiError>();
            }

            var result = new List<AppStoreConnectApiError>();
            foreach (var item in errorsElement.EnumerateArray())
            {
                // A field missing from an error item becomes null, so a partially filled error
                // still appears in the list.
                result.Add(new AppStoreConnectApiError(
                    item.TryGetProperty("code", out var code) ? code.GetString() : null,
                    item.TryGetProperty("title", out var title) ? title.GetString() : null,
                    item.TryGetProperty("detail", out var detail) ? detail.GetString() : null,
                    item.TryGetProperty("status", out var status) ? status.GetString() : null));
            }

            return result;
        }
        catch (JsonException)
        {
            return Array.Empty<AppStoreConnectApiError>();
        }
    }
}
