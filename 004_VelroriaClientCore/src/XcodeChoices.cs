namespace Velroria.Client;

using Velroria.Contracts;

/// <summary>One entry of the Xcode box: the server's key to echo back, its words, and whether it can be picked now.</summary>
public sealed record XcodeChoice(string Key, string Text, bool Enabled);

/// <summary>The Xcode versions the server builds with, as the toolbar offers them.</summary>
public static class XcodeChoices
{
    /// <summary>In the server's order; a version no Mac has right now stays listed, greyed, with its note.</summary>
    public static IReadOnlyList<XcodeChoice> From(IReadOnlyList<XcodeVersionDto> versions) =>
        [.. versions.Select(v => new XcodeChoice(v.Key,
            string.IsNullOrWhiteSpace(v.Note) ? v.Label : $"{v.Label} ({v.Note})", v.Available))];

    /// <summary>
    /// The key a build will use: the current one while it can still be picked, else the server's
    /// first available one; null when none is (the server then uses its default).
    /// </summary>
    public static string? Pick(IReadOnlyList<XcodeChoice> choices, string? current) =>
        choices.FirstOrDefault(c => c.Enabled && c.Key == current)?.Key
        ?? choices.FirstOrDefault(c => c.Enabled)?.Key;
}
