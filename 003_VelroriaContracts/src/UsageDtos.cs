/*
 * Immutable records reporting a usage window's build-minute allowance, whether a build may start,
 * and what each finished job was charged.
 */
using System.Text.Json.Serialization;

namespace Velroria.Contracts;

/// <summary>
/// CreditMinutes and CreditMinutesAdded are optional and default to zero when callers omit them.
/// </summary>
public sealed record AllowanceDto(
    DateTimeOffset WindowStart,
    DateTimeOffset WindowEnd,
    decimal WindowMinutesTotal,
    decimal WindowMinutesUsed, decimal WindowMinutesRemaining,
    decimal PaygCreditsDollars, decimal PaygSpentTodayDollars, decimal PaygDailyCapDollars,
    int FreeRebuildCredits,
    bool CanBuild, string Reason,
    decimal CreditMinutes = 0m, decimal CreditMinutesAdded = 0m);

/// <summary>
/// AverageMinutes may be null, while RemainingMinutes always carries a value.
/// </summary>
public sealed record PreflightDto(
    bool CanStart,
    string Code,
    string Reason,
    decimal? AverageMinutes,
    decimal RemainingMinutes);

public sealed record UsageItemDto(
    Guid JobId, DateTimeOffset FinishedAt, decimal BuildMinutes, ChargeTarget ChargedTo,
    decimal AmountCharged, bool IsFreeRebuild, InitiatedBy InitiatedBy, JobStatus Status);
