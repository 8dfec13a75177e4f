/*
 * Holds the saved searches in memory, and every change rewrites the whole list to the file as
 * indented camelCase JSON. LoadAsync fills the list and should run first. Until it does, or when
 * the file is missing or unreadable, the list is empty; after an unreadable load, changes are not
 * written, so the file keeps its searches. New entries take the next sort position,
 * deletes renumber positions from zero, and moves swap two neighbours' positions.
 */
using System.IO;
using System.Text.Json;
namespace WelviRo;
public sealed class SavedSearchService
{
    private readonly string filePath;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    /// <summary>
    /// LoadAsync and ReorderAsync assign a new list here, so a reference taken earlier from
    /// SavedSearches goes stale.
    /// </summary>
    private List<SavedSearch> searches = [];
    public IReadOnlyList<SavedSearch> SavedSearches => searches;
    // Set when the file could not be read; the empty list then stands for no file content.
    private Exception? loadError;

    public SavedSearchService()
    {
        filePath = Path.Combine(AppPaths.RoamingAppDataRoot, Resources2.UiStrings.aKj());
    }

    public async Task LoadAsync()
    {
        loadError = null;
        if (!File.Exists(filePath))
        {
            searches = [];
            return;
        }

        try
        {
            string json = await File.ReadAllTextAsync(filePath).ConfigureAwait(false);
            searches = JsonSerializer.Deserialize<List<SavedSearch>>(json, JsonOptions) ?? [];
            // Ensure sort order
            searches = searches.OrderBy(f => f.SortOrder).ToList();
        }
        catch (Exception ex)
        {
            searches = [];
            loadError = ex;
        }
    }

    public async Task SaveAsync(SavedSearch search)
    {
        // A match replaces the entry whole and keeps whatever SortOrder the passed object carries.
        // With 3 entries, a new one gets SortOrder 3.
        int index = searches.FindIndex(f => f.Id == search.Id);
        if (index >= 0)
        {
            searches[index] = search;
        }
        else
        {
            search.SortOrder = searches.Count;
            searches.Add(search);
        }

        await SaveToDiskAsync().ConfigureAwait(false);
    }

    public async Task DeleteAsync(string id)
    {
        // Orders 0,1,2 become 0,1 after the middle entry is removed.
        searches.RemoveAll(f => f.Id == id);
        // Re-index sort orders
        for (int i = 0; i < searches.Count; i++)
        {
            searches[i].SortOrder = i;
        }
        await SaveToDiskAsync().ConfigureAwait(false);
    }

    public async Task ReorderAsync(string id, int direction)
    {
        int index = searches.FindIndex(f => f.Id == id);
        if (index < 0) return;
        // The direction is added to the index. Index 0 with -1 gives -1, so nothing changes.
        int target = index + direction;
        if (target < 0 || target >= searches.Count) return;
        // Swap sort orders
        int targetOrder = searches[target].SortOrder;
        int sourceOrder = searches[index].SortOrder;
        searches[index].SortOrder = targetOrder;
        searches[target].SortOrder = sourceOrder;
        // Sorting after the swap trades the two entries' places in the list.
        searches = searches.OrderBy(f => f.SortOrder).ToList();
        await SaveToDiskAsync().ConfigureAwait(false);
    }

    public async Task UpdateLastUsedAsync(string id)
    {
        var search = searches.FirstOrDefault(f => f.Id == id);
        if (search != null)
        {
            // This is local time, not UTC.
            search.LastUsedAt = DateTime.Now;
            await SaveToDiskAsync().ConfigureAwait(false);
        }
    }

    private async Task SaveToDiskAsync()
    {
        // A file that failed to load is not overwritten with the empty list: the load's error
        // reaches the caller instead, as a failed write does.
        if (loadError != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(loadError);
        string json = JsonSerializer.Serialize(searches, JsonOptions);
        // A failed write reaches the caller as an exception; the in-memory changes stay unsaved.
        await File.WriteAllTextAsync(filePath, json).ConfigureAwait(false);
    }
}
