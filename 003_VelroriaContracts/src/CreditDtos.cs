/*
 * Records carrying a credit pack id out and a checkout URL back.
 */
namespace Velroria.Contracts;

public sealed record CreditCheckoutRequest(string PackId);
public sealed record CreditCheckoutResponse(string CheckoutUrl);
