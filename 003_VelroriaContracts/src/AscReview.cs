/*
 * Immutable value record for one review submission: id, platform, state, an optional submit date
 * and its version strings.
 */
namespace Velroria.Contracts;

public sealed record AscReviewSubmissionDto(
    string Id,
    string Platform,
    string State,
    DateTimeOffset? SubmittedDate,
    IReadOnlyList<string> Versions);
