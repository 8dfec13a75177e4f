/*
 * Keeps an in-memory, newest-first list of opened folders, capped at ten, and mirrors it to a JSON
 * file. LoadAsync replaces the list from disk. Each add moves any matching entry to the front,
 * trims the oldest entries and rewrites the whole file. Storage errors are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelviRo;

public sealed class RecentFoldersService
{
    private const int MaxRecentFolders = 10;
    private readonly string filePath;
    private List<RecentFolderEntry> recentFolders = new List<RecentFolderEntry>();
    public RecentFoldersService() { filePath = Path.Combine(AppPaths.RoamingAppDataRoot, Resources2.UiStrings.ajX()); }
    public IReadOnlyList<RecentFolderEntry> RecentFolders => recentFolders;
    public bool HasRecentFolders => recentFolders.Count > 0;
    public async Task LoadAsync()
    {
        if (!File.Exists(filePath)) { recentFolders = new List<RecentFolderEntry>(); return; }
        // A JSON null becomes an empty list, and unreadable JSON falls to the catch, which also
        // empties it. Local entries are kept only if their directory still exists, while remote
        // entries are kept without any check.
        try { string json = await File.ReadAllTextAsync(filePath); recentFolders = JsonSerializer.Deserialize<List<RecentFolderEntry>>(json, JsonOptions) ?? new List<RecentFolderEntry>(); recentFolders = recentFolders.Where(e => e.IsRemote || Directory.Exists(e.Path)).ToList(); }
        catch { recentFolders = new List<RecentFolderEntry>(); }
    }
    public async Task SaveAsync() { try { string json = JsonSerializer.Serialize(recentFolders, JsonOptions); await AtomicFile.WriteAllTextAsync(filePath, json); } catch { } }
    public async Task AddLocalFolderAsync(string folderPath)
    {
        // The match ignores case, so "C:\Logs" replaces "c:\logs" and the new entry takes position
        // 0.
        recentFolders.RemoveAll(e => !e.IsRemote && string.Equals(e.Path, folderPath, StringComparison.OrdinalIgnoreCase));
        string displayName = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        // A drive root such as "C:\" trims to "C:", which has no file name, so the full path is
        // shown instead.
        if (string.IsNullOrEmpty(displayName)) displayName = folderPath;
        recentFolders.Insert(0, new RecentFolderEntry { Path = folderPath, DisplayName = displayName, LastOpened = DateTime.Now, IsRemote = false });
        TrimToMax(); await SaveAsync();
    }
    public async Task AddRemoteFolderAsync(RemoteFolderInfo folderInfo)
    {
        // A remote entry is identified by host and path only, so the same path on another port or
        // user replaces the old entry.
        recentFolders.RemoveAll(e => e.IsRemote && string.Equals(e.Host, folderInfo.Host, StringComparison.OrdinalIgnoreCase) && string.Equals(e.Path, folderInfo.RemotePath, StringComparison.OrdinalIgnoreCase));
        string displayName = folderInfo.Host + Resources2.UiStrings.fo() + folderInfo.RemotePath;
        recentFolders.Insert(0, new RecentFolderEntry { Path = folderInfo.RemotePath, DisplayName = displayName, LastOpened = DateTime.Now, IsRemote = true, Host = folderInfo.Host, Port = folderInfo.Port, Protocol = folderInfo.Protocol, Username = folderInfo.Username, FtpEncryption = folderInfo.FtpEncryption, ProfileId = folderInfo.ProfileId });
        TrimToMax(); await SaveAsync();
    }

    private void TrimToMax()
    {
        // New entries go in at index 0, so trimming from the end drops the oldest. With eleven
        // entries, one is removed.
        while (recentFolders.Count > MaxRecentFolders)
        {
            var lastIndex = recentFolders.Count - 1;
            recentFolders.RemoveAt(lastIndex);
        }
    }
    public async Task ClearAsync() { recentFolders.Clear(); await SaveAsync(); }
    /// <summary>Removes the entry for the path (case-insensitive) and saves in the background.</summary>
    public void Remove(string folderPath) { recentFolders.RemoveAll(e => string.Equals(e.Path, folderPath, StringComparison.OrdinalIgnoreCase)); _ = SaveAsync(); }
    /// <summary>
    /// Property names are matched case-sensitively on load, so changing the naming policy would
    /// leave existing files' fields unread.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
}
