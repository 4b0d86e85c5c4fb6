/*
 * Carries a download URL with its expiry time, plus an optional size and SHA-256 value.
 */
namespace Velroria.Contracts;

public sealed record ArtifactDownloadDto(
    string Url,
    DateTimeOffset ExpiresAt,
    long? SizeBytes,
    string? Sha256);
