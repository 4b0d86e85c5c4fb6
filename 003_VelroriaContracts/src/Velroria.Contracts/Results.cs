namespace Velroria.Contracts;

public sealed record AscAppDto(string Id, string Name, string BundleId);
