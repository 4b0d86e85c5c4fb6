namespace Velroria.ProjectMetadata;

using System.Xml.Linq;

/// <summary>
/// Thrown when an <c>.xcodeproj</c> doesn't exist, its <c>project.pbxproj</c> can't be found or
/// parsed, or it lacks the anchors (<c>objects</c>, <c>rootObject</c>) the reader relies on.
/// </summary>
public sealed class XcodeProjectReaderException(string message) : Exception(message);

/// <summary>
/// Reads the stable metadata out of an Xcode project (<c>TodoApp/TodoApp.xcodeproj</c>) — each
/// buildable target's product type, <c>PRODUCT_BUNDLE_IDENTIFIER</c>, and pinned deployment target,
/// plus any shared schemes — so nothing else has to parse the project file by hand.
/// </summary>
/// <remarks>
/// The reader makes no use of Xcode's own tooling; it parses the project's on-disk formats directly.
/// <c>project.pbxproj</c> is the OpenStep plist format Xcode writes (see
/// <see cref="OpenStepPlist"/>); scheme files are plain XML.
/// </remarks>
public static class XcodeProjectReader
{
    // Buildsetting keys that pin a specific platform's deployment target, paired with the canonical
    // platform name each resolves to. Order is the priority used when multiple keys are set on the
    // same target. TARGETED_DEVICE_FAMILY is deliberately absent — it carries internal integer codes
    // that don't pin a minimum version, and surfacing them as "deployment target" would be misleading.
    private static readonly (string SettingKey, string Platform)[] DeploymentTargetKeys =
    [
        ("IPHONEOS_DEPLOYMENT_TARGET", "iOS"),
        ("MACOSX_DEPLOYMENT_TARGET", "macOS"),
        ("TVOS_DEPLOYMENT_TARGET", "tvOS"),
        ("WATCHOS_DEPLOYMENT_TARGET", "watchOS"),
        ("XROS_DEPLOYMENT_TARGET", "visionOS"),
    ];

    /// <summary>
    /// Maps SDKROOT values to the same platform names used in DeploymentTargetKeys, so an SDK can
    /// be matched to its key by platform. The lookup is ordinal and case-sensitive, and an unknown
    /// SDKROOT falls back to key-priority order.
    /// </summary>
    private static readonly Dictionary<string, string> SdkRootPlatforms = new(StringComparer.Ordinal)
    {
        ["iphoneos"] = "iOS",
        ["macosx"] = "macOS",
        ["appletvos"] = "tvOS",
        ["watchos"] = "watchOS",
        ["xros"] = "visionOS",
    };

    /// <summary>
    /// Only these isa types count as targets. Any other object the targets list references is
    /// skipped rather than reported.
    /// </summary>
    private static readonly HashSet<string> TargetIsaTypes = new(StringComparer.Ordinal)
    {
        "PBXNativeTarget",
        "PBXAggregateTarget",
        "PBXLegacyTarget",
    };

    /// <summary>
    /// Reads <paramref name="xcodeprojPath"/> — the <c>.xcodeproj</c> directory itself — returning
    /// its targets and shared schemes.
    /// </summary>
    public static XcodeProjectInfo ReadProject(string xcodeprojPath)
    {
        string pbxprojPath = Path.Combine(xcodeprojPath, "project.pbxproj");
        if (!File.Exists(pbxprojPath)) throw new XcodeProjectReaderException($"No project.pbxproj found at '{pbxprojPath}'.");

        // Targets are parsed before schemes are read, so a malformed pbxproj throws before any
        // scheme file is touched.
        string pbxprojContents = File.ReadAllText(pbxprojPath);
        IReadOnlyList<XcodeTarget> targets = ReadTargets(pbxprojContents);
        IReadOnlyList<XcodeScheme> schemes = ReadSchemes(xcodeprojPath);
        return new XcodeProjectInfo(targets, schemes);
    }

