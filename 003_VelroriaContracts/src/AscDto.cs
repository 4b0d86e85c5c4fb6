/*
 * Immutable records for an app overview and for request bodies. The overview pairs an optional
 * selected app with lists of apps, builds, groups, versions and submissions.
 */
namespace Velroria.Contracts;

public sealed record AscAppDto(string Id, string Name, string BundleId, string? PrimaryLocale);

/// <summary>
/// App is nullable, so an overview can carry the lists with no selected app.
/// </summary>
public sealed record AscOverviewDto(AscAppDto? App, IReadOnlyList<AscAppDto> Apps,
    IReadOnlyList<AscBuildDto> Builds, IReadOnlyList<AscBetaGroupDto> Groups,
    IReadOnlyList<AscVersionDto> Versions, IReadOnlyList<AscReviewSubmissionDto> Submissions);

/// <summary>
/// Only AppId and UsesNonExemptEncryption are required; the description defaults to null and every
/// other flag defaults to false.
/// </summary>
public sealed record EncryptionAnswerRequest(string AppId, bool UsesNonExemptEncryption,
    string? AppDescription = null, bool ContainsProprietaryCryptography = false,
    bool ContainsThirdPartyCryptography = false, bool AvailableOnFrenchStore = false);

public sealed record GroupBuildRequest(string BuildId, bool Add);
