namespace Velroria.Client;

/// <summary>Turns the vendor's raw build output into something a person can act on.</summary>
public static class FailureText
{
    // Git and the vendor get chatty even on success (objc Class warnings, truncation
    // notices). Showing that as "the error" made a true build failure look like noise.
    private static bool IsNoise(string line) =>
        line.TrimStart().StartsWith("objc[", StringComparison.Ordinal)
        || line.Contains("[log truncated", StringComparison.Ordinal)
        || line.Contains("must be removed or renamed", StringComparison.Ordinal)
        || line.Contains("spurious casting failures", StringComparison.Ordinal);

    /// <summary>
    /// CR is dropped, text is split on newlines and on " | ", and blank pieces are removed. For
    /// example, "a | b\r\nc" gives "a", "b" and "c".
    /// </summary>
    private static IEnumerable<string> Lines(string? text) =>
        (text ?? "").Replace("\r", "").Split('\n')
            .SelectMany(l => l.Split(" | "))
            .Select(l => l.Trim())
            .Where(l => l.Length > 0);

    /// <summary>
    /// Null or empty input gives an empty string.
    /// </summary>
    public static string Clean(string? text) => string.Join("\n", Lines(text).Where(l => !IsNoise(l)));

    // Prefers the last real "fatal:"/"error:" line; otherwise the first meaningful line of the message.
    public static string Headline(string? message, string? log)
    {
        // Message lines come before log lines, so the last fatal/error line found is taken from
        // the log when it has one.
        var lines = Lines(message).Concat(Lines(log)).Where(l => !IsNoise(l)).ToList();
        // The fallback looks only at the message, not the log. When the message has no real line,
        // the fixed text is returned.
        return lines.LastOrDefault(l => l.StartsWith("fatal:", StringComparison.OrdinalIgnoreCase)
                                     || l.StartsWith("error:", StringComparison.OrdinalIgnoreCase))
               ?? Lines(message).FirstOrDefault(l => !IsNoise(l))
               ?? "No reason was reported.";
    }

    /// A short, actionable next step for the failures users actually hit, or null.
    public static string? Hint(string? message, string? log)
    {
        // A null message or log joins as empty text.
        var text = message + "\n" + log;
        bool Has(string s) => text.Contains(s, StringComparison.OrdinalIgnoreCase);

        // Checks are case-insensitive substring tests, and the first matching group wins, so their
        // order matters.
        if (Has("could not read Username") || Has("terminal prompts disabled")
            || Has("Authentication failed") || Has("Repository not found")
            || Has("Invalid username or token"))
            return "The build Mac could not read this repository. If it is private, connect GitHub under \"Repository Access\" on the Build tab (or add a read-only access token), then build again.";

        if (Has("No profiles for") || Has("provisioning profile"))
            return "Apple signing failed. Check that the App Store Connect API key has App Manager access and that the app's bundle identifier belongs to your team.";

        // "build number" and "previously uploaded" may each appear anywhere in the output.
        if (Has("bundle version must be higher") || Has("redundant binary upload")
            || Has("already been used") || (Has("build number") && Has("previously uploaded")))
            return "Apple already has a build with this build number. Raise the build number (CURRENT_PROJECT_VERSION) in Xcode, commit it, and archive again.";

        if (Has("No suitable application records") || Has("Could not find an app record")
            || (Has("app record") && Has("not found")))
            return "App Store Connect has no app with this bundle identifier yet. Create the app in App Store Connect (My Apps, then New App) using the same bundle identifier, then archive again.";

        if (Has("Missing Compliance") || Has("ITSAppUsesNonExemptEncryption"))
            return "Apple needs to know whether the app uses encryption. Add ITSAppUsesNonExemptEncryption to the app's Info.plist, or answer the export compliance question in App Store Connect.";

        return null;
    }
}
