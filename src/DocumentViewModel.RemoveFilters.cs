/*
 * Removes field filters from the document view and strips patient-identifying data from every
 * message, then brings the visible results back in line. The lookup methods find a filter in
 * fieldFilters and hand its position to an index-based remover. That remover rescans with
 * ScanWithFilters when filters remain, and otherwise reruns the combined search and reloads the
 * first page. A successful removal is written to the activity log with a JSON payload describing
 * the filter. PHI removal pauses indexing and works off the UI thread, then clears the caches and
 * re-filters or reloads the current page.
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
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo
{
    public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// An index outside fieldFilters returns at once, with nothing removed, rescanned or
        /// logged.
        /// </summary>
        public async Task RemoveExcludeFieldFiltersAsync(int index)
        {
            if (index < 0 || index >= fieldFilters.Count)
                return;

            var filter = fieldFilters[index];
            var filterLabel = filter.OnMessageType
                ? UiStrings.aLg()
                : FormatFieldPathWithCondition(filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex, filter.Condition);
            // Snapshot taken before removal, so ScanWithFilters receives the filter set as it was
            // before this change.
            var previousFilters = fieldFilters.ToList();
            var filterKey = BuildFilterKey(filter);
            // Every filter whose key equals this one is removed, so duplicates sharing the key go
            // too, not just the entry at index.
            fieldFilters.RemoveAll(f => BuildFilterKey(f) == BuildFilterKey(filter));
            excludedFieldValues.Remove(filterKey);
            var progressTitle = filter.IncludeAny
                ? string.Concat(UiStrings.BIq(), filterLabel, UiStrings.Wq())
                : string.Concat(UiStrings.BIQ(), filterLabel, UiStrings.Wq());

            // Read after the removal, so this branch reflects whichever filters remain.
            if (HasFieldFilter)
            {
                await ScanWithFilters(progressTitle, previousFilters, true, null);
            }
            else
            {
                // No filters remain, so the filtered id set and pending field search are dropped
                // before the unfiltered query runs.
                filteredMessageIds = null;
                pendingFieldSearch = null;
                string errorText = null;
                using (var cts = new CancellationTokenSource())
                {
                    // Published so other code can cancel this run; the finally clears it only if
                    // no later operation has replaced it.
                    firstPageLoadCancellation = cts;
                    BeginProgress(progressTitle, true, true);
                    try
                    {
                        var query = GetCombinedSearchQuery();
                        var messageType = SelectedMessageType == UiStrings.aMV() ? null : SelectedMessageType;

                        try
                        {
                            await RunQueryAsync(query, cts.Token);
                        }
                        catch (SearchIndexUnavailableException ex)
                        {
                            // Errors are held in errorText and applied in the outer finally after
                            // ResetProgress. Returning here also skips the activity log entry at
                            // the end of the method.
                            errorText = string.Concat(UiStrings.BHo(), ex.Message);
                            return;
                        }
                        catch (OperationCanceledException)
                        {
                            ResetResults(UiStrings.BIM());
                            errorText = UiStrings.BIM();
                            return;
                        }

                        SearchPageResult result;
                        try
                        {
                            // The first page is fetched on a pool thread, and ConfigureAwait(true)
                            // resumes on the UI context so Rows can be replaced below.
                            result = await Task.Run(() => SearchFirstPageAsync(query, messageType, cts.Token)).ConfigureAwait(true);
                        }
                        catch (OperationCanceledException)
                        {
                            ResetResults(UiStrings.BIm());
                            errorText = UiStrings.BIm();
                            return;
                        }

                        matchCount = result.TotalMatches;
                        // Pages hold 250 rows: 501 matches gives ceil(2.004) = 3 pages, and 0
                        // matches still gives 1 page.
                        pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / 250d));
                        pageIndexBase = 1;
                        // Set while rows are swapped and the first row is parsed; the finally
                        // clears it even if parsing throws.
                        suppressSelectionParse = true;
                        try
                        {
                            Rows = new ObservableCollection<MessageRow>(result.Rows);
                            RefreshPagingStatus();
                            var firstRow = Rows.Count > 0 ? Rows[0] : null;
                            // Assigns the backing field and raises the change notification by
                            // hand.
                            selectedRow = firstRow;
                            RaisePropertyChanged(UiStrings.ams());
                            if (firstRow != null)
                                await ParseMessageAsync(firstRow);
                        }
                        finally
                        {
                            suppressSelectionParse = false;
                        }

                        // Lets dispatcher work at higher priority than Loaded run before the
                        // active-filter display is refreshed.
                        await YieldAtPriority(DispatcherPriority.Loaded);
                        RefreshActiveFilters();
                    }
                    finally
                    {
                        if (ReferenceEquals(firstPageLoadCancellation, cts))
                            firstPageLoadCancellation = null;
                        ResetProgress();
                        if (errorText != null)
                            StatusText = errorText;
                    }
                }
            }

            // Captures the removed filter's identity; a null Condition serialises its three
            // indices and value as nulls.
            var payload = JsonSerializer.Serialize(new ConditionKey<string, string, int, int, int, int?, int?, int?, string>(
                filter.IncludeAny ? UiStrings.BIr() : UiStrings.BIR(),
                filter.Segment,
                filter.FieldIndex,
                filter.ComponentIndex,
                filter.SubComponentIndex,
                filter.Condition?.FieldIndex,
                filter.Condition?.ComponentIndex,
                filter.Condition?.SubComponentIndex,
                filter.Condition?.Value));
            RecordActivity(UiStrings.aTD(),
                filter.IncludeAny ? string.Concat(UiStrings.BIs(), filterLabel) : string.Concat(UiStrings.BIS(), filterLabel),
                null, DocumentId, Title, payload);
        }

        /// <summary>
        /// Segment matches ignoring case, indices match exactly and the condition is compared with
        /// Equals; only the first match is removed, and no match is a no-op.
        /// </summary>
        public async Task RemoveExcludeFieldFilterAsync(string segment, int fieldIndex, int componentIndex, int subComponentIndex, FieldCondition condition)
        {
            var index = fieldFilters.FindIndex(f =>
                string.Equals(f.Segment, segment, StringComparison.OrdinalIgnoreCase) &&
                f.FieldIndex == fieldIndex &&
                f.ComponentIndex == componentIndex &&
                f.SubComponentIndex == subComponentIndex &&
                Equals(f.Condition, condition));
            if (index < 0)
                return;
            await RemoveExcludeFieldFiltersAsync(index);
        }

        /// <summary>
        /// Value is compared ordinally (case-sensitive); returns false without touching anything
        /// when no filter matches.
        /// </summary>
        public async Task<bool> RemoveFieldFilterMatchingAsync(string segment, int fieldIndex, int componentIndex, string value)
        {
            var index = fieldFilters.FindIndex(f =>
                string.Equals(f.Segment, segment, StringComparison.OrdinalIgnoreCase) &&
                f.FieldIndex == fieldIndex &&
                f.ComponentIndex == componentIndex &&
                string.Equals(f.Value, value, StringComparison.Ordinal));
            if (index < 0)
                return false;
            await RemoveSingleFieldFilterAsync(index);
            return true;
        }

        public async Task<int> RemoveFieldFiltersAsync(string segment, int fieldIndex, int componentIndex)
        {
            var removed = 0;
            // Walks backwards so removing at position never shifts the indices still to be
            // visited.
            for (var position = fieldFilters.Count - 1; position >= 0; position--)
            {
                var filter = fieldFilters[position];
                if (!string.Equals(filter.Segment, segment, StringComparison.OrdinalIgnoreCase) ||
                    filter.FieldIndex != fieldIndex || filter.ComponentIndex != componentIndex)
                    continue;
                await RemoveSingleFieldFilterAsync(position);
                removed++;
            }
            return removed;
        }

        public async Task RemovePhiFromAllMessagesAsync()
        {
            var cancelToken = ResetImportToken();
            // Once the removal finishes, this flag mutes progress reports and stops the
            // cancellation handler from catching later exceptions.
            var silent = false;
            try
            {
                // Remembered so the same message can be reselected after the page reloads.
                var targetId = selectedRow?.Id;
                BeginProgress(UiStrings.BIT(), true, true);
                var progress = new Progress<PhiRemovalProgress>(p =>
                {
                    if (!silent)
                        ReportStageProgress(p.Stage, p.ProcessedMessages, p.TotalMessages);
                });
                // Any running export is cancelled before the messages are rewritten.
                exportCancellation?.Cancel();
                await ReanalyseAsync(false);

                // Indexing stays paused only while the removal runs; disposing the returned handle
                // ends the pause.
                using (await PauseIndexingAsync())
                {
                    await Task.Run(() => RemovePhiFromAllAsync(progress, cancelToken));
                }

                silent = true;
                IsModified = true;
                RecordActivity(UiStrings.aTF(), UiStrings.BIt(), null, DocumentId, Title,
                    JsonSerializer.Serialize(new ActionHolder<string>(UiStrings.BIU())));
                // The index is rebuilt unless a build is already in progress.
                if (!IsSearchIndexBuilding)
                    EnsureSearchIndex();
                // Parsed trees, their cache order and the unique-value cache all hold content from
                // before the removal, so they are discarded.
                parsedCache.Clear();
                parsedTreeCacheOrder.Clear();
                uniqueValueCache = null;
                ResetStructureState(false);
                advancedMatchIds = null;

                var succeeded = true;
                if (HasFieldFilter)
                {
                    filteredMessageIds = null;
                    // The filtered id set is cleared so the scan recomputes matches against the
                    // rewritten messages; only a Failed outcome counts as failure.
                    var outcome = await ScanWithFilters(UiStrings.BIN(), fieldFilters.ToList(), true, null);
                    succeeded = outcome != FilterScanOutcome.Failed;
                }
                else
                {
                    // Reloads the current page. The previous row is reselected by id, with a fall
                    // back to the first row, or null on an empty page.
                    succeeded = await LoadPageAsync(pageIndexBase, default(CancellationToken));
                    MessageRow row = null;
                    if (targetId.HasValue)
                        row = messageRows.FirstOrDefault(r => r.Id == targetId);
                    if (row == null && messageRows.Count > 0)
                        row = messageRows[0];
                    selectedRow = row;
                    RaisePropertyChanged(UiStrings.ams());
                    if (row != null)
                        await ParseMessageAsync(row);
                }

                // Read before SetProgressStatus so the failure message can include whatever status
                // the reload left behind.
                var status = StatusText;
                SetProgressStatus(succeeded ? AppendQueryContext(UiStrings.BIV()) : string.Concat(UiStrings.BIu(), status));
            }
            catch (OperationCanceledException) when (!silent)
            {
                // Reached only for cancellation before the removal finished; later cancellations
                // fall to the general handler.
                ResetProgress();
                StatusText = UiStrings.BIv();
            }
            catch (Exception ex)
            {
                ResetProgress();
                // The prefix tells apart a failure during removal from a failure after it, when
                // the data was already changed.
                StatusText = silent ? string.Concat(UiStrings.BIw(), ex.Message) : string.Concat(UiStrings.BIW(), ex.Message);
            }
        }
    }
}
