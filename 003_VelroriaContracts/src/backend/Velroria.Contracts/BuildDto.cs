using System;
using System.Collections.Generic;

namespace Velroria.Contracts;

public sealed record BuildDto(
    Guid JobId,
    JobStatus Status,
    string RepoUrl,
    string Branch,
    string Scheme,
    string Configuration,
    BuildDestination Destination,
    InitiatedBy InitiatedBy,
    DateTimeOffset CreatedAt,
    DateTimeOffset? StartedAt,
    DateTimeOffset? FinishedAt,
    decimal? BuildMinutes,
    ChargeTarget ChargedTo,
    decimal AmountCharged,
    bool IsFreeRebuild,
    int? QueuePosition,
    string? ErrorStage,
    string? ErrorMessage,
    IReadOnlyList<CompileIssue> Issues,
    string? LogExcerpt,
    bool ArtifactAvailable,
    DateTimeOffset? ArtifactExpiresAt);
