/*
 * Immutable value record for one build, covering version data, upload and review states,
 * encryption flags and the ids of its groups.
 */
namespace Velroria.Contracts;

/// <summary>
/// Record equality compares GroupIds by list reference, not by its contents.
/// </summary>
public sealed record AscBuildDto(
    string Id,
    string Version,
    string? TrainVersion,
    DateTimeOffset? UploadedDate,
    string? ProcessingState,
    bool? UsesNonExemptEncryption,
    bool Expired,
    string? InternalState,
    string? ExternalState,
    string? BetaReviewState,
    DateTimeOffset? BetaSubmittedDate,
    IReadOnlyList<string> GroupIds,
    bool HasEncryptionDeclaration);
