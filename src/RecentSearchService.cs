/*
 * Remembers the queries run from a document's search box, per search path, newest first, at most
 * MaxPerPath each, in one JSON file under the roaming app-data root.
 */
using System.IO;
using System.Text.Json;

namespace WelviRo;

public sealed class RecentSearchService
{
    private const int MaxPerPath = 10;
    private readonly string _filePath;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public RecentSearchService()
        : this(Path.Combine(AppPaths.RoamingAppDataRoot, "recent-searches.json"))
    {
    }

    internal RecentSearchService(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Moves the query to the front of the path's list (adding it when new) and saves the file. A
    /// blank query is ignored; a file that can't be read starts an empty list.
    /// </summary>
    public async Task AddAsync(string path, string query)
    {
        if (string.IsNullOrWhiteSpace(query))
        {
            return;
        }

        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            Dictionary<string, List<string>> all;
            try
            {
                all = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, List<string>>>(await File.ReadAllTextAsync(_filePath).ConfigureAwait(false)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
            {
                all = new();
            }

            var key = path ?? string.Empty;
            if (!all.TryGetValue(key, out var list))
            {
                list = new List<string>();
                all[key] = list;
            }

            list.RemoveAll(q => string.Equals(q, query, StringComparison.Ordinal));
            list.Insert(0, query);
            if (list.Count > MaxPerPath)
            {
                list.RemoveRange(MaxPerPath, list.Count - MaxPerPath);
            }

            try
            {
                await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(all)).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                AppLogger.Warn("Could not save the recent searches: " + AppLogger.Describe(ex));
            }
        }
        finally
        {
            _gate.Release();
        }
    }
}
