/*
 * Handles the document lifecycle: replacing the selected message's raw text, finishing an import,
 * counting filtered matches and resetting to an empty document. Heavy work runs on the thread pool
 * or in repository calls. After a change, the caches built from message contents are cleared and
 * the current page is reloaded. messageRows holds the current page and selectedRow the selection,
 * and reselection goes by position in the reloaded page, not by id. Both filter counts run the
 * query through RunQueryAsync before counting.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// If no row is selected, this returns without changing anything. Any failure is caught and
    /// shown in StatusText, so the exception never reaches the caller.
    /// </summary>
    private async Task ReplaceSegmentField(string rawText, string statusPrefix, string title)
    {
        if (selectedRow is null)
        {
            return;
        }

        try
        {
            long messageId = selectedRow.Id;
            // The position is taken before the reload so the same slot can be reselected later; it
            // is -1 if the row is not in messageRows.
            var rowIndex = messageRows.IndexOf(selectedRow);
            var identity = await ResolveIdentityAsync(messageId, default);
            await ReanalyseAsync(false);
            // Indexing stays paused only while the replace runs, and the handle is released when
            // the block ends, even if the replace throws.
            using (await PauseIndexingAsync())
            {
                await Task.Run(() => repository.UpdateMessageAsync(messageId, rawText, CancellationToken.None));
            }

            // The cached parse for this message and every cache built from message text are
            // dropped, or they would still show the old content.
            parsedCache.TryRemove(messageId, out _);
            uniqueValueCache = null;
            ResetStructureState(false);
            advancedMatchIds = null;
            await LoadPageAsync(pageIndexBase, default);

            MessageRow row = null;
            // For example, if the fourth row was selected and the reloaded page has two rows, the
            // first row is selected; an empty page leaves no selection.
            if (rowIndex >= 0 && rowIndex < messageRows.Count)
            {
                row = messageRows[rowIndex];
            }
            else if (messageRows.Count > 0)
            {
                row = messageRows[0];
            }
            selectedRow = row;
            RaisePropertyChanged(StringTable.ams());
            if (row is not null)
            {
                await ParseMessageAsync(row);
            }

            StatusText = statusPrefix + StringTable.ay();
            IsModified = true;
            RecordActivity(StringTable.aTE(), statusPrefix + StringTable.BHZ(), null, DocumentId, Title, UpdateProgress(title, identity));
        }
        catch (Exception ex)
        {
            StatusText = StringTable.BHz() + ex.Message;
        }
    }

    public async Task<bool> AttachToExistingDatabaseAsync(string storedFileName)
    {
        try
        {
            Title = storedFileName;
            BeginProgress(string.IsNullOrWhiteSpace(storedFileName) ? StringTable.BhB() : StringTable.BhA() + storedFileName + StringTable.Bha(), true, false);
            SetProgressDetail(StringTable.Bhb());
            // ConfigureAwait(true) resumes on the calling context, so ApplyMessageTypes runs there
            // after the off-thread load.
            var loaded = await Task.Run(() => LoadColumnNamesAsync()).ConfigureAwait(true);
            ApplyMessageTypes(loaded);
            SetProgressDetail(StringTable.anh());

            totalMessageCount = await Task.Run(() => CountAllMatchesAsync());
            SetProgressDetail(StringTable.BhC());

            await NewSearchAsync(default);
            Title = storedFileName;
            databaseInitialized = true;
            ResetProgress();
            // The suffix depends on whether the count is exactly 1: a count of 1 picks one text,
            // while 0 or 5 pick the other.
            StatusText = totalMessageCount.ToString(StringTable.fT()) + StringTable.FK() + (totalMessageCount == 1 ? StringTable.aEl() : StringTable.aIn());

            // The index is built only when the repository reports it is not ready.
            if (!repository.IsSearchIndexReady)
            {
                EnsureSearchIndex();
            }

            return true;
        }
        catch (Exception ex)
        {
            ResetProgress();
            StatusText = StringTable.BHo() + ex.Message;
            AppLogger.Warn(StringTable.Bhc() + DatabasePath + StringTable.aY() + AppLogger.Describe(ex));
            return false;
        }
    }

    /// <summary>
    /// On success the lock handle goes into the snapshot. If counting fails or is cancelled, the
    /// handle is disposed here before rethrowing.
    /// </summary>
    internal async Task<FilterSnapshot> CaptureSnapshotAsync(CancellationToken token)
    {
        var criteria = BuildRequest();
        await RunQueryAsync(criteria.Query, token);
        var lockHandle = await AcquireIndexLockAsync(criteria.Query, token);
        try
        {
            var count = await CountRequestAsync(criteria, token);
            return new FilterSnapshot(this, criteria, count, lockHandle);
        }
        catch
        {
            lockHandle.Dispose();
            throw;
        }
    }

    public async Task ClearAdvancedSearchAsync()
    {
        ClearAdvancedSearch();
        await NewSearchAsync(default);
    }

    private async Task ShowNewDocumentAsync()
    {
        // Loads and imports are cancelled and the background task is awaited first, so nothing
        // writes into the collections once they are cleared.
        pageCancellation?.Cancel();
        cancelPendingImport?.Cancel();
        importCancellation?.Cancel();

        var loadTask = backgroundTask;
        if (loadTask is not null)
        {
            await loadTask.ConfigureAwait(true);
        }

        messageRows.Clear();
        parsedCache.Clear();
        parsedTreeCacheOrder.Clear();
        await ReanalyseAsync(false);

        loadedFiles.Clear();
        ClearRemoteState();
        SelectedRawMessage = StringTable.al();
        ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
        messageTypes.Clear();
        messageTypes.Add(StringTable.aMV());
        SelectedMessageType = StringTable.aMV();
        excludedValues.Clear();
        QueryText = StringTable.al();
        ClearFieldFilters();
        ClearAdvancedSearch();
        // The counters return to a single empty page with no matches.
        totalMessageCount = 0L;
        matchCount = 0L;
        pageIndexBase = 1;
        pageCount = 1;
        RefreshActiveFilters();
        RefreshPagingStatus();
        Title = StringTable.aMv();
        StatusText = StringTable.BhD();
        IsModified = true;

        await EnsureStructureTask();
        RecordActivity(StringTable.aTd(), StringTable.Bhd(), null, DocumentId, Title, JsonSerializer.Serialize(new ActionHolder<string>(StringTable.BhE())));
    }

    /// <summary>
    /// This prepares the query the same way as CaptureSnapshotAsync but takes no index lock and
    /// returns only the count.
    /// </summary>
    public async Task<long> CountFilteredMessagesAsync(CancellationToken token)
    {
        var criteria = BuildRequest();
        await RunQueryAsync(criteria.Query, token);
        return await CountRequestAsync(criteria, token);
    }
}
