namespace Velroria.Client;

/// One project known to this installation.
public sealed record ProjectEntry(
    Guid Id, string Name, string LocalPath, string? RemoteUrl, string? Scheme, DateTimeOffset AddedAt,
    DateTimeOffset? HistoryClearedAt = null, DateTimeOffset? ArchiveHistoryClearedAt = null,
    string? AscAppId = null);
