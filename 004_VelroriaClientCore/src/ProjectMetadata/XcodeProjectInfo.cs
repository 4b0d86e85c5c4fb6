namespace Velroria.ProjectMetadata;

/// <summary>
/// A buildable target declared in an Xcode project — an app extension, the watch app, etc.
/// </summary>
/// <param name="ProductType">
/// The target's product type identifier, e.g.
/// <c>com.apple.product-type.application</c> or
/// <c>com.apple.product-type.app-extension</c>.
/// </param>
/// <param name="BundleIdentifier">
/// The target's <c>PRODUCT_BUNDLE_IDENTIFIER</c> after build-setting overrides are applied, or
/// <c>null</c> when the target's product type is one that carries no bundle identifier — such as
/// a standalone framework or a package library target.
/// </param>
/// <param name="DeploymentTargetPlatform">
/// The canonical platform name for this target's deployment target, e.g. <c>iOS</c>, <c>macOS</c>,
/// <c>tvOS</c>, <c>watchOS</c> or <c>visionOS</c>. <c>null</c> when no deployment target could be
/// determined.
/// </param>
/// <param name="DeploymentTarget">
/// The target's pinned minimum OS version, e.g. <c>26.4</c>. <c>null</c> when no deployment target
/// could be determined.
/// </param>
public sealed record XcodeTarget(
    string Name,
    string? ProductType,
    string? BundleIdentifier,
    string? DeploymentTargetPlatform,
    string? DeploymentTarget);

/// <summary>
/// A shared Xcode scheme in an Xcode project.
/// </summary>
/// <param name="TargetNames">
/// The names of the targets (by reference) that this scheme builds, in document order.
/// </param>
public sealed record XcodeScheme(
    string Name,
    IReadOnlyList<string> TargetNames);

/// <summary>
/// Parsed metadata from an <c>.xcodeproj</c> — its targets (with pinned deployment targets) and
/// any shared schemes.
/// </summary>
public sealed record XcodeProjectInfo(
    IReadOnlyList<XcodeTarget> Targets,
    IReadOnlyList<XcodeScheme> Schemes);
