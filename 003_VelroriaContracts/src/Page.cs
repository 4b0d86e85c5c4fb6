/*
 * Immutable page of items with a separate total and the skip/take values.
 */
namespace Velroria.Contracts;

public sealed record Page<T>(IReadOnlyList<T> Items, int Total, int Skip, int Take);
