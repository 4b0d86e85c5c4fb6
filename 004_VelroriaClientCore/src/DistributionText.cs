using System.Text.Json;
using Velroria.Contracts;

namespace Velroria.Client;

/// Which service a finished build went to, and the words used for it. Kept in
/// one place so the account screen, the result panel and the library agree.
public static class DistributionText
{
    /// <summary>
    /// Every finished build goes to the Store destination. Distribution only picks where inside App
    /// Store Connect and the words for it.
    /// </summary>
    public const BuildDestination Destination = BuildDestination.Store;

    /// <summary>
    /// Any value other than TestFlight, including members added later, is worded as App Store
    /// Connect.
    /// </summary>
    public static string Name(Distribution d) => d switch
    {
        Distribution.TestFlight => "TestFlight",
        _ => "App Store Connect",
    };

    public static string Explain(Distribution d) => d switch
    {
        Distribution.TestFlight =>
            "Archives the project and uploads it to App Store Connect. Once Apple has " +
            "processed it, which usually takes a few minutes, the build is ready to " +
            "test in TestFlight.",
        _ =>
            "Archives the project and uploads it to App Store Connect. Once Apple has " +
            "processed it, the build can be chosen for a version of your app and " +
            "submitted for App Review.",
    };

    /// What kind of thing was sent: the two are different destinations inside
    /// App Store Connect and should not be called by the same name.
    public static string Uploaded(Distribution d) => d switch
    {
        Distribution.TestFlight => "Uploaded to TestFlight",
        _ => "Uploaded to App Store Connect",
    };

    /// What happens next, in the words the destination uses.
    public static string NextStep(Distribution d) => d switch
    {
        Distribution.TestFlight =>
            "Apple is processing this build. When it has finished, it appears under " +
            "TestFlight in App Store Connect, where you can add it to a test group.",
        _ =>
            "Apple is processing this build. When it has finished, choose it on a " +
            "version of your app in App Store Connect, then submit that version for " +
            "review.",
    };
}

/// Remembers, per job, which service a finished build was sent to.
///
/// Beside the job rather than in it: a job describes what was asked of the server
/// and its wire format stays the same, so the service a build was sent to lives in
/// its own small file.
public sealed class DistributionLog
{
    private readonly string _directory;

    public DistributionLog(string directory) => _directory = directory;

    /// <summary>
    /// One file holds the entries for every job in this directory.
    /// </summary>
    private string PathOf => Path.Combine(_directory, "distribution.json");

    private Dictionary<string, Distribution> Read()
    {
        try
        {
            // A missing file and a file containing JSON null both read as an empty map.
            return File.Exists(PathOf)
                ? JsonSerializer.Deserialize<Dictionary<string, Distribution>>(
                    File.ReadAllText(PathOf)) ?? new()
                : new();
        }
        // A log that cannot be read is treated as empty rather than as an error:
        // a build always has an answer, the worst case is the wrong service name.
        catch (Exception e) when (e is JsonException or IOException) { return new(); }
    }

    /// <summary>
    /// The whole map is read and rewritten on every call, keyed by the Guid's default string form.
    /// </summary>
    public void Remember(Guid jobId, Distribution d)
    {
        var all = Read();
        all[jobId.ToString()] = d;
        // The directory is created only on the first write. Reads already treat a missing
        // directory as an empty log.
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathOf, JsonSerializer.Serialize(all));
    }

    /// <summary>
    /// An unknown job reads as App Store Connect. Use Knows to tell a remembered value from this
    /// default.
    /// </summary>
    public Distribution For(Guid jobId) =>
        Read().TryGetValue(jobId.ToString(), out var d) ? d : Distribution.AppStoreConnect;

    public bool Knows(Guid jobId) => Read().ContainsKey(jobId.ToString());
}

/// Where an archive goes inside App Store Connect. Stored by number in
/// distribution.json, so new members go at the end.
public enum Distribution { TestFlight, AppStoreConnect }
