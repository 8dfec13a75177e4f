/*
 * Coordinates background work for the message browser. It waits, with at most two attempts, for
 * the search index to become ready, either showing its own progress display or reusing one already
 * on screen. It waits for structure analysis with indexing paused, looks up message ids for replay
 * requests from a JSON payload, and passes raw message loads to the repository. It also scans
 * distinct field values under an index lock and caches them per field path and condition. A caller
 * that starts a progress display also resets it, while one that finds progress already visible
 * only restores its title.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace WelviRo
{
    public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
    {
        internal async Task RefreshAsync(CancellationToken token)
        {
            // Loops at most twice, so an index that is still missing after the first wait gets one
            // more build request; cancellation of the token comes out of WaitForSearchIndexAsync.
            for (int attempt = 0; attempt < 2 && !repository.IsSearchIndexReady; attempt++)
            {
                // A build is requested only when none is running, so a build already under way is
                // awaited rather than restarted; EnsureSearchIndex runs on the UI thread.
                if (!IsSearchIndexBuilding)
                    await RunOnUiThreadAsync(EnsureSearchIndex);
                await WaitForSearchIndexAsync(token);
            }
            // An index still unavailable after both attempts is reported as an exception instead
            // of a silent return.
            if (!repository.IsSearchIndexReady)
                throw new SearchIndexUnavailableException();
        }

        private async Task RunQueryAsync(string statusText, CancellationToken token)
        {
            // Without status text, or with the index already ready, nothing is shown and nothing
            // is awaited.
            if (string.IsNullOrWhiteSpace(statusText) || repository.IsSearchIndexReady)
                return;
            // Remembers whether progress was already visible so the finally block either tears the
            // display down or only puts the title back.
            bool wasProgressVisible = IsProgressVisible;
            string savedProgressTitle = ProgressTitle;
            if (wasProgressVisible)
                UpdateProgress(Resources2.UiStrings.aNP(), SearchIndexPercent);
            else
                BeginProgress(Resources2.UiStrings.aNP(), false, true);
            using CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Other code can cancel this wait through indexWaitCancellation without cancelling the
            // caller's token.
            indexWaitCancellation = linkedSource;
            // The handler is attached only for the duration of the wait and is detached in
            // finally, even on failure or cancellation.
            PropertyChanged += OnSearchIndexPropertyChanged;
            try
            {
                await RefreshAsync(linkedSource.Token);
            }
            finally
            {
                PropertyChanged -= OnSearchIndexPropertyChanged;
                // Clears the field only if it still holds this source, because a later call may
                // have replaced it.
                if (ReferenceEquals(indexWaitCancellation, linkedSource))
                    indexWaitCancellation = null;
                if (!wasProgressVisible)
                    ResetProgress();
                else
                    ProgressTitle = savedProgressTitle;
            }
        }

        public async Task EnsureStructureAnalysedAsync(CancellationToken token)
        {
            Task? current = backgroundAnalysisTask;
            // An analysis that already succeeded returns at once, without touching the pending
            // counter.
            if (current is not null && current.IsCompletedSuccessfully)
                return;
            Task structureTask;
            current = backgroundAnalysisTask;
            // A running analysis is reused, so only one analysis task exists at a time.
            if (current is not null && !current.IsCompleted)
            {
                analysisCompletion?.TrySetResult();
                structureTask = backgroundAnalysisTask!;
            }
            else
            {
                // With no task, or one that faulted or was cancelled, a fresh analysis is started.
                structureTask = StartStructureAnalysis();
                analysisCompletion?.TrySetResult();
            }
            // Counts concurrent waiters; only the last to leave calls OnStructureTaskFinished.
            // With two waiters, the first drops the count to 1 and the second to 0, which triggers
            // it.
            Interlocked.Increment(ref pendingOperations);
            try
            {
                // Indexing stays paused while waiting, and disposal resumes it even when the token
                // cancels; WaitAsync stops only the wait, not the analysis.
                using (await PauseIndexingAsync())
                {
                    await structureTask.WaitAsync(token);
                }
            }
            finally
            {
                if (Interlocked.Decrement(ref pendingOperations) == 0)
                    OnStructureTaskFinished(structureTask);
            }
        }

        private async Task<long?> ParseMessageIdAsync(JsonElement payload)
        {
            // The control id is taken only from a string property and otherwise falls back to the
            // al() value.
            string controlId = payload.TryGetProperty(Resources2.UiStrings.anE(), out JsonElement idElement) && idElement.ValueKind == JsonValueKind.String
                ? idElement.GetString() ?? Resources2.UiStrings.al()
                : Resources2.UiStrings.al();
            // A sequence is kept only if it is a positive number that fits in an int, so 0, -3,
            // 2.5 or the string "7" all give null.
            int? sequence = payload.TryGetProperty(Resources2.UiStrings.ane(), out JsonElement sequenceElement)
                && sequenceElement.ValueKind == JsonValueKind.Number
                && sequenceElement.TryGetInt32(out int value)
                && value > 0
                ? value
                : null;
            long? foundId = null;
            if (controlId.Length > 0 || sequence.HasValue)
            {
                try
                {
                    // The lookup cannot be cancelled, and a failure is logged while foundId stays
                    // null.
                    foundId = await repository.FindMessageForReplayAsync(controlId, sequence, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn(Resources2.UiStrings.BIB() + AppLogger.Describe(ex));
                }
            }
            // Every miss sets the note, whether there were no criteria, no match or an error.
            if (!foundId.HasValue)
                LastReplayNote = Resources2.UiStrings.BIb();
            return foundId;
        }

        public async Task<string> GetRawMessageAsync(long messageId)
            => await repository.GetRawMessageAsync(messageId, CancellationToken.None);

        public async Task<string> GetRawMessageFreshAsync(long messageId)
            => await repository.GetRawMessageFreshAsync(messageId, CancellationToken.None);

        public async Task<List<UniqueValue>> GetUniqueValuesAsync(string segmentId, int fieldIndex, int componentIndex, int repeatIndex = 0, FieldCondition condition = null)
        {
            (string, int, int, int, FieldCondition) cacheKey = (segmentId, fieldIndex, componentIndex, repeatIndex, condition);
            // A cache hit returns the same list instance with no progress display or scan; a null
            // cache counts as a miss.
            if (uniqueValueCache?.TryGetValue(cacheKey, out List<UniqueValue>? cached) ?? false)
                return cached!;
            string suffix = FormatFieldPathWithCondition(segmentId, fieldIndex, componentIndex, repeatIndex, condition);
            // Cancels any earlier scan still running, so only the newest scan gets to cache its
            // result.
            uniqueValuesCancellation?.Cancel();
            uniqueValuesCancellation = new CancellationTokenSource();
            CancellationToken token = uniqueValuesCancellation.Token;
            SearchRequest request = BuildRequest();
            bool skipEmptyFields = MatchesAdvancedGroups(request, segmentId, fieldIndex, componentIndex, repeatIndex);
            BeginProgress(Resources2.UiStrings.BHg() + suffix, true, true);
            // Yields at render priority so the progress display paints before the scan begins.
            await YieldAtPriority(DispatcherPriority.Render);
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            // A total is known only when the request has a field and a non-empty list of cached
            // ids; for example, 250 ids give a total of 250, and otherwise it is 0.
            long total = request.HasField && request.CachedIds is { Count: > 0 } ? request.CachedIds.Count : 0L;
            Stopwatch clock = Stopwatch.StartNew();
            ProgressEstimator estimator = new();
            string? errorMessage = null;
            try
            {
                List<UniqueValue> values;
                using (await AcquireIndexLockAsync(request.Query, token))
                {
                    // The index lock is held for the whole scan, which runs on a background thread
                    // and reports progress through the dispatcher.
                    values = await Task.Run(() => ScanUniqueValuesAsync(request, segmentId, fieldIndex, componentIndex, repeatIndex, condition, skipEmptyFields, suffix, total, clock, estimator, dispatcher, token), token).ConfigureAwait(true);
                }
                // A scan overtaken by a newer call still returns its values but does not store
                // them in the cache.
                if (!token.IsCancellationRequested)
                {
                    uniqueValueCache ??= new Dictionary<(string, int, int, int, FieldCondition), List<UniqueValue>>();
                    uniqueValueCache[cacheKey] = values;
                }
                return values;
            }
            catch (OperationCanceledException)
            {
                // A cancelled scan returns an empty list, which is never cached.
                return new List<UniqueValue>();
            }
            catch (Exception ex)
            {
                AppLogger.Warn(Resources2.UiStrings.BIC() + AppLogger.Describe(ex));
                errorMessage = Resources2.UiStrings.BIc() + ex.Message;
                return new List<UniqueValue>();
            }
            finally
            {
                // An error message stays on screen in place of the progress display; otherwise the
                // progress display is cleared.
                if (errorMessage is not null)
                    SetPersistentStatus(errorMessage);
                else
                    ResetProgress();
            }
        }

        /// <summary>
        /// Page numbers start at 1, the last page is pageCount, and neither load can be cancelled.
        /// </summary>
        public async Task GoToFirstPageAsync()
            => await LoadPageAsync(1, default);

        public async Task GoToLastPageAsync()
            => await LoadPageAsync(pageCount, default);
    }
}
