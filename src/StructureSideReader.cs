/*
 * Reads two message lists for a side-by-side structure report. ReadAsync checks both sides and
 * pauses index builds on both tabs. It then turns each side into an ordered list of message
 * references and profiles the sides one after the other. A whole-list side whose shown list needs
 * a complete index is refreshed until its search hits settle, and only then paused. Every pause
 * lease is released in the finally block, so index builds resume even after a refusal, a failure
 * or a cancellation.
 */
using System.Diagnostics;

namespace WelviRo;

/// <summary>
/// Returns the structure profile of two sides, each the whole shown list or a selection of one tab,
/// for a Structure report. Index builds are paused while the sides are read.
/// </summary>
public static class StructureSideReader
{
    /// <summary>
    /// Number of messages asked from the repository per round trip; 1,200 references are read as
    /// batches of 500, 500 and 200.
    /// </summary>
    internal const int BatchSize = 500;
    /// <summary>
    /// Least time between Reading progress reports, so a fast pass does not send one report per
    /// message.
    /// </summary>
    private const int ProgressIntervalMs = 120;

    /// <summary>
    /// Reads both sides under one set of index pauses. Throws
    /// StructureSideRefusedException when a side cannot be read.
    /// </summary>
    public static async Task<StructureReadResult> ReadAsync(StructureSideRequest source,
        StructureSideRequest compareTo,
        IProgress<StructureReadProgress>? progress, CancellationToken ct,
        bool collectExamples = true)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(compareTo);

        // Source is checked first, so when both sides have a problem the refusal names the first
        // side.
        Validate(source, false);
        Validate(compareTo, true);
        if (ReferenceEquals(source.Document, compareTo.Document))
            throw new StructureSideRefusedException(true, StructureSideProblem.SameTab);

        // Each request is paired with its isSecond flag, which every progress report and refusal
        // for that side carries.
        var all = new[] { (source, false), (compareTo, true) };
        // These sides cannot be paused yet, because their search hits must settle before the ids
        // are listed.
        var sides = all
            .Where(s => s.Item1.Choice == StructureSideChoice.WholeList
                        && s.Item1.Document.ShownListNeedsCompleteIndex)
            .ToList();

