/*
 * Holds the document view model's logic for the selected message's tree and table, message
 * filtering, background structure analysis, sorting, paging text and progress reporting. The
 * parsed tree of the selected message (ParsedRoot) is flattened into table rows, and filter
 * predicates test raw message text split into segment lines. Structure analysis runs only once
 * data exists and the repository's search index is ready; it is tracked by a cancellation source,
 * a task and a generation counter that ResetStructureState clears. Progress methods share sampling
 * fields that BeginProgress must reset before ReportRowProgress, ReportDetailProgress or
 * ReportStageProgress feed them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Builds a parentless root with an empty segment id and field index 0, and appends the
    /// children in enumeration order.
    /// </summary>
    private static ParsedNode BuildRootNode(IEnumerable<ParsedNode> children)
    {
        var root = new ParsedNode { Display = UiStrings.WM(), Segment = "", FieldIndex = 0 };

        foreach (var child in children)
        {
            root.Children.Add(child);
        }

        return root;
    }

    /// <summary>
    /// Clears the cache and its order list together so they stay in step, then re-parses the
    /// selected row without awaiting so its view is rebuilt from fresh data.
    /// </summary>
    private void ClearParsedCaches()
    {
        parsedCache.Clear();
        parsedTreeCacheOrder.Clear();

        if (selectedRow != null)
        {
            _ = ParseMessageAsync(selectedRow);
        }
    }

    /// <summary>
    /// Flips isLoadingTable, which RebuildTableRows reads to decide whether the encoding-characters
    /// field expands into one row per character. Rows are rebuilt only in table view mode;
    /// otherwise only the flag changes.
    /// </summary>
    public void ToggleEncodingLegend()
    {
        isLoadingTable = !isLoadingTable;

        if (IsTableViewMode)
        {
            RebuildTableRows();
        }
    }

    /// <summary>
    /// Flattens ParsedRoot into rows in this order: a header row per segment, then per field either
    /// an encoding-characters row, a single value row for a leaf field, or a field header row
    /// followed by its component rows.
    /// </summary>
    private void RebuildTableRows()
    {
        var segments = ParsedRoot.Children;

        if (segments.Count == 0)
        {
            // An empty tree still replaces the rows and raises the change, so a table left over
            // from a previous message is cleared.
            tableRows = new List<Hl7TableRow>();
            RaisePropertyChanged(UiStrings.aMW());
            return;
        }

        // The capacity is only a pre-size guess; the list grows past it as needed.
        var rows = new List<Hl7TableRow>(segments.Count * 20);
        var version = Hl7Reference.ResolveVersion(Hl7Msh.GetVersion(SelectedRawMessage));

        // First pass counts each segment id, so a label can tell whether its segment repeats
        // before the second pass reaches the later copies.
        var totals = new Dictionary<string, int>();
        foreach (var segment in segments)
        {
            totals[segment.Segment] = totals.GetValueOrDefault(segment.Segment, 0) + 1;
        }

        var seen = new Dictionary<string, int>();
        foreach (var segment in segments)
        {
            var segmentId = segment.Segment;
            // Occurrence is 1-based per segment id; with two OBX segments the first gets 1 and the
            // second 2.
            var occurrence = seen.GetValueOrDefault(segmentId, 0) + 1;
            seen[segmentId] = occurrence;

            var segmentName = Hl7FieldNames.GetSegmentName(segmentId);
            var repeated = totals[segmentId] > 1;

            // Only repeated segments get the occurrence appended, wrapped in the two strings, so a
            // lone PID keeps its plain position while both OBX segments carry their number.
            string Label(string position) =>
                repeated ? $"{position}{UiStrings.aJ()}{occurrence}{UiStrings.ai()}" : position;

            rows.Add(new Hl7TableRow(segmentId, Label(segmentId), segmentName, null, null, 0, false, null, EmbeddedContentType.None, null, false, false, false));

            foreach (var field in segment.Children)
            {
                var (fieldPosition, fieldName) = SplitDisplay(field.Display);
                var fieldLabel = Label(fieldPosition);
                // The data type is resolved once per field and reused for its components and
                // sub-components.
                var dataType = Hl7FieldNames.FormatCachedDataType(Hl7FieldNames.ResolveTypePair(field.Segment, field.FieldIndex, version).Item1);

                if (field.IsEncodingCharacters)
                {
                    rows.Add(new Hl7TableRow(segmentId, fieldLabel, fieldName, dataType, field.Value, field.RepetitionIndex, false, null, EmbeddedContentType.None, null, false, true, isLoadingTable));

                    // Per-character rows are added only while isLoadingTable is set and the node
                    // carries encoding characters; they have an empty label.
                    if (isLoadingTable && field.EncodingCharacters != null)
                    {
                        foreach (var character in field.EncodingCharacters)
                        {
                            rows.Add(new Hl7TableRow(segmentId, "", character.Role, null, character.Symbol, 0, false, null, EmbeddedContentType.None, null, true, false, false));
                        }
                    }
                }
                else if (field.Children.Count == 0)
                {
                    rows.Add(CreateValueRow(segmentId, fieldLabel, fieldName, dataType, field));
                }
                else
                {
                    rows.Add(new Hl7TableRow(segmentId, fieldLabel, fieldName, dataType, null, field.RepetitionIndex, false, null, EmbeddedContentType.None, null, false, false, false));

                    foreach (var component in field.Children)
                    {
                        var (componentPosition, componentName) = SplitDisplay(component.Display);
                        var componentLabel = Label(componentPosition);

                        // A component without sub-components becomes one value row; otherwise no
                        // row is made for the component itself, only one per sub-component.
                        if (component.Children.Count == 0)
                        {
                            rows.Add(CreateValueRow(segmentId, componentLabel, componentName, dataType, component));
                            continue;
                        }

                        foreach (var subComponent in component.Children)
                        {
                            var (subPosition, subName) = SplitDisplay(subComponent.Display);
                            rows.Add(CreateValueRow(segmentId, Label(subPosition), subName, dataType, subComponent));
                        }
                    }
                }
            }
        }

        // The list is swapped in whole before the change is raised, so bindings never see a
        // half-built list.
        tableRows = rows;
        RaisePropertyChanged(UiStrings.aMW());
    }

    /// <summary>
    /// Splits at the first space: "5 Name" gives ("5", "Name"). With no space, or a space at index
    /// 0, the whole text is the position and the name is empty.
    /// </summary>
    private static (string Position, string Name) SplitDisplay(string display)
    {
        var space = display.IndexOf(' ');
        var name = space > 0 ? display.Substring(space + 1) : "";
        var position = space > 0 ? display.Substring(0, space) : display;
        return (position, name);
    }

    /// <summary>
    /// Copies value, repetition and embedded-content data from the node; the last three flags are
    /// always false for value rows.
    /// </summary>
    private static Hl7TableRow CreateValueRow(string segmentId, string label, string name, string dataType, ParsedNode node)
    {
        return new Hl7TableRow(segmentId, label, name, dataType, node.Value, node.RepetitionIndex, node.HasEmbeddedPdf, node.Base64PdfData, node.EmbeddedContentType, node.EmbeddedContentSubtype, false, false, false);
    }

    private void OnCurrentMessageChanged(MessageRow row)
    {
    }

    /// <summary>
    /// Combines filters per message: an exclude filter that matches rejects it, a plain filter that
    /// fails rejects it, and include-any filters are ORed within groups sharing the same key and
    /// ANDed across groups.
    /// </summary>
    private static bool MatchesFilters(string message, List<FieldFilter> filters)
    {
        // Segments are separated by carriage returns; empty entries are dropped so a trailing
        // separator adds no line.
        var lines = message.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        Dictionary<(string Segment, int FieldIndex, int ComponentIndex, int SubComponentIndex, FieldCondition Condition, bool OnMessageType), bool> includeAnyResults = null;

        foreach (var filter in filters)
        {
            if (filter.IncludeAny)
            {
                // The dictionary is created only when an include-any filter appears, so messages
                // filtered without one skip the final group check.
                includeAnyResults ??= [];

                var filterKey = (filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex, filter.Condition, filter.OnMessageType);

                // Once a group holds true it is not re-evaluated; filters for F and M on the same
                // field therefore pass a message matching either one.
                if (!(includeAnyResults.TryGetValue(filterKey, out var res) && res))
                {
                    // Message-type filters test the first line, or null for a message with no
                    // lines; the others use the field lookup.
                    includeAnyResults[filterKey] = filter.OnMessageType
                        ? Hl7Msh.MessageTypeIs(lines.Length > 0 ? lines[0] : null, null, filter.Value)
                        : MatchesFilter(lines, filter);
                }
            }
            else if (filter.Exclude)
            {
                if (MatchesFilter(lines, filter))
                {
                    return false;
                }
            }
            else
            {
                if (!MatchesFilter(lines, filter))
                {
                    return false;
                }
            }
        }

        // Every include-any group must have found a match; one group left false rejects the
        // message.
        if (includeAnyResults != null)
        {
            foreach (var value in includeAnyResults.Values)
            {
                if (!value)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Encoding characters are read from the message itself, so emptiness and equality follow that
    /// message's own delimiters.
    /// </summary>
    private static bool MatchesFilter(string[] messageLines, FieldFilter filter)
    {
        var encodingCharacters = Hl7EncodingCharacters.FromLines(messageLines);

        // With a condition, only values from segments whose condition field holds the condition
        // value are collected; without one, every occurrence of the field is collected.
        var allValues = filter.Condition is not null
            ? Hl7Parser.ExtractAllFieldValuesWhere(messageLines,
                filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex,
                filter.Condition.FieldIndex, filter.Condition.ComponentIndex, filter.Condition.SubComponentIndex, filter.Condition.Value)
            : Hl7Parser.ExtractAllFieldValues(messageLines,
                filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex);

        // An exists filter passes when any value is neither blank nor structurally empty, i.e.
        // made only of delimiters.
        if (filter.Exists)
        {
            foreach (var value in allValues)
            {
                if (!string.IsNullOrWhiteSpace(value) && !Hl7Parser.IsStructurallyEmpty(value, encodingCharacters))
                {
                    return true;
                }
            }

            return false;
        }

        if (filter.Condition != null)
        {
            // With a condition and no qualifying segment the filter fails outright, without asking
            // FieldValueEquals about an absent value.
            return allValues.Count > 0 && AnyValueEquals(allValues, filter.Value, encodingCharacters);
        }

        return AnyValueEquals(allValues, filter.Value, encodingCharacters);
    }

    /// <summary>
    /// True when any occurrence equals the wanted value.
    /// </summary>
    private static bool AnyValueEquals(List<string> allValues, string value, Hl7EncodingCharacters encodingCharacters)
    {
        if (allValues.Count == 0)
        {
            // With no occurrences the comparison is made against null, so FieldValueEquals decides
            // whether an absent field matches the wanted value.
            return Hl7Parser.FieldValueEquals(null, value, encodingCharacters);
        }

        foreach (var actual in allValues)
        {
            if (Hl7Parser.FieldValueEquals(actual, value, encodingCharacters))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drops trailing zero indexes: (PID, 5, 1, 0) gives "PID.5.1" and (PID, 5, 0, 0) gives
    /// "PID.5". A nonzero sub-component prints the component too, even when it is 0.
    /// </summary>
    private static string FormatFieldPath(string segment, int fieldIndex, int componentIndex, int subComponentIndex)
    {
        if (subComponentIndex > 0)
        {
            return $"{segment}.{fieldIndex}.{componentIndex}.{subComponentIndex}";
        }

        if (componentIndex > 0)
        {
            return $"{segment}.{fieldIndex}.{componentIndex}";
        }

        return $"{segment}.{fieldIndex}";
    }

    /// <summary>
    /// Values that are empty or structurally empty under the selected message's delimiters are
    /// shown as the blank text instead.
    /// </summary>
    private string DisplayValueOrBlank(string value)
    {
        if (!string.IsNullOrEmpty(value)
            && !Hl7Parser.IsStructurallyEmpty(value, Hl7EncodingCharacters.FromMessage(SelectedRawMessage ?? "")))
        {
            return value;
        }

        return UiStrings.WI();
    }

    /// <summary>
    /// The condition path uses the same segment as the target field; an empty condition value is
    /// shown as the blank text.
    /// </summary>
    private static string FormatFieldPathWithCondition(string segment, int fieldIndex, int componentIndex, int subComponentIndex, FieldCondition condition)
    {
        var description = FormatFieldPath(segment, fieldIndex, componentIndex, subComponentIndex);

        if (condition != null)
        {
            var conditionPath = FormatFieldPath(segment, condition.FieldIndex, condition.ComponentIndex, condition.SubComponentIndex);
            description += $" (where {conditionPath} = {(string.IsNullOrEmpty(condition.Value) ? UiStrings.WI() : condition.Value)})";
        }

        return description;
    }

    /// <summary>
    /// Returns an empty string when the filter has no condition, so callers can append the result
    /// without checking.
    /// </summary>
    private static string DescribeCondition(FieldFilter filter)
    {
        var condition = filter.Condition;

        if (condition == null)
        {
            return "";
        }

        return $"{UiStrings.aNr()}{FormatFieldPath(filter.Segment, condition.FieldIndex, condition.ComponentIndex, condition.SubComponentIndex)} = {(string.IsNullOrEmpty(condition.Value) ? UiStrings.WI() : condition.Value)}{UiStrings.aNS()}";
    }

    /// <summary>
    /// Builds a text key from the field path, the optional condition and an "m:" prefix for
    /// message-type filters, so PID-8-0-0 with and without a condition, or as a message-type
    /// filter, never collide.
    /// </summary>
    private static string BuildFilterKey(FieldFilter filter)
    {
        var messageTypePrefix = filter.OnMessageType ? "m:" : "";

        var basePath = $"{filter.Segment}-{filter.FieldIndex}-{filter.ComponentIndex}-{filter.SubComponentIndex}";

        var conditionPath = "";

        if (filter.Condition is FieldCondition condition)
        {
            conditionPath = $"{UiStrings.aNT()}{condition.FieldIndex}.{condition.ComponentIndex}.{condition.SubComponentIndex}{UiStrings.aNt()}{condition.Value}";
        }

        return $"{messageTypePrefix}{basePath}{conditionPath}";
    }

    /// <summary>
    /// Returns the running build task so callers share one build; a finished or faulted task is
    /// replaced by a new build, and databaseInitialized is cleared only when a new build starts.
    /// </summary>
    private Task EnsureStructureTask()
    {
        var task = structureTask;

        if (task != null && !task.IsCompleted)
        {
            return task;
        }

        databaseInitialized = false;

        return structureTask = RebuildStructureAsync();
    }

    /// <summary>
    /// True when values are excluded, field filters exist, applied advanced-search criteria exist,
    /// or a message type other than the aMV entry is selected.
    /// </summary>
    private bool AnyFilterActive
    {
        get
        {
            if (excludedValues.Count > 0 || fieldFilters.Count > 0)
            {
                return true;
            }

            if (advancedSearchApplied && searchCriteria.Count > 0)
            {
                return true;
            }

            return !string.IsNullOrEmpty(SelectedMessageType) && SelectedMessageType != UiStrings.aMV();
        }
    }

    /// <summary>
    /// Created on first access; ResetStructureState nulls it so the next access builds a fresh
    /// model on the current repository.
    /// </summary>
    public Hl7StructureViewModel Structure => structureViewModel ??= new Hl7StructureViewModel(repository);

    /// <summary>
    /// Acts only when the given task is still running, is the current background analysis and the
    /// search index is not ready; any other case returns without cancelling.
    /// </summary>
    private void OnStructureTaskFinished(Task cancelee)
    {
        if (cancelee.IsCompleted || cancelee != backgroundAnalysisTask)
        {
            return;
        }

        if (repository.IsSearchIndexReady)
        {
            return;
        }

        AppLogger.Info("Background structure analysis was signal cancelled because the search index building has finished");

        // The source may already have been disposed by a reset or restart, so
        // ObjectDisposedException is ignored.
        try
        {
            analysisCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Called on every paging refresh; analysisStarted keeps a run from being started twice until
    /// ResetStructureState clears it.
    /// </summary>
    public void StartBackgroundStructureAnalysis()
    {
        if (analysisStarted)
        {
            return;
        }

        if (!HasData)
        {
            return;
        }

        if (IsDetached)
        {
            return;
        }

        if (!repository.IsSearchIndexReady)
        {
            return;
        }

        StartStructureAnalysis();
    }

    /// <summary>
    /// The previous source is cancelled and disposed before the new one replaces it, so a
    /// superseded run sees cancellation.
    /// </summary>
    private Task StartStructureAnalysis()
    {
        analysisCancellation?.Cancel();
        analysisCancellation?.Dispose();
        analysisCancellation = new CancellationTokenSource();
        var token = analysisCancellation.Token;

        var structure = Structure;
        // Progress captures the current synchronization context on creation, so ApplyProgress runs
        // on the thread that started the analysis when it has one.
        var progress = new Progress<AnalyzeProgress>(structure.ApplyProgress);
        // The model is switched into an indeterminate loading state before the run begins, so the
        // view shows activity at once.
        structure.IsLoading = true;
        structure.IsProgressIndeterminate = true;
        structure.ProgressValue = 0d;

        analysisStarted = true;
        // RunContinuationsAsynchronously keeps code awaiting this completion from running inline
        // inside whoever completes it.
        analysisCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The run gets the incremented generation; since ResetStructureState also increments it,
        // an earlier run carries a number that no longer equals the current one.
        backgroundAnalysisTask = RunStructureAnalysisAsync(structure, progress, analysisCompletion.Task, ++analysisGeneration, token);
        return backgroundAnalysisTask;
    }

    /// <summary>
    /// Cancels any running background structure analysis and discards the analysed
    /// model. <paramref name="keepWork"/> — when true, <see cref="MessagesGeneration"/>
    /// is left unchanged.
    /// </summary>
    private void ResetStructureState(bool keepWork = false)
    {
        // Cancel can throw for a disposed source or failing callbacks; any exception is ignored so
        // the reset always completes.
        try
        {
            analysisCancellation?.Cancel();
        }
        catch
        {
        }

        analysisCancellation?.Dispose();
        analysisCancellation = null;
        backgroundAnalysisTask = null;
        structureViewModel = null;
        analysisStarted = false;
        // Incrementing the generation marks any run still in flight as stale; analysisStarted
        // false lets StartBackgroundStructureAnalysis begin again.
        analysisGeneration++;

        if (!keepWork)
        {
            // MessagesGeneration reads this counter, so without keepWork every reset changes the
            // value it reports.
            Interlocked.Increment(ref activeWorkers);
        }

        StatisticsCache.Invalidate();
    }

    /// <summary>
    /// Bumped whenever the set of parsed messages is reset.
    /// </summary>
    internal int MessagesGeneration => Volatile.Read(in activeWorkers);

    public FeedProfileCache StatisticsCache => feedProfileCache;

    // ===================== SORT =====================

    /// <summary>
    /// The tab's current ordering.
    /// </summary>
    public MessageSort Sort => messageSort;

    /// <summary>
    /// Updates the row count, page entry and navigation flags from matchCount, totalMessageCount,
    /// pageIndexBase and pageCount, then tries to start structure analysis.
    /// </summary>
    private void RefreshPagingStatus()
    {
        string rowCountText;

        // With no filter active, or no total, only the plain count is shown; otherwise the count
        // is followed by its share of the total.
        if (totalMessageCount <= 0 || !AnyFilterActive)
        {
            rowCountText = matchCount.ToString(UiStrings.fT()) + UiStrings.aNu();
        }
        else
        {
            rowCountText = Pluralizer.FormatWithCount(matchCount, UiStrings.HI(), UiStrings.amr())
                + UiStrings.aK()
                + FormatPercent(matchCount, totalMessageCount)
                + UiStrings.aNV;
        }

        RowCountText = rowCountText;
        PageEntry = pageIndexBase.ToString(UiStrings.fT(), CultureInfo.CurrentCulture);
        RaisePropertyChanged(UiStrings.aNv());
        CanGoPrev = pageIndexBase > 1;
        CanGoNext = pageIndexBase < pageCount;
        // HasData is set before StartBackgroundStructureAnalysis, which returns early while it is
        // false.
        HasData = totalMessageCount > 0;
        StartBackgroundStructureAnalysis();
        RaisePropertyChanged(UiStrings.aNW());
        RaisePropertyChanged(UiStrings.amm());

        // A single match with no pending search and no excluded values switches searching to this
        // message only.
        if (matchCount == 1 && !searchThisMessageOnly && excludedValues.Count == 0)
        {
            SearchThisMessageOnly = true;
        }
    }

    /// <summary>
    /// Floors the share: 250 of 1000 gives 25. A nonzero count below one percent, such as 3 of
    /// 1000, gives the aNw text instead of 0; a zero total gives the fV text.
    /// </summary>
    private static string FormatPercent(long count, long total)
    {
        if (total <= 0)
        {
            return UiStrings.fV();
        }

        var percent = count * 100d / total;

        if (count > 0 && percent < 1d)
        {
            return UiStrings.aNw();
        }

        return Math.Floor(percent).ToString(UiStrings.Gj()) + UiStrings.fv();
    }

    /// <summary>
    /// Resets every sampling field so estimates from an earlier operation do not carry over. Row
    /// progress starts from a 25000 ms guess and detail progress from 400 ms until real samples
    /// replace them.
    /// </summary>
    private void BeginProgress(string title, bool indeterminate, bool cancellable = true)
    {
        ProgressTitle = title;
        IsProgressCancellable = cancellable;
        IsProgressVisible = true;
        IsProgressIndeterminate = indeterminate;
        ProgressValue = 0d;
        StatusText = "";
        lastActivity = DateTime.UtcNow;
        ShowProgressCount = false;
        ProgressTotalMessages = 0;
        progressHeading = "";
        progressEstimator.Reset();
        progressDetail = "";
        ProgressDetailText = "";
        EnsureProgressTimerRunning();
        lastRateSampleTime = null;
        lastRateSampleCount = 0;
        progressEstimateMs = 25000d;
        isPasting = false;
        lastDetailSampleTime = null;
        lastDetailSampleCount = 0;
        detailRateEstimate = 400d;
        detailRateSeeded = false;
    }

    /// <summary>
    /// Reports progress as a current fraction and a target 2500 rows ahead: 5000 of 10000 done
    /// gives 0.5 and a target of 0.75, and the estimate is the time expected to reach that target.
    /// </summary>
    private void ReportRowProgress(long processed, long total)
    {
        if (total <= 0)
        {
            return;
        }

        var done = Math.Min(1d, (double)processed / total);
        var lookahead = Math.Min(1d, 2500d / total);
        var target = Math.Min(1d, done + lookahead);

        var lastSample = lastRateSampleTime;
        // The first call only records a baseline and passes true, since no rate can be measured
        // yet.
        if (!lastSample.HasValue)
        {
            lastRateSampleTime = DateTime.UtcNow;
            lastRateSampleCount = processed;
            ProgressAnimationRequested?.Invoke(done, target, progressEstimateMs, true);
            return;
        }

        var elapsedMs = (DateTime.UtcNow - lastSample.Value).TotalMilliseconds;
        var delta = processed - lastRateSampleCount;

        // Intervals of 50 ms or less, or without progress, leave the estimate unchanged, but the
        // baseline below is still moved to now.
        if (elapsedMs > 50d && delta > 0)
        {
            // Scales the measured rate to 2500 rows: 1000 rows in 200 ms gives 500 ms.
            var estimate = elapsedMs * 2500d / delta;

            // isPasting marks that a measured estimate exists; the first one replaces the seed
            // outright.
            if (!isPasting)
            {
                progressEstimateMs = estimate;
                isPasting = true;
            }
            else
            {
                // Later samples are blended with 70 percent weight on the newest, so the estimate
                // follows speed changes while smoothing jitter.
                progressEstimateMs = 0.3 * progressEstimateMs + 0.7 * estimate;
            }
        }

        lastRateSampleTime = DateTime.UtcNow;
        lastRateSampleCount = processed;
        ProgressAnimationRequested?.Invoke(done, target, progressEstimateMs, false);
    }

    /// <summary>
    /// Same scheme as row progress, but the target and estimate are one chunk ahead and samples
    /// need only 5 ms: 200 of 1000 with chunk 100 gives 0.2 and a target of 0.3.
    /// </summary>
    private void ReportDetailProgress(long processed, long total, long chunk)
    {
        if (total <= 0 || chunk <= 0)
        {
            return;
        }

        var done = Math.Min(1d, (double)processed / total);
        var step = Math.Min(1d, (double)chunk / total);
        var target = Math.Min(1d, done + step);

        var lastSample = lastDetailSampleTime;
        if (!lastSample.HasValue)
        {
            lastDetailSampleTime = DateTime.UtcNow;
            lastDetailSampleCount = processed;
            ProgressAnimationRequested?.Invoke(done, target, detailRateEstimate, true);
            return;
        }

        var elapsedMs = (DateTime.UtcNow - lastSample.Value).TotalMilliseconds;
        var delta = processed - lastDetailSampleCount;

        if (elapsedMs > 5d && delta > 0)
        {
            var estimate = elapsedMs * chunk / delta;

            if (!detailRateSeeded)
            {
                detailRateEstimate = estimate;
                detailRateSeeded = true;
            }
            else
            {
                detailRateEstimate = 0.3 * detailRateEstimate + 0.7 * estimate;
            }
        }

        lastDetailSampleTime = DateTime.UtcNow;
        lastDetailSampleCount = processed;
        ProgressAnimationRequested?.Invoke(done, target, detailRateEstimate, false);
    }

    /// <summary>
    /// Clamps a given value into 0 to 1, so 1.2 becomes 1; a null value keeps the current
    /// determinate or indeterminate state.
    /// </summary>
    private void UpdateProgress(string title, double? value)
    {
        ProgressTitle = title;

        if (value.HasValue)
        {
            IsProgressIndeterminate = false;
            ProgressValue = Math.Min(1d, Math.Max(0d, value.Value));
        }
    }

    /// <summary>
    /// A new key resets the estimator and detail, so rates measured in an earlier stage do not leak
    /// into the next one.
    /// </summary>
    private void SetProgressKey(string key)
    {
        if (progressHeading == key)
        {
            return;
        }

        progressHeading = key;
        progressEstimator.Reset();
        progressDetail = "";
    }

    private void ReportStageProgress(string key, long done, long total)
    {
        SetProgressKey(key);

        // An unknown or zero total clears the detail text instead of showing a rate and remaining
        // time.
        if (total <= 0)
        {
            SetProgressDetail("");
            return;
        }

        progressEstimator.Sample(done, DateTime.UtcNow);
        SetProgressDetail(ProgressEstimator.JoinDetail(new[]
        {
            ProgressEstimator.FormatUnitRate(progressEstimator.RatePerSecond),
            ProgressEstimator.FormatRemaining(progressEstimator.Remaining(done, total)),
        }));
    }

    private void SetProgressDetail(string detail)
    {
        // Null is stored as an empty string before the combined text is rebuilt.
        progressDetail = detail ?? "";
        RefreshProgressDetail();
    }

    /// <summary>
    /// Joins the stage detail with the time elapsed since lastActivity; while progress is hidden
    /// the text stays empty.
    /// </summary>
    private void RefreshProgressDetail()
    {
        if (!IsProgressVisible)
        {
            ProgressDetailText = "";
            return;
        }

        var started = lastActivity;
        var elapsed = started.HasValue ? DateTime.UtcNow - started.Value : TimeSpan.Zero;

        ProgressDetailText = ProgressEstimator.JoinDetail(new[]
        {
            progressDetail,
            UiStrings.Fv() + ProgressEstimator.FormatElapsed(elapsed),
        });
    }
}
