namespace Velroria.Client;

/// <summary>
/// One licence entry shown in the app: the component, its version, its license, and a link to the
/// upstream source. <see cref="Text"/> carries the <em>full verbatim</em> license text (or the
/// upstream terms for redistributables) for the expander.
/// </summary>
public sealed record LicenseEntry(string Name, string Version, string License, string Url, string Text);

/// <summary>A section of the licences page, with an introduction and its entries.</summary>
public sealed record LicenseGroup(string Name, string Intro, IReadOnlyList<LicenseEntry> Items);
