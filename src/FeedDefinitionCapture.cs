/*
 * Turns a loaded document into a FeedDefinition made of two parts. The first is per-message-type
 * segment and field statistics, each banded Required or Optional by a presence threshold. The
 * second is provenance taken from the document's repository and source files. CaptureAsync reads
 * everything it needs from the document on the calling thread: the structure, the source paths,
 * the flattening flag and the repository. It then hands only those values to BuildProvenanceAsync
 * on a pool thread and assembles the result once that finishes. Nothing is written back to the
 * document or the store.
 */
using System.IO;

namespace WelviRo;

/// <summary>
/// Captures a <see cref="FeedDefinition"/> from a loaded document: the per-message-type
/// segment/field statistics with their expectation bands, plus the feed's provenance.
/// </summary>
public static class FeedDefinitionCapture
{
    /// <summary>
    /// The classification threshold, inclusive: at or above this presence percentage a
    /// segment/field is <see cref="DefinitionExpectation.Required"/>; below it is
    /// <see cref="DefinitionExpectation.Optional"/>. The band is computed by
    /// <see cref="ToExpectation(double)"/>.
    /// </summary>
    public const double RequiredThresholdPercent = 99.0;

    /// <summary>
    /// Capture a <see cref="FeedDefinition"/> from a loaded document. The provenance queries
    /// run through <see cref="Task.Run(System.Func{Task})"/> and are awaited.
    ///
    /// Failures are not swallowed: a failed or cancelled capture throws
    /// <see cref="OperationCanceledException"/> (or another exception) rather than returning an
    /// empty <see cref="FeedDefinition"/>.
    ///
    /// Nothing is persisted here — the caller stores the returned definition.
    /// </summary>
    public static async Task<FeedDefinition> CaptureAsync(
        DocumentViewModel document,
        string? name,
        string? description,
        CancellationToken ct = default)
    {
        // A null document throws straight away, before any structure or repository work begins.
        ArgumentNullException.ThrowIfNull(document);

        // Flatten the loaded Hl7StructureViewModel into the definition's message types.
        var messageTypes = BuildMessageTypes(document.Structure);

        // ToList materialises the paths on the calling thread, so the background work never
        // enumerates the document's own collections.
        var files = GetSourcePaths(document).ToList();
        var attributionFlattened = document.FileAttributionFlattened;
        var repository = document.Repository;

        // Persistence-bound data — awaited from the repository.
        FeedProvenance? provenance = await Task.Run(
            () => BuildProvenanceAsync(repository, files, attributionFlattened, ct),
            ct);

        // A null name or description becomes an empty string, and the capture time is always
        // stamped in UTC.
        return new FeedDefinition
        {
            Name = name ?? string.Empty,
            Description = description ?? string.Empty,
            CapturedUtc = DateTime.UtcNow,
            AppVersion = GetAppVersion(),
            MessageTypes = messageTypes,
            Provenance = provenance,
        };
    }

    /// <summary>
    /// Flatten the live structure tree into the <see cref="DefinitionMessageType"/>
    /// records the <see cref="FeedDefinition"/> carries, computing the expectation of each
    /// segment and field. Total banner rows are skipped.
    /// </summary>
    internal static List<DefinitionMessageType> BuildMessageTypes(Hl7StructureViewModel? structure)
    {
        // A null structure yields an empty list rather than throwing, so a document with nothing
        // loaded still produces a definition with no message types.
        var result = new List<DefinitionMessageType>();
        if (structure is null)
        {
            return result;
        }

        foreach (var mt in structure.MessageTypes)
        {
            // Banner totals are presentation-only rows; the definition holds actual
            // feed message types.
            if (MatchesMessageTypeFilter(mt.MessageType))
            {
                // Skipped rows add nothing to the result, so the totals row never appears as a
                // message type in the definition.
                continue;
            }

            var dmt = new DefinitionMessageType
            {
                MessageType = mt.MessageType,
                MessageCount = mt.MessageCount,
                GrammarNotation = mt.GrammarNotation,
            };

            foreach (var seg in mt.Segments)
            {
                // PercentPresent and Expectation both come from seg.Percentage, while IsOptional
                // is copied from the tree as it stands. For example, a segment at 99.5% gets
                // Required even if the tree flags it optional, because the two values are carried
                // independently.
                dmt.Segments.Add(new DefinitionSegment
                {
                    Name = seg.SegmentName,
                    MinOccurrences = seg.MinOccurrences,
                    MaxOccurrences = seg.MaxOccurrences,
                    MessagesWithSegment = seg.MessagesWithSegment,
                    TotalOccurrences = seg.TotalOccurrences,
                    PercentPresent = seg.Percentage,
                    IsOptional = seg.IsOptional,
                    IsRepeating = seg.IsRepeating,
                    TypicalOrder = seg.TypicalOrder,
                    AverageFirstLine = seg.AverageFirstLine,
                    Expectation = ToExpectation(seg.Percentage),
                });
            }

            foreach (var f in mt.Fields)
            {
                // Fields follow the same rule as segments: Expectation is recomputed from
                // f.Percentage against the threshold rather than taken from f.IsOptional.
                dmt.Fields.Add(new DefinitionField
                {
                    FieldPath = f.FieldPath,
                    FieldName = f.FieldName,
                    DataType = f.DataType,
                    MessagesWithField = f.MessagesWithField,
                    PercentPresent = f.Percentage,
                    IsOptional = f.IsOptional,
                    MaxLength = f.MaxLength,
                    SegmentName = f.SegmentName,
                    FieldIndex = f.FieldIndex,
                    ComponentIndex = f.ComponentIndex,
                    Expectation = ToExpectation(f.Percentage),
                });
            }

            result.Add(dmt);
        }

        return result;
    }

