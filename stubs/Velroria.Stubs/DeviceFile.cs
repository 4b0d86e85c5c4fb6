// Stand-in, not the product: the iOS Devices "plugged in" to this PC, for the usbmuxd and go-ios
// stand-ins. A JSON file (edit it while the stand-ins run) and, beside it, installed.json: the apps
// each device holds.
using System.Text.Json;

namespace Velroria.Stubs;

/// <summary>One device: <c>Trusted</c> is the device's answer to "Trust This Computer?".</summary>
public sealed record StubDevice(string Udid, string Name, string IosVersion = "17.5", bool DeveloperMode = true,
    bool Trusted = true);

public sealed class DeviceFile(string path)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private static readonly object Gate = new();

    /// <summary><c>VELRORIA_STUB_DEVICES</c>, else devices.json in the user's local app data.</summary>
    public static string DefaultPath => Environment.GetEnvironmentVariable("VELRORIA_STUB_DEVICES") ?? System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "velroria-stubs", "devices.json");

    public string Path { get; } = System.IO.Path.GetFullPath(path);
    private string InstalledPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path)!, "installed.json");

    /// <summary>The devices as the file says now; a missing file gets one trusted iPhone.</summary>
    public IReadOnlyList<StubDevice> Devices()
    {
        lock (Gate)
        {
            if (!File.Exists(Path))
                Write([new StubDevice("00008110-000A1B2C3D4E801E", "Stand-in iPhone")]);
            return JsonSerializer.Deserialize<StubDevice[]>(File.ReadAllText(Path), Json) ?? [];
        }
    }

    public void Write(IEnumerable<StubDevice> devices)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(devices, Json));
        }
    }

    public IReadOnlyCollection<string> Installed(string udid) => Apps().GetValueOrDefault(udid) ?? [];

    public void Install(string udid, string bundleId)
    {
        lock (Gate)
        {
            var apps = Apps();
            apps[udid] = [.. (apps.GetValueOrDefault(udid) ?? []).Append(bundleId).Distinct()];
            File.WriteAllText(InstalledPath, JsonSerializer.Serialize(apps, Json));
        }
    }

    private Dictionary<string, string[]> Apps()
    {
        lock (Gate)
            return File.Exists(InstalledPath)
                ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(InstalledPath), Json)!
                : [];
    }
}
