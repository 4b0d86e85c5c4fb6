// Stand-in, not the product: go-ios's `ios` program for the devices of the DeviceFile, run as
// `Velroria.Stubs ios <command> ...` (stubs/ios wraps that). Only `launch` is here, the one command
// GoIosDevTools runs: it starts an app that is installed on the device and fails otherwise.
namespace Velroria.Stubs;

public static class IosStandIn
{
    /// <summary>Runs one command as the program would; returns its exit code.</summary>
    public static int Run(string[] args, TextWriter stdout, TextWriter stderr, DeviceFile? devices = null)
    {
        devices ??= new DeviceFile(DeviceFile.DefaultPath);
        var udid = args.FirstOrDefault(a => a.StartsWith("--udid="))?["--udid=".Length..];
        var words = args.Where(a => !a.StartsWith("--")).ToArray();
        if (words is not ["launch", var bundleId])
        {
            stderr.WriteLine("usage: ios launch <bundleID> [--kill-existing] [--udid=<udid>]");
            return 1;
        }

        // Without --udid go-ios takes the first device.
        var device = devices.Devices().FirstOrDefault(d => udid is null || d.Udid.Equals(udid, StringComparison.OrdinalIgnoreCase));
        if (device is null)
        {
            stderr.WriteLine($"device not found: {udid}");
            return 1;
        }
        // From iOS 16 the developer services come from a disk image that mounts only in Developer Mode.
        if (int.Parse(device.IosVersion.Split('.')[0]) >= 16 && !device.DeveloperMode)
        {
            stderr.WriteLine("Unable to mount personalized Developer Disk Images on " + device.Name);
            return 1;
        }
        if (!devices.Installed(device.Udid).Contains(bundleId))
        {
            stderr.WriteLine($"{bundleId} is not installed on {device.Name}");
            return 1;
        }
        stdout.WriteLine($"Process launched: {bundleId} pid {Random.Shared.Next(300, 9000)}");
        return 0;
    }
}
