/*
 * Strips patient-identifying data from a set of messages, then throws away everything derived from
 * their old content and reloads the visible list, restoring a sensible selection. Another path
 * removes one field filter, keeps the filter order in step with it, and then re-runs either the
 * filter scan or a plain search. Replay steps and identity lookups are wrapped so that failures
 * become a note or a null result instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

public sealed partial class DocumentViewModel
{
    /// <summary>
    /// Strips patient-identifying data from the given messages, records the change
    /// and refreshes the visible rows.
    /// </summary>
    public async Task RemovePhiFromMessagesAsync(IReadOnlyList<long> messageIds)
    {
        var context = new PageLoadContext();
        context.Owner = this;
        // Duplicate ids are collapsed, so counts and cache eviction cover distinct messages. An
        // empty list returns before any progress or token change.
        context.MessageIds = messageIds.Distinct().ToList();
        if (context.MessageIds.Count == 0)
            return;

        // Captured before the reload so the previously selected message can be reselected
        // afterwards.
        context.TargetId = selectedRow?.Id;
        // Exactly one id uses a fixed label. Any other count is formatted first, so three ids give
        // "3" followed by the suffix string.
        string scopeLabel = context.MessageIds.Count != 1
            ? context.MessageIds.Count.ToString(Resources2.UiStrings.Fj()) + Resources2.UiStrings.aFc()
            : Resources2.UiStrings.BIX();
        context.CancelToken = ResetImportToken();
        bool removed = false;

        try
        {
            BeginProgress(Resources2.UiStrings.BIx() + scopeLabel + Resources2.UiStrings.Wq(), true, true);
            exportCancellation?.Cancel();
            await ReanalyseAsync(false);

            string note;
            // Indexing stays paused while the note is built and the removal runs. The pause ends
            // when the using block disposes it.
            using (await PauseIndexingAsync())
            {
                // Awaited before removal starts, so the note is built from the messages as they
                // were.
                note = await BuildExportText(context.MessageIds, context.CancelToken);
                await Task.Run(() => context.RemovePhiAsync());
            }

            // From here on a cancellation is no longer swallowed. It falls to the general handler
            // and is reported with the after-removal prefix.
            removed = true;
            IsModified = true;
            string summary = context.MessageIds.Count != 1
                ? Resources2.UiStrings.BIY() + context.MessageIds.Count.ToString(Resources2.UiStrings.Fj()) + Resources2.UiStrings.aFg()
                : Resources2.UiStrings.BIy();
            RecordActivity(Resources2.UiStrings.aTF(), summary, null, DocumentId, Title, note);

            // Parsed entries for the changed messages are evicted so later views reparse the new
            // content.
            foreach (long id in context.MessageIds)
                parsedCache.TryRemove(id, out _);

            uniqueValueCache = null;
            ResetStructureState(false);
            advancedMatchIds = null;

            bool succeeded = true;
            // Only a Failed outcome counts as failure; any other scan outcome is treated as
            // success.
            if (HasFieldFilter)
            {
                filteredMessageIds = null;
                FilterScanOutcome outcome = await ScanWithFilters(Resources2.UiStrings.BIN(), fieldFilters.ToList(), true, null);
                succeeded = outcome != FilterScanOutcome.Failed;
            }
            else
            {
                succeeded = await LoadPageAsync(pageIndexBase, context.CancelToken);
                // Selection falls back from the previously selected row, to any changed message,
                // to the first row. It stays null only on an empty page.
                MessageRow? row = messageRows.FirstOrDefault(context.MatchesTargetId)
                    ?? messageRows.FirstOrDefault(context.ContainsId);
                if (row == null && messageRows.Count > 0)
                    row = messageRows[0];
                selectedRow = row;
                RaisePropertyChanged(Resources2.UiStrings.ams());
                if (row != null)
                    await ParseMessageAsync(row);
            }

            // Read before the status is replaced, so a failure message can append whatever the
            // reload left there.
            string status = StatusText;
            SetProgressStatus(succeeded
                ? AppendQueryContext(Resources2.UiStrings.BIZ() + scopeLabel + Resources2.UiStrings.ay())
                : Resources2.UiStrings.BIZ() + scopeLabel + Resources2.UiStrings.BIz() + status);
        }
        catch (OperationCanceledException) when (!removed)
        {
            ResetProgress();
            StatusText = Resources2.UiStrings.BIv();
        }
        catch (Exception ex)
        {
            ResetProgress();
            StatusText = removed
                ? Resources2.UiStrings.BIw() + ex.Message
                : Resources2.UiStrings.BIW() + ex.Message;
        }
    }

    public async Task RemovePhiFromSelectedMessageAsync()
    {
        if (selectedRow == null)
            return;
        await RemovePhiFromMessagesAsync(new long[] { selectedRow.Id });
    }

    public async Task RemoveSingleFieldFilterAsync(int filterIndex)
    {
        var context = new FilterIndexContext();
        context.FilterIndex = filterIndex;
        if (context.FilterIndex < 0 || context.FilterIndex >= fieldFilters.Count)
            return;

        FieldFilter filter = fieldFilters[context.FilterIndex];
        string path = FormatFieldPath(filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex);
        // A copy of the list from before the removal, passed to the re-scan below.
        List<FieldFilter> previousFilters = fieldFilters.ToList();
        fieldFilters.RemoveAt(context.FilterIndex);
        context.FilterTypeName = filter.Exclude
            ? Resources2.UiStrings.aND()
            : filter.IncludeAny ? Resources2.UiStrings.aNb() : Resources2.UiStrings.aFR();
        filterOrder.RemoveAll(context.Matches);

        // Field-filter order entries that point past the removed index shift down by one to stay
        // aligned. For example, removing index 1 turns index 3 into 2 and leaves index 0
        // unchanged.
        for (int i = 0; i < filterOrder.Count; i++)
        {
            FilterOrderEntry entry = filterOrder[i];
            if (entry.FilterType == Resources2.UiStrings.aFR()
                || entry.FilterType == Resources2.UiStrings.aND()
                || entry.FilterType == Resources2.UiStrings.aNb())
            {
                if (entry.Index > context.FilterIndex)
                    filterOrder[i] = entry with { Index = entry.Index - 1 };
            }
        }

        if (HasFieldFilter)
        {
            await ScanWithFilters(Resources2.UiStrings.BIq() + path + Resources2.UiStrings.Wq(), previousFilters, true, null);
        }
        else
        {
            // With no field filter left, filter state is cleared and a fresh search replaces the
            // scan.
            filteredMessageIds = null;
            pendingFieldSearch = null;
            await NewSearchAsync(default);
        }
    }

    public async Task<bool> RunReplayActionAsync(string replayKey)
    {
        // Cleared so the note reflects only this run. A default note is set only when the step
        // fails without providing one.
        LastReplayNote = null;
        bool ok = await DispatchActionAsync(replayKey);
        if (!ok && LastReplayNote == null)
            LastReplayNote = Resources2.UiStrings.BiA();
        return ok;
    }

    private async Task<(string, int)?> ResolveIdentityAsync(long replayId, CancellationToken cancelToken)
    {
        try
        {
            return await repository.GetReplayIdentityAsync(replayId, cancelToken);
        }
        catch (OperationCanceledException) when (cancelToken.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.Bia() + AppLogger.Describe(ex));
            return null;
        }
    }
}