    internal static bool MatchesMessageTypeFilter(string? messageType)
    {
        // A null message type is treated as an empty string, and surrounding whitespace and letter
        // case are ignored when comparing with the totals label.
        return (messageType?.Trim() ?? string.Empty)
            .Equals(StructureDiscovery.MessageTypeTotals, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The threshold classifier: a segment/field at or above
    /// <see cref="RequiredThresholdPercent"/> presence is required, below it optional.
    /// </summary>
    internal static DefinitionExpectation ToExpectation(double percent)
    {
        // The comparison is inclusive on a 0–100 scale: 99.0 gives Required and 98.99 gives
        // Optional. A NaN percentage fails the comparison and so falls to Optional.
        return percent >= RequiredThresholdPercent
            ? DefinitionExpectation.Required
            : DefinitionExpectation.Optional;
    }

    /// <summary>
    /// Persistence-bound queries: the store-wide feed summary and per-file message counts.
    /// When multi-file attribution is flattened, per-file counts are marked unavailable
    /// rather than filled in.
    /// </summary>
    /// <remarks>
    /// Per-file counts are matched by each source path's file name.
    /// </remarks>
    private static async Task<FeedProvenance?> BuildProvenanceAsync(
        SqliteRepository repository,
        IReadOnlyList<string> files,
        bool attributionFlattened,
        CancellationToken ct)
    {
        var provenance = new FeedProvenance();

        // Store-wide feed summary (message count + first/last timestamp + distinct source-file
        // count).
        FeedSummary summary = await repository.GetFeedSummaryAsync(ct);
        // These four values describe the whole store as the repository reports it, not just the
        // files listed in this document.
        provenance.TotalMessages = summary.TotalMessages;
        provenance.FirstTimestamp = summary.FirstTimestamp;
        provenance.LastTimestamp = summary.LastTimestamp;
        provenance.FileCount = summary.FileCount;

        // Per-file message counts. With flattened (multi-file) attribution they are
        // unavailable, which is surfaced distinctly rather than as a fabricated count.
        Dictionary<string, long> countsByFile;
        if (attributionFlattened)
        {
            // An empty dictionary makes every later lookup miss, so each source file keeps its
            // default MessageCount while the flag and note explain why.
            countsByFile = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            provenance.PerFileCountsUnavailable = true;
            provenance.PerFileCountsNote = "Per-file accounting is unsupported in this mode " +
                                           "(multi-file attribution flattened); a single per-message-type " +
                                           "count is shown instead.";
        }
        else
        {
            // Counts are looked up by bare file name, so two paths that share a file name in
            // different folders receive the same count.
            countsByFile = await repository.GetMessageCountsByFileAsync(ct);
        }

        foreach (string path in files)
        {
            string fileName = Path.GetFileName(path);
            var source = new DefinitionSourceFile
            {
                FileName = fileName,
                FullPath = path,
            };

            try
            {
                // Size and modification time are set only when the path exists as a file on this
                // machine; otherwise those properties keep their defaults.
                var info = new FileInfo(path);
                if (info.Exists)
                {
                    source.SizeBytes = info.Length;
                    source.ModifiedUtc = info.LastWriteTimeUtc;
                }
            }
            catch (Exception ex)
            {
                // File metadata is advisory only — a permission/path hiccup must not abort the
                // capture, but it is logged.
                AppLogger.Warn("File metadata unavailable: " + AppLogger.Describe(ex));
            }

            // A file with no matching entry, including every file in flattened mode, is still
            // added to SourceFiles, just without a count.
            if (countsByFile.TryGetValue(fileName, out long count))
            {
                source.MessageCount = count;
            }

            provenance.SourceFiles.Add(source);
        }

        return provenance;
    }

    /// <summary>
    /// The document's remote file paths when it was pulled from a remote source; otherwise
    /// its loaded files.
    /// </summary>
    private static IEnumerable<string> GetSourcePaths(DocumentViewModel document)
    {
        string[]? remotePaths = document.SourceInfo?.RemoteFilePaths;
        // An empty remote array is treated like no remote source, falling back to the locally
        // loaded files.
        if (remotePaths != null && remotePaths.Length > 0)
        {
            return remotePaths;
        }

        return document.LoadedFiles;
    }

    internal static string GetAppVersion()
    {
        try
        {
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            Version? version = assembly.GetName().Version;
            return version is not null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "unknown";
        }
        catch
        {
            return "unknown";
        }
    }
}
