/*
 * Holds the per-document state behind an HL7 message view and turns it into work for a repository
 * and into text for the UI. BuildRequest takes a snapshot of the current filters, and the
 * streaming and counting calls use that snapshot. ReportImportProgress and
 * ReportSearchIndexProgress turn progress reports into titles, details and fractions for bound
 * properties. The static helpers work out whether unique field values are numbers, dates or text,
 * sort them to match, and compare or copy parsed node trees. Detach cancels every outstanding
 * token and empties the cached collections, and Dispose runs Detach before disposing the
 * repository.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// One-slot semaphore shared by every DocumentViewModel instance, so only one caller across all
    /// open documents can hold it at a time.
    /// </summary>
    internal static readonly SemaphoreSlim importGate = new(1, 1);

    /// <summary>
    /// Blank list state: no entries, no filters or criteria, the default sort column and direction,
    /// and an order sequence of 0.
    /// </summary>
    private static readonly ListState emptyListState = new(
        new List<string>(),
        null,
        false,
        new List<FieldFilter>(),
        new Dictionary<string, List<string>>(),
        new List<SearchCriteria>(),
        false,
        MessageSort.Default.Column.ToString(),
        MessageSort.Default.Descending,
        new List<FilterOrderEntry>(),
        0);

    /// <summary>
    /// Exact formats tried by TryParseExact after TrimZoneOffset has removed any trailing '+' or
    /// '-' offset.
    /// </summary>
    private static readonly string[] dateFormats =
    {
        "yyyyMMdd",
        "yyyyMMddHHmm",
        "yyyyMMddHHmmss",
        "yyyyMMddHHmmsszzz",
        "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss",
        "yyyy-MM-ddTHH:mm:ssZ"
    };

    /// <summary>
    /// Backed by the exportPath field; the setter is private, so only this class changes it.
    /// </summary>
    public string? LastReplayNote
    {
        get => exportPath;
        private set => exportPath = value;
    }

    /// <summary>
    /// Backed by the isAttached field; Detach sets it to true.
    /// </summary>
    public bool IsDetached
    {
        get => isAttached;
        private set => isAttached = value;
    }

    /// <summary>
    /// Copies the id lists and filter lists into new lists, so later edits in the UI do not change
    /// a request that is already running.
    /// </summary>
    private SearchRequest BuildRequest()
    {
        bool hasFieldFilter = HasFieldFilter;
        // Advanced criteria count only when they have been applied and at least one exists;
        // advancedMatchIds is passed only in that case.
        bool hasAdvanced = advancedSearchApplied && searchCriteria.Count > 0;
        // The "all message types" entry becomes null, which means no type filter.
        return new SearchRequest(
            GetCombinedSearchQuery(),
            SelectedMessageType == UiStrings.AllMessageTypes() ? null : SelectedMessageType,
            hasFieldFilter,
            filteredMessageIds != null ? new List<long>(filteredMessageIds) : null,
            hasFieldFilter ? fieldFilters.ToList() : null,
            hasAdvanced ? searchCriteria.ToList() : null,
            advancedAndLogic,
            hasAdvanced,
            hasAdvanced && advancedMatchIds != null ? new List<long>(advancedMatchIds) : null);
    }

    public IAsyncEnumerable<(long, string)> StreamFilteredMessagesAsync(CancellationToken ct)
    {
        // The request is built when this is called, so the stream uses the filters as they were at
        // that moment.
        return StreamMatches(BuildRequest(), ct, null);
    }

    /// <summary>
    /// Reads one saved condition from JSON: a numeric kind is required, otherwise null is returned;
    /// a missing or non-numeric index or option becomes 0, and a missing or non-string value
    /// becomes empty.
    /// </summary>
    private static FieldCondition? ParseFieldCondition(JsonElement element)
    {
        if (!element.TryGetProperty(UiStrings.ConditionKindKey(), out JsonElement kind) || kind.ValueKind != JsonValueKind.Number)
        {
            return null;
        }

        int index = element.TryGetProperty(UiStrings.ConditionIndexKey(), out JsonElement indexElement) && indexElement.ValueKind == JsonValueKind.Number
            ? indexElement.GetInt32()
            : 0;
        int option = element.TryGetProperty(UiStrings.ConditionOptionKey(), out JsonElement optionElement) && optionElement.ValueKind == JsonValueKind.Number
            ? optionElement.GetInt32()
            : 0;
        string value = element.TryGetProperty(UiStrings.ConditionValueKey(), out JsonElement valueElement) && valueElement.ValueKind == JsonValueKind.String
            ? valueElement.GetString() ?? string.Empty
            : string.Empty;
        // GetInt32 throws if the kind is a number that does not fit an Int32, such as 1.5.
        return new FieldCondition(kind.GetInt32(), index, value, option);
    }

    /// <summary>
    /// Returns empty when count is zero or less; otherwise it shows the count, plus the distinct
    /// non-blank notes if any remain.
    /// </summary>
    internal static string FormatNoteSummary(int count, IEnumerable<string?> notes)
    {
        if (count <= 0)
        {
            return string.Empty;
        }

        // For example, count 3 with notes "a", null and "a" produces the count prefix, 3, the
        // detail prefix, "a" and the closing suffix.
        string detail = string.Join(UiStrings.ReplayDetailSeparator(), notes
            .Where(note => !string.IsNullOrWhiteSpace(note))
            .Distinct());
        return detail.Length > 0
            ? UiStrings.NoteCountPrefix() + count.ToString(UiStrings.CountFormat()) + UiStrings.NoteDetailPrefix() + detail + UiStrings.CloseSuffix()
            : UiStrings.NoteCountPrefix() + count.ToString(UiStrings.CountFormat()) + UiStrings.NoteCountSuffix();
    }

    /// <summary>
    /// Adds the control id and ordinal to a JSON object and overwrites those keys if they already
    /// exist; input without an identity, or that is not a JSON object, comes back unchanged.
    /// </summary>
    private static string UpdateProgress(string json, (string, int)? identity)
    {
        if (!identity.HasValue)
        {
            return json;
        }

        (string controlId, int ordinal) = identity.GetValueOrDefault();
        try
        {
            if (JsonNode.Parse(json) is not JsonObject jsonObject)
            {
                return json;
            }

            jsonObject[UiStrings.IdentityControlIdKey()] = controlId;
            jsonObject[UiStrings.IdentityOrdinalKey()] = ordinal;
            return jsonObject.ToJsonString();
        }
        catch (Exception ex)
        {
            AppLogger.Warn(UiStrings.StampIdentityFailed() + AppLogger.Describe(ex));
            return json;
        }
    }

    internal Task<bool> ExamineMessageAsync(long messageId)
    {
        return ExamineMessageCoreAsync(messageId);
    }

    /// <summary>
    /// Sets IsDetached and increments scanGeneration, then signals every cancellation source. Each
    /// Cancel is null-conditional, so sources that were never created are skipped. The cached rows,
    /// types, criteria and paths are cleared last.
    /// </summary>
    public void Detach()
    {
        IsDetached = true;
        ResetStructureState(false);
        suppressSelectionParse = true;
        StopProgressTimer();
        // The timer is stopped before the reference is dropped.
        progressTimer = null;
        scanGeneration++;
        pageCancellation?.Cancel();
        cancelPendingImport?.Cancel();
        exportCancellation?.Cancel();
        searchCancellation?.Cancel();
        uniqueValuesCancellation?.Cancel();
        filterCancellation?.Cancel();
        indexWaitCancellation?.Cancel();
        firstPageLoadCancellation?.Cancel();
        importCancellation?.Cancel();
        loadedFiles.Clear();
        ClearRemoteState();
        messageRows.Clear();
        messageTypes.Clear();
        tableRows.Clear();
        parsedCache.Clear();
        searchCriteria.Clear();
        fieldPaths.Clear();
        excludedValues.Clear();
    }

    public void Dispose()
    {
        // Cancellation is signalled before the repository is disposed.
        Detach();
        repository.Dispose();
    }

    /// <summary>
    /// Empty keys are ignored. If no keys remain, the result is Text. Numbers are checked before
    /// dates, so an eight-digit compact date such as yyyyMMdd parses as a double and is classed as
    /// Numeric.
    /// </summary>
    private static UniqueValueType DetectValueType(IReadOnlyCollection<KeyValuePair<string, int>> counts)
    {
        List<string> keys = counts
            .Select(pair => pair.Key)
            .Where(key => !string.IsNullOrEmpty(key))
            .ToList();
        if (keys.Count == 0)
        {
            return UniqueValueType.Text;
        }

        if (keys.All(key => double.TryParse(key, NumberStyles.Any, CultureInfo.InvariantCulture, out _)))
        {
            return UniqueValueType.Numeric;
        }

        // A value counts as a date only if every non-empty key matches one of dateFormats after
        // its offset is trimmed.
        bool allDates = keys.All(key => DateTime.TryParseExact(
            TrimZoneOffset(key), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _));
        return allDates ? UniqueValueType.Date : UniqueValueType.Text;
    }

    /// <summary>
    /// The search starts at index 8, so the dashes of a "yyyy-MM-dd" date (at indexes 4 and 7) are
    /// kept. For "yyyyMMddHHmmss+0500" the text is cut at the '+', leaving the 14 digits before it.
    /// </summary>
    private static string TrimZoneOffset(string text)
    {
        if (text.Length > 8)
        {
            int offset = text.IndexOfAny(new[] { '+', '-' }, 8);
            if (offset >= 0)
            {
                return text.Substring(0, offset);
            }
        }

        return text;
    }

    /// <summary>
    /// An unparseable value returns default(DateTime), so it sorts first among the dates.
    /// </summary>
    private static DateTime ParseDate(string text)
    {
        DateTime.TryParseExact(TrimZoneOffset(text), dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date);
        return date;
    }

    /// <summary>
    /// Empty keys always sort first, then the rest sort by the detected type. In Numeric mode every
    /// non-empty key parses, so the 0 fallback only ever applies to empty keys. Text sorts
    /// ordinally and ignores case.
    /// </summary>
    private static List<KeyValuePair<string, int>> OrderByDetectedType(IReadOnlyCollection<KeyValuePair<string, int>> counts)
    {
        IEnumerable<KeyValuePair<string, int>> ordered = DetectValueType(counts) switch
        {
            UniqueValueType.Numeric => counts
                .OrderBy(pair => string.IsNullOrEmpty(pair.Key) ? 0 : 1)
                .ThenBy(pair => double.TryParse(pair.Key, NumberStyles.Any, CultureInfo.InvariantCulture, out double number) ? number : 0d),
            UniqueValueType.Date => counts
                .OrderBy(pair => string.IsNullOrEmpty(pair.Key) ? 0 : 1)
                .ThenBy(pair => ParseDate(pair.Key)),
            _ => counts
                .OrderBy(pair => string.IsNullOrEmpty(pair.Key) ? 0 : 1)
                .ThenBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
        };
        return ordered.ToList();
    }

    private void RaisePropertyChanged([CallerMemberName] string? name = null)
    {
        // The caller's member name is used as the property name unless one is passed in.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private void ReportImportProgress(ImportProgress progress)
    {
        // The counter appears only for a multi-file import with a positive index; file 2 of 3
        // gives the prefix, "2", the separator, "3" and the closing suffix.
        string fileCounter = progress.FileCount <= 1 || progress.FileIndex <= 0
            ? string.Empty
            : UiStrings.FileCounterPrefix() + progress.FileIndex + UiStrings.OfSeparator() + progress.FileCount + UiStrings.CloseSuffix();
        DateTime now = DateTime.UtcNow;
        string stage = progress.Stage;

        // Stages are matched by string equality, and any stage not matched below falls through to
        // the generic importing branch at the end.
        if (stage == UiStrings.StageReading())
        {
            SetProgressKey(progress.Stage);
            string title = string.IsNullOrEmpty(progress.CurrentFileName)
                ? UiStrings.ReadingTitle()
                : UiStrings.ReadingFilePrefix() + progress.CurrentFileName + fileCounter;
            ShowProgressCount = false;
            // While reading, the estimator is sampled with bytes, and the rate and time left are
            // worked out from byte counts.
            progressEstimator.Sample(progress.ProcessedBytes, now);
            SetProgressDetail(ProgressEstimator.JoinDetail(new[]
            {
                progress.MessagesImported > 0
                    ? Pluralizer.FormatWithCount(progress.MessagesImported, UiStrings.MessageNoun(), null) + UiStrings.ReadSuffix()
                    : null,
                progress.TotalBytes > 0
                    ? ProgressEstimator.FormatBytes(progress.ProcessedBytes) + UiStrings.OfSeparator() + ProgressEstimator.FormatBytes(progress.TotalBytes)
                    : null,
                ProgressEstimator.FormatByteRate(progressEstimator.RatePerSecond),
                ProgressEstimator.FormatRemaining(progressEstimator.Remaining(progress.ProcessedBytes, progress.TotalBytes))
            }));
            // With a known byte total the bar is determinate, and the title goes to UpdateProgress
            // together with the processed fraction, for example 250 of 1000 bytes gives 0.25.
            if (progress.TotalBytes > 0)
            {
                IsProgressIndeterminate = false;
                UpdateProgress(title, (double)progress.ProcessedBytes / progress.TotalBytes);
                return;
            }

            // Without a total the bar is indeterminate and the title is set directly.
            IsProgressIndeterminate = true;
            ProgressTitle = title;
            return;
        }

        if (stage == UiStrings.StageOpening())
        {
            SetProgressKey(progress.Stage);
            ShowProgressCount = false;
            SetProgressDetail(string.Empty);
            IsProgressIndeterminate = true;
            ProgressTitle = UiStrings.OpeningFilePrefix() + progress.CurrentFileName + fileCounter;
            return;
        }

        if (stage == UiStrings.StageParsing())
        {
            SetProgressKey(progress.Stage);
            if (progress.TotalMessagesEstimated > 0)
            {
                ProgressTotalMessages = progress.TotalMessagesEstimated;
                ShowProgressCount = true;
            }

            // In the parsing stage the estimator is sampled with message counts instead of bytes.
            progressEstimator.Sample(progress.MessagesImported, now);
            SetProgressDetail(ProgressEstimator.JoinDetail(new[]
            {
                ProgressEstimator.FormatUnitRate(progressEstimator.RatePerSecond),
                ProgressEstimator.FormatRemaining(progressEstimator.Remaining(progress.MessagesImported, progress.TotalMessagesEstimated))
            }));
            // With no estimate the fraction is null rather than a division by zero.
            double? parsedFraction = progress.TotalMessagesEstimated <= 0
                ? null
                : (double)progress.MessagesImported / progress.TotalMessagesEstimated;
            IsProgressIndeterminate = false;
            UpdateProgress(UiStrings.ParsingTitle(), parsedFraction);
            ReportRowProgress(progress.MessagesImported, progress.TotalMessagesEstimated);
            return;
        }

        if (stage == UiStrings.StageFinalizing())
        {
            SetProgressKey(progress.Stage);
            ShowProgressCount = false;
            SetProgressDetail(string.Empty);
            IsProgressIndeterminate = true;
            ProgressTitle = UiStrings.FinalizingTitle();
            return;
        }

        if (stage == UiStrings.StageDone())
        {
            SetProgressKey(progress.Stage);
            ShowProgressCount = false;
            SetProgressDetail(string.Empty);
            IsProgressIndeterminate = false;
            // The done stage always reports a complete fraction of 1 with the final message count.
            UpdateProgress(
                UiStrings.ImportedPrefix() + Pluralizer.FormatWithCount(progress.MessagesImported, UiStrings.MessageNoun(), null) + UiStrings.ImportedSuffix(),
                1d);
            return;
        }

        // Any other stage is reported under the importing key, and the count is shown only when an
        // estimate exists.
        SetProgressKey(UiStrings.StageImporting());
        if (progress.TotalMessagesEstimated > 0)
        {
            ProgressTotalMessages = progress.TotalMessagesEstimated;
            ShowProgressCount = true;
        }
        else
        {
            ShowProgressCount = false;
        }

        progressEstimator.Sample(progress.MessagesImported, now);
        SetProgressDetail(ProgressEstimator.JoinDetail(new[]
        {
            ProgressEstimator.FormatUnitRate(progressEstimator.RatePerSecond),
            ProgressEstimator.FormatRemaining(progressEstimator.Remaining(progress.MessagesImported, progress.TotalMessagesEstimated))
        }));
        double? fraction = progress.TotalMessagesEstimated <= 0
            ? null
            : (double)progress.MessagesImported / progress.TotalMessagesEstimated;
        IsProgressIndeterminate = false;
        UpdateProgress(UiStrings.ImportingFilePrefix() + progress.CurrentFileName + fileCounter, fraction);
    }

    internal static string SerializeJson<T>(T value)
    {
        return JsonSerializer.Serialize(value);
    }

    private void ApplyFilterOrder(ListState listState)
    {
        filterOrder.Clear();
        filterOrder.AddRange(listState.Order ?? new List<FilterOrderEntry>());
        // currentPage becomes the larger of the saved sequence and the highest order plus one; a
        // saved sequence of 2 with orders 0 and 4 gives 5. A null Order list counts as empty.
        currentPage = Math.Max(listState.OrderSequence, filterOrder.Count == 0 ? 0 : filterOrder.Max(entry => entry.Order) + 1);
    }

    private void ReportSearchIndexProgress(ImportProgress progress)
    {
        // Reports with no estimate are ignored, which keeps the division below from dividing by
        // zero.
        if (progress.TotalMessagesEstimated <= 0)
        {
            return;
        }

        // The ratio is clamped because imported messages can exceed the estimate; 1200 of 1000
        // shows as 1.
        double percent = Math.Clamp((double)progress.MessagesImported / progress.TotalMessagesEstimated, 0d, 1d);
        SearchIndexPercent = percent;
        string status = UiStrings.SearchIndexPrefix() + percent.ToString(UiStrings.PercentFormat());
        SearchIndexStatusText = progress.Stage == UiStrings.SearchIndexResumeStage()
            ? status + UiStrings.SearchIndexResumeSuffix()
            : status;
    }

    private void OnSearchIndexPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the percent property are passed on; other property changes are ignored.
        if (e.PropertyName == UiStrings.SearchIndexPercentProperty())
        {
            UpdateProgress(UiStrings.SearchIndexTitle(), SearchIndexPercent);
        }
    }

    private Task InitializeRepositoryAsync()
    {
        return repository.InitializeAsync(CancellationToken.None);
    }

    private Task<long> CountAllMatchesAsync()
    {
        // An empty query and no message type count every message, and CancellationToken.None means
        // Detach cannot cancel this call.
        return repository.CountMatchesAsync(string.Empty, null, CancellationToken.None);
    }

    private void OnRefreshTick(object? sender, EventArgs e)
    {
        RefreshProgressDetail();
    }

    private string GetControlIdForMessage(long messageId)
    {
        // Scans only the rows loaded in memory and returns an empty string when the id is not
        // among them.
        return messageRows.FirstOrDefault(row => row.Id == messageId)?.ControlId ?? string.Empty;
    }

    /// <summary>
    /// Compares only the children, recursively: their count and order, display text, segment, and
    /// field, component, subcomponent and repetition indexes. The two root nodes' own display and
    /// indexes are not compared, and Value is never compared.
    /// </summary>
    internal static bool NodesEqual(ParsedNode left, ParsedNode right)
    {
        if (left.Children.Count != right.Children.Count)
        {
            return false;
        }

        for (int i = 0; i < left.Children.Count; i++)
        {
            ParsedNode leftChild = left.Children[i];
            ParsedNode rightChild = right.Children[i];
            if (leftChild.Display != rightChild.Display ||
                leftChild.Segment != rightChild.Segment ||
                leftChild.FieldIndex != rightChild.FieldIndex ||
                leftChild.ComponentIndex != rightChild.ComponentIndex ||
                leftChild.SubComponentIndex != rightChild.SubComponentIndex ||
                leftChild.RepetitionIndex != rightChild.RepetitionIndex ||
                !NodesEqual(leftChild, rightChild))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Walks target's children by index, so source needs at least as many children at every level;
    /// matching trees, as checked by NodesEqual, meet this.
    /// </summary>
    internal static void CopyNodeValues(ParsedNode target, ParsedNode source)
    {
        target.Value = source.Value;
        for (int i = 0; i < target.Children.Count; i++)
        {
            CopyNodeValues(target.Children[i], source.Children[i]);
        }
    }

    /// <summary>
    /// Classification of a field's values for smart sorting in unique value popups.
    /// </summary>
    private enum UniqueValueType
    {
        /// <summary>Mixed values or insufficient data → alphabetical sort (fallback).</summary>
        Text,
        /// <summary>All values parse as numbers → numeric ascending sort.</summary>
        Numeric,
        /// <summary>All values parse as HL7 timestamps → chronological ascending sort.</summary>
        Date
    }
}
