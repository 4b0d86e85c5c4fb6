using System.IO;
using System.Text.RegularExpressions;
using Velroria.ProjectMetadata;

namespace Velroria.Client;

/// <summary>What we figured out about a repo's Xcode project, with optional user overrides applied.</summary>
public sealed record DetectedProject(string ProjectPath, string Scheme, string? TeamId, IReadOnlyList<string> AllSchemes);

/// <summary>
/// Finds the repo's Xcode project/workspace and its built schemes. Read-only and fully
/// cross-platform — works on Linux/CI the same as on a Mac (no `xcodebuild`, no `git`).
/// User overrides (a chosen project folder, a chosen scheme) win over auto-detection.
/// </summary>
public static partial class ProjectDetector
{
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "Pods", "node_modules", "build", "DerivedData", "Carthage", ".build", "vendor"
    };

    [GeneratedRegex("DEVELOPMENT_TEAM\\s*=\\s*\"?([A-Z0-9]{10})\"?\\s*;")]
    private static partial Regex TeamRx();

    [GeneratedRegex("PRODUCT_BUNDLE_IDENTIFIER\\s*=\\s*\"?([^\";\\s]+)\"?\\s*;")]
    private static partial Regex BundleRx();

    /// <summary>
    /// The app's bundle identifier. Projects are taken shallowest first; the first one with a literal
    /// (non-`$(…)`, non-test) bundle id wins. Best-effort; null if nothing literal is found.
    /// </summary>
    public static string? BundleId(string repoRoot)
    {
        try
        {
            List<string> projects = new();
            List<string> ignoredWorkspaces = new();
            Scan(repoRoot, 0, projects, ignoredWorkspaces);

            // The app's project is conventionally the one at the shallowest depth. Order by depth and take the FIRST
            // project whose bundle id is literal.
            foreach (string project in projects.OrderBy(p => p.Count(c => c == Path.DirectorySeparatorChar)))
            {
                string pbx = File.ReadAllText(Path.Combine(project, "project.pbxproj"));
                // The app has the most bundle-id occurrences among literals, breaking ties toward the shortest id.
                // ASC only resolves the app by this exact bundle id, so picking the wrong one yields nothing.
                string? best = BundleRx().Matches(pbx)
                    .Select(m => m.Groups[1].Value)
                    .Where(v => !v.Contains("$(") && !v.EndsWith("Tests", StringComparison.OrdinalIgnoreCase)
                                && !v.EndsWith("UITests", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Length)
                    .FirstOrDefault()?.Key;
                if (best is not null)
                    return best;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unreadable repo root / project files — fall through and return null (no bundle id detected).
        }
        return null;
    }

    /// <summary>Detect scheme/project. Throws <see cref="ProjectDetectionException"/> when nothing usable is found.</summary>
    public static DetectedProject Detect(string repoRoot, string? preferredScheme = null, string? preferredProject = null)
    {
        List<string> projects = new();
        List<string> workspaces = new();
        Scan(repoRoot, 0, projects, workspaces);

        if (projects.Count == 0)
            throw new ProjectDetectionException(
                "No .xcodeproj was found in this repository (looked 4 folders deep). " +
                "Velroria builds native Xcode projects; Flutter/React Native need their iOS folder committed.");

        string chosenProject;
        if (preferredProject is not null)
        {
            string abs = Path.GetFullPath(Path.Combine(repoRoot, preferredProject));
            string? exact = projects.FirstOrDefault(p => Same(p, abs));
            // The recorded pick is often the workspace ("App.xcworkspace") whose sibling ".xcodeproj" we recorded instead.
            exact ??= workspaces.Select(SiblingProject)
                                .FirstOrDefault(p => p is not null && Same(Path.ChangeExtension(abs, ".xcodeproj"), p));
            chosenProject = exact ?? throw new ProjectDetectionException(
                $"'{preferredProject}' was not found as an Xcode project in the repo.");
        }
        else
        {
            // Prefer the shallowest project (the app, not a fixture/example project deeper in the tree).
            chosenProject = projects.OrderBy(p => p.Count(c => c == Path.DirectorySeparatorChar)).First();
        }

        // The build command should target the workspace when the project ships inside one (CocoaPods/SPM consumers).
        string buildTarget = workspaces.FirstOrDefault(w => Same(Path.GetDirectoryName(w), Path.GetDirectoryName(chosenProject)))
                             ?? chosenProject;

        // Schemes defined in the project; without any, the app targets, then all targets.
        XcodeProjectInfo project = XcodeProjectReader.ReadProject(chosenProject);
        List<string> appTargets = project.Targets
            .Where(t => t.ProductType == "com.apple.product-type.application").Select(t => t.Name).ToList();
        string projectName = Path.GetFileNameWithoutExtension(chosenProject);
        List<string> allSchemes = project.Schemes.Select(s => s.Name).ToList();
        if (allSchemes.Count == 0)
            allSchemes = appTargets.Count > 0 ? appTargets : project.Targets.Select(t => t.Name).ToList();
        if (allSchemes.Count == 0)
            throw new ProjectDetectionException("This project has nothing to build: no app target was found in its Xcode project.");

        string scheme;
        if (preferredScheme is not null)
        {
            string? exact = allSchemes.FirstOrDefault(n => n.Equals(preferredScheme, StringComparison.OrdinalIgnoreCase));
            scheme = exact ?? throw new ProjectDetectionException(
                $"Scheme '{preferredScheme}' not found. Available: {string.Join(", ", allSchemes)}.");
        }
        else
        {
            // A scheme named after the project ("Tracks") wins; else one that builds an app target; else the first.
            scheme = allSchemes.FirstOrDefault(n => n.Equals(projectName, StringComparison.OrdinalIgnoreCase))
                     ?? project.Schemes.FirstOrDefault(s => s.TargetNames.Any(appTargets.Contains))?.Name
                     ?? allSchemes.FirstOrDefault(appTargets.Contains)
                     ?? allSchemes[0];
        }

        var teamMatch = TeamRx().Match(File.ReadAllText(Path.Combine(chosenProject, "project.pbxproj")));
        string? team = teamMatch.Success ? teamMatch.Groups[1].Value : null;

        string relative = Path.GetRelativePath(repoRoot, buildTarget).Replace('\\', '/');
        return new DetectedProject(relative, scheme, team, allSchemes);
    }

    private static void Scan(string dir, int depth, List<string> projects, List<string> workspaces)
    {
        if (depth > 3)
            return;
        IEnumerable<string> subDirs;
        try
        {
            subDirs = Directory.EnumerateDirectories(dir);
        }
        catch
        {
            return;
        }
        foreach (string sub in subDirs)
        {
            string name = Path.GetFileName(sub);
            if (name.EndsWith(".xcodeproj", StringComparison.OrdinalIgnoreCase)) { projects.Add(sub); continue; }
            if (name.EndsWith(".xcworkspace", StringComparison.OrdinalIgnoreCase)) { workspaces.Add(sub); continue; }
            if (SkipDirs.Contains(name) || name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                continue;
            Scan(sub, depth + 1, projects, workspaces);
        }
    }

    private static string? SiblingProject(string workspace)
    {
        string project = Path.ChangeExtension(workspace, ".xcodeproj");
        return Directory.Exists(project) ? project : null;
    }

    private static bool Same(string? a, string? b) =>
        string.Equals(Path.GetFullPath(a!).TrimEnd('\\', '/'), Path.GetFullPath(b!).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>No buildable Xcode project or scheme was found, or the one asked for is not there.</summary>
public sealed class ProjectDetectionException(string message) : Exception(message);
