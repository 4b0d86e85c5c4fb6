/*
 * Immutable records carrying an agent's machine details for registration, the registration reply
 * with id, token and intervals, heartbeat status exchanges and signing settings.
 */
namespace Velroria.Contracts;

public sealed record RegisterAgentRequest(
    string Hostname,
    string DisplayName,
    string XcodeVersion,
    string MacOsVersion,
    string Chip,
    bool IsAppleSilicon,
    int RamGb,
    int DiskFreeGb,
    string AgentVersion);

public sealed record RegisterAgentResponse(
    Guid AgentId,
    string Token,
    int HeartbeatSeconds,
    int PollSeconds);

public sealed record HeartbeatRequest(
    string Status,
    Guid? CurrentJobId,
    int DiskFreeGb);

/// <summary>
/// CancelJobId defaults to null, so a response can be built from ServerTime and Disabled alone.
/// </summary>
public sealed record HeartbeatResponse(
    DateTimeOffset ServerTime,
    bool Disabled,
    Guid? CancelJobId = null);

public sealed record SigningInfo(
    SigningMode Mode,
    string? KeyId,
    string? IssuerId,
    string? PrivateKeyP8);
