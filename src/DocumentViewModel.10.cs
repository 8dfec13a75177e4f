/*
 * Filters, pages and changes messages in the local SQL index, and keeps the on-screen rows and
 * selection in step with it. FilterAsync stores the search state, counts and scans matching IDs in
 * the background, and then rebuilds _filteredIdsCache and the page totals on the UI thread. Page
 * loads slice that ID cache, fetch the rows, and pre-parse them into parsedCache. Every delete,
 * edit and PHI action runs the repository call with the busy flag set. It then stops early if
 * IsOnCurrentSqlProject() is true, and otherwise refilters or reloads and restores the selection
 * by message ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    public async Task FilterAsync(
        string? searchText, SearchMode searchMode,
        string? fieldFilter, int? fieldFilterIndex,
        bool preserveSelection = false, CancellationToken ct = default)
    {
        // The trimmed filter state is stored before the repository check, so later refreshes that
        // pass the _current* fields reuse it.
        _currentSearchText  = string.IsNullOrWhiteSpace(searchText) ? null : searchText.Trim();
        _currentSearchMode  = searchMode;
        _currentFieldFilter = string.IsNullOrWhiteSpace(fieldFilter) ? null : fieldFilter.Trim();
        _currentFieldFilterIndex = fieldFilterIndex;

        // Without a repository the view is only emptied; the filter state set above is kept.
        if (repository is null) { MessageRows.Clear(); MessagesCountText = ""; return; }

        try
        {
            // The status is set on the UI thread before the background count starts.
            await RunOnUiThreadAsync(() => SetStatus(Strings.Status_Counting));

            // The count and the scan run in order on the thread pool, and the count is passed into
            // the scan; ConfigureAwait(false) means the code after this await may resume off the
            // UI thread.
            var page = await Task.Run(async () =>
            {
                long total = await repository.CountMatchesAsync(
                    _currentSearchText, _currentSearchMode, ct);
                return await repository.ScanFieldFilterAsync(
                    _currentSearchText, _currentSearchMode,
                    _currentFieldFilter, 250, total, _currentFieldFilterIndex, ct);
            }).ConfigureAwait(false);

            var newIds = page.Ids;
            long newTotal = page.TotalMatches;

            // Everything that touches bound state is marshalled back to the UI thread.
            await RunOnUiThreadAsync(() =>
            {
                // The cached ID list is rebuilt only when the new ID sequence differs from the old
                // one in content or order.
                if (!_filteredIdsCache.SequenceEqual(newIds))
                {
                    _filteredIdsCache.Clear();
                    _filteredIdsCache.AddRange(newIds);
                }
                _filteredTotalCount = newTotal;
                totalRowCount = _filteredTotalCount;
                // Page count is the total divided by PageSize, rounded up, and never less than 1.
                // For example, 101 matches at 50 per page give 3 pages, and zero matches still
                // give 1.
                totalPages = Math.Max(1, (int)Math.Ceiling((double)totalRowCount / PageSize));
                PageJumpBoxText = string.Empty;
                MessageRows.Clear();
                OnPropertyChanged(nameof(CurrentPageText));
                // With no matches, the text is the empty-index message when no search text was
                // given, and the no-matches message otherwise.
                MessagesCountText = totalRowCount == 0
                    ? (searchText == null ? Strings.MessagesCount_Empty : Strings.MessagesCount_NoMatches)
                    : string.Format(Strings.MessagesCount_Of, totalRowCount);
                // The stopwatch is started by the first completed filter and then left running.
                if (!_dataTime.IsRunning) _dataTime.Start();
            });
        }
        catch (OperationCanceledException) { /* stale */ }
    }

    /// Reads and parses each row of a page in the background and caches the parsed tree.
    private Task PrefetchAndParsePageAsync(List<MessageRow> messages, CancellationToken ct, bool fromFolder)
    {
        // Rows are handled one at a time on a pool thread, and the token is checked before each
        // step so a cancelled page stops without caching partial work.
        return Task.Run(() =>
        {
            foreach (var row in messages)
            {
                if (ct.IsCancellationRequested) return;
                // Rows already in parsedCache are skipped, so reloading a page does not parse it
                // again.
                if (parsedCache.ContainsKey(row.Id)) continue;
                try
                {
                    var rawText = repository.GetMessageText(row.Id);
                    if (ct.IsCancellationRequested) return;
                    // Top-level children of the parse tree are cloned before caching; fromFolder
                    // is passed straight to the parser.
                    var nodes = Hl7Parser.ParseToTree(rawText, fromFolder).Children
                        .Select(CloneParsedNode)
                        .ToList();
                    if (ct.IsCancellationRequested) return;
                    CacheParsedTree(row.Id, rawText, nodes);
                }
                catch
                {
                }
            }
        });
    }

    /// Fetches one page of message rows by pre-computed IDs from the SQL index.
    private async Task LoadFilteredPageAsync(int page, CancellationToken ct)
    {
        if (repository is null) return;
        // Pages are 1-based, so page 3 at 50 per page starts at offset 100.
        var offset = (page - 1) * PageSize;
        // An offset past the cached IDs leaves an empty page instead of querying.
        if (offset >= _filteredIdsCache.Count) { MessageRows.Clear(); return; }

        // Slice just the requested page IDs from the in-memory list -- no SQL round-trip needed.
        var pageIds = _filteredIdsCache.Skip(offset).Take(PageSize).ToList();

        // Phase 1: single SQL query for all rows on this page.
        var messages = await Task.Run(() =>
            repository.FetchPageByIdsAsync(pageIds, offset, 250, CancellationToken.None));
        // The fetch itself runs with CancellationToken.None, so cancellation is only honoured
        // here, before parsing.
        if (ct.IsCancellationRequested) return;

        // Phase 2: read and parse the page's rows in the background.
        await PrefetchAndParsePageAsync(messages, ct, fromFolder: true);
    }

    /// Keeps right-click actions alive when the selected row is currently dehydrated.
    ///
    /// We snapshot the row image on a best-effort basis while it is hydrated, then
    /// restore that snapshot after a delete or PHI action mutates the SQL index.
    /// For currently dehydrated rows the restore is skipped (no snapshot available)
    /// but we still force a page reload so the lazy placeholder is refreshed.
    
    private async Task RestoreSelectionAfterMutationAsync(
        long selectedMessageId,
        int targetPage,
        int offsetInPage,
        MessageRow? snapshot,
        CancellationToken ct)
    {
        // Non-positive IDs mean nothing was selected, so there is nothing to restore.
        if (repository is null || selectedMessageId <= 0)
            return;

        // Always reload the target page so the UI reflects any DB mutation
        // (e.g. a field edit), preventing stale parsed tree data from lingering.
        // Temporarily suspend hydration around this reload too — otherwise
        // a SelectedRow change inside LoadPageAsync triggers a competing
        // EnsureSelectedHydratedAsync that re-hydrates the row to its current
        // (unmutated) DB state, discarding the edit we just applied.
        if (targetPage == currentPage)
        {
            _suppressNextSelectedHydration = true;
            await LoadPageAsync(currentPage, preserveSelection: false);
        }
        else
        {
            // Forward the flag through the filter path so the visual selection is
            // established after MessageRows is populated (not cleared by it).
            await FilterAsync(_currentSearchText, _currentSearchMode, FieldFilter, FieldFilterIndex, preserveSelection: true);
        }

        // The row is looked up by ID in the freshly loaded rows.
        var restored = MessageRows.FirstOrDefault(m => m.Id == selectedMessageId);
        // When the reloaded page lacks the row, the snapshot taken before the change is used
        // instead.
        var row = restored ?? snapshot;
        if (row is null)
        {
            // With neither a reloaded row nor a snapshot, all selection state is cleared.
            selectedRow = null;
            contentForView = null;
            selectedId = 0;
            return;
        }

        // A snapshot row is appended to MessageRows so it can be selected even though the current
        // page no longer holds it.
        if (restored is null)
            MessageRows.Add(row);

        // The backing field is cleared first, and SelectOnly runs only if not cancelled, so a
        // cancelled restore leaves nothing selected.
        selectedRow = null;
        if (!ct.IsCancellationRequested)
            SelectOnly(row);
    }

    public async Task DeleteRowsAsync(IReadOnlyList<MessageRow> rows, CancellationToken ct = default)
    {
        if (repository is null) return;
        // An empty selection is an error, unlike a missing repository, which returns quietly.
        if (rows.Count == 0) throw new InvalidOperationException(Strings.Error_NoRowsSelected);


        var selectedIds = new List<long>(rows.Count);
        foreach (var row in rows)
        {
            // Rows with non-positive IDs are dropped, so rows with IDs {0, 12, 15} delete only 12
            // and 15.
            if (row.Id > 0) selectedIds.Add(row.Id);
        }
        if (selectedIds.Count == 0)
            throw new InvalidOperationException(Strings.Error_NoValidSelected);

        try
        {
            SetBusy(true);


            var prog = CreateImportProgress(IsOnCurrentSqlProject);
            var deletedCount = await Task.Run(async () =>
            {
                // A single ID uses the single-message delete and reports exactly 1 deleted,
                // without progress reporting.
                if (selectedIds.Count == 1)
                {
                    await repository.DeleteMessageAsync(selectedIds[0], ct);
                    return 1L;
                }
                return await repository.DeleteMessagesAsync(selectedIds, ct, prog);
            }, ct);
            // When IsOnCurrentSqlProject() is true, the method returns before refreshing, and the
            // finally block still clears the busy state.
            if (IsOnCurrentSqlProject()) return;


            var field   = FieldFilter;
            int fi = FieldFilterIndex;


            // The current page is clamped to 1..totalPages+1, so page 5 with 3 pages becomes 4.
            currentPage    = Math.Max(1, Math.Min(currentPage, totalPages + 1));
            // Emptying the ID cache and total makes the following FilterAsync repopulate them from
            // the index.
            _filteredIdsCache.Clear();
            _filteredTotalCount = 0;

            await FilterAsync(_currentSearchText, _currentSearchMode, field, fi);
            // The message reports both the number of IDs requested and the count the repository
            // returned.
            Show(string.Format(Strings.Delete_Deleted_Fmt, selectedIds.Count, deletedCount));
        }
        finally
        {
            SetBusy(false);
            // The busy flag and maintenance state are reset even when the delete throws.
            ClearMaintenance();
        }
    }
    
    /// Delete all messages in SQL Index except those selected.
    public async Task DeleteAllExceptRowsAsync(IReadOnlyList<MessageRow> keepRows, CancellationToken ct = default)
    {
        if (repository is null) return;
        if (keepRows.Count == 0) throw new InvalidOperationException(Strings.Error_NoRowsSelected);


        // A HashSet makes the keep-check below a constant-time lookup per ID.
        var keepIds = new HashSet<long>();
        foreach (var row in keepRows)
        {
            if (row.Id > 0) keepIds.Add(row.Id);
        }
        if (keepIds.Count == 0)
            throw new InvalidOperationException(Strings.Error_NoValidSelected);

        try
        {
            SetBusy(true);


            var prog = CreateImportProgress(IsOnCurrentSqlProject);

            // One kept row uses the repository's delete-all-except call. With several kept rows,
            // the IDs deleted are every ID in the index that is not kept.
            long deletedCount = (keepIds.Count == 1) 
                ? await Task.Run(() => repository.DeleteAllMessagesExceptAsync(keepIds.First(), ct, prog), ct)
                : await Task.Run(async () => await repository.DeleteMessagesAsync((await repository.ListMatchingIdsAsync(string.Empty, null, null, ct)).Where(id => !keepIds.Contains(id)).ToList(), ct, prog));
            if (IsOnCurrentSqlProject()) return;


            var field = FieldFilter;
            int fi = FieldFilterIndex;
            // The view returns to page 1 because the remaining rows are few.
            currentPage    = 1;
            _filteredIdsCache.Clear();
            _filteredTotalCount = 0;


            await FilterAsync(_currentSearchText, _currentSearchMode, field, fi);
            Show(string.Format(Strings.DeleteInv_Operation_Done, keepIds.Count, deletedCount));
        }
        finally
        {
            SetBusy(false);
            ClearMaintenance();
        }
    }

    /// <summary>Delete a single row by its id.</summary>
    public async Task DeleteRowByIdAsync(long messageId)
    {
        if (repository is null) return;
        try
        {
            SetBusy(true);
            // This delete has no cancellation token and shows no progress.
            await Task.Run(async () => await repository.DeleteMessageAsync(messageId, CancellationToken.None));
            if (IsOnCurrentSqlProject()) return;

            // The row is removed from the current page in place, with no page reload or refilter.
            var removed = MessageRows.FirstOrDefault(r => r.Id == messageId);
            if (removed is not null) MessageRows.Remove(removed);
            if (_filteredIdsCache.Remove(messageId) && _filteredTotalCount > 0)
            {
                _filteredTotalCount--;
                totalRowCount = _filteredTotalCount;
                totalPages = Math.Max(1, (int)Math.Ceiling((double)totalRowCount / PageSize));
                OnPropertyChanged(nameof(CurrentPageText));
            }
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Update a single field of one message in the index and reload the page.
    /// Returns the number of index rows changed.
    /// </summary>
    public async Task<int> UpdateFieldAsync(
        MessageRow? row, string segment, int field, int comp, int subComp, string newValue,
        int repetition = 0, int segmentOccurrence = 0,
        CancellationToken ct = default)
    {
        if (repository is null) return 0;

        // Always resolve to the canonical DB id via the current row's index.
        // After a hydration event the Id may have been updated to the correct
        // v2 value; using a stale row.Id would miss the index entirely.
        long id = 0;
        // The row is located in the current page so its current ID is used. If it is not there, id
        // stays 0 and 0 is returned without touching the index.
        var idx = MessageRows.IndexOf(row!);
        if (idx >= 0) id = MessageRows[idx].Id;
        if (id == 0) return 0;  // row not found in current page

        try
        {
            SetBusy(true);
            await Task.Run(async () => await repository.UpdateFieldInMessageAsync(
                id, segment, field, comp, newValue, CancellationToken.None,
                subComp, repetition, segmentOccurrence));

            // Reload the page so both the middle panel (MessageRows) and the
            // bottom panel (contentForView / parsedNodes) reflect the new value.
            // RestoreSelectionAfterMutationAsync suspends auto-hydration and restores the
            // selection by ID, so no stale data is rendered.
            await RestoreSelectionAfterMutationAsync(id, currentPage, 0, null, ct);

            // A successful update always reports and returns 1 row changed.
            Show(string.Format(Strings.EditField_Updated_Fmt, 1));
            return 1;
        }
        finally { SetBusy(false); }
    }

    /// <summary>Update one field in every message of the index.</summary>
    public async Task<int> UpdateFieldInAllMessagesAsync(
        string segment, int field, int comp, string newValue, int subComp = 0,
        CancellationToken ct = default, bool silent = false)
    {
        if (repository is null) return 0;

        SetBusy(true);
        try
        {
            // Progress<T> posts callbacks to the context it was created on, here the caller's, so
            // the status can update while the work runs on the pool.
            var prog = new Progress<FieldUpdateProgress>(p =>
            {
                if (silent) return;
                var statusText = $"{Strings.EditField_Updating}{p.ProcessedMessages:N0} / {p.TotalMessages:N0}";
                // The fraction is null when the total is not positive, which avoids a divide by
                // zero; 250 of 1000 gives 0.25.
                var pct = p.TotalMessages <= 0 ? (double?)null : (double)p.ProcessedMessages / p.TotalMessages;
                StampIdentity(statusText, pct);
                ReportStageProgress(p.Stage ?? Strings.EditField_Title, p.ProcessedMessages, p.TotalMessages);
            });

            // The selection and its row are captured before the update, so the row can still be
            // restored if the reload drops it.
            long? selectedMessageId = selectedRow?.Id;
            var snapshot = selectedMessageId.HasValue
                ? MessageRows.FirstOrDefault(r => r.Id == selectedMessageId.Value)
                : null;

            var updated = await Task.Run(async () => await repository.UpdateFieldInAllMessagesAsync(
                segment, field, comp, newValue, prog, ct, subComp));

            ClearCache();

            if (selectedMessageId.HasValue)
                await RestoreSelectionAfterMutationAsync(selectedMessageId.Value, currentPage, 0, snapshot, ct);

            return updated;
        }
        finally
        {
            SetBusy(false);
            ClearMaintenance();
        }
    }

    private Progress<ImportProgress> CreateImportProgress(Func<bool> isSuppressed)
    {
        return new Progress<ImportProgress>(p =>
        {
            if (isSuppressed()) return;
            // Only the deleting stage with a positive estimate is shown; 300 of 1200 gives a 0.25
            // fraction.
            if (p.Stage == Strings.Status_Deleting && p.TotalMessagesEstimated > 0)
            {
                StampIdentity(
                    $"{Strings.Delete_Progress}{p.MessagesImported:N0} / {p.TotalMessagesEstimated:N0}",
                    (double)p.MessagesImported / p.TotalMessagesEstimated);
            }
        });
    }

    public async Task SaveRawMessageAsync(long messageId, string newRawText, CancellationToken ct = default)
    {
        if (repository is null || messageId <= 0) return;
        // Validation happens before the busy flag is set, and a failure surfaces as an exception
        // carrying the validator's error text.
        if (!TryValidateRawMessage(newRawText, out var error))
            throw new InvalidOperationException(error);

        try
        {
            SetBusy(true);
            await Task.Run(async () => await repository.ReplaceRawMessageAsync(messageId, newRawText, CancellationToken.None));
            if (IsOnCurrentSqlProject()) return;

            // The parse cache is cleared so the restored row is parsed again from the new raw
            // text.
            ClearCache();

            await RestoreSelectionAfterMutationAsync(messageId, currentPage, 0, null, ct);
        }
        finally { SetBusy(false); }
    }

    public async Task RemovePhiFromMessagesAsync(List<long> ids, CancellationToken ct = default)
    {
        if (repository is null || ids.Count == 0) return;


        // The selection is kept only when the selected message is one of those being changed.
        var selectedRow = this.selectedRow;
        long? selectedMessageId = selectedRow is not null &&
            ids.Contains(selectedRow.Id)
                ? selectedRow.Id
                : null;
        var targetPage = currentPage;

        var snapshot = selectedMessageId.HasValue
            ? MessageRows.FirstOrDefault(r => r.Id == selectedMessageId)
            : null;
        // The offset is -1 when no snapshot row exists.
        var selectedOffset = snapshot is null ? -1 : MessageRows.IndexOf(snapshot);

        SetBusy(true);
        try
        {
            // The cache is cleared both before and after the index change, so no parsed tree from
            // the old text remains.
            ClearCache();
            await Task.Run(async () => await repository.RemovePhiFromMessagesAsync(ids, ct), ct);
            if (IsOnCurrentSqlProject()) return;

            ClearCache();
            // The ID cache, total, rows and selection are reset so the page reload starts from an
            // empty view.
            _filteredIdsCache.Clear();
            _filteredTotalCount = 0;
            MessageRows.Clear();
            selectedId = 0;
            this.selectedRow = null;

            // The target page is loaded first; the restore then reloads it again by ID and
            // reselects the row.
            await LoadPageAsync(targetPage, preserveSelection: false);
            if (selectedMessageId.HasValue)
            {
                await RestoreSelectionAfterMutationAsync(
                    selectedMessageId.Value,
                    targetPage,
                    selectedOffset,
                    snapshot,
                    ct);
            }
        }
        finally
        {
            SetBusy(false);
            ClearMaintenance();
        }
    }

    public async Task RemovePhiFromAllMessagesAsync(CancellationToken ct = default, bool silent = false)
    {
        if (repository is null) return;

        var selectedRow = this.selectedRow;
        long? selectedMessageId = selectedRow?.Id;
        var targetPage = currentPage;

        var snapshot = selectedMessageId.HasValue
            ? MessageRows.FirstOrDefault(r => r.Id == selectedMessageId)
            : null;
        var selectedOffset = snapshot is null ? -1 : MessageRows.IndexOf(snapshot);

        SetBusy(true);
        try
        {
            ClearCache();
            var prog = new Progress<PhiRemovalProgress>(p =>
            {
                if (silent) return;
                // The first stage produces no status, while the done stage forces the bar to full.
                if (p.Stage == Strings.PhiRemove_First) return;
                if (p.Stage == Strings.PhiRemove_Done)
                {
                    StampIdentity(Strings.PhiRemove_Done, 1d);
                }
                else
                {
                    StampIdentity($"{Strings.PhiRemove_Processing_Fmt}  {p.ProcessedMessages:N0} / {p.TotalMessages:N0}",
                         p.TotalMessages <= 0 ? (double?)null : (double)p.ProcessedMessages / p.TotalMessages);
                }
                // Stage progress is reported for every stage that passes the checks above.
                ReportStageProgress(Strings.PhiRemove_Title, p.ProcessedMessages, p.TotalMessages);
            });
            // The whole-index removal runs on the pool with the caller's token and reports through
            // prog.
            await Task.Run(async () => await repository.RemovePhiFromAllMessagesAsync(prog, ct), ct);
            if (IsOnCurrentSqlProject()) return;

            ClearCache();
            _filteredIdsCache.Clear();
            _filteredTotalCount = 0;
            MessageRows.Clear();
            selectedId = 0;
            this.selectedRow = null;

            await LoadPageAsync(targetPage, preserveSelection: false);
            if (selectedMessageId.HasValue)
            {
                await RestoreSelectionAfterMutationAsync(
                    selectedMessageId.Value,
                    targetPage,
                    selectedOffset,
                    snapshot,
                    ct);
            }
        }
        finally
        {
            SetBusy(false);
            ClearMaintenance();
        }
    }

}