    /// <summary>
    /// Parses <paramref name="pbxprojContents"/> — the raw text of a <c>project.pbxproj</c> — into
    /// its targets. Content-only, so the parsing path is exercisable against an inline fixture with
    /// no Xcode installation or on-disk project required.
    /// </summary>
    public static IReadOnlyList<XcodeTarget> ReadTargets(string pbxprojContents)
    {
        // Each missing anchor throws instead of returning an empty list, so a damaged project is
        // never mistaken for one with no targets.
        PlistValue.Dict? root = OpenStepPlist.Parse(pbxprojContents).AsDict();
        if (root is null) throw new XcodeProjectReaderException("project.pbxproj did not parse to a dictionary at its root.");

        PlistValue.Dict? objects = root.Entries.GetValueOrDefault("objects")?.AsDict();
        if (objects is null) throw new XcodeProjectReaderException("project.pbxproj has no 'objects' dictionary.");

        string? rootObjectId = root.Entries.GetValueOrDefault("rootObject")?.AsString();
        if (rootObjectId is null) throw new XcodeProjectReaderException("project.pbxproj has no 'rootObject' entry.");

        PlistValue.Dict? rootObject = LookUp(objects, rootObjectId)
            ?? throw new XcodeProjectReaderException($"project.pbxproj's rootObject '{rootObjectId}' was not found in 'objects'.");

        // The .xcodeproj-level defaults, which a target's own buildConfigurationList may override.
        Dictionary<string, string> projectBuildSettings = ResolveDefaultConfigurationBuildSettings(objects, rootObject);

        // A missing or non-array targets entry yields no targets, not an error.
        IReadOnlyList<PlistValue> targetRefs = rootObject.Entries.GetValueOrDefault("targets")?.AsArray()?.Items ?? [];
        var targets = new List<XcodeTarget>();
        foreach (PlistValue targetRef in targetRefs)
        {
            // Dangling or non-string references are skipped silently, so the result can be shorter
            // than the targets list.
            if (targetRef.AsString() is not { } targetId) continue;
            if (LookUp(objects, targetId) is not { } targetDict) continue;

            // A native/aggregate/legacy target — the project-level dictionary's "targets" list can in
            // principle carry other isa types, so skip anything that isn't a target proper.
            string isa = targetDict.Entries.GetValueOrDefault("isa")?.AsString() ?? "";
            if (!TargetIsaTypes.Contains(isa)) continue;

            // Falls back to productName and then to the object ID, so every target gets a non-null
            // name even if it isn't readable.
            string name = targetDict.Entries.GetValueOrDefault("name")?.AsString()
                ?? targetDict.Entries.GetValueOrDefault("productName")?.AsString()
                ?? targetId;
            string? productType = targetDict.Entries.GetValueOrDefault("productType")?.AsString();

            Dictionary<string, string> targetsettings = ResolveDefaultConfigurationBuildSettings(objects, targetDict);
            // Only the default configuration at each level is merged, so values set only in other
            // configurations are not reflected.
            Dictionary<string, string> effectiveSettings = MergeBuildSettings(projectBuildSettings, targetsettings);

            string? bundleIdentifier = effectiveSettings.GetValueOrDefault("PRODUCT_BUNDLE_IDENTIFIER");
            (string? deploymentTargetPlatform, string? deploymentTarget) = FindDeploymentTarget(effectiveSettings);

            targets.Add(new XcodeTarget(name, productType, bundleIdentifier, deploymentTargetPlatform, deploymentTarget));
        }

        return targets;
    }

    /// <summary>
    /// Reads the shared schemes out of <c>&lt;project&gt;/xcshareddata/xcschemes/</c>. A project
    /// with no schemes (or no <c>xcshareddata</c> directory at all) yields an empty list.
    /// </summary>
    public static IReadOnlyList<XcodeScheme> ReadSchemes(string xcodeprojPath)
    {
        string schemesDir = Path.Combine(xcodeprojPath, "xcshareddata", "xcschemes");
        if (!Directory.Exists(schemesDir)) return [];

        var schemes = new List<XcodeScheme>();
        // The ordinal sort makes scheme order the same on every file system. Uppercase sorts
        // first, so 'B.xcscheme' comes before 'a.xcscheme'.
        foreach (string schemePath in Directory.EnumerateFiles(schemesDir, "*.xcscheme").OrderBy(f => f, StringComparer.Ordinal))
        {
            string schemeName = Path.GetFileNameWithoutExtension(schemePath);
            string xml = File.ReadAllText(schemePath);
            // XDocument.Parse throws on malformed XML and the exception is not wrapped, so one bad
            // scheme file fails the whole read.
            schemes.Add(XcSchemeParser.Parse(schemeName, xml));
        }

        return schemes;
    }

