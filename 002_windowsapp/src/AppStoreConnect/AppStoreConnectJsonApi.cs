/*
 * Defines the attribute shapes for CI products, workflows, build runs, build actions, artifacts,
 * beta groups and beta testers, plus one shared serializer setting. Every property is nullable and
 * init-only, so any field may be absent and an object is fixed once built. When serialized with
 * AppStoreConnectJson.Options, C# property names become camelCase JSON keys and null properties
 * are left out. Workflow attributes nest a list of actions and a branch start condition, whose
 * source in turn holds a list of branch patterns.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velroria.AppStoreConnect;

internal static class AppStoreConnectJson
{
    /// <summary>
    /// Shared serializer settings. CamelCase maps IsRequiredToPass to "isRequiredToPass", and
    /// WhenWritingNull drops unset properties, so CiBranchPattern { Pattern = "main" } with
    /// IsPrefix left null writes only {"pattern":"main"}. On reading, these settings add no null
    /// filtering, so absent keys simply stay null.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

public sealed class CiProductAttributes
{
    public string? Name { get; init; }
    public System.DateTimeOffset? CreatedDate { get; init; }
    public string? ProductType { get; init; }
}

public sealed class CiWorkflowActionRequest
{
    public string? Name { get; init; }
    public string? ActionType { get; init; }
    public string? Scheme { get; init; }
    public string? Platform { get; init; }
    public bool? IsRequiredToPass { get; init; }
}

public sealed class CiBranchPattern
{
    public string? Pattern { get; init; }
    public bool? IsPrefix { get; init; }
}

public sealed class CiBranchStartConditionSource
{
    public bool? IsAllMatch { get; init; }
    public List<CiBranchPattern>? Patterns { get; init; }
}

public sealed class CiBranchStartCondition
{
    public CiBranchStartConditionSource? Source { get; init; }
    public bool? AutoCancel { get; init; }
}

public sealed class CiWorkflowAttributes
{
    public string? Name { get; init; }
    public string? Description { get; init; }
    public bool? IsEnabled { get; init; }
    public bool? IsLockedForEditing { get; init; }
    public bool? Clean { get; init; }
    public string? ContainerFilePath { get; init; }
    public List<CiWorkflowActionRequest>? Actions { get; init; }
    /// <summary>
    /// Nesting path for branch triggers: this condition, then its Source, then Source.Patterns,
    /// each pattern pairing a Pattern string with an IsPrefix flag.
    /// </summary>
    public CiBranchStartCondition? BranchStartCondition { get; init; }
}

public sealed class CiBuildRunAttributes
{
    public int? Number { get; init; }
    public System.DateTimeOffset? CreatedDate { get; init; }
    public System.DateTimeOffset? StartedDate { get; init; }
    public System.DateTimeOffset? FinishedDate { get; init; }
    public bool? IsPullRequestBuild { get; init; }
    public string? ExecutionProgress { get; init; }
    public string? CompletionStatus { get; init; }
    public string? StartReason { get; init; }
    public bool? Clean { get; init; }
}

public sealed class CiBuildActionAttributes
{
    public string? Name { get; init; }
    public string? ActionType { get; init; }
    public System.DateTimeOffset? StartedDate { get; init; }
    public System.DateTimeOffset? FinishedDate { get; init; }
    public string? ExecutionProgress { get; init; }
    public string? CompletionStatus { get; init; }
    public bool? IsRequiredToPass { get; init; }
}

public sealed class CiArtifactAttributes
{
    public string? FileType { get; init; }
    public string? FileName { get; init; }
    public long? FileSize { get; init; }
    public string? DownloadUrl { get; init; }
}

public sealed class BetaGroupAttributes
{
    public string? Name { get; init; }
    public bool? IsInternalGroup { get; init; }
    public bool? PublicLinkEnabled { get; init; }
    public int? PublicLinkLimit { get; init; }
    public bool? PublicLinkLimitEnabled { get; init; }
    public bool? FeedbackEnabled { get; init; }
    public bool? HasAccessToAllBuilds { get; init; }
    public string? PublicLink { get; init; }
    public string? PublicLinkId { get; init; }
    public System.DateTimeOffset? CreatedDate { get; init; }
}

public sealed class BetaTesterAttributes
{
    public string? Email { get; init; }
    public string? FirstName { get; init; }
    public string? LastName { get; init; }
}
