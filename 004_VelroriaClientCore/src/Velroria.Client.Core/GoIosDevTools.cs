namespace Velroria.Client;

/// <summary>The developer tools through go-ios's <c>ios</c> program.</summary>
public sealed class GoIosDevTools(IProcessRunner runner, string? iosPath, string? a, string? b,
    Func<string, CancellationToken, Task<string>> productVersion) : IDeviceDevTools
{
    public Task<DevToolResult> LaunchAsync(string udid, string bundleId, bool killExisting,
        CancellationToken ct = default) =>
        throw new NotImplementedException("issue 5: GoIosDevTools");
}
