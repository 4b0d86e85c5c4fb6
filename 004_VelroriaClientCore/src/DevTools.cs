using System.Net.Http;
using System.Net.Http.Json;
using Velroria.Contracts;

namespace Velroria.Client;

/// <summary>Outcome of a dev tools command.</summary>
public sealed record DevToolResult(bool Ok, string Message);

/// <summary>What a screenshot came back as. <see cref="Png"/> defaults to null.</summary>
public sealed record ScreenshotResult(bool Ok, string Message, byte[]? Png = null);

/// <summary>One accessibility element with its type, label and frame.</summary>
public sealed record AccessibilityIssue(string Type, string Label, double X, double Y, double Width, double Height);

/// <summary>An accessibility audit result with the issues found.</summary>
public sealed record AccessibilityResult(bool Ok, string Message, IReadOnlyList<AccessibilityIssue> Issues);

/// <summary>The developer tooling that works on an installed app.</summary>
public interface IDeviceDevTools
{
    /// <summary>Starts the app; <paramref name="killExisting"/> restarts it when it is already running.</summary>
    Task<DevToolResult> LaunchAsync(string udid, string bundleId, bool killExisting, CancellationToken ct = default);
}
