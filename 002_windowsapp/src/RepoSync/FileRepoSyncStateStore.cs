using System.Text.Json;

namespace Velroria.RepoSync;

/// <summary>
/// Persists the sync state as JSON under the per-user local app-data folder so it survives
/// restarts without any admin privileges or registry access.
/// </summary>
/// <remarks>
/// A single JSON file is enough because the state is small and only ever written by this one
/// process. Reading and writing the whole file keeps the logic readable rather than introducing
/// a database for a handful of scalar fields.
/// </remarks>
public sealed class FileRepoSyncStateStore : IRepoSyncStateStore
{
    private readonly string _filePath;

    public FileRepoSyncStateStore(string? filePath = null)
    {
        // When no path is given, the state lives under the per-user LocalApplicationData folder,
        // in Velroria\repo-sync-state.json.
        _filePath = filePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Velroria",
            "repo-sync-state.json");
    }

    public RepoSyncState Load()
    {
        // A missing file means nothing has been saved yet, so Load returns the empty state instead
        // of throwing.
        if (!File.Exists(_filePath))
        {
            return RepoSyncState.Empty;
        }

        try
        {
            string json = File.ReadAllText(_filePath);
            // A file containing the JSON literal null deserializes to null, so Empty stands in for
            // it.
            return JsonSerializer.Deserialize<RepoSyncState>(json) ?? RepoSyncState.Empty;
        }
        catch (JsonException)
        {
            // A corrupt state file should not block the app from starting; the user can simply
            // reconfigure sync, which overwrites the file.
            return RepoSyncState.Empty;
        }
    }

    public void Save(RepoSyncState state)
    {
        string? directory = Path.GetDirectoryName(_filePath);
        // GetDirectoryName gives an empty string for a bare file name, and CreateDirectory throws
        // on an empty string.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
        // Each save rewrites the whole file.
        File.WriteAllText(_filePath, json);
    }
}
