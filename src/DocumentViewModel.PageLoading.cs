/*
 * Loads one 250-row page of message results and parses the selected message for display.
 * LoadResultsPageAsync and LoadPageAsync share the paging fields matchCount, pageCount and
 * pageIndexBase: each derives the page count from the match count, clamps the requested page
 * number, then turns it into a row offset. Advanced searches store their matching ids so that
 * later page changes can reuse them. ParseMessageAsync cancels any earlier parse before it starts
 * and keeps a cache of parsed trees keyed by message id.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    public async Task<bool> LoadAdvancedSearchPageAsync(int pageNumber)
    {
        // Without an applied advanced search that has at least one criterion, paging falls back to
        // the plain query path in LoadPageAsync.
        if (!advancedSearchApplied || searchCriteria.Count == 0)
        {
            return await LoadPageAsync(pageNumber, default);
        }

        try
        {
            // A non-null id list means an advanced search already ran, so changing page reuses its
            // matches instead of searching again.
            if (advancedMatchIds != null)
            {
                var messageIds = await CollectMatchingIdsAsync(default);
                if (messageIds == null)
                {
                    // When no id list comes back, the advanced page loader handles the page
                    // instead.
                    return await LoadAdvancedSearchPageAsync(pageNumber);
                }

                matchCount = messageIds.Count;
                if (matchCount == 0)
                {
                    Rows = new ObservableCollection<MessageRow>();
                    SelectedRawMessage = Resources2.UiStrings.al();
                    ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
                    RefreshPagingStatus();
                    return true;
                }

                // Example: 501 matches gives ceil(501 / 250) = 3 pages. A request for page 5 is
                // clamped to 3, which gives offset 500. Max(1, …) keeps at least one page.
                pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / 250d));
                pageIndexBase = Math.Min(Math.Max(pageNumber, 1), pageCount);
                int pageOffset = (pageIndexBase - 1) * 250;
                var pageRows = await Task.Run(() => FetchPageAsync(messageIds, pageOffset));
                Rows = new ObservableCollection<MessageRow>(pageRows);
                RefreshPagingStatus();
                RefreshMessagesInBackground();
                return true;
            }

            // The match total is not known yet on this path, so the page is clamped against the
            // previous pageCount. Max(1, pageCount) keeps the range valid when that count is zero.
            pageIndexBase = Math.Min(Math.Max(pageNumber, 1), Math.Max(1, pageCount));
            int offset = (pageIndexBase - 1) * 250;
            var criteria = searchCriteria.ToList();
            bool andLogic = advancedAndLogic;
            var result = await SearchAdvancedAsync(criteria, andLogic, offset, 250, null, CancellationToken.None);
            // Storing the ids here sends later page changes through the reuse branch above.
            advancedMatchIds = result.MatchingIds;
            tertiarySort = MessageSort.Default;
            matchCount = result.TotalMatches;

            // When a non-default sort is set and there are matches, these rows are dropped and the
            // page is reloaded through LoadAdvancedSearchPageAsync, which now has the stored ids.
            if (!messageSort.IsDefault && result.MatchingIds.Count > 0)
            {
                return await LoadAdvancedSearchPageAsync(pageNumber);
            }

            if (result.Rows.Count == 0 && result.TotalMatches == 0)
            {
                Rows = new ObservableCollection<MessageRow>();
                matchCount = 0;
                SelectedRawMessage = Resources2.UiStrings.al();
                ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
                RefreshPagingStatus();
                return true;
            }

            Rows = new ObservableCollection<MessageRow>(result.Rows);
            RefreshPagingStatus();
            RefreshMessagesInBackground();
            return true;
        }
        catch (Exception ex)
        {
            // Any failure leaves the current rows in place, shows the exception message and
            // reports false to the caller.
            StatusText = Resources2.UiStrings.BHo() + ex.Message;
            return false;
        }
    }

    private async Task<bool> LoadPageAsync(int pageNumber, CancellationToken cancellationToken)
    {
        // Clearing the search key here means every plain page load runs its query again.
        lastSearchKey = null;
        if (advancedSearchApplied)
        {
            return await LoadAdvancedSearchPageAsync(pageNumber);
        }

        try
        {
            var query = GetCombinedSearchQuery();
            try
            {
                await RunQueryAsync(query, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled query counts as handled: the results are reset and the method still
                // returns true.
                ResetResults(Resources2.UiStrings.BIM());
                return true;
            }

            // When the selected type matches that resource string, null is passed on instead of a
            // type name.
            string? messageType = SelectedMessageType == Resources2.UiStrings.aMV() ? null : SelectedMessageType;

            if (HasFieldFilter)
            {
                // The field filter is active but matched nothing, so the page and the message view
                // are emptied without querying further.
                if (filteredMessageIds == null || filteredMessageIds.Count <= 0)
                {
                    Rows = new ObservableCollection<MessageRow>();
                    SelectedRawMessage = Resources2.UiStrings.al();
                    ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
                    RefreshPagingStatus();
                    return true;
                }

                var ids = await GetMatchingIdsAsync(default);
                if (ids == null)
                {
                    // A null id list ends the load with the current rows left unchanged.
                    return true;
                }

                matchCount = ids.Count;
                pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / 250d));
                pageIndexBase = Math.Min(Math.Max(pageNumber, 1), pageCount);
                int skip = (pageIndexBase - 1) * 250;
                var pageRows = await Task.Run(() => FetchPageAsync(ids, skip));
                Rows = new ObservableCollection<MessageRow>(pageRows);
            }
            else
            {
                matchCount = await Task.Run(() => CountMatchesAsync(query, messageType, cancellationToken));
                if (matchCount == 0)
                {
                    Rows = new ObservableCollection<MessageRow>();
                    SelectedRawMessage = Resources2.UiStrings.al();
                    ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
                    RefreshPagingStatus();
                    return true;
                }

                pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / 250d));
                pageIndexBase = Math.Min(Math.Max(pageNumber, 1), pageCount);
                int offset = (pageIndexBase - 1) * 250;
                // The sort is copied before Task.Run so that a change made during the fetch does
                // not alter this query.
                var sort = messageSort;
                var page = await Task.Run(() => SearchPageAsync(query, messageType, offset, sort, cancellationToken));
                Rows = new ObservableCollection<MessageRow>(page.Rows);
            }

            RefreshPagingStatus();
            RefreshMessagesInBackground();
            return true;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation from this method's own token is handled here. Any other
            // OperationCanceledException falls through to the general handler and returns false.
            ResetResults(Resources2.UiStrings.BIm());
            return true;
        }
        catch (Exception ex)
        {
            StatusText = Resources2.UiStrings.BHo() + ex.Message;
            return false;
        }
    }

    private async Task ParseMessageAsync(MessageRow? message)
    {
        // Cancelling the previous parse means that only the latest selection can update the view.
        pageCancellation?.Cancel();
        pageCancellation = new CancellationTokenSource();
        var token = pageCancellation.Token;

        if (message == null)
        {
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
            return;
        }

        try
        {
            IsLoadingMessage = true;

            if (parsedCache.TryGetValue(message.Id, out var cached))
            {
                // Cached nodes are passed through CloneParsedNode before display, so the tree
                // stored in the cache is not the one handed to the UI.
                var cachedRoot = BuildRootNode(cached.Item2.Select(CloneParsedNode));
                SelectedRawMessage = cached.Item1;
                ParsedRoot = cachedRoot;
                return;
            }

            bool strict = UseStrictParsing;
            // UseStrictParsing is read before the thread-pool call so the parse uses the setting
            // in force at selection time.
            var (rawText, nodes) = await Task.Run(() => ParseMessage(message, strict, token), token);
            // A newer selection may have cancelled this parse while it ran. Returning here keeps
            // its stale result from overwriting the view.
            if (token.IsCancellationRequested)
            {
                return;
            }

            var root = BuildRootNode(nodes.Select(CloneParsedNode));
            SelectedRawMessage = rawText;
            ParsedRoot = root;
            // The cache keeps the nodes that were never passed through CloneParsedNode, so a later
            // hit clones them again.
            CacheParsedTree(message.Id, rawText, nodes);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any other parse failure clears both the raw text and the tree.
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
        }
        finally
        {
            // This runs on every exit path, including a cache hit and a cancellation.
            IsLoadingMessage = false;
        }
    }

    private async Task RebuildStructureAsync()
    {
        // The order matters: reanalysis finishes first, the repository is then initialised on the
        // thread pool, and only after both is the database flagged as initialised.
        await ReanalyseAsync(false);
        await Task.Run(InitializeRepositoryAsync);
        databaseInitialized = true;
    }

    private async Task<IDisposable> AcquireIndexLockAsync(string name, CancellationToken cancellationToken)
    {
        // With a non-empty name the index is refreshed and a no-op disposable is returned, so
        // callers can dispose the result the same way on both branches.
        if (!string.IsNullOrWhiteSpace(name))
        {
            await RefreshAsync(cancellationToken);
            return NoOpDisposable.Instance;
        }

        return await PauseIndexingAsync();
    }
}
