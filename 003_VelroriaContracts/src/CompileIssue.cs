/*
 * Immutable diagnostic record whose file, position and severity may each be absent.
 */
namespace Velroria.Contracts;

public sealed record CompileIssue(string? File, int? Line, int? Column, string? Severity, string Message);
