/*
 * Handles the document's message analysis and bulk edits: waiting out background analysis,
 * streaming messages that match a search, and changing one field in every message. ReanalyseAsync
 * resets structure state and then waits for any analysis that was already running. StreamMatches
 * reads raw messages from the repository either by cached ids or by query and type, drops the ones
 * that fail the filters, and reports how far the scan has got. UpdateFieldInAllMessagesAsync first
 * stops analysis and pauses indexing, then runs the update off the UI thread. Afterwards it clears
 * the caches, rescans or reloads the page, restores the selected message, and reports and logs how
 * many messages changed.
 */
using ApiPayloads;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    private async Task ReanalyseAsync(bool refresh)
    {
        // The task is captured before the reset, so the wait is for the analysis that was running
        // when the call began.
        Task pending = this.backgroundAnalysisTask;
        this.ResetStructureState(refresh);
        if (pending == null || pending.IsCompleted)
            return;
        try
        {
            // Resuming on the captured context returns callers to the UI thread. Failures or
            // cancellation of the old analysis are swallowed, because the only thing needed is
            // that it has finished.
            await pending.ConfigureAwait(true);
        }
        catch
        {
        }
    }

    private async IAsyncEnumerable<(long, string)> StreamMatches(SearchRequest request, [EnumeratorCancellation] CancellationToken cancellationToken, Action<long> onItem)
    {
        if (!string.IsNullOrWhiteSpace(request.Query))
            await this.RefreshAsync(cancellationToken);
        string query = request.Query;
        string type = request.Type;
        bool hasField = request.HasField;
        List<long> cachedIds = request.CachedIds;
        List<SearchCriteria> criteria = request.AdvGroups;
        bool andLogic = request.AdvAndLogic;
        long position = 0L;
        // This path runs only when HasField is set and the cached list is non-empty. Field filters
        // are ignored here and only the criteria groups apply.
        if (hasField && cachedIds != null && cachedIds.Count > 0)
        {
            await foreach ((long, string) item in this.repository.StreamRawMessagesByIdsAsync(cachedIds, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The position counts every message scanned, not just matches. For ids [3,7,9],
                // onItem receives 1, 2 and 3 even if none of them match.
                if (onItem != null)
                {
                    position++;
                    onItem(position);
                }
                if (criteria != null && !SqliteRepository.MatchesCriteriaGroups(item.Item2, criteria, andLogic))
                    continue;
                yield return item;
            }
            // Stops here so the full query scan below never runs after the cached ids.
            yield break;
        }
        List<FieldFilter> filters = request.Filters;
        await foreach ((long, string) item in this.repository.StreamRawMessagesAsync(query, type, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (onItem != null)
            {
                position++;
                onItem(position);
            }
            // A message must pass both checks to be yielded, and a null list places no
            // restriction.
            if ((filters != null && !MatchesFilters(item.Item2, filters)) || (criteria != null && !SqliteRepository.MatchesCriteriaGroups(item.Item2, criteria, andLogic)))
                continue;
            yield return item;
        }
    }

    public async Task UpdateFieldInAllMessagesAsync(string segmentId, int fieldIndex, int componentIndex, string newValue, int subComponentIndex = 0)
    {
        // The reporter keeps the arguments in call order, and the status path and activity payload
        // later read them back in that same order.
        FieldUpdateProgressReporter reporter = new FieldUpdateProgressReporter();
        reporter.Owner = this;
        reporter.FieldName = segmentId;
        reporter.ComponentIndex = fieldIndex;
        reporter.SubIndex = componentIndex;
        reporter.NewValue = newValue;
        reporter.ValueKind = subComponentIndex;
        reporter.CancelToken = this.ResetImportToken();
        // While Silent is false, a cancellation is reported as a cancelled update. After the write
        // it becomes true, so any later error, cancellation included, falls to the refresh-failed
        // message.
        reporter.Silent = false;
        try
        {
            FieldUpdateAllClosure closure = new FieldUpdateAllClosure();
            closure.Reporter = reporter;
            this.BeginProgress(Resources2.UiStrings.FieldUpdateProgressTitle(), true, true);
            // The selected id is remembered so the same message can be reselected after the page
            // reloads.
            closure.MessageId = this.selectedRow?.Id;
            closure.Progress = new Progress<FieldUpdateProgress>(closure.Reporter.ReportFieldProgress);
            await this.ReanalyseAsync(false);
            int updated;
            // Indexing stays paused only while the update runs, and disposing the handle resumes
            // it.
            using (await this.PauseIndexingAsync())
            {
                updated = await Task.Run<int>(closure.UpdateAllFieldsAsync);
            }
            closure.Reporter.Silent = true;
            if (!this.IsSearchIndexBuilding)
                this.EnsureSearchIndex();
            // Cached parses, unique values and advanced matches reflect the old field values, so
            // they are dropped.
            this.parsedCache.Clear();
            this.parsedTreeCacheOrder.Clear();
            this.uniqueValueCache = null;
            this.ResetStructureState(false);
            this.advancedMatchIds = null;
            if (this.HasFieldFilter)
            {
                await this.ScanWithFilters(Resources2.UiStrings.FilterRescanTitle(), this.fieldFilters.ToList(), true, null);
            }
            else
            {
                // The flag is set during the reload and cleared in finally even if loading fails.
                this.suppressSelectionParse = true;
                try
                {
                    await this.LoadPageAsync(this.pageIndexBase, default);
                    if (closure.MessageId.HasValue)
                    {
                        // The selection becomes null if the edited message is not on the reloaded
                        // page.
                        this.selectedRow = this.messageRows.FirstOrDefault(closure.MatchesMessageId);
                        this.RaisePropertyChanged(Resources2.UiStrings.SelectedMessagePropertyName());
                    }
                }
                finally
                {
                    this.suppressSelectionParse = false;
                }
                if (this.selectedRow != null)
                    await this.ParseMessageAsync(this.selectedRow);
            }
            this.ResetProgress();
            string path = FormatFieldPath(closure.Reporter.FieldName, closure.Reporter.ComponentIndex, closure.Reporter.SubIndex, closure.Reporter.ValueKind);
            // With 3 updates, this reads as the prefix, the count phrase for 3 messages, and the
            // sentence end.
            this.StatusText = this.AppendQueryContext(string.Concat(Resources2.UiStrings.FieldUpdatedStatusPrefix(), Pluralizer.FormatWithCount(updated, Resources2.UiStrings.MessageNoun(), null), Resources2.UiStrings.SentenceEnd()));
            this.IsModified = true;
            string payload = JsonSerializer.Serialize(new SixPartKey<string, string, int, int, int, string>(Resources2.UiStrings.FieldUpdateActionKind(), closure.Reporter.FieldName, closure.Reporter.ComponentIndex, closure.Reporter.SubIndex, closure.Reporter.ValueKind, closure.Reporter.NewValue), (JsonSerializerOptions)null);
            this.RecordActivity(Resources2.UiStrings.EditActivityCategory(), string.Concat(Resources2.UiStrings.FieldUpdateActivityPrefix(), path, Resources2.UiStrings.ActivityCountSeparator(), Pluralizer.FormatWithCount(updated, Resources2.UiStrings.MessageNoun(), null)), null, this.DocumentId, this.Title, payload);
        }
        catch (OperationCanceledException) when (!reporter.Silent)
        {
            this.ResetProgress();
            this.StatusText = Resources2.UiStrings.FieldUpdateCancelledStatus();
        }
        catch (Exception ex)
        {
            this.ResetProgress();
            this.StatusText = reporter.Silent
                ? string.Concat(Resources2.UiStrings.FieldUpdateRefreshFailedPrefix(), ex.Message)
                : string.Concat(Resources2.UiStrings.FieldUpdateFailedPrefix(), ex.Message);
        }
    }
}
