/*
 * Counts search matches and deletes messages relative to a chosen one for this view model.
 * Counting uses the cheapest source it has: cached id lists, a fresh advanced search, a
 * field-filter count or a plain count. Both delete methods follow one order: read the target's
 * control id and identity, collect matching ids when filters apply, delete with indexing paused,
 * then set committed, clear parsed caches, shift totalMessageCount, prune cached id lists and rerun
 * the search. The committed flag decides how a cancellation or an error is reported.
 */
using System.ComponentModel;
using System.Text.Json;
using ApiPayloads;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Cached ids are used only when exactly one of field or advanced search is active. With both
    /// active and AdvGroups set, a fresh advanced search supplies the count.
    /// </summary>
    private async Task<long> CountRequestAsync(SearchRequest request, CancellationToken token)
    {
        // RefreshAsync runs whenever the query is non-blank, even before a cached count is
        // returned.
        if (!string.IsNullOrWhiteSpace(request.Query))
            await RefreshAsync(token);

        if (request.HasAdvanced && !request.HasField && request.AdvCachedIds != null)
            return request.AdvCachedIds.Count;
        if (request.HasField && !request.HasAdvanced && request.CachedIds != null)
            return request.CachedIds.Count;
        if (request.HasAdvanced && request.AdvGroups != null)
        {
            // Only TotalMatches is read from the result.
            AdvancedSearchResult result = await SearchAdvancedAsync(request.AdvGroups, request.AdvAndLogic, 0L, 0, null, token);
            return result.TotalMatches;
        }
        if (request.HasField && request.Filters != null)
            return await Task.Run(() => CountWithFieldFilterAsync(request, token), token);
        return await Task.Run(() => CountAsync(request, token), token);
    }

    private async Task<long> CountExaminedAsync(SearchRequest request, CancellationToken token)
    {
        // A cached field list, even an empty one, is returned without refreshing. Without one,
        // the count falls through to a repository count of Query and Type.
        if (request.HasField && request.CachedIds != null)
            return request.CachedIds.Count;
        if (!string.IsNullOrWhiteSpace(request.Query))
            await RefreshAsync(token);
        return await repository.CountMatchesAsync(request.Query, request.Type, token);
    }

    /// <summary>
    /// When before is true, messages ahead of messageId are deleted, otherwise those after it. With
    /// no filter and the default sort, toDelete stays null and ImportAsync2 gets only messageId and
    /// before. Otherwise an explicit id list sets the range.
    /// </summary>
    private async Task DeleteMessagesRelativeTo(long messageId, bool before)
    {
        // Read before deletion for the activity payload. It is null when the row is not loaded,
        // and a StringTable fallback then fills in.
        string? controlId = messageRows.FirstOrDefault(r => r.Id == messageId)?.ControlId;
        string direction = before ? StringTable.BhF() : StringTable.Bhe();
        bool hasNoFilters = !AnyFilterActive && messageSort.IsDefault;
        CancellationToken token = ResetImportToken();
        // Set only after the deletion returns. Cancellation before that point is reported as
        // cancelled. Any later failure uses the post-commit prefix.
        bool committed = false;
        try
        {
            BeginProgress(StringTable.Bhf(), true, true);
            (string, int)? identity = await ResolveIdentityAsync(messageId, default);
            List<long>? toDelete = null;
            if (!hasNoFilters)
            {
                List<long> matching = await CollectMatchingIds(token, true, null);
                int index = matching.IndexOf(messageId);
                // If the chosen message is not among the matches, nothing is deleted.
                if (index < 0)
                {
                    ResetProgress();
                    StatusText = StringTable.BhG();
                    return;
                }
                // With matching [10, 20, 30, 40] and messageId 30 at index 2, before gives [10,
                // 20] and after gives [40]. The chosen message is never in the range.
                toDelete = before ? matching.GetRange(0, index) : matching.GetRange(index + 1, matching.Count - index - 1);
            }

            // The predicate stays true until committed is set.
            var progress = CreateImportProgress(() => !committed);
            await ReanalyseAsync(false);
            long deleted;
            // Indexing stays paused until the returned handle is disposed.
            using (await PauseIndexingAsync())
            {
                deleted = await Task.Run(() => ImportAsync2(messageId, before, toDelete, progress, token));
            }
            committed = true;

            if (!IsSearchIndexBuilding)
                EnsureSearchIndex();
            parsedCache.Clear();
            parsedTreeCacheOrder.Clear();
            // Shifted by the count deleted: an offset of 500 after deleting 120 becomes 380.
            totalMessageCount -= deleted;
            ResetStructureState(false);
            if (toDelete != null)
            {
                // A HashSet makes each membership check constant time while both cached lists are
                // pruned before NewSearchAsync reruns.
                HashSet<long> removed = new HashSet<long>(toDelete);
                if (filteredMessageIds != null)
                    filteredMessageIds = filteredMessageIds.Where(id => !removed.Contains(id)).ToList();
                if (advancedMatchIds != null)
                    advancedMatchIds = advancedMatchIds.Where(id => !removed.Contains(id)).ToList();
            }
            await NewSearchAsync(token);

            ResetProgress();
            StatusText = AppendQueryContext($"{StringTable.Bhg()}{Pluralizer.FormatWithCount(deleted, StringTable.aEl(), null)}{StringTable.FK()}{direction}{StringTable.BhH()}");
            IsModified = true;
            string payload = JsonSerializer.Serialize(new MessageKey<string, string>(before ? StringTable.BhI() : StringTable.Bhh(), controlId ?? StringTable.al()));
            RecordActivity(
                StringTable.aTd(),
                $"{StringTable.Bhg()}{Pluralizer.FormatWithCount(deleted, StringTable.aEl(), null)}{StringTable.FK()}{direction}{StringTable.Bhi()}",
                null,
                DocumentId,
                Title,
                UpdateProgress(payload, identity));
        }
        catch (OperationCanceledException) when (!committed)
        {
            ResetProgress();
            StatusText = StringTable.BhJ();
        }
        catch (Exception ex)
        {
            ResetProgress();
            // The prefix tells whether the failure came before or after the deletion took effect.
            StatusText = committed ? StringTable.BhK() + ex.Message : StringTable.Bhj() + ex.Message;
        }
    }

    /// <summary>
    /// Keeps only messageId. When a filter is active, only the other matching messages are deleted.
    /// Without one, toDelete stays null and DeleteMessagesAsync works from messageId alone. Unlike
    /// the before/after delete, the sort order is not checked here.
    /// </summary>
    public async Task DeleteAllMessagesExceptAsync(long messageId)
    {
        string? controlId = messageRows.FirstOrDefault(r => r.Id == messageId)?.ControlId;
        bool filtered = AnyFilterActive;
        CancellationToken token = ResetImportToken();
        bool committed = false;
        try
        {
            BeginProgress(StringTable.Bhf(), true, true);
            (string, int)? identity = await ResolveIdentityAsync(messageId, default);
            List<long>? toDelete = null;
            if (filtered)
            {
                List<long> matching = await CollectMatchingIds(token, true, null);
                if (!matching.Contains(messageId))
                {
                    ResetProgress();
                    StatusText = StringTable.BhG();
                    return;
                }
                // With matching [5, 7, 9] and messageId 7, the list is [5, 9].
                toDelete = matching.Where(id => id != messageId).ToList();
            }

            var progress = CreateImportProgress(() => !committed);
            await ReanalyseAsync(false);
            long deleted;
            using (await PauseIndexingAsync())
            {
                deleted = await Task.Run(() => DeleteMessagesAsync(messageId, toDelete, progress, token));
            }
            committed = true;

            if (!IsSearchIndexBuilding)
                EnsureSearchIndex();
            parsedCache.Clear();
            parsedTreeCacheOrder.Clear();
            totalMessageCount -= deleted;
            ResetStructureState(false);
            if (toDelete != null)
            {
                HashSet<long> removed = new HashSet<long>(toDelete);
                if (filteredMessageIds != null)
                    filteredMessageIds = filteredMessageIds.Where(id => !removed.Contains(id)).ToList();
                if (advancedMatchIds != null)
                    advancedMatchIds = advancedMatchIds.Where(id => !removed.Contains(id)).ToList();
            }
            else
            {
                // Only messageId can remain, so the cached filtered ids shrink to it and the
                // advanced search is cleared rather than pruned.
                if (filteredMessageIds != null)
                    filteredMessageIds = filteredMessageIds.Where(id => id == messageId).ToList();
                ClearAdvancedSearch();
            }
            await NewSearchAsync(token);

            ResetProgress();
            // The suffix differs between filtered and unfiltered runs.
            StatusText = AppendQueryContext(filtered
                ? StringTable.Bhg() + Pluralizer.FormatWithCount(deleted, StringTable.aEl(), null) + StringTable.BhL()
                : StringTable.Bhg() + Pluralizer.FormatWithCount(deleted, StringTable.aEl(), null) + StringTable.Bhk());
            IsModified = true;
            string payload = JsonSerializer.Serialize(new MessageKey<string, string>(StringTable.Bhl(), controlId ?? StringTable.al()));
            // Here the deleted count goes in the third argument, while the before/after delete
            // puts it inside the message.
            RecordActivity(
                StringTable.aTd(),
                StringTable.BhM(),
                Pluralizer.FormatWithCount(deleted, StringTable.aEl(), null) + StringTable.aTz(),
                DocumentId,
                Title,
                UpdateProgress(payload, identity));
        }
        catch (OperationCanceledException) when (!committed)
        {
            ResetProgress();
            StatusText = StringTable.BhJ();
        }
        catch (Exception ex)
        {
            ResetProgress();
            StatusText = committed ? StringTable.BhK() + ex.Message : StringTable.Bhj() + ex.Message;
        }
    }
}