        var held = new List<IDisposable>();
        try
        {
            progress?.Report(new StructureReadProgress(false,
                StructureReadStage.PausingIndexBuilds, 0, 0, 0));
            // The other sides are paused at once, and tabs with a queued search index are paused
            // first; every lease goes into held so the finally block can release it.
            foreach (var s in all.Where(s => !sides.Contains(s))
                                 .OrderByDescending(s => s.Item1.Document.IsSearchIndexQueued))
                held.Add(await s.Item1.Document.PauseIndexingAsync());

            // Cancelling here is safe for the leases: they are already in held and are released in
            // finally.
            ct.ThrowIfCancellationRequested();

            // Each waiting side is refreshed before it is paused, so its listed ids come from a
            // finished search.
            foreach (var s in sides)
                await WaitForSearchHitsAsync(s.Item1.Document, s.Item2, progress, ct);

            foreach (var s in sides)
                held.Add(await s.Item1.Document.PauseIndexingAsync());

            // Both sides are resolved before either is read, so an empty side is refused before
            // any profiling work starts.
            var refsA = await ResolveRefsAsync(source, false, progress, ct);
            if (refsA.Count == 0)
                throw new StructureSideRefusedException(false, StructureSideProblem.NothingShown);

            var refsB = await ResolveRefsAsync(compareTo, true, progress, ct);
            if (refsB.Count == 0)
                throw new StructureSideRefusedException(true, StructureSideProblem.NothingShown);

            var first = await ReadSideAsync(source, refsA, false,
                progress, collectExamples, ct);
            var second = await ReadSideAsync(compareTo, refsB, true,
                progress, collectExamples, ct);
            return new StructureReadResult(first, second);
        }
        finally
        {
            // Each lease is released on its own; a failure is only logged, so the other builds
            // still resume and the original exception is not replaced.
            foreach (var lease in held)
                try
                {
                    lease.Dispose();
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("StructureSideReader: could not resume an index build: "
                                   + AppLogger.Describe(ex));
                }
        }
    }

    /// <summary>
    /// The order of checks decides which problem is reported: closed, then no data, then busy, then
    /// an empty selection.
    /// </summary>
    private static void Validate(StructureSideRequest side, bool isSecond)
    {
        var document = side.Document;
        if (document.IsDetached)
            throw new StructureSideRefusedException(isSecond, StructureSideProblem.Closed);
        if (!document.HasData)
            throw new StructureSideRefusedException(isSecond, StructureSideProblem.NoData);
        if (document.IsProgressVisible || document.IsImportInProgress)
            throw new StructureSideRefusedException(isSecond, StructureSideProblem.Busy);
        if (side.Choice == StructureSideChoice.Selected && side.Selected.Count == 0)
            throw new StructureSideRefusedException(isSecond, StructureSideProblem.NothingSelected);
    }

    private static async Task WaitForSearchHitsAsync(DocumentViewModel document, bool isSecond,
                                                      IProgress<StructureReadProgress>? progress,
                                                      CancellationToken ct)
    {
        // Progress is reported every 250 ms with the index percent; the delay ignores ct, so the
        // loop ends only when the refresh task completes.
        Task settled = document.RefreshAsync(ct);
        while (!settled.IsCompleted)
        {
            progress?.Report(new StructureReadProgress(isSecond,
                StructureReadStage.WaitingForSearchIndex, 0, 0, document.SearchIndexPercent));
            await Task.WhenAny(settled, Task.Delay(250, CancellationToken.None));
        }
        try
        {
            // Awaiting the finished task rethrows its failure; an unavailable search index becomes
            // a refusal for this side, and any other exception passes through.
            await settled;
        }
        catch (SearchIndexUnavailableException)
        {
            throw new StructureSideRefusedException(isSecond, StructureSideProblem.SearchIndexUnavailable);
        }
    }

    private static Task<IReadOnlyList<MessageRef>> ResolveRefsAsync(StructureSideRequest side,
        bool isSecond, IProgress<StructureReadProgress>? progress, CancellationToken ct)
    {
        // A selection is used exactly as given, with the caller's order and positions.
        if (side.Choice == StructureSideChoice.Selected)
            return Task.FromResult(side.Selected);

        // The first Listing report uses the shown count as its total; later counted reports use
        // the document's total message count.
        progress?.Report(new StructureReadProgress(isSecond, StructureReadStage.Listing,
            0, side.Document.ShownMessageCount, 0));
        // With no progress sink, null is passed and rows are counted without being reported.
        var counted = progress == null ? null
            : new Progress<int>(n => progress.Report(new StructureReadProgress(isSecond,
                StructureReadStage.Listing, n, side.Document.TotalMessagesInDocument, 0)));
        return ListAllAsync(side.Document, counted, isSecond, ct);
    }

    /// <summary>
    /// The whole shown list, top to bottom, as the list looks.
    /// </summary>
    private static async Task<IReadOnlyList<MessageRef>> ListAllAsync(DocumentViewModel document,
        IProgress<int>? rowsCounted, bool isSecond, CancellationToken ct)
    {
        List<long> ids;
        try
        {
            ids = await document.CollectAllMatchingIds(rowsCounted, ct);
        }
        catch (SearchIndexUnavailableException)
        {
            throw new StructureSideRefusedException(isSecond, StructureSideProblem.SearchIndexUnavailable);
        }

        // Positions are 1-based in list order; the third id gets position 3.
        var result = new MessageRef[ids.Count];
        for (int i = 0; i < ids.Count; i++)
            result[i] = new MessageRef(ids[i], i + 1);
        return result;
    }

    private static async Task<StructureSideResult> ReadSideAsync(StructureSideRequest side,
        IReadOnlyList<MessageRef> refs, bool isSecond, IProgress<StructureReadProgress>? progress,
        bool collectExamples, CancellationToken ct)
    {
        // Created outside the worker, so an empty set is still returned when examples are not
        // collected.
        var examples = new ExampleValues();
        var repo = side.Document.Repository;
        int read = 0;
        progress?.Report(new StructureReadProgress(isSecond,
            StructureReadStage.Reading, 0, refs.Count, 0));

        // The tally runs off the UI thread for the whole pass.
        var profile = await Task.Run(async () =>
        {
            var profiler = new StructureProfiler(collectExamples ? examples : null);
            var watch = Stopwatch.StartNew();
            // Both buffers are reused for every batch: idsInChunk maps an id to its reference, and
            // orderedIds keeps the order for the request.
            var idsInChunk = new Dictionary<long, MessageRef>(BatchSize);
            var orderedIds = new List<long>(BatchSize);

            for (int start = 0; start < refs.Count; start += BatchSize)
            {
                ct.ThrowIfCancellationRequested();

                idsInChunk.Clear();
                orderedIds.Clear();
                for (int i = start; i < Math.Min(refs.Count, start + BatchSize); i++)
                {
                    orderedIds.Add(refs[i].MessageId);
                    idsInChunk[refs[i].MessageId] = refs[i];
                }

                // A fresh list is passed for each batch, so the reused buffer is never shared with
                // the stream.
                await foreach (var item in repo.StreamRawMessagesByIdsAsync(new List<long>(orderedIds), ct)
                                   .ConfigureAwait(false))
                {
                    long id = item.Item1;
                    string raw = item.Item2;
                    ct.ThrowIfCancellationRequested();
                    // Ids outside this batch are skipped; if an id repeats within a batch, the
                    // later reference wins. A message the stream does not return is not counted,
                    // so Read can be less than Requested.
                    if (!idsInChunk.TryGetValue(id, out var msg))
                        continue;

                    profiler.Add(raw, msg);
                    int n = ++read;

                    // Throttles reports to about one per 120 ms.
                    if (watch.ElapsedMilliseconds >= ProgressIntervalMs)
                    {
                        watch.Restart();
                        progress?.Report(new StructureReadProgress(isSecond,
                            StructureReadStage.Reading, n, refs.Count, 0));
                    }
                }
            }
            return profiler;
        }, ct);

        // The final report is always sent, so the count ends at the true total even when the last
        // throttled report was skipped.
        progress?.Report(new StructureReadProgress(isSecond, StructureReadStage.Reading,
            read, refs.Count, 0));

        // WholeList tells the report whether this side is a whole list or a selection.
        return new StructureSideResult
        {
            Profile = profile.Profile,
            Examples = examples,
            Requested = refs.Count,
            Read = read,
            WholeList = side.Choice == StructureSideChoice.WholeList
        };
    }
}
