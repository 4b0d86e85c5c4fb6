namespace Velroria.Client;

/// The developer-mode state together with the one rule that decides what the
/// answer means: Needed and Version travel beside the answer so the caller
/// never re-derives the gate from the version, and so an unset answer means
/// "unknown" rather than off.
public sealed record DeveloperModeStatus(bool Needed, bool? On, string Version);
