using System.Text.Json;

namespace Velroria.Client;

/// <summary>
/// The licences of what Velroria ships, for the licences page. The list (<c>licenses.json</c>
/// beside this file) is built into this assembly.
/// </summary>
public static class OpenSourceLicenses
{
    private const string Resource = "Velroria.Client.licenses.json";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The groups read from <paramref name="path"/>, or from the list built into this assembly when
    /// it is null. Empty when the list is not there.
    /// </summary>
    public static IReadOnlyList<LicenseGroup> Load(string? path)
    {
        using Stream? stream = path is null
            ? typeof(OpenSourceLicenses).Assembly.GetManifestResourceStream(Resource)
            : File.Exists(path) ? File.OpenRead(path) : null;
        return stream is null ? [] : JsonSerializer.Deserialize<List<LicenseGroup>>(stream, Options) ?? [];
    }
}
