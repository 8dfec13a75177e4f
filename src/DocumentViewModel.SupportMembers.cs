// Members of DocumentViewModel that the other pieces and their callers use and no piece defines.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows.Threading;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    // Raised by the CurrentMatchIndex and TotalMatchCount setters.
    public string CurrentMatchCountDisplay => TotalMatchCount == 0 ? string.Empty : $"{CurrentMatchIndex + 1}/{TotalMatchCount}";

    public bool HasZeroMatch => TotalMatchCount == 0;

    public bool IsNoMatch => TotalMatchCount == 0 || CurrentMatchIndex < 0;

    // Lets the dispatcher run its queued work down to the given priority before the caller goes on.
    private static async Task DelayAtPriority(DispatcherPriority priority) => await Dispatcher.Yield(priority);

    // MainViewModel closes a tab with this: waits for the background work, disposes the store and,
    // when asked, deletes the database file with its two side files.
    public Task ReleaseStorageAsync(bool deleteBackingFiles) => new DatabaseReleaseContext
    {
        Owner = this,
        PendingTask = backgroundTask,
        DeleteBackups = deleteBackingFiles,
        DatabasePath = databasePath,
    }.ReleaseDatabaseAsync();

    // A file still held by a pooled connection is retried a few times after the pool is cleared.
    private static async Task DeleteWithRetryAsync(string path, Action clearPool)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
                return;
            }
            catch (IOException) when (attempt < 4)
            {
                clearPool();
                await Task.Delay(100 * (attempt + 1)).ConfigureAwait(false);
            }
        }
    }

    // The background steps below are the bodies the pieces hand to Task.Run; each runs through the
    // state class that holds its logic, or straight through the repository.
    private Task<List<string>> LoadColumnNamesAsync() => repository.GetMessageTypesAsync();

    private Task<List<UniqueValue>> ScanUniqueValuesAsync(SearchRequest request, string segmentId, int fieldIndex, int componentIndex, int repeatIndex,
        FieldCondition? condition, bool skipEmptyFields, string suffix, long total, Stopwatch clock, ProgressEstimator estimator, Dispatcher? dispatcher, CancellationToken token) =>
        new UniqueValueLoadContext
        {
            Owner = this, Source = request, SegmentId = segmentId, FieldIndex = fieldIndex, ComponentIndex = componentIndex, RepeatIndex = repeatIndex,
            Condition = condition, SkipEmptyFields = skipEmptyFields, Suffix = suffix, Total = total, Clock = clock, Estimator = estimator,
            Dispatcher = dispatcher, Token = token,
        }.ScanUniqueValues();

    internal Task<AdvancedSearchResult> SearchAdvancedAsync(List<SearchCriteria> groups, bool useAndLogic, long offset, int pageSize, IProgress<int>? progress, CancellationToken ct) =>
        repository.AdvancedSearchAsync(groups, useAndLogic, offset, pageSize, progress, ct);

    private Task<List<long>> ListMatchingIdsAsync(string query, string? messageType, MessageSort sort, CancellationToken ct) =>
        new MatchingIdsQuery { Owner = this, Query = query, MessageType = messageType, Sort = sort, Token = ct }.ListMatchingIdsAsync();

    private Task<List<string>> ImportSingleFileAsync(string path, Progress<ImportProgress> progress, CancellationToken ct) =>
        new ImportJob { FilePath = path, Progress = progress, Reporter = new ImportStatusReporter { Owner = this, Token = ct } }.RunSingleFileImport();

    private Task<List<MessageRow>> FetchPageAsync(List<long> ids, int skip) =>
        new FetchMessagesContext { Ids3 = ids, Skip = skip, Counter = new CountContext { Owner = this } }.FetchPageByIds();

    private Task<long> CountMatchesAsync(string query, string? messageType, CancellationToken ct) =>
        new CountContext { Owner = this, Query = query, MessageType = messageType, Token = ct }.CountMatches();

    private Task<SearchPageResult> SearchPageAsync(string query, string? messageType, int offset, MessageSort sort, CancellationToken ct) =>
        new SearchPageContext { Offset = offset, Sort = sort, Context = new CountContext { Owner = this, Query = query, MessageType = messageType, Token = ct } }.SearchPage();

    private Task<SearchPageResult> SearchFirstPageAsync(string query, string? messageType, CancellationToken ct) =>
        repository.SearchPageAsync(query, messageType, 0L, 250, ct);

    private (string, List<ParsedNode>) ParseMessage(MessageRow message, bool strict, CancellationToken token) =>
        new MessageSelectContext { Owner = this, Message = message, Strict = strict, Token = token }.ParseMessage();

    // Every stored message goes through the repository's batch removal.
    private async Task RemovePhiFromAllAsync(IProgress<PhiRemovalProgress> progress, CancellationToken ct) =>
        await repository.RemovePhiFromMessagesAsync(await repository.ListMatchingIdsAsync(string.Empty, null, null, ct), ct);

    private Task BuildSearchIndex(IProgress<ImportProgress> progress, long startOffset, CancellationToken ct) =>
        new ImportScope { Owner = this, Progress = progress, StartOffset = startOffset, Token = ct }.BuildSearchIndex();

    private void ReportScanProgress(string key, (long, long) sample) =>
        new ProgressSampleHandler { Owner = this, Key = key }.ReportScanProgress(sample);

    // The scan keeps every matching id and the rows of the first page, which the filter shows.
    internal Task<FilteredScanResult> ScanFilteredMessagesAsync(string query, string? messageType, List<FieldFilter> filters, IProgress<(long, long)> progress, CancellationToken ct) =>
        repository.ScanFilteredMessagesAsync(query, messageType, filters, PageSize, progress, 0L, ct);

    // Keeps messageId: with an explicit list only those ids go, otherwise every other message.
    private Task<long> DeleteMessagesAsync(long messageId, List<long>? toDelete, IProgress<ImportProgress> progress, CancellationToken ct) =>
        toDelete != null ? repository.DeleteMessagesAsync(toDelete, ct, progress) : repository.DeleteAllMessagesExceptAsync(messageId, ct, progress);

    private Task<long> CountWithFieldFilterAsync(SearchRequest request, CancellationToken ct) =>
        new CountRequest { Owner = this, Criteria = request, Token = ct }.CountWithFieldFilterAsync();

    private Task<long> CountAsync(SearchRequest request, CancellationToken ct) =>
        new CountRequest { Owner = this, Criteria = request, Token = ct }.CountAsync();

    // UpdateFieldInAllMessagesAsync keeps its arguments here in call order (segment, field,
    // component, value, subcomponent) and reads them back for the status and the activity payload.
    private sealed class FieldUpdateProgressReporter
    {
        public DocumentViewModel Owner = null!;
        public string FieldName = null!;
        public int ComponentIndex;
        public int SubIndex;
        public string NewValue = null!;
        public int ValueKind;
        public CancellationToken CancelToken;
        public bool Silent;

        internal void ReportFieldProgress(FieldUpdateProgress progress)
        {
            if (!Silent)
                Owner.ReportStageProgress(progress.Stage, progress.ProcessedMessages, progress.TotalMessages);
        }
    }

    private sealed class FieldUpdateAllClosure
    {
        public FieldUpdateProgressReporter Reporter = null!;
        public long? MessageId;
        public Progress<FieldUpdateProgress> Progress = null!;

        // The store's fifth argument reaches the text rewrite as its sub-component index.
        internal Task<int> UpdateAllFieldsAsync() => Reporter.Owner.repository.SetFieldValueInAllMessagesAsync(
            Reporter.FieldName, Reporter.ComponentIndex, Reporter.SubIndex, Reporter.NewValue, Reporter.ValueKind, Progress, Reporter.CancelToken);

        internal bool MatchesMessageId(MessageRow row) => row.Id == MessageId;
    }

    // State of RemovePhiFromMessagesAsync: the distinct ids, the row to reselect and the token.
    private sealed class PageLoadContext
    {
        public DocumentViewModel Owner = null!;
        public List<long> MessageIds = null!;
        public long? TargetId;
        public CancellationToken CancelToken;

        internal Task RemovePhiAsync() => Owner.repository.RemovePhiFromMessagesAsync(MessageIds, CancelToken);

        internal bool MatchesTargetId(MessageRow row) => row.Id == TargetId;

        internal bool ContainsId(MessageRow row) => MessageIds.Contains(row.Id);
    }

    // The order entry of the field filter RemoveSingleFieldFilterAsync removes.
    private sealed class FilterIndexContext
    {
        public int FilterIndex;
        public string FilterTypeName = null!;

        internal bool Matches(FilterOrderEntry entry) => entry.FilterType == FilterTypeName && entry.Index == FilterIndex;
    }

    // Parses the rows of the shown page that are not cached yet, so selecting one later finds its
    // tree ready. A cancelled build just stops.
    private sealed class MessageTreeBuilder
    {
        public DocumentViewModel Owner = null!;
        public CancellationToken CancelToken;
        public List<MessageRow> Messages = null!;
        public bool StrictMode;

        internal void BuildTrees()
        {
            try
            {
                foreach (var message in Messages)
                {
                    if (Owner.parsedCache.ContainsKey(message.Id))
                        continue;
                    var (raw, nodes) = new MessageSelectContext { Owner = Owner, Message = message, Strict = StrictMode, Token = CancelToken }.ParseMessage();
                    Owner.CacheParsedTree(message.Id, raw, nodes);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    // Hands import progress on to the document while CancelCheck still allows it.
    private sealed class ImportProgressReporter
    {
        public Func<bool> CancelCheck = null!;
        public DocumentViewModel Owner = null!;

        internal void ReportImportProgress(ImportProgress progress)
        {
            if (CancelCheck())
                Owner.ReportImportProgress(progress);
        }
    }

    // Waits until the running search-index build has ended; returns at once when none runs.
    private async Task WaitForSearchIndexAsync(CancellationToken ct = default)
    {
        while (IsSearchIndexBuilding && backgroundTask is { } task)
        {
            await task.WaitAsync(ct);
            if (ReferenceEquals(task, backgroundTask))
                break;
        }
    }

    // Re-imports every file of the document into the initialised store and takes the message
    // types it reports.
    private async Task ReloadDataAsync()
    {
        var scope = new ExcludeAcksScope { Owner = this, Token = ResetImportToken(), ForceReimport = ExcludeAcks };
        var work = new ImportWorkItem { Context = scope, Progress = CreateProgressReporter() };
        ApplyMessageTypes(await Task.Run(work.RunInitializeAndImport, scope.Token));
    }

    // Every stored message, whatever the list shows.
    public Task<long> CountAllMessagesAsync(CancellationToken ct = default) => repository.CountMatchesAsync(string.Empty, null, ct);

    // The segment names the advanced search offers.
    public Task<List<string>> GetDistinctSegmentsAsync(CancellationToken ct) => repository.GetDistinctSegmentsAsync(ct);

    // Pasted text joins the messages the document already holds.
    public Task PasteMessagesFromText(string text) => ImportFromTextAsync(text, newSession: false);

    // The sort the grid header asked for: the column already sorted flips its direction, another
    // column starts ascending.
    public void SortBy(MessageSortColumn column) =>
        _ = ApplySortAsync(new MessageSort(column, messageSort.Column == column && !messageSort.Descending));

    private string? customSortPath;
    private bool customSortDescending;

    // A custom column sorts the loaded page by its value in each row; clicking it again flips the order.
    public void SortByCustomField(string path)
    {
        customSortDescending = customSortPath == path && !customSortDescending;
        customSortPath = path;
        string Key(MessageRow r) => r.CustomFields?.GetValueOrDefault(path) ?? "";
        Rows = new ObservableCollection<MessageRow>(customSortDescending
            ? Rows.OrderByDescending(Key, StringComparer.OrdinalIgnoreCase)
            : Rows.OrderBy(Key, StringComparer.OrdinalIgnoreCase));
    }

    // The ids of the grid's rows in their shown order.
    public List<long> CurrentOrderIds => Rows.Select(r => r.Id).ToList();

    // The column the search box is set to, and the one the last search ran on (null: the whole message).
    public string? SearchColumn { get; set; }
    public string? CommittedSearchColumn { get; set; }
    public string? EffectiveSearchColumn => CommittedSearchColumn ?? SearchColumn;

    public List<SearchCriteria> AdvancedSearchGroups => searchCriteria;

    // The query last picked from the recent-searches list.
    public string? SelectedOptionSearchQuery { get; set; }

    // The unique-values window's filter: the chosen values, with the empty value for "blank".
    public Task ApplyBulkFieldFilterAsync(string fieldName, int fieldIndex, int componentIndex, int subComponentIndex,
        List<string> values, bool includeBlank, FieldCondition? condition) =>
        ApplyIncludeAnyFieldFiltersAsync(fieldName, fieldIndex, componentIndex,
            includeBlank ? [.. values, ""] : values, subComponentIndex, condition);

    // Writes an edit the view built from the selected message's raw text (structural copy/move items).
    public Task ReplaceSelectedRawAsync(string edited, string operation)
    {
        if (string.IsNullOrEmpty(edited) || string.Equals(edited, selectedRawMessage, StringComparison.Ordinal))
            return Task.CompletedTask;
        return ReplaceSegmentField(edited, operation,
            JsonSerializer.Serialize(new MessageKey<string, string>(operation, selectedRow?.ControlId ?? "")));
    }
}
