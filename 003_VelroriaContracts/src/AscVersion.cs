/*
 * Immutable value record for one version: id, version string, platform, state, and an optional
 * creation date and release type.
 */
namespace Velroria.Contracts;

public sealed record AscVersionDto(
    string Id,
    string VersionString,
    string Platform,
    string State,
    DateTimeOffset? CreatedDate,
    string? ReleaseType);
