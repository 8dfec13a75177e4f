/*
 * Filters the message list, shows a chosen message and restores a saved list layout, with the
 * heavy scan work run on the thread pool. A field-filter scan cancels any running search and runs
 * in the background under the index lock. It then swaps in the matching ids, page counts and first
 * page of rows. If the scan is cancelled or fails, those are rolled back unless a newer scan has
 * taken over. Structure analysis waits for indexing or a delay, and pauses indexing if it is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Resources2;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    // Runs the field-filter scan and loads the first page of matches. On cancel or
    // failure the previous filters, ids and search are put back.
    private async Task<FilterScanOutcome> ScanWithFilters(
        string searchText,
        List<FieldFilter> previousFilters,
        bool reloadOnFailure,
        Action? restoreUiState)
    {
        searchCancellation?.Cancel();
        searchCancellation = new CancellationTokenSource();
        var token = searchCancellation.Token;
        // Each scan bumps scanGeneration, so a later scan changes the value this one compares
        // against in its catch blocks.
        var scanVersion = ++scanGeneration;
        uniqueValuesCancellation?.Cancel();
        uniqueValueCache = null;

        // These are kept so a cancelled or failed scan can put the previous result set back.
        var savedIds = filteredMessageIds;
        var savedSearch = pendingFieldSearch;

        BeginProgress(searchText, false, true);
        await DelayAtPriority(DispatcherPriority.Render);

        matchCount = 0L;
        pageIndexBase = 1;
        pageCount = 1;
        string? persistentStatus = null;
        try
        {
            try
            {
                var query = GetCombinedSearchQuery();
                var messageType = SelectedMessageType == UiStrings.AllMessageTypes() ? null : SelectedMessageType;
                var progress = new Progress<(long, long)>(sample => ReportScanProgress(searchText, sample));
                // The filter list is copied before it goes to the background task, so the
                // rollback's Clear and AddRange never touch the list being scanned.
                var filters = fieldFilters.ToList();

                FilteredScanResult result;
                // The index lock is held only while the background scan runs and is released
                // before the UI state is updated.
                using (await AcquireIndexLockAsync(query, token))
                {
                    // ConfigureAwait(true) resumes on the captured context, so the assignments
                    // below run where the scan was started.
                    result = await Task.Run(
                        () => ScanFilteredMessagesAsync(query, messageType, filters, progress, token),
                        token).ConfigureAwait(true);
                }

                filteredMessageIds = result.MatchingIds;
                pendingFieldSearch = (query, messageType);
                secondarySort = MessageSort.Default;
                matchCount = filteredMessageIds.Count;
                // Pages hold 250 rows, so 501 matches give ceil(2.004) = 3 pages, and zero matches
                // still give one page.
                pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / 250d));
                pageIndexBase = 1;
                // The flag is true only while the new rows are set and the first row is parsed,
                // and the finally block clears it even if parsing throws.
                suppressSelectionParse = true;
                try
                {
                    Rows = new ObservableCollection<MessageRow>(result.Rows);
                    RefreshPagingStatus();
                    var firstRow = Rows.Count > 0 ? Rows[0] : null;
                    // The backing field is set directly, so the change notification is raised by
                    // hand.
                    selectedRow = firstRow;
                    RaisePropertyChanged(UiStrings.SelectedRowProperty());
                    if (firstRow != null)
                        await ParseMessageAsync(firstRow);
                }
                finally
                {
                    suppressSelectionParse = false;
                }

                await YieldAtPriority(DispatcherPriority.Loaded);

                // With a non-default sort, page 1 is reloaded; if that load returns false, the
                // current status text is kept as a persistent status.
                var keepStatus = !messageSort.IsDefault;
                if (keepStatus)
                    keepStatus = !await LoadPageAsync(1, default);
                if (keepStatus)
                    persistentStatus = StatusText;

                RefreshActiveFilters();
                return FilterScanOutcome.Completed;
            }
            catch (OperationCanceledException)
            {
                // If scanGeneration has moved on, a newer scan owns the state, so nothing is
                // restored and the progress display is left to the newer scan.
                if (scanVersion != scanGeneration)
                    return FilterScanOutcome.Superseded;

                fieldFilters.Clear();
                fieldFilters.AddRange(previousFilters);
                filteredMessageIds = savedIds;
                pendingFieldSearch = savedSearch;
                secondarySort = MessageSort.Default;
                restoreUiState?.Invoke();
                StatusText = UiStrings.FilterCancelledStatus();
                if (reloadOnFailure)
                    await NewSearchAsync(default);
                // The status is captured after any reload, so text set by NewSearchAsync is what
                // persists.
                persistentStatus = StatusText;
                return FilterScanOutcome.Cancelled;
            }
            catch (Exception ex)
            {
                if (scanVersion != scanGeneration)
                    return FilterScanOutcome.Superseded;

                fieldFilters.Clear();
                fieldFilters.AddRange(previousFilters);
                filteredMessageIds = savedIds;
                pendingFieldSearch = savedSearch;
                secondarySort = MessageSort.Default;
                restoreUiState?.Invoke();
                StatusText = string.Concat(UiStrings.FilterFailedPrefix(), ex.Message);
                if (reloadOnFailure)
                {
                    // Errors from the reload are swallowed here, so the scan's failure message
                    // stays the reported status.
                    try
                    {
                        await NewSearchAsync(default);
                    }
                    catch
                    {
                    }
                }
                persistentStatus = StatusText;
                return FilterScanOutcome.Failed;
            }
        }
        finally
        {
            // A persistent status replaces the progress display; otherwise progress is reset,
            // unless a newer scan has taken over the display.
            if (persistentStatus != null)
                SetPersistentStatus(persistentStatus);
            else if (scanVersion == scanGeneration)
                ResetProgress();
        }
    }

    // Waits for the search index or the delay; if indexing is still running it is
    // paused while the structure analysis runs.
    private async Task RunStructureAnalysisAsync(
        Hl7StructureViewModel structureViewModel,
        IProgress<AnalyzeProgress> progress,
        Task delayTask,
        int scanVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            // The index wait itself takes no token; cancellation only stops this method from
            // waiting on it.
            var searchIndexTask = WaitForSearchIndexAsync(default);
            await Task.WhenAny(searchIndexTask, delayTask).WaitAsync(cancellationToken);
            if (searchIndexTask.IsCompleted)
            {
                await structureViewModel.AnalyzeAsync(progress, cancellationToken);
            }
            else
            {
                using (await PauseIndexingAsync())
                {
                    await structureViewModel.AnalyzeAsync(progress, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The flag is cleared only when no newer analysis has started, so a later run's flag
            // is left alone.
            if (scanVersion == analysisGeneration)
                analysisStarted = false;
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(string.Concat(UiStrings.AnalysisFailedLog(), AppLogger.Describe(ex)));
            if (scanVersion == analysisGeneration)
                analysisStarted = false;
            throw;
        }
    }

    // Brings the message into view (loading its page when needed) and selects it,
    // retrying until the shown raw text matches the stored message.
    private async Task<bool> ExamineMessageCoreAsync(long messageId)
    {
        // The current page is checked first; only a miss triggers the full id collection.
        var row = messageRows.FirstOrDefault(r => r.Id == messageId);
        if (row == null)
        {
            var ids = await CollectMatchingIds(CancellationToken.None, true, null);
            var index = ids.IndexOf(messageId);
            if (index < 0)
                return false;

            // The message's position in the id list gives its page; position 600 gives 600 / 250 +
            // 1 = page 3.
            await LoadPageAsync(index / 250 + 1, default);
            row = messageRows.FirstOrDefault(r => r.Id == messageId);
            if (row == null)
                return false;
        }

        var rawText = await repository.GetRawMessageAsync(messageId, CancellationToken.None);
        // Selection can change while parsing is awaited, so success needs the row still selected
        // and selectedRawMessage equal to the raw text.
        for (var attempts = 0; attempts < 3; attempts++)
        {
            selectedRow = row;
            RaisePropertyChanged(UiStrings.SelectedRowProperty());
            await ParseMessageAsync(row);
            if (ReferenceEquals(selectedRow, row) && string.Equals(selectedRawMessage, rawText, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    public async Task<bool> ApplyMessagePayloadAsync(JsonElement element)
    {
        var messageId = await ParseMessageIdAsync(element);
        // A payload without a message id returns false without setting a replay note.
        if (!messageId.HasValue)
            return false;

        if (await ExamineMessageCoreAsync(messageId.Value))
            return true;

        LastReplayNote = UiStrings.ReplayMessageNotFoundNote();
        return false;
    }

    public async Task<bool> RestoreListStateFromJsonAsync(string json)
    {
        // Null or empty input returns false without logging.
        if (string.IsNullOrEmpty(json))
            return false;

        ListState? state;
        try
        {
            using var document = JsonDocument.Parse(json);
            state = ReadListState(document.RootElement);
        }
        catch (JsonException ex)
        {
            AppLogger.Warn(string.Concat(UiStrings.ListStateParseFailedLog(), AppLogger.Describe(ex)));
            return false;
        }

        if (state == null)
            return false;

        await RestoreListStateAsync(state);
        return true;
    }
}
