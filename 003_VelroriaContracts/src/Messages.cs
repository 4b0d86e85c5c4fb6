/*
 * Defines the records for a build job: the payload saying what to build and where the artifact
 * goes, and the success or failure report, plus stage names that decide whether a failure is
 * metered.
 */
namespace Velroria.Contracts;

public sealed record JobPayload(
    Guid JobId,
    Guid MemberId,
    string RepoUrl,
    string Branch,
    string Commit,
    string Scheme,
    string Configuration,
    string ProjectPath,
    string TeamId,
    BuildDestination Destination,
    SigningInfo Signing,
    string GitToken,
    string ArtifactPutUrl,
    string ArtifactKey,
    DateTimeOffset PutUrlExpiresAt);

public sealed record JobCompleteRequest(
    int ExitCode,
    double BuildSeconds,
    string Log,
    IReadOnlyList<CompileIssue> Issues,
    string ArtifactKey,
    long? ArtifactSizeBytes,
    string? ArtifactSha256);

/// <summary>
/// Stage is a plain string, so any value is accepted; IsMetered recognises only the FailureStages
/// constants.
/// </summary>
public sealed record JobFailedRequest(
    string Stage,
    string Error,
    int? ExitCode,
    double? BuildSeconds,
    string? Log,
    IReadOnlyList<CompileIssue>? Issues);

public static class FailureStages
{
    public const string Validation = "validation";
    public const string Fetch = "fetch";
    public const string Build = "build";
    public const string Sign = "sign";
    public const string Export = "export";
    public const string ArtifactUpload = "artifact-upload";
    public const string StoreUpload = "store-upload";

    /// <summary>
    /// Uses exact, case-sensitive comparison, so "Build" or an unknown stage gives false; of the
    /// seven stages, only build, sign and export give true.
    /// </summary>
    public static bool IsMetered(string stage) =>
        stage == Build || stage == Sign || stage == Export;
}
