/*
 * Immutable build request: repository URL, branch and scheme are required; other fields are
 * optional, defaulting to a device destination and human initiator.
 */
namespace Velroria.Contracts;

public sealed record BuildRequest(
    string RepoUrl,
    string Branch,
    string Scheme,
    string? Configuration = null,
    string? ProjectPath = null,
    string? TeamId = null,
    string? Commit = null,
    BuildDestination Destination = BuildDestination.Device,
    InitiatedBy InitiatedBy = InitiatedBy.Human,
    string? MinXcodeVersion = null,
    bool RequiresAppleSilicon = false,
    string? XcodeVersion = null);
