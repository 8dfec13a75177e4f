/*
 * Runs the search index build and the searches that refill the message list. IndexPendingRowsAsync
 * asks the repository where indexing should resume and reports that position. IndexAllRowsAsync
 * runs BuildSearchIndex on the thread pool and resets or keeps the index status. Once the build
 * completes, it starts structure analysis on the UI thread. RefreshAdvancedSearchAsync uses the
 * exportProgress counter as a version stamp, so results from an older call are dropped.
 * RestoreListStateAsync clears the current search, reapplies the saved pieces, then runs exactly
 * one kind of search.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UiStrings = Resources2.UiStrings;

namespace WelviRo
{
    public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Looks up where the search index build should resume and, when there is work left, reports the
        /// starting position. Returns the resume point and total, or null when the lookup failed.
        /// </summary>
        private async Task<(long, long)?> IndexPendingRowsAsync(IProgress<ImportProgress> progress, long startOffset, CancellationToken cancellationToken)
        {
            try
            {
                (long, long) resume = await repository.GetResumePointAsync(cancellationToken, startOffset);
                // Item2 is the total; when it is zero or negative there is nothing left to index,
                // so the point is returned without a progress report.
                if (resume.Item2 <= 0L)
                {
                    return resume;
                }
                // The title depends on whether importGate has no free count left.
                string title = importGate.CurrentCount == 0 ? UiStrings.anO() : UiStrings.ani();
                // Only the resume position (Item1) and total (Item2) are filled in; the other
                // counters are reported as zero.
                progress.Report(new ImportProgress(0, 0, 0L, 0L, resume.Item1, resume.Item2, title, String.Empty));
                return resume;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it instead of a null result.
                throw;
            }
            catch (Exception ex)
            {
                AppLogger.Warn(UiStrings.BiJ() + AppLogger.Describe(ex));
                // Null marks a failed lookup, which differs from a returned total of zero meaning
                // no work.
                return null;
            }
        }

        /// <summary>
        /// Reruns the current advanced search and shows its first page, unless a newer search started
        /// meanwhile or the advanced search is no longer applied.
        /// </summary>
        private async Task RunDeferredRefresh()
        {
            try
            {
                // Each call bumps the counter and keeps its own value. If call A takes 5 and call
                // B starts during the await and takes 6, A finds 5 != 6 on resuming and returns
                // without touching the list.
                int version = ++exportProgress;
                // The criteria are copied so that edits to searchCriteria made during the await do
                // not change the list being searched.
                List<SearchCriteria> criteria = searchCriteria.ToList();
                AdvancedSearchResult result = await SearchAdvancedAsync(criteria, advancedAndLogic, 0L, 250, null, CancellationToken.None);
                if (version != exportProgress || !advancedSearchApplied)
                {
                    return;
                }
                // Paging restarts at page 1 and the tertiary sort is reset before Rows is replaced
                // with the first 250 results.
                pageIndexBase = 1;
                messageRows.Clear();
                advancedMatchIds = result.MatchingIds;
                tertiarySort = MessageSort.Default;
                matchCount = result.TotalMatches;
                pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / 250d));
                Rows = new ObservableCollection<MessageRow>(result.Rows);
                RefreshPagingStatus();
                // With a non-default sort, page 1 is loaded again through
                // LoadAdvancedSearchPageAsync; this is skipped when nothing matched.
                if (!messageSort.IsDefault && result.MatchingIds.Count > 0)
                {
                    await LoadAdvancedSearchPageAsync(1);
                }
                if (SelectedRow == null && Rows.Count > 0)
                {
                    SelectedRow = Rows[0];
                }
                RefreshActiveFilters();
            }
            catch (Exception ex)
            {
                // Failures are shown in StatusText with the exception message rather than thrown.
                StatusText = UiStrings.BHo() + ex.Message;
            }
        }

        /// <summary>
        /// Restores a saved list view: queries, message type, sort, field filters, excluded values and
        /// advanced groups, then runs whichever search they call for.
        /// </summary>
        private async Task RestoreListStateAsync(ListState state)
        {
            // Current search state is cleared first, so restored values replace it instead of
            // merging with it.
            ClearSearch();
            ResetFilterOrders();
            foreach (string query in state.Queries ?? new List<string>())
            {
                string text = (query ?? String.Empty).Trim();
                // Blank queries are skipped, and duplicates are skipped when they match ignoring
                // case.
                if (text.Length > 0 && !excludedValues.Contains(text, StringComparer.OrdinalIgnoreCase))
                {
                    excludedValues.Add(text);
                }
            }
            // The fallback is used when the saved type is empty or not among the current
            // messageTypes.
            SelectedMessageType = (!String.IsNullOrEmpty(state.MessageType) && messageTypes.Contains(state.MessageType)) ? state.MessageType : UiStrings.aMV();
            SearchThisMessageOnly = state.ThisMessageOnly;
            // A null or unrecognised SortColumn yields the default sort.
            MessageSort sort = Enum.TryParse<MessageSortColumn>(state.SortColumn, out MessageSortColumn column) ? new MessageSort(column, state.SortDescending) : MessageSort.Default;
            if (sort != messageSort)
            {
                messageSort = sort;
                RaisePropertyChanged(UiStrings.BHX());
            }
            fieldFilters.AddRange(state.FieldFilters ?? new List<FieldFilter>());
            foreach (var (key, values) in state.ExcludeLabels ?? new Dictionary<string, List<string>>())
            {
                // Each list is copied, and a null list becomes empty. A key that is already
                // present is overwritten.
                excludedFieldValues[key] = values?.ToList() ?? new List<string>();
            }
            List<SearchCriteria> groups = state.AdvancedGroups ?? new List<SearchCriteria>();
            ApplyFilterOrder(state);
            // Only one search runs: field filters take priority, then advanced groups, and
            // otherwise a plain new search.
            if (fieldFilters.Count > 0)
            {
                await ScanWithFilters(UiStrings.Bij(), new List<FieldFilter>(), true, null);
            }
            else if (groups.Count > 0)
            {
                bool andLogic = state.AdvancedAndLogic;
                AdvancedSearchResult result = await SearchAdvancedAsync(groups, andLogic, 0L, 250, null, CancellationToken.None);
                await ApplyAdvancedSearchResultsAsync(groups, andLogic, result);
            }
            else
            {
                await NewSearchAsync(default);
            }
            // The saved filter order is applied again once the chosen search has finished.
            ApplyFilterOrder(state);
            RefreshActiveFilters();
        }

        /// <summary>
        /// Builds the search index on the thread pool, then updates the index status and, once the build
        /// finished, starts the background structure analysis.
        /// </summary>
        private async Task IndexAllRowsAsync(IProgress<ImportProgress> progress, long startOffset, CancellationToken cancellationToken)
        {
            // This flag becomes true only when BuildSearchIndex returns without throwing.
            bool completed = false;
            try
            {
                try
                {
                    await Task.Run(() => BuildSearchIndex(progress, startOffset, cancellationToken), cancellationToken);
                    completed = true;
                }
                catch (OperationCanceledException)
                {
                    AppLogger.Info(IsIndexPaused ? UiStrings.Bik() : "Structure analysis canceled by user.");
                }
                catch (Exception ex)
                {
                    AppLogger.Warn(UiStrings.BiL() + AppLogger.Describe(ex));
                }
            }
            finally
            {
                // A paused, unfinished build keeps its building flag and shows the percent
                // reached. Any other outcome clears the status, with a percent of 1 only on
                // completion.
                if (!completed && IsIndexPaused)
                {
                    SearchIndexStatusText = UiStrings.aNp() + SearchIndexPercent.ToString(UiStrings.aNQ()) + UiStrings.Bil();
                }
                else
                {
                    IsSearchIndexBuilding = false;
                    SearchIndexPercent = completed ? 1 : 0;
                    SearchIndexStatusText = String.Empty;
                }
                if (completed)
                {
                    try
                    {
                        // Structure analysis is scheduled without being awaited, so only
                        // exceptions thrown while scheduling reach this catch.
                        RunOnUiThreadAsync(StartBackgroundStructureAnalysis);
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Warn(UiStrings.BiM() + AppLogger.Describe(ex));
                    }
                }
            }
        }
    }
}
