namespace Velroria.Client;

/// <summary>The developer tools through go-ios's <c>ios</c> program.</summary>
/// <param name="iosPath">The <c>ios</c> program; null finds it on PATH (npm installs it there).</param>
/// <param name="workingDirectory">Where go-ios runs; null is the app's own.</param>
/// <param name="usbmuxdAddress">go-ios's <c>USBMUXD_SOCKET_ADDRESS</c> (e.g. <c>tcp://127.0.0.1:27015</c>);
/// null leaves go-ios on its default, which is the one <see cref="UsbMuxClient"/> uses too.</param>
public sealed class GoIosDevTools(IProcessRunner runner, string? iosPath, string? workingDirectory, string? usbmuxdAddress,
    Func<string, CancellationToken, Task<string>> productVersion) : IDeviceDevTools
{
    public async Task<DevToolResult> LaunchAsync(string udid, string bundleId, bool killExisting,
        CancellationToken ct = default)
    {
        List<string> args = ["launch", bundleId, "--udid=" + udid];
        if (killExisting) args.Add("--kill-existing");
        // The variable is set only when an address was given; otherwise go-ios keeps its default.
        var env = usbmuxdAddress is null ? null : new Dictionary<string, string> { ["USBMUXD_SOCKET_ADDRESS"] = usbmuxdAddress };

        var run = await runner.RunAsync(iosPath ?? "ios", args, workingDirectory, env, ct: ct);
        if (run.Ok) return new DevToolResult(true, $"Started {bundleId}.");
        // stderr comes first, then stdout, each trimmed. The result is empty when both are.
        var output = (run.StdErr.Trim() + "\n" + run.StdOut.Trim()).Trim();
        // On iOS 16 and later a disk image that will not mount means Developer Mode is off: say that.
        if (output.Contains("Developer Disk Image", StringComparison.OrdinalIgnoreCase)
            && DeveloperModeRule.Applies(await productVersion(udid, ct)))
            return new DevToolResult(false, DeviceTools.Explain("developer mode"));
        // With no output at all, the exit code is the only detail shown.
        return new DevToolResult(false, output.Length > 0 ? output : $"go-ios could not start {bundleId} (exit {run.ExitCode}).");
    }
}
