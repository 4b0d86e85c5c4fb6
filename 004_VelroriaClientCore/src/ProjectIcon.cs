using System.IO;
using System.Text.Json;

namespace Velroria.Client;

/// <summary>
/// Finds a project's artwork: the largest icon in an <c>.appiconset</c> that a UI can show.
/// </summary>
public static class ProjectIcon
{
    private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "Pods", "Carthage", "build", "DerivedData", "node_modules", ".build", "SourcePackages",
    };

    // Deeper than the repository detector's 3 levels — Examples/<App>/Assets.xcassets/... is the norm.
    private const int MaxDepth = 9;

    /// <summary>Path of the largest exported image in the project's app icon, or null when it has none.</summary>
    public static string? Find(string projectFolder)
    {
        try
        {
            if (!Directory.Exists(projectFolder))
                return null;
            string? best = null;
            int bestScore = -1;
            foreach (string iconSet in AppIconSets(projectFolder, 0))
            {
                string? image;
                try
                {
                    image = LargestImage(iconSet);
                }
                catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException)
                {
                    continue; // one odd appiconset must not hide the rest of the project's icon
                }
                if (image is null)
                    continue;
                // The conventional AppIcon.appiconset wins over SceneIcon.appiconset and friends — it is the app's
                // own icon. File size breaks ties within a set.
                int score = (Path.GetFileName(iconSet).Equals(
                    "AppIcon.appiconset", StringComparison.OrdinalIgnoreCase) ? 1_000_000 : 0)
                    + (int)Math.Min(new FileInfo(image).Length, 900_000);
                // A 900_000 cap on file size keeps it below the 1_000_000 name bonus, so any
                // AppIcon image outranks every other set. For example, a 50 KB AppIcon image
                // scores 1_050_000 and beats a 900 KB SceneIcon image at 900_000. The cap also
                // keeps the int cast in range.
                if (score > bestScore)
                    (best, bestScore) = (image, score);
            }
            return best;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The picked folder vanished or is unreadable — no icon, not an error.
            return null;
        }
    }

    private static IEnumerable<string> AppIconSets(string folder, int depth)
    {
        // The root is depth 0, so folders down to depth 9 are scanned.
        if (depth > MaxDepth)
            yield break;
        IEnumerable<string> subFolders;
        try
        {
            // ToList enumerates the whole folder inside the try, so access errors are caught here.
            // The yield loop below cannot sit inside a try with a catch.
            subFolders = Directory.EnumerateDirectories(folder).ToList();
        }
        // Unreadable folder — end this branch of the walk.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }
        foreach (string sub in subFolders)
        {
            string name = Path.GetFileName(sub);
            if (name.EndsWith(".appiconset", StringComparison.OrdinalIgnoreCase))
            {
                // An icon set is returned without being descended into.
                yield return sub;
            }
            else if (!Skipped.Contains(name))
            {
                foreach (string found in AppIconSets(sub, depth + 1))
                    yield return found;
            }
        }
    }

    private static string? LargestImage(string iconSet)
    {
        string manifest = Path.Combine(iconSet, "Contents.json");
        if (!File.Exists(manifest))
            return null;
        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifest));
        if (!document.RootElement.TryGetProperty("images", out JsonElement images)
            || images.ValueKind != JsonValueKind.Array)
            return null;

        string? best = null;
        // Starting at -1 lets even an entry that scores 0 be picked.
        double bestPixels = -1;
        foreach (JsonElement image in images.EnumerateArray())
        {
            // An entry with no filename is a slot Xcode has not filled in — there is nothing to show for it.
            if (!image.TryGetProperty("filename", out JsonElement file) || file.GetString() is not { Length: > 0 } name)
                continue;
            string path = Path.Combine(iconSet, name);
            // Only existing PNG files count.
            if (!File.Exists(path) || !name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                continue;
            double pixels = Pixels(image);
            if (pixels > bestPixels)
                (best, bestPixels) = (path, pixels);
        }
        return best;
    }

    /// <summary>
    /// Returns the edge in pixels. For example, size "60x60" at scale "3x" gives 60 × 3 = 180. A
    /// missing or unparsable size gives 0, and a missing scale counts as 1.
    /// </summary>
    private static double Pixels(JsonElement image)
    {
        double edge = 0;
        if (image.TryGetProperty("size", out JsonElement size) && size.GetString() is { } text
            && text.Split('x')[0] is { } edgeText && double.TryParse(edgeText,
                System.Globalization.CultureInfo.InvariantCulture, out double parsed))
            edge = parsed;
        double scale = 1;
        if (image.TryGetProperty("scale", out JsonElement factor) && factor.GetString() is { } factorText
            && double.TryParse(factorText.TrimEnd('x'),
                System.Globalization.CultureInfo.InvariantCulture, out double s))
            scale = s;
        return edge * scale;
    }
}
