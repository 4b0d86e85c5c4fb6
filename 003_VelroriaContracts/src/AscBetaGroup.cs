/*
 * Immutable value record for a group: id, name, internal flag, all-builds access flag and an
 * optional public link.
 */
namespace Velroria.Contracts;

public sealed record AscBetaGroupDto(string Id, string Name, bool IsInternal, bool HasAccessToAllBuilds, string? PublicLink);
