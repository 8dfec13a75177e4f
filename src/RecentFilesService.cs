/*
 * Keeps an in-memory list of recent files and mirrors it to recent-files.json, newest first and
 * capped at MaxRecentFiles. LoadAsync replaces the list from disk and prunes local entries whose
 * files have gone. Each public add or clear method changes the list and then calls SaveAsync, so
 * the file follows every change. Local files, grouped file sets and remote files are de-duplicated
 * by different keys: path, sorted member list, and host plus remote path.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;

namespace WelviRo;

/// <summary>
/// Persists the list of recently opened files to a JSON
/// file in the user's APPDATA folder (C:\Users\{user}\AppData\Roaming\WelviRo).
/// Max 10 entries, most recent first. De-duplicates by path.
/// </summary>
public sealed class RecentFilesService
{
    private const int MaxRecentFiles = 10;

    private readonly string _settingsPath;
    /// <summary>
    /// Shared by every method: LoadAsync replaces it, the add methods insert at index 0, and
    /// RecentFiles exposes this same instance rather than a copy.
    /// </summary>
    private List<RecentFileEntry> _recentFiles = [];

    public RecentFilesService()
    {
        // The file name is fixed, so every instance built with this constructor reads and writes
        // the same file under AppPaths.RoamingAppDataRoot.
        _settingsPath = Path.Combine(AppPaths.RoamingAppDataRoot, "recent-files.json");
    }

    /// <summary>
    /// Initializes the service with a custom settings path.
    /// </summary>
    internal RecentFilesService(string settingsPath)
    {
        // Lets a caller choose the file location; nothing else differs from the public
        // constructor.
        _settingsPath = settingsPath;
    }

    /// <summary>Read-only view of the recent files list.</summary>
    public IReadOnlyList<RecentFileEntry> RecentFiles => _recentFiles;

    /// <summary>Whether any recent files are tracked.</summary>
    public bool HasRecentFiles => _recentFiles.Count > 0;

    /// <summary>
    /// Loads the recent files list from disk asynchronously.
    /// </summary>
    public async Task LoadAsync()
    {
        // A missing file is the normal first-run case and gives an empty list with no error.
        if (!File.Exists(_settingsPath))
        {
            _recentFiles = [];
            return;
        }

        try
        {
            string json = await File.ReadAllTextAsync(_settingsPath).ConfigureAwait(false);
            // A file holding only JSON null deserializes to null, which also yields an empty list.
            _recentFiles = JsonSerializer.Deserialize<List<RecentFileEntry>>(json, JsonOptions)
                           ?? [];

            // Prune local files that no longer exist on disk.
            // Remote entries are always kept.

            // Filter group entries: keep entries where at least one file still exists.
            // Group entries with 2+ surviving files are kept as-is (with pruned GroupFiles);
            // if only 1 file survives, convert to a regular single-file entry.
            var filtered = new List<RecentFileEntry>(_recentFiles.Count);
            foreach (RecentFileEntry entry in _recentFiles)
            {
                // Remote entries skip the File.Exists checks, so they survive even when their
                // local Path is gone.
                if (entry.IsRemote)
                {
                    filtered.Add(entry);
                    continue;
                }

                // Group entry (2+ files)
                if (entry.GroupFiles is { Count: > 1 })
                {
                    // Each member is checked on its own, and the entry is changed in place rather
                    // than copied.
                    List<string> existing = entry.GroupFiles.Where(File.Exists).ToList();
                    if (existing.Count == 0)
                        continue; // all files deleted, drop entry

                    if (existing.Count == 1)
                    {
                        // Only one file remains — convert to a single-file entry
                        entry.GroupFiles = null;
                        entry.Path = existing[0];
                        entry.DisplayName = Path.GetFileName(existing[0]);
                    }
                    else
                    {
                        entry.GroupFiles = existing;
                        // Path is reset to the first surviving file, so it always names a member
                        // that still exists.
                        entry.Path = existing[0];
                        entry.DisplayName = _BuildGroupDisplayName(existing);
                    }

                    filtered.Add(entry);
                    continue;
                }

                // Single-file entry
                if (File.Exists(entry.Path))
                    filtered.Add(entry);
            }

            _recentFiles = filtered;
        }
        catch
        {
            // Any failure, such as unreadable text or malformed JSON, drops the whole list rather
            // than keeping part of it.
            _recentFiles = [];
        }
    }

    /// <summary>
    /// Saves the recent files list to disk asynchronously.
    /// Uses an atomic write.
    /// </summary>
    public async Task SaveAsync()
    {
        // Exceptions are swallowed, so callers cannot tell that a save failed; the next successful
        // save writes the full current list.
        try
        {
            string json = JsonSerializer.Serialize(_recentFiles, JsonOptions);
            await AtomicFile.WriteAllTextAsync(_settingsPath, json).ConfigureAwait(false);
        }
        catch
        {
            // Non-fatal: if save fails, the in-memory list still works
        }
    }

    /// <summary>
    /// Adds a single file path to the recent files list and persists.
    /// If the file is already in the list, it is moved to the top.
    /// </summary>
    public async Task AddFileAsync(string filePath, bool isRemote = false)
    {
        AddSingleFile(filePath, isRemote);
        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>Adds multiple file paths at once and persists in a single operation.</summary>
    public async Task AddFilesAsync(string[] filePaths, bool isRemote = false)
    {
        // Each path is inserted at the top in turn, so with ["a","b"] the entry for "b" ends up
        // first; the file is saved once, after the loop.
        foreach (string path in filePaths)
            AddSingleFile(path, isRemote);
        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Adds a group entry — a set of related files that should appear as one
    /// recent item.
    /// </summary>
    public async Task AddFileSetAsync(string[] filePaths)
    {
        if (filePaths.Length == 0)
            return;

        // A one-file set becomes an ordinary entry, so group entries always hold at least two
        // files.
        if (filePaths.Length == 1)
        {
            // Single file: regular entry
            await AddFileAsync(filePaths[0]).ConfigureAwait(false);
            return;
        }

        // The comparison key is lowercased and sorted, so {B.hl7, a.hl7} matches {a.hl7, b.hl7};
        // the stored GroupFiles keep the caller's order and case.
        List<string> sorted = _SortGroupFiles(filePaths);

        // Remove existing entries with the same group first
        _recentFiles.RemoveAll(e => e.GroupFiles is { Count: > 1 } && _SortGroupFiles(e.GroupFiles).SequenceEqual(sorted));

        // Insert new grouped entry
        _recentFiles.Insert(0, new RecentFileEntry
        {
            Path = filePaths[0],
            DisplayName = _BuildGroupDisplayName(filePaths),
            LastOpened = DateTime.Now,
            IsRemote = false,
            GroupFiles = filePaths.ToList(),
        });

        // Trimming from the end drops the oldest entries; with ten entries, adding an eleventh
        // removes the last one.
        while (_recentFiles.Count > MaxRecentFiles)
            _recentFiles.RemoveAt(_recentFiles.Count - 1);

        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>Adds multiple remote file metadata entries at once and persists in a single operation.</summary>
    public async Task AddRemoteFilesAsync(RemoteFileInfo2[] remoteFiles)
    {
        foreach (RemoteFileInfo2 info in remoteFiles)
            AddSingle(info);

        await SaveAsync().ConfigureAwait(false);
    }

    private void AddSingle(RemoteFileInfo2 remoteInfo)
    {
        // De-duplicate by remote path + host
        _recentFiles.RemoveAll(e =>
            e.IsRemote &&
            string.Equals(e.Host, remoteInfo.Host, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(e.RemotePath, remoteInfo.RemotePath, StringComparison.OrdinalIgnoreCase));

        // For host "srv" and remote path "/in/a.hl7" this gives "srv:/in/a.hl7".
        string displayName = $"{remoteInfo.Host}:{remoteInfo.RemotePath}";

        // Path holds the local path from the RemoteFileInfo2, while RemotePath and the connection
        // fields allow reconnecting.
        var entry = new RecentFileEntry
        {
            Path = remoteInfo.LocalPath,
            DisplayName = displayName,
            LastOpened = DateTime.Now,
            IsRemote = true,
            RemotePath = remoteInfo.RemotePath,
            Host = remoteInfo.Host,
            Port = remoteInfo.Port,
            Protocol = remoteInfo.Protocol,
            Username = remoteInfo.Username,
            FtpEncryption = remoteInfo.FtpEncryption,
            ProfileId = remoteInfo.ProfileId,
        };

        _recentFiles.Insert(0, entry);

        while (_recentFiles.Count > MaxRecentFiles)
            _recentFiles.RemoveAt(_recentFiles.Count - 1);
    }

    /// <summary>
    /// Any entry whose Path matches, compared without case, is removed, whatever its kind.
    /// </summary>
    private void AddSingleFile(string filePath, bool isRemote)
    {
        // De-duplicate: remove any existing entry with the same path
        _recentFiles.RemoveAll(e =>
            string.Equals(e.Path, filePath, StringComparison.OrdinalIgnoreCase));

        // Use filename for local files; full remote identifier for remote
        string displayName = isRemote ? filePath : Path.GetFileName(filePath);

        var entry = new RecentFileEntry
        {
            Path = filePath,
            DisplayName = displayName,
            LastOpened = DateTime.Now,
            IsRemote = isRemote,
        };

        _recentFiles.Insert(0, entry);

        while (_recentFiles.Count > MaxRecentFiles)
            _recentFiles.RemoveAt(_recentFiles.Count - 1);
    }

    private static List<string> _SortGroupFiles(IEnumerable<string> files)
    {
        // Lowercasing before an ordinal sort makes the order independent of case, which the set
        // comparison in AddFileSetAsync relies on.
        return files.Select(f => f.ToLowerInvariant())
            .OrderBy(f => f, StringComparer.Ordinal)
            .ToList();
    }

    private static string _BuildGroupDisplayName(IReadOnlyCollection<string> files)
    {
        // A file with no directory part contributes an empty string.
        List<string> uniqueDirs = files.Select(f => Path.GetDirectoryName(f) ?? "")
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        string? commonDir = uniqueDirs.Count == 1 ? Path.GetFileName(uniqueDirs[0]) : null;
        // For C:\data\msgs\x.hl7 and C:\data\msgs\y.hl7 the result is "2 files in msgs". Two
        // different directories, or a drive root whose file name is empty, give just "2 files".
        return string.IsNullOrEmpty(commonDir) ? $"{files.Count} files" : $"{files.Count} files in {commonDir}";
    }

    /// <summary>Removes the entry for the path (case-insensitive) and saves in the background.</summary>
    public void Remove(string filePath)
    {
        _recentFiles.RemoveAll(e => string.Equals(e.Path, filePath, StringComparison.OrdinalIgnoreCase));
        _ = SaveAsync();
    }

    /// <summary>Clears all recent files and persists.</summary>
    public async Task ClearAsync()
    {
        _recentFiles.Clear();
        await SaveAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// JSON property names are camelCase; changing the naming policy would keep existing saved
    /// names from matching on load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
}
