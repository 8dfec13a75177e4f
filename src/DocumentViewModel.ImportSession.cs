/*
 * Manages the document's imported data and how its message list is saved and restored. Paths
 * collected in loadedFiles are parsed on a worker thread. The parsed messages go in chunks to the
 * repository, and the visible results are then cleared. Import, search, filter and index work each
 * use their own cancellation token sources, and CancelImport cancels them all. Activity records
 * carry a JSON snapshot of the current list state, which can later be compared with the live state
 * through a normalized signature or applied again. ImportAsync reads loadedFiles, so AddFiles or
 * RestoreFileList must run first. EnsureSearchIndex starts the background index unless it is held
 * by a pause count, which ResumeIndexing releases.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Removes every field filter on that exact segment, field and component, whatever its value,
    /// and returns how many were removed, which is zero when none match.
    /// </summary>
    public async Task<int> RemoveFieldFiltersForAsync(string segment, int fieldIndex, int componentIndex)
    {
        return fieldFilters.RemoveAll(f => f.Segment == segment && f.FieldIndex == fieldIndex && f.ComponentIndex == componentIndex);
    }

    public void ClearFieldFilterPublic() => ClearFieldFilters();

    /// <summary>
    /// Read-only view of loadedFiles, which AddFiles and RestoreFileList fill and ImportAsync
    /// snapshots.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> LoadedFiles => loadedFiles;

    public bool ExcludeAcks
    {
        get => excludeAcksFlag;
        private set => excludeAcksFlag = value;
    }

    /// <summary>
    /// Stored in isCancelled. AddFiles sets it to true, while ImportAsync, ResetSession and
    /// ClearAllDataAsync set it to false.
    /// </summary>
    public bool IsSessionRestorable
    {
        get => isCancelled;
        set => isCancelled = value;
    }

    /// <summary>
    /// Existing files are appended only if not already listed (plain List.Contains). A missing file
    /// is recorded once in missingPaths, compared ignoring case, unless IsStagingPath accepts it.
    /// For example, restoring a.hl7, a.hl7 and gone.hl7 with only a.hl7 on disk lists a.hl7 once
    /// and records gone.hl7 once.
    /// </summary>
    public void RestoreFileList(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                if (!loadedFiles.Contains(path))
                {
                    loadedFiles.Add(path);
                }
            }
            else if (!IsStagingPath(path) &&
                     !missingPaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                missingPaths.Add(path);
            }
        }

        // One change notification, using the property name from UiStrings.amB, is raised after the
        // whole loop rather than once per path.
        RaisePropertyChanged(Resources2.UiStrings.amB());
    }

    internal void SetExcludeAcks(bool excludeAcks)
    {
        ExcludeAcks = excludeAcks;
    }

    /// <summary>
    /// Paths that do not exist are skipped silently. Unlike RestoreFileList, there is no duplicate
    /// check, so adding the same path twice lists it twice.
    /// </summary>
    public void AddFiles(string[] paths)
    {
        IsSessionRestorable = true;
        foreach (var path in paths.Where(File.Exists))
        {
            loadedFiles.Add(path);
        }

        // One file shows its file name as the title, several show the count plus a suffix, and an
        // empty list leaves Title unchanged.
        if (loadedFiles.Count == 1)
        {
            Title = Path.GetFileName(loadedFiles[0]);
        }
        else if (loadedFiles.Count > 1)
        {
            Title = $"{loadedFiles.Count}{Resources2.UiStrings.ajw()}";
        }

        // The count covers the whole list, not just the paths added in this call.
        StatusText = $"{loadedFiles.Count}{Resources2.UiStrings.FK()}{(loadedFiles.Count == 1 ? Resources2.UiStrings.aNI() : Resources2.UiStrings.aNh())}{Resources2.UiStrings.aNi()}";
    }

    public async Task<bool> ImportAsync(bool excludeAcks = false)
    {
        ExcludeAcks = excludeAcks;
        // Snapshots the list so the import works on a fixed set of paths; an empty list returns
        // false before any state changes.
        var files = loadedFiles.ToArray();
        if (files.Length == 0)
        {
            return false;
        }

        // Before parsing, the index build is stopped and search state is reset, so nothing queries
        // the repository while ImportPathsAsync refills it.
        IsImportInProgress = true;
        IsSessionRestorable = false;
        Title = Resources2.UiStrings.aMv();
        StatusText = $"{Resources2.UiStrings.@as()} {files.Length}{Resources2.UiStrings.aNj()}";
        importCancellation?.Cancel();
        IsDetached = false;
        ClearSearch();

        try
        {
            // Replaces filterCancellation, which CancelImport cancels, and forgets lastSearchKey.
            var cancellationToken = ResetImportToken();
            var progress = CreateProgressReporter();
            var messageTypes = await ImportPathsAsync(files, progress, ExcludeAcks, cancellationToken);

            // After a successful import the message types, the total and the first page of the
            // new data are loaded.
            ApplyMessageTypes(messageTypes);
            totalMessageCount = await Task.Run(CountAllMatchesAsync, cancellationToken);
            await NewSearchAsync(cancellationToken);

            StatusText = $"{Resources2.UiStrings.Ig()} {totalMessageCount:n0} {Resources2.UiStrings.@as()} {files.Length} {Resources2.UiStrings.aNa()}{(excludeAcks ? Resources2.UiStrings.aNi() : Resources2.UiStrings.aMZ())}";
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears the results but keeps loadedFiles, so the same files can be
            // imported again.
            Rows = [];
            pageIndexBase = 0;
            pageCount = 0;
            matchCount = 0;
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
            RaisePropertyChanged(nameof(ParsedRoot));
            RefreshPagingStatus();
            StatusText = Resources2.UiStrings.aNR();
            Title = Resources2.UiStrings.aMv();
            return false;
        }
        catch (Exception ex)
        {
            // Computed before anything is cleared. If files were listed or rows existed, the list
            // and title are dropped. Otherwise the message gets the aNj prefix.
            var hadContent = totalMessageCount > 0 || loadedFiles.Count > 0;
            if (hadContent)
            {
                loadedFiles.Clear();
                IsSessionRestorable = false;
                Title = Resources2.UiStrings.aMv();
            }

            Rows = [];
            pageIndexBase = 0;
            pageCount = 0;
            matchCount = 0;
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
            RaisePropertyChanged(nameof(ParsedRoot));
            RefreshPagingStatus();
            StatusText = (hadContent
                ? $"{Resources2.UiStrings.aNS()}{AppLogger.Describe(ex)}"
                : Resources2.UiStrings.aNj()
                  + $"{Resources2.UiStrings.aNS()}{AppLogger.Describe(ex)}")
                + Resources2.UiStrings.orT;
            return false;
        }
        finally
        {
            // Runs on success, cancellation and failure alike, so busy is always cleared and the
            // token source released.
            IsImportInProgress = false;
            filterCancellation?.Dispose();
            filterCancellation = null;
        }
    }

    /// <summary>
    /// Forgets the file list, the restorable flag, the title and remote state, then notifies under
    /// the same property name RestoreFileList uses.
    /// </summary>
    private void ResetSession()
    {
        loadedFiles.Clear();
        IsSessionRestorable = false;
        Title = Resources2.UiStrings.aMv();
        ClearRemoteState();
        RaisePropertyChanged(Resources2.UiStrings.amB());
    }

    private CancellationToken ResetImportToken()
    {
        // Clearing lastSearchKey makes AppendQueryContext return text unchanged until ResetResults
        // sets a new key.
        lastSearchKey = null;
        filterCancellation?.Dispose();
        filterCancellation = new CancellationTokenSource();
        return filterCancellation.Token;
    }

    /// <summary>
    /// Cancels whichever sources exist and skips the null ones. None are disposed or replaced here;
    /// ResetImportToken, NewSearchAsync and EnsureSearchIndex create fresh ones later.
    /// </summary>
    public void CancelImport()
    {
        cancelPendingImport?.Cancel();
        searchCancellation?.Cancel();
        uniqueValuesCancellation?.Cancel();
        filterCancellation?.Cancel();
        indexWaitCancellation?.Cancel();
        firstPageLoadCancellation?.Cancel();
    }

    private Progress<ImportProgress> CreateProgressReporter()
    {
        // Progress<T> captures the SynchronizationContext current at construction, so calling this
        // on the UI thread makes ReportImportProgress run there.
        return new Progress<ImportProgress>(ReportImportProgress);
    }

    public async Task ImportFromTextAsync(string text, bool newSession = true)
    {
        // The text goes to a temporary file, which the finally block deletes after success,
        // failure or cancellation.
        var tempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        await File.WriteAllTextAsync(tempFile, text);
        try
        {
            if (!newSession)
            {
                _ = await AppendFilesAsync([tempFile]);
            }
            else
            {
                AddFiles([tempFile]);
                _ = await ImportAsync();
            }
        }
        finally
        {
            File.Delete(tempFile);
        }
    }

    public async Task ClearAllDataAsync()
    {
        // The index build is stopped and the file list dropped before the data file is cleared on
        // aD and the repository is reset. Errors are logged and shown, not rethrown.
        try
        {
            IsDetached = false;
            importCancellation?.Cancel();
            loadedFiles.Clear();
            IsSessionRestorable = false;
            await Task.Run(() => repository.ClearDataFile());
            repository.Reset();
            Title = Resources2.UiStrings.aMv();
            ClearSearch();
            Rows = [];
            totalMessageCount = 0;
            matchCount = 0;
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
            RaisePropertyChanged(nameof(ParsedRoot));
            RefreshPagingStatus();
            StatusText = Resources2.UiStrings.amB();
        }
        catch (Exception ex)
        {
            AppLogger.Error(Resources2.UiStrings.aON, ex);
            StatusText = Resources2.UiStrings.aNV + AppLogger.Describe(ex);
        }
    }

    public void ClearSearch()
    {
        // Resets queries, message type, field filters and advanced search, then refreshes the
        // active filter display once at the end.
        excludedValues.Clear();
        QueryText = Resources2.UiStrings.al();
        SelectedMessageType = Resources2.UiStrings.aMV();
        SearchThisMessageOnly = false;
        ActiveHighlightQuery = null;

        ClearFieldFilters();
        ClearAdvancedSearch();
        RefreshActiveFilters();
    }

    /// <summary>
    /// Handlers receive category, description, icon and the Data2 that already carries the list
    /// state, but not usageGuide or data.
    /// </summary>
    internal event Action<string, string, string, string>? ActivityRecorded
    {
        add => activityHandler += value;
        remove => activityHandler -= value;
    }

    // Records to the app-wide timeline; the list state is embedded in Data2.
    private void RecordActivity(string category, string description, string icon, string usageGuide, string? data, string? data2 = null)
    {
        // Embedding first gives the event and the timeline the same Data2.
        data2 = EmbedListState(data2);
        activityHandler?.Invoke(category, description, icon, data2);
        App.ActivityTimeline.Record(category, description, icon, usageGuide, data, data2);
    }

    // Stamps the current list state into an activity's Data2, keeping its own fields.
    private string? EmbedListState(string? data2)
    {
        // Null or empty input, non-object JSON, and records whose kind is aNj or aNK are returned
        // unchanged. A parse failure is logged and the original is returned, so recording an
        // activity never fails on bad JSON.
        if (string.IsNullOrEmpty(data2))
        {
            return data2;
        }

        try
        {
            if (JsonNode.Parse(data2) is not JsonObject json)
            {
                return data2;
            }

            var kind = json[Resources2.UiStrings.aNJ()]?.GetValue<string>();
            if (kind == Resources2.UiStrings.aNj() || kind == Resources2.UiStrings.aNK())
            {
                return data2;
            }

            // Any earlier state under the aNk key is overwritten; the record's other properties
            // are kept.
            json[Resources2.UiStrings.aNk()] = JsonSerializer.SerializeToNode(CaptureListState());
            return json.ToJsonString();
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.aNL() + AppLogger.Describe(ex));
            return data2;
        }
    }

    private ListState CaptureListState()
    {
        // Lists and the dictionary are copied with ToList and ToDictionary, so later edits do not
        // change a recorded state. The all-types entry aMV is stored as null, and criteria are
        // kept only when advanced search is applied.
        return new ListState(
            excludedValues.ToList(),
            SelectedMessageType == Resources2.UiStrings.aMV() ? null : SelectedMessageType,
            SearchThisMessageOnly,
            fieldFilters.ToList(),
            excludedFieldValues.ToDictionary(pair => pair.Key, pair => pair.Value),
            advancedSearchApplied ? searchCriteria.ToList() : [],
            advancedAndLogic,
            messageSort.Column.ToString(),
            messageSort.Descending,
            filterOrder.ToList(),
            currentPage);
    }

    /// <summary>
    /// Returns the string kind property, or null for empty input, invalid JSON, a non-object root,
    /// or a missing or non-string kind.
    /// </summary>
    internal static string? ReadReplayKind(string? replayData)
    {
        if (string.IsNullOrEmpty(replayData))
        {
            return null;
        }

        try
        {
            using var json = JsonDocument.Parse(replayData);
            return json.RootElement.ValueKind == JsonValueKind.Object &&
                   json.RootElement.TryGetProperty(Resources2.UiStrings.aNJ(), out var kind) &&
                   kind.ValueKind == JsonValueKind.String
                ? kind.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static bool IsReplayMarker(string? kind)
    {
        // Matches aiH exactly or anything starting with aNl (ordinal); null is never a marker.
        return kind == Resources2.UiStrings.aiH() ||
               (kind?.StartsWith(Resources2.UiStrings.aNl(), StringComparison.Ordinal) ?? false);
    }

    /// <summary>
    /// Kinds aNj, aNK and aNM are compared with emptyListState. Other kinds use the state embedded
    /// in the record. Missing kind, missing state or invalid JSON gives false.
    /// </summary>
    public bool ShowsListOf(string? replayData)
    {
        var kind = ReadReplayKind(replayData);
        var extracted = kind == Resources2.UiStrings.aNj() || kind == Resources2.UiStrings.aNK() || kind == Resources2.UiStrings.aNM()
            ? emptyListState
            : null;
        if (extracted is null && kind is not null)
        {
            try
            {
                // The null-forgiving operator holds because a non-null kind implies replayData
                // parsed.
                using var json = JsonDocument.Parse(replayData!);
                extracted = ReadListState(json.RootElement);
            }
            catch (JsonException)
            {
            }
        }

        if (extracted is null)
        {
            return false;
        }

        try
        {
            // Comparing signatures rather than objects lets states that differ only in query order
            // or duplicates match.
            return BuildListSignature(CaptureListState()) == BuildListSignature(extracted);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.aNm() + AppLogger.Describe(ex));
            return false;
        }
    }

    private static string BuildListSignature(ListState s)
    {
        // Queries are cut at the first asl separator, aps entries are dropped, and the rest is
        // deduplicated and sorted ordinally. For example, "b", "a", "b" and "a", "b" give the same
        // list a, b. Excluded field values, sort, filter order and page are left out, so states
        // differing only in those compare equal.
        var queries = (s.Queries ?? [])
            .Select(q => q.Split(Resources2.UiStrings.asl)[0])
            .Where(q => !string.Equals(q, Resources2.UiStrings.aps, StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(q => q, StringComparer.Ordinal)
            .ToList();
        var filters = s.FieldFilters ?? [];
        var groups = s.AdvancedGroups ?? [];

        return SerializeJson(new
        {
            Queries = queries,
            MessageType = string.IsNullOrEmpty(s.MessageType) || s.MessageType == Resources2.UiStrings.aMV() ? Resources2.UiStrings.al() : s.MessageType,
            ThisMessageOnly = s.ThisMessageOnly && queries.Count > 0,
            FieldFilters = filters
                .Select(SerializeJson<FieldFilter>)
                .OrderBy(k => k, StringComparer.Ordinal)
                .ToList(),
            AdvancedTokens = groups.Select(SerializeJson<SearchCriteria>).ToList(),
            AdvancedActive = groups.Count > 0 && s.AdvancedAndLogic,
        });
    }

    public async Task<bool> ShowListStateOfAsync(string replayData)
    {
        // ShowsListOf does not touch the index; waiting first only delays the answer until the
        // index is ready.
        await WaitForSearchIndexAsync();
        return ShowsListOf(replayData);
    }

    private static ListState? ReadListState(JsonElement root)
    {
        // Returns null when the aNk property is absent or not an object, or when deserialization
        // throws, which is logged.
        if (!root.TryGetProperty(Resources2.UiStrings.aNk(), out var state) || state.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ListState>(state);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.aNN() + AppLogger.Describe(ex));
            return null;
        }
    }

    public bool IsSearchIndexBuilding
    {
        get => indexBuilding;
        // Raises a notification only on an actual change.
        private set
        {
            if (indexBuilding == value)
            {
                return;
            }

            indexBuilding = value;
            RaisePropertyChanged(Resources2.UiStrings.aNn());
        }
    }

    public double SearchIndexPercent
    {
        get => indexPercentValue;
        private set
        {
            // Changes under 0.0005 are ignored; for example, 0.4201 to 0.4203 raises nothing.
            // Values run from 0 to 1, since ResumeIndexing sets 1 when the index is ready.
            if (Math.Abs(indexPercentValue - value) < 0.0005)
            {
                return;
            }

            indexPercentValue = value;
            RaisePropertyChanged(Resources2.UiStrings.aNO());
        }
    }

    public string? SearchIndexStatusText
    {
        get => searchIndexStatusText;
        private set
        {
            if (searchIndexStatusText == value)
            {
                return;
            }

            searchIndexStatusText = value;
            RaisePropertyChanged(Resources2.UiStrings.aNo());
        }
    }

    /// <summary>
    /// Does nothing when the index is ready, the data is detached, or a pause is held. Otherwise it
    /// cancels the previous build's token and starts IndexAllRowsAsync from totalMessageCount. The
    /// task is stored in backgroundTask, which ResumeIndexing compares to see whether a build
    /// started.
    /// </summary>
    internal void EnsureSearchIndex()
    {
        if (repository.IsSearchIndexReady)
        {
            return;
        }

        if (IsDetached)
        {
            return;
        }

        if (IsIndexPaused)
        {
            return;
        }

        importCancellation?.Cancel();
        importCancellation?.Dispose();
        importCancellation = new CancellationTokenSource();
        var cancellationToken = importCancellation.Token;

        IsSearchIndexBuilding = true;
        SearchIndexPercent = 0;
        SearchIndexStatusText = Resources2.UiStrings.aNP();

        // Created on the caller's thread, so progress reports are raised on that thread's context.
        var progress = new Progress<ImportProgress>(ReportSearchIndexProgress);

        backgroundTask = IndexAllRowsAsync(progress, totalMessageCount, cancellationToken);
    }

    private void ResetResults(string status)
    {
        // The status becomes lastSearchKey, which AppendQueryContext later appends to text.
        lastSearchKey = status;
        Rows = new ObservableCollection<MessageRow>();
        SelectedRawMessage = Resources2.UiStrings.al();
        ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
        matchCount = 0L;
        RefreshPagingStatus();
        StatusText = status;
    }

    internal string AppendQueryContext(string text)
    {
        var key = lastSearchKey;
        if (key == null)
        {
            return text;
        }

        // With a key, the text becomes text plus the FK separator plus the key.
        return text + Resources2.UiStrings.FK() + key;
    }

    private static Task RunOnUiThreadAsync(Action action)
    {
        // Runs inline when there is no application dispatcher or the caller is already on its
        // thread. Otherwise it queues the action and returns the dispatcher's task.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    private bool IsIndexPaused
    {
        get
        {
            // Read under pauseLock because ResumeIndexing changes the count under the same lock.
            lock (pauseLock)
            {
                return indexPauseCount > 0;
            }
        }
    }

    internal bool IsSearchIndexQueued => indexQueuedFlag;

    private void ResumeIndexing()
    {
        // Only the call that brings the pause count from 1 to 0 continues, and calls at 0 do
        // nothing. For example, two pauses then two resumes: the first goes 2 to 1 and returns,
        // the second goes 1 to 0 and restarts indexing. The signal is taken under the lock and
        // completed in finally, so waiters are released even if restarting throws.
        TaskCompletionSource? signal;
        lock (pauseLock)
        {
            if (indexPauseCount == 0 || --indexPauseCount > 0)
            {
                return;
            }

            signal = resumeSignal;
            resumeSignal = null;
            resumeTask = null;
        }

        try
        {
            var percent = SearchIndexPercent;
            var previousTask = backgroundTask;
            EnsureSearchIndex();
            // A new task means a build started, so the earlier percent is carried over. Otherwise,
            // when the index is ready, detached or paused, the indicators reset to 1 if ready and
            // 0 if not.
            if (previousTask != backgroundTask)
            {
                SearchIndexPercent = percent;
                SearchIndexStatusText = Resources2.UiStrings.aNp() + percent.ToString(Resources2.UiStrings.aNQ());
            }
            else
            {
                IsSearchIndexBuilding = false;
                SearchIndexPercent = repository.IsSearchIndexReady ? 1 : 0;
                SearchIndexStatusText = Resources2.UiStrings.al();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.aNq() + AppLogger.Describe(ex));
        }
        finally
        {
            signal?.TrySetResult();
        }
    }
}
