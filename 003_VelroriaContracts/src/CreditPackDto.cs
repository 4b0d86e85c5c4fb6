/*
 * Immutable credit pack priced in dollars; build minutes default to zero.
 */
namespace Velroria.Contracts;

public sealed record CreditPackDto(
    string PackId,
    string Label,
    decimal Dollars,
    decimal BuildMinutes = 0);