    /// <summary>
    /// Resolves <paramref name="ownerObject"/>'s <c>buildConfigurationList</c> to the build settings
    /// of its default build configuration. Falls back to the first configuration if the named
    /// default doesn't resolve.
    /// </summary>
    private static Dictionary<string, string> ResolveDefaultConfigurationBuildSettings(PlistValue.Dict objects, PlistValue.Dict ownerObject)
    {
        string? buildConfigurationListId = ownerObject.Entries.GetValueOrDefault("buildConfigurationList")?.AsString();
        if (buildConfigurationListId is null) return [];

        PlistValue.Dict? buildConfigurationList = LookUp(objects, buildConfigurationListId);
        if (buildConfigurationList is null) return [];

        IReadOnlyList<PlistValue> configurationRefs = buildConfigurationList.Entries.GetValueOrDefault("buildConfigurations")?.AsArray()?.Items ?? [];
        string? defaultConfigurationName = buildConfigurationList.Entries.GetValueOrDefault("defaultConfigurationName")?.AsString();

        PlistValue.Dict? defaultConfiguration = null;
        PlistValue.Dict? fallbackConfiguration = null;
        foreach (PlistValue configRef in configurationRefs)
        {
            if (configRef.AsString() is not { } configId) continue;
            if (LookUp(objects, configId) is not { } configDict) continue;

            // The first resolvable configuration becomes the fallback. A missing or unmatched
            // defaultConfigurationName still yields settings when any configuration exists.
            fallbackConfiguration ??= configDict;
            if (defaultConfigurationName is not null
                && configDict.Entries.GetValueOrDefault("name")?.AsString() == defaultConfigurationName)
            {
                defaultConfiguration = configDict;
                break;
            }
        }

        defaultConfiguration ??= fallbackConfiguration;
        var resolvedSettings = defaultConfiguration?.Entries.GetValueOrDefault("buildSettings")?.AsDict();
        if (resolvedSettings is null) return [];

        var buildSettings = new Dictionary<string, string>();
        foreach (KeyValuePair<string, PlistValue> entry in resolvedSettings.Entries)
        {
            // Entries whose value doesn't read as a string are dropped rather than flattened.
            if (entry.Value.AsString() is { } settingValue) buildSettings[entry.Key] = settingValue;
        }

        return buildSettings;
    }

    /// <summary>
    /// Overlays target-level overrides on top of the project-level defaults — the target's own
    /// settings win wherever both define the same key.
    /// </summary>
    private static Dictionary<string, string> MergeBuildSettings(
        Dictionary<string, string> projectDefaults,
        Dictionary<string, string> targetOverrides)
    {
        // Copying the defaults leaves projectBuildSettings untouched, which matters because the
        // same dictionary is reused for every target.
        var merged = new Dictionary<string, string>(projectDefaults);
        foreach ((string key, string value) in targetOverrides) merged[key] = value;
        return merged;
    }

    /// <summary>
    /// Picks the deployment-target platform/version pair out of the resolved build settings: prefer
    /// the key keyed to <c>SDKROOT</c> (the target's own declared SDK) when present, falling back to
    /// the first <see cref="DeploymentTargetKeys"/> entry that's set.
    /// </summary>
    private static (string? Platform, string? DeploymentTarget) FindDeploymentTarget(Dictionary<string, string> buildSettings)
    {
        // For example, SDKROOT=macosx with IPHONEOS_DEPLOYMENT_TARGET=17.0 and
        // MACOSX_DEPLOYMENT_TARGET=14.0 gives (macOS, 14.0). Without this step the iOS key would
        // win by array order.
        if (buildSettings.TryGetValue("SDKROOT", out string? sdkRoot) && SdkRootPlatforms.TryGetValue(sdkRoot, out string? sdkPlatform))
        {
            (string Key, string Platform) preferred = DeploymentTargetKeys.FirstOrDefault(k => k.Platform == sdkPlatform);
            // When nothing matches, FirstOrDefault gives a default tuple with a null Key.
            // TryGetValue would throw on that null, hence the check.
            if (preferred.Key is not null && buildSettings.TryGetValue(preferred.Key, out string? preferredVersion))
            {
                return (sdkPlatform, preferredVersion);
            }
        }

        // This covers an unknown SDKROOT, or a known one whose own key isn't set: the first key
        // present in priority order wins.
        foreach ((string key, string platform) in DeploymentTargetKeys)
        {
            if (buildSettings.TryGetValue(key, out string? deploymentTarget)) return (platform, deploymentTarget);
        }

        return (null, null);
    }

    /// <summary>
    /// Returns null both when the ID is absent and when it names a non-dictionary value, so callers
    /// treat the two alike.
    /// </summary>
    private static PlistValue.Dict? LookUp(PlistValue.Dict objects, string id) => objects.Entries.GetValueOrDefault(id)?.AsDict();
}

/// <summary>
/// Parses the <c>.xcscheme</c> XML Xcode writes under <c>xcshareddata/xcschemes/</c> — just the
/// targets each scheme builds. Deliberately doesn't model the scheme's Build / Run / Analyze /
/// Archive action shape.
/// </summary>
public static class XcSchemeParser
{
    /// <summary>
    /// Parses a scheme's XML into its target references. <paramref name="xml"/> is the raw text of
    /// an <c>.xcscheme</c> file.
    /// </summary>
    public static XcodeScheme Parse(string schemeName, string xml)
    {
        var document = XDocument.Parse(xml);
        var targetNames = new List<string>();
        foreach (XElement buildableReference in document.Descendants("BuildableReference"))
        {
            string? blueprintName = (string?)buildableReference.Attribute("BlueprintName");
            // Names are deduplicated in first-seen order, so a target referenced from several
            // scheme actions is listed once.
            if (!string.IsNullOrEmpty(blueprintName) && !targetNames.Contains(blueprintName)) targetNames.Add(blueprintName);
        }

        return new XcodeScheme(schemeName, targetNames);
    }
}
