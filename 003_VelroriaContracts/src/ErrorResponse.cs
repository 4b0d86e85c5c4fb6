/*
 * Immutable error payload pairing a code with a readable message.
 */
namespace Velroria.Contracts;

public sealed record ErrorResponse(string Code, string Message);
