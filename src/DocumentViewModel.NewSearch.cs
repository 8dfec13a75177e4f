/*
 * Reruns the current search after its criteria change, then restores the status, selection and
 * active-filter display, and logs exclusions as an activity. The rerun uses either a field-filter
 * scan or a load of the first result page. Repository work goes through RunRepositoryAsync. On the
 * UI thread it first takes a lease from PauseIndexingAsync, which cancels and awaits the
 * background task until the lease is disposed. BuildExportText turns message ids into JSON,
 * RebuildRowsAsync fills custom field values off the UI thread, and RemoveSearchCriterionAsync
 * clears, restarts or refreshes the search depending on what criteria remain.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using ApiPayloads;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Counts, paging and the unique-value cache are reset first, so a cancelled or failed run
    /// leaves an empty first-page state rather than stale numbers.
    /// </summary>
    public async Task NewSearchAsync(CancellationToken cancellationToken = default)
    {
        messageRows.Clear();
        matchCount = 0;
        pageIndexBase = 1;
        pageCount = 1;
        uniqueValueCache = null;

        string query = GetCombinedSearchQuery();
        ActiveHighlightQuery = !string.IsNullOrEmpty(query) && !SearchThisMessageOnly
            ? ExtractHighlightTerms(query)
            : null;
        // A selection equal to StringTable.aMV() means no message-type restriction.
        string? messageType = SelectedMessageType == StringTable.aMV() ? null : SelectedMessageType;

        // The scan runs only when the query or message type differs from the stored pending pair.
        // Storing the new pair first means a repeat call with the same inputs takes the page-load
        // branch instead.
        if (HasFieldFilter &&
            pendingFieldSearch is { } pending &&
            (pending.Item1 != query || pending.Item2 != messageType))
        {
            lastSearchKey = null;
            filteredMessageIds = null;
            pendingFieldSearch = (query, messageType);
            FilterScanOutcome outcome = await ScanWithFilters(StringTable.BIN(), fieldFilters.ToList(), false, null);
            if (outcome == FilterScanOutcome.Cancelled)
            {
                ResetResults(StringTable.BIm());
            }
            else if (outcome == FilterScanOutcome.Failed)
            {
                ResetResults(StringTable.BIn());
            }
        }
        else
        {
            // A separate progress display appears only when exclusions exist and no progress is
            // already visible. Its linked source lets either the caller's token or firstPageLoadCancellation
            // stop the load.
            bool showProgress = excludedValues.Count > 0 && !IsProgressVisible;
            using CancellationTokenSource? cancellation =
                showProgress ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken) : null;

            if (cancellation != null)
            {
                firstPageLoadCancellation = cancellation;
            }

            if (showProgress)
            {
                BeginProgress(
                    string.Concat(
                        StringTable.BIO(),
                        Pluralizer.FormatWithCount(totalMessageCount, StringTable.aEl(), null),
                        StringTable.Wq()),
                    true,
                    true);
                await DelayAtPriority(DispatcherPriority.Render);
            }

            string? failedStatus = null;
            try
            {
                // On failure the status text is captured and reapplied after the finally block, so
                // the failure message is what remains once progress is reset.
                if (!await LoadPageAsync(1, cancellation?.Token ?? cancellationToken))
                {
                    failedStatus = StatusText;
                }
            }
            finally
            {
                // The shared field is cleared only if it still holds this source, since a later
                // run may have replaced it.
                if (cancellation != null && ReferenceEquals(firstPageLoadCancellation, cancellation))
                {
                    firstPageLoadCancellation = null;
                }

                if (showProgress)
                {
                    ResetProgress();
                }
            }

            if (failedStatus != null)
            {
                StatusText = failedStatus;
            }
        }

        // A non-null lastSearchKey overrides any status set above.
        string? searchStatus = lastSearchKey;
        if (searchStatus != null)
        {
            StatusText = searchStatus;
        }

        // The first row is selected only when nothing is selected, so a reload with 3 rows and no
        // selection selects row 0.
        if (SelectedRow == null && messageRows.Count > 0)
        {
            SelectedRow = messageRows[0];
        }

        RefreshActiveFilters();

        // Exclusions are logged only when no search key is set. For excluded values A and B with
        // 12 matches, the entry lists both delimited values and a pluralised count, with a JSON
        // payload of the raw values.
        if (excludedValues.Count > 0 && lastSearchKey == null)
        {
            string excluded = string.Join(StringTable.aK(), excludedValues.Select(DelegateCache2.Instance.WrapDelimited));
            string payload = JsonSerializer.Serialize(
                new QueryAction<string, string[]>(StringTable.aiH(), excludedValues.ToArray()));
            string description = string.Concat(
                StringTable.BIo(),
                excluded,
                StringTable.aJ(),
                Pluralizer.FormatWithCount(matchCount, StringTable.HI(), StringTable.amr()),
                StringTable.ai());
            RecordActivity(StringTable.aTc(), description, null, DocumentId, Title, payload);
        }
    }

    /// <summary>
    /// Nested pauses share one wait. The first caller records the running task, cancels the import
    /// and awaits it. Later callers increment indexPauseCount and await the same resumeTask. If
    /// nothing is running, no pause is counted and a no-op lease is returned.
    /// </summary>
    internal async Task<IDisposable> PauseIndexingAsync()
    {
        bool cancelBackground = false;
        Task? waitFor;
        lock (pauseLock)
        {
            if (indexPauseCount > 0)
            {
                indexPauseCount++;
                waitFor = resumeTask;
            }
            else
            {
                Task? running = backgroundTask;
                if (running == null || running.IsCompleted)
                {
                    return NoOpDisposable.Instance;
                }

                indexPauseCount = 1;
                resumeTask = running;
                resumeSignal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                waitFor = running;
                cancelBackground = true;
            }
        }

        if (cancelBackground)
        {
            // Cancel runs outside the lock, so cancellation callbacks never execute while
            // pauseLock is held.
            importCancellation?.Cancel();
        }

        if (waitFor != null)
        {
            await waitFor.ConfigureAwait(true);
        }

        return new ScopeDisposer(this);
    }

    private async Task<T> RunRepositoryAsync<T>(
        Func<SqliteRepository, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // Off the UI thread no pause is taken. With no application dispatcher, or on the UI
        // thread, indexing stays paused until the operation completes and the lease is disposed.
        Dispatcher? uiDispatcher = Application.Current?.Dispatcher;
        using IDisposable lease = uiDispatcher != null && !uiDispatcher.CheckAccess()
            ? NoOpDisposable.Instance
            : await PauseIndexingAsync();
        // If the token is already cancelled, Task.Run never starts the operation.
        return await Task.Run(() => operation(repository!, cancellationToken), cancellationToken);
    }

    private async Task<string> BuildExportText(
        List<long> messageIds,
        CancellationToken cancellationToken)
    {
        // A single id yields one serialized key stamped with any resolved identity. Several ids
        // yield an object holding an array.
        if (messageIds.Count == 1)
        {
            string raw = JsonSerializer.Serialize(
                new MessageKey<string, string>(StringTable.BIP(), GetControlIdForMessage(messageIds[0])));
            (string mrn, int segmentIndex)? action =
                await ResolveIdentityAsync(messageIds[0], cancellationToken);
            return UpdateProgress(raw, action);
        }

        JsonArray messages = new();
        foreach (long messageId in messageIds)
        {
            (string mrn, int segmentIndex)? action = await ResolveIdentityAsync(messageId, cancellationToken);
            // Identities are resolved one at a time in id order. Each entry uses the mrn when
            // resolved, otherwise the control id, and segmentIndex is added only when resolved.
            JsonObject message = new()
            {
                [StringTable.anE()] = action?.mrn ?? GetControlIdForMessage(messageId),
            };

            if (action is { } selectedAction)
            {
                message[StringTable.ane()] = selectedAction.segmentIndex;
            }

            messages.Add(message);
        }

        return new JsonObject
        {
            [StringTable.aNJ()] = StringTable.BIp(),
            [StringTable.aIn()] = messages,
        }.ToJsonString();
    }

    public async Task RemoveAdvancedSearchGroupAsync(int index)
    {
        // An out-of-range index, including -1, clears all advanced criteria instead of removing
        // one.
        if (index < 0 || index >= searchCriteria.Count)
        {
            await ClearAdvancedSearchAsync();
            return;
        }

        searchCriteria.RemoveAt(index);
        // Removing the last criterion resets advanced search to unapplied with AND logic and
        // starts a fresh search. Otherwise the remaining criteria are reapplied.
        if (searchCriteria.Count == 0)
        {
            advancedSearchApplied = false;
            advancedAndLogic = true;
            await NewSearchAsync(default);
        }
        else
        {
            await RunDeferredRefresh();
        }
    }
}
