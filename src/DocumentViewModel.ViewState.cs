/*
 * Holds the view state for one open file: the message-type choice, the selected row and multi-row
 * selection snapshot, the raw text of the selected message, and the chips of active filters.
 * Setting SelectedRow starts parsing unless a search is pending, and loading raw text clears a
 * cached display that RawDisplay rebuilds lazily, cut to a character budget. Filter chips are
 * rebuilt from excludedValues, SelectedMessageType, fieldFilters and the advanced-search criteria,
 * then sorted by order keys from filterOrder so chips appear in the order filters were applied.
 * Search queries are kept as typed and normalised into one combined query only when asked.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows.Media;
using System.Windows;
using System.Windows.Threading;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    public string MatchCountText => global::ApiPayloads.Pluralizer.FormatWithCount(matchTotal, UiStrings.HI(), UiStrings.amr());
    /// <summary>
    /// Shows the current match position joined to the total by the FO() string, or an empty string
    /// when there are no matches.
    /// </summary>
    public string MatchStatusText => matchTotal > 0 ? $"{currentMatch}{UiStrings.FO()}{matchTotal}" : "";
    public bool HasSearchMatches => matchTotal > 0;
    public string? SelectedMessageType
    {
        get => selectedMessageType;
        set
        {
            selectedMessageType = value;
            RaisePropertyChanged(nameof(SelectedMessageType));
        }
    }

    /// <summary>
    /// Rebuilds the message-type list: the aMV() entry always comes first, then every incoming type
    /// except ACK, OBR and OBX.
    /// </summary>
    private void ApplyMessageTypes(IEnumerable<string> rawMessageTypes)
    {
        // Capture the current selection before clearing the collection.
        var previousSelection = SelectedMessageType;

        messageTypes.Clear();
        messageTypes.Add(UiStrings.aMV());
        foreach (var t in rawMessageTypes.Where(m => m is not "ACK" and not "OBR" and not "OBX"))
            messageTypes.Add(t);

        // Keeps the earlier choice only if it is still in the rebuilt list; otherwise the
        // selection falls back to the aMV() entry.
        SelectedMessageType = !string.IsNullOrEmpty(previousSelection) && messageTypes.Contains(previousSelection)
            ? previousSelection
            : UiStrings.aMV();
    }

    public MessageRow? SelectedRow
    {
        get => selectedRow;
        set
        {
            selectedRow = value;
            RaisePropertyChanged(nameof(SelectedRow));
            // While a search is pending the selection is still stored and announced, but the
            // selected message is not parsed.
            if (suppressSelectionParse) return;
            ParseMessageAsync(value);
        }
    }

    /// <summary>
    /// Records the ids of <paramref name="rows"/> for the current statistics generation.
    /// </summary>
    internal void SetSelectedRows(IEnumerable<MessageRow>? rows)
    {
        // A set drops duplicate ids, and null rows are skipped.
        var ids = new HashSet<long>();
        foreach (var row in rows ?? Array.Empty<MessageRow>())
        {
            if (row is not null)
                ids.Add(row.Id);
        }
        // An empty selection stores no snapshot, so GetSelectionRows then falls back to the single
        // selected row.
        lastMatchSnapshot = ids.Count == 0
            ? null
            : new IdGenerationKey(ids, StatisticsCache.Generation);
    }

    /// <summary>Set the multi-row snapshot to a single row.</summary>
    internal void SnapshotRow(long id)
    {
        // Tags the snapshot with the current StatisticsCache generation, so a later generation
        // change makes it stale.
        lastMatchSnapshot = new IdGenerationKey(new HashSet<long> { id }, StatisticsCache.Generation);
    }

    /// <summary>
    /// Return all rows of the recorded selection. Returns a single-element list when no
    /// current selection snapshot is available.
    /// </summary>
    internal IReadOnlyList<MessageRow> GetSelectionRows()
    {
        var row = selectedRow;
        // With nothing selected the result is empty, whatever snapshot is stored.
        if (row is null) return Array.Empty<MessageRow>();

        var snapshot = lastMatchSnapshot;
        // A stale snapshot, taken under an older StatisticsCache generation, is ignored.
        if (snapshot is null || snapshot.Generation != StatisticsCache.Generation)
            return new[] { row };

        // Rows come back in messageRows order, not in the order they were recorded.
        var all = messageRows
            .Where(existing => snapshot.Contains(existing.Id))
            .ToList();

        // The snapshot counts only if it still holds the selected row; for example, after the user
        // clicks a row outside the snapshot, just that row is returned.
        return all.Contains(row) ? all : new[] { row };
    }

    public string? SelectedRawMessage
    {
        get => selectedRawMessage;
        private set => ApplyRawMessage(value, false);
    }

    /// <summary>
    /// Loads message text and resets the cached display. Unless <paramref name="preserveShowAll"/>
    /// is true, the display returns to the truncated view.
    /// </summary>
    private void ApplyRawMessage(string? value, bool preserveShowAll)
    {
        // The raw text is stored here; SelectedRawMessageDisplay and the cut note read it through
        // RawDisplay.
        selectedRawMessage = value;
        rawDisplayCache = null; // re-truncate/re-normalize lazily on next render
        if (!preserveShowAll)
            showFullRawMessage = false; // re-truncate for newly loaded content
        RaisePropertyChanged(nameof(SelectedRawMessage));
        // The display-dependent properties are announced after the cache is cleared, so bindings
        // that read them get the rebuilt view.
        NotifyRawDisplayChanged();
    }

    /// <summary>Fires every change notification that depends on the current raw-message text.</summary>
    private void NotifyRawDisplayChanged()
    {
        RaisePropertyChanged(nameof(SelectedRawMessageDisplay));
        RaisePropertyChanged(nameof(IsRawMessageCut));
        RaisePropertyChanged(nameof(RawMessageCutNote));
    }

    /// <summary>Normalized, possibly truncated raw-message view cached for reuse across all raw-message bindings.</summary>
    private RawMessageDisplay RawDisplay =>
        rawDisplayCache ??= BuildRawDisplay(selectedRawMessage ?? string.Empty, showFullRawMessage ? int.MaxValue : 5000000);

    /// <summary>
    /// The first read after a change builds RawDisplay with a budget of 5000000 characters, or
    /// int.MaxValue once the full view was requested; later reads reuse the cache.
    /// </summary>
    public string? SelectedRawMessageDisplay => RawDisplay.Text;

    /// <summary>True when the raw-message display was actually cut short.</summary>
    public bool IsRawMessageCut => RawDisplay.RowsShown < RawDisplay.Rows;

    /// <summary>Line shown under the raw-message box: how much is displayed.</summary>
    public string RawMessageCutNote =>
        IsRawMessageCut
            ? $"{UiStrings.amt()}{RawDisplay.RowsShown.ToString(UiStrings.Fj())}{UiStrings.FO()}{RawDisplay.Rows.ToString(UiStrings.Fj())}{UiStrings.amU()}"
            : "";

    /// <summary>Expand the truncated raw-message view to the entire message.</summary>
    public void ShowEveryRawRow()
    {
        // Repeated calls do nothing once the full view is on. Even the full view still shortens
        // oversized lines, because BuildRawDisplay checks line length apart from the budget.
        if (showFullRawMessage) return;
        showFullRawMessage = true;
        rawDisplayCache = null;
        NotifyRawDisplayChanged();
    }

    /// <summary>
    /// Order matters: the Fm() and hw() sequences are first turned into ae(), and only then is
    /// every ae() turned into Environment.NewLine.
    /// </summary>
    private static string NormalizeLineBreaks(string text) =>
        text.Replace(UiStrings.Fm(), UiStrings.ae()).Replace(UiStrings.hw(), UiStrings.ae()).Replace(UiStrings.ae(), Environment.NewLine);

    /// <summary>
    /// Builds the line-break-normalized raw-message text. When the text exceeds
    /// <paramref name="maxChars"/> characters or holds oversized lines, it is cut after the last
    /// whole line that fits and oversized lines are shortened.
    /// </summary>
    internal static RawMessageDisplay BuildRawDisplay(string raw, int maxChars)
    {
        var normalized = NormalizeLineBreaks(raw);
        var lines = normalized.Split(Environment.NewLine, StringSplitOptions.None);
        // Row counts cover only non-empty lines, so blank lines between segments never count as
        // hidden rows.
        var nonEmptyRows = lines.Count(line => line.Length > 0);
        // The fast path needs both the whole text within the budget and no line over 65536
        // characters; either failing sends the text through the line loop.
        var fitsWhole = normalized.Length <= maxChars
            && !lines.Any(static line => line.Length > 65536);
        if (fitsWhole)
            return new RawMessageDisplay(normalized, nonEmptyRows, nonEmptyRows);

        // The encoding characters are read from the original raw text, because TruncateLongFields
        // needs its field separator.
        var encodingCharacters = Hl7EncodingCharacters.FromMessage(raw);
        var display = new StringBuilder(Math.Min(normalized.Length, maxChars) + 1024);
        var rowsShown = 0;
        for (var i = 0; i < lines.Length; i++)
        {
            var line = lines[i].Length <= 65536
                ? lines[i]
                : TruncateLongFields(lines[i], encodingCharacters);
            // The first non-empty row is always kept even if it overruns the budget. Example with
            // a two-character newline and maxChars 8: lines "abcd", "" and "efghi" give 4, then 6,
            // then 6+2+5=13 > 8, so the loop stops with 1 of 2 rows shown.
            if (rowsShown > 0 && display.Length + Environment.NewLine.Length + line.Length > maxChars)
                break;
            // The newline goes before each line after the first, so the result never ends with a
            // separator.
            if (i > 0)
                display.Append(Environment.NewLine);
            display.Append(line);
            if (line.Length > 0)
                rowsShown++;
        }
        return new RawMessageDisplay(display.ToString(), rowsShown, nonEmptyRows);
    }

    /// <summary>
    /// Shortens every oversized field of a line to its first 100 characters followed by a size marker.
    /// </summary>
    private static string TruncateLongFields(string line, Hl7EncodingCharacters encodingCharacters)
    {
        // Only whole fields split by the field separator are shortened; components inside a field
        // are not looked at.
        var fields = line.Split(encodingCharacters.FieldSeparator);
        for (var i = 0; i < fields.Length; i++)
        {
            if (fields[i].Length > 65536)
            {
                // The size is in whole units of 1024 characters, rounded down: a 200000-character
                // field gives 195.
                var marker = $"{UiStrings.amW()}{(fields[i].Length / 1024).ToString(UiStrings.Fj())}{UiStrings.amw()}";
                // Separator characters are taken out of the marker so that it cannot split the
                // field when the line is joined again.
                marker = new string(marker.Where(c => c != encodingCharacters.FieldSeparator).ToArray());
                // The field keeps its first 100 characters followed by the marker.
                fields[i] = fields[i][..100] + marker;
            }
        }
        return string.Join(encodingCharacters.FieldSeparator, fields);
    }

    private bool HasFieldFilter => fieldFilters.Count > 0;

    public bool IsLoadingMessage
    {
        get => isLoadingMessage;
        private set { isLoadingMessage = value; RaisePropertyChanged(nameof(IsLoadingMessage)); }
    }

    public bool HasAdvancedSearch => advancedSearchApplied;

    /// <summary>
    /// Last advanced search groups.
    /// </summary>
    public List<SearchCriteria>? LastAdvancedSearchGroups => searchCriteria;

    /// <summary>Whether the last advanced search used AND (true) or OR (false) between criteria blocks.</summary>
    public bool LastAdvancedSearchUseAndLogic => advancedAndLogic;

    /// <summary>Collection of active filters for chip-style display in the filter strip.</summary>
    public ObservableCollection<ActiveFilter> ActiveFilters => activeFilterList;

    /// <summary>Read-only view of active search queries for snapshot storage.</summary>
    public IReadOnlyList<string> SearchQueries => excludedValues.AsReadOnly();

    // Brush helper: looks the key up in the application resources; null when it is missing.
    private static Brush? FindBrushResource(string key)
    {
        try
        {
            // Returns null when there is no application or the key is missing or not a Brush, and
            // the catch turns any lookup exception into null as well.
            return Application.Current?.TryFindResource(key) as Brush;
        }
        catch
        {
            return null;
        }
    }

    // Yields to the UI thread with the given priority.
    private static Task YieldAtPriority(DispatcherPriority priority) => Application.Current.Dispatcher.InvokeAsync(() => { }, priority).Task;

    public bool HasActiveFilters
    {
        get => hasActiveFilters;
        private set
        {
            hasActiveFilters = value;
            RaisePropertyChanged(nameof(HasActiveFilters));
        }
    }

    /// <summary>
    /// Rebuild the filter strip from current filter state (search queries, message type, field filters, advanced search).
    /// </summary>
    public void RefreshActiveFilters()
    {
        // The strip is rebuilt from scratch each time, so chips for removed filters disappear.
        activeFilterList.Clear();

        // Every chip is gathered here first with its order key, so chips of all kinds can be
        // sorted together before any is added.
        var order = new List<(int OrderKey, string Text, string FilterType, int Index, Brush? Background, Brush? Foreground, string? ToolTip, string? StringTag)>();
        for (int i = 0; i < excludedValues.Count; i++)
        {
            var orderKey = GetFilterOrder(UiStrings.amY(), i);
            // Brush keys cycle through numbers 1 to 6 by query position, so query index 7 uses
            // brush 2 again.
            var filterNumber = (i % 6) + 1;
            var bg = FindBrushResource($"{UiStrings.amy()}{filterNumber}{UiStrings.amZ()}");
            var fg = FindBrushResource($"{UiStrings.amz()}{filterNumber}{UiStrings.amZ()}");
            order.Add((orderKey, UiStrings.aNA() + excludedValues[i] + UiStrings.Fl(), UiStrings.amY(), i, bg, fg, null, excludedValues[i]));
        }

        // The aMV() entry means no message-type filter, so it gets no chip.
        if (!string.IsNullOrEmpty(SelectedMessageType) && SelectedMessageType != UiStrings.aMV())
        {
            var orderKey = GetFilterOrder(UiStrings.aNa(), -1);
            order.Add((orderKey, UiStrings.aNB() + SelectedMessageType, UiStrings.aNa(), -1, null, null, null, SelectedMessageType));
        }

        for (int i = 0; i < fieldFilters.Count; i++)
        {
            var f = fieldFilters[i];
            // Exclude and include-any filters are skipped here because they are grouped into
            // shared chips below.
            if (f.Exclude || f.IncludeAny) continue;

            string segPath = FormatFieldPath(f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex);
            var chipKey = GetFilterOrder(UiStrings.aFR(), i);

            // An Exists filter shows only its path and the aME() suffix, with no value.
            if (f.Exists)
            {
                order.Add((chipKey, segPath + UiStrings.aME(), UiStrings.aFR(), i, null, null, null, null));
            }
            else
            {
                order.Add((chipKey, segPath + UiStrings.aMe() + DisplayValueOrBlank(f.Value) + UiStrings.Fl(), UiStrings.aFR(), i, null, null, null, f.Value));
            }
        }

        // Group include-any filters per filter key into a single chip.
        var addByPath = new Dictionary<string, (string SegPath, string? Tooltip, int FilterIndex, List<string> Values, int OrderKey)>();
        for (int i = 0; i < fieldFilters.Count; i++)
        {
            var f = fieldFilters[i];
            if (!f.IncludeAny) continue;
            // Include-any filters on the message type show the aLg() label instead of a field
            // path.
            var segPath = f.OnMessageType
                ? UiStrings.aLg()
                : FormatFieldPath(f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex);
            var key = BuildFilterKey(f);
            // The first filter of a group fixes the group's index, tooltip and order key; later
            // ones only add their values.
            if (!addByPath.ContainsKey(key))
            {
                var orderKey = GetFilterOrder(UiStrings.aNb(), i);
                addByPath[key] = (segPath, DescribeCondition(f), i, new List<string>(), orderKey);
            }
            addByPath[key].Values.Add(f.Value);
        }

        foreach (var group in addByPath.Values)
        {
            var count = group.Values.Count;
            // A single-value group shows the same path-and-value text as a plain field filter,
            // plus the condition text.
            var singleFieldDescription = $"{group.SegPath}{UiStrings.aMe()}{DisplayValueOrBlank(group.Values[0])}{UiStrings.Fl()}{group.Tooltip}";
            var displayText = count == 1
                ? singleFieldDescription
                : $"{group.SegPath}{UiStrings.aEH()}{count}{UiStrings.aNC()}{group.Tooltip}";

            string? toolTipText = null;
            if (count > 1)
            {
                var quotedValues = group.Values.Select(DisplayValueOrBlank).ToList();
                // Up to 5 values are listed in the tooltip; with more, only the count is shown.
                var valuesPreview = count <= 5
                    ? group.SegPath + UiStrings.aGU() + string.Join(UiStrings.aK(), quotedValues)
                    : $"{group.SegPath}{UiStrings.aNc()}{count}{UiStrings.aNC()}";
                toolTipText = valuesPreview + group.Tooltip;
            }
            else if (!string.IsNullOrEmpty(group.Tooltip))
            {
                toolTipText = displayText;
            }

            // A string tag is set only when the chip stands for exactly one value.
            var stringTagValue = count == 1 ? group.Values[0] : null;

            order.Add((group.OrderKey, displayText, UiStrings.aNb(), group.FilterIndex, null, null, toolTipText, stringTagValue));
        }

        // Group exclude filters per filter key into a single chip.
        var excludeByPath = new Dictionary<string, (string SegPath, string? Tooltip, string GroupKey, int FilterIndex, List<string> Values, int OrderKey)>();
        // Exclude filters are grouped by the same key as include-any filters, but into a separate
        // dictionary and chip type.
        for (int i = 0; i < fieldFilters.Count; i++)
        {
            var f = fieldFilters[i];
            if (!f.Exclude) continue;
            var segPath = FormatFieldPath(f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex);
            var groupKey = BuildFilterKey(f);
            if (!excludeByPath.ContainsKey(groupKey))
            {
                var orderKey = GetFilterOrder(UiStrings.aND(), i);
                excludeByPath[groupKey] = (segPath, DescribeCondition(f), groupKey, i, new List<string>(), orderKey);
            }
            excludeByPath[groupKey].Values.Add(f.Value);
        }

        foreach (var group in excludeByPath.Values)
        {
            var count = group.Values.Count;
            var displayText = count == 1
                ? $"{group.SegPath}{UiStrings.aNe()}{DisplayValueOrBlank(group.Values[0])}{group.Tooltip}"
                : $"{UiStrings.aNd()}{count}{UiStrings.aNE()}{group.SegPath}{group.Tooltip}";

            string? toolTipText = null;
            if (count > 1)
            {
                // For tooltips, the values recorded in excludedFieldValues under the group key win
                // over the values gathered from the filters.
                if (excludedFieldValues.TryGetValue(group.GroupKey, out var liveValues) && liveValues.Count > 0)
                {
                    var quotedLiveValues = liveValues.Select(DisplayValueOrBlank).ToList();
                    toolTipText = quotedLiveValues.Count <= 5
                        ? group.SegPath + UiStrings.aGU() + string.Join(UiStrings.aK(), quotedLiveValues) + group.Tooltip
                        : group.SegPath + UiStrings.aNF() + group.Tooltip;
                }
                else if (count <= 5)
                {
                    var quotedValues = group.Values.Select(DisplayValueOrBlank);
                    toolTipText = group.SegPath + UiStrings.aNe() + string.Join(UiStrings.aK(), quotedValues) + group.Tooltip;
                }
                else
                {
                    toolTipText = $"{group.SegPath}{UiStrings.aNf()}{count}{UiStrings.aNC()}{group.Tooltip}";
                }
            }
            else if (!string.IsNullOrEmpty(group.Tooltip))
            {
                toolTipText = displayText;
            }

            var stringTagValue = count == 1 ? group.Values[0] : null;

            order.Add((group.OrderKey, displayText, UiStrings.aND(), group.FilterIndex, null, null, toolTipText, stringTagValue));
        }

        // Advanced-search chips are shown only when a search was applied and has at least one
        // criterion.
        if (advancedSearchApplied && searchCriteria.Count > 0)
        {
            var advOpLabel = advancedAndLogic ? UiStrings.HP() : UiStrings.Hp();
            var advKey = GetFilterOrder(UiStrings.aNG(), 0);
            for (int i = 0; i < searchCriteria.Count; i++)
            {
                var c = searchCriteria[i];
                string label;
                // A label includes the field, and the component if given, only when they are
                // positive; otherwise the segment alone is shown.
                if (c.FieldIndex is > 0)
                    label = $"{c.Segment}{UiStrings.GQ()}{c.FieldIndex}{(c.ComponentIndex is > 0 ? $"{UiStrings.ay()}{c.ComponentIndex}" : "")}";
                else
                    label = c.Segment;
                var existsLabel = c.MustExist ? UiStrings.aNH() : UiStrings.aNg();
                var display = label + UiStrings.FK() + existsLabel + (string.IsNullOrEmpty(c.Phrase) ? "" : UiStrings.aMe() + c.Phrase + UiStrings.Fl());
                // Every criterion after the first is prefixed with the AND or OR label, so the
                // chips read as one expression.
                if (i > 0)
                    display = advOpLabel + UiStrings.FK() + display;
                // Criteria get consecutive keys starting at the key of the first advanced entry,
                // so they keep their own order.
                order.Add((advKey + i, display, UiStrings.aNG(), i, null, null, null, null));
            }
        }

        // Add filter chips in the order the filters were applied.
        foreach (var item in order.OrderBy(static item => item.OrderKey))
        {
            // OrderBy is stable, so chips with equal order keys keep the order in which they were
            // gathered.
            activeFilterList.Add(new ActiveFilter(item.Text, item.FilterType, item.Index, item.Background, item.Foreground, item.ToolTip, item.StringTag));
        }
        // HasActiveFilters is updated only after the strip is complete, so listeners see the final
        // chip count.
        HasActiveFilters = activeFilterList.Count > 0;
    }

    private int GetFilterOrder(string filterType, int index)
    {
        // An entry is matched on both filter type and index; the index is -1 for filters that have
        // only one slot.
        var existing = filterOrder.FirstOrDefault(o => o.FilterType == filterType && o.Index == index);
        if (existing != null)
            return existing.Order;

        // An unseen filter takes the next value of the currentPage counter. Reading an order
        // therefore registers it, so filters without an entry get keys in the order the refresh
        // visits them.
        var nextOrder = currentPage++;
        filterOrder.Add(new FilterOrderEntry(filterType, nextOrder, index));
        return nextOrder;
    }

    /// <summary>
    /// Drops any earlier entry first, so re-applying a filter moves its chip to the end of the
    /// strip.
    /// </summary>
    private void SetFilterOrder(string filterType, int index = -1)
    {
        filterOrder.RemoveAll(o => o.FilterType == filterType && o.Index == index);
        filterOrder.Add(new FilterOrderEntry(filterType, currentPage++, index));
    }

    private void RemoveFilterOrder(string filterType, int index = -1)
    {
        filterOrder.RemoveAll(o => o.FilterType == filterType && o.Index == index);
    }

    /// <summary>
    /// Resets the counter to 0 along with the entries, so order keys start over.
    /// </summary>
    private void ResetFilterOrders()
    {
        filterOrder.Clear();
        currentPage = 0;
    }

    /// <summary>
    /// Removes the search text box query and its search-queries filter chip without affecting any other filters.
    /// </summary>
    public void ClearQueryFilter()
    {
        excludedValues.Clear();
        // Removes order entries for all query indexes at once, leaving the order of other chip
        // types as it was.
        filterOrder.RemoveAll(o => o.FilterType == UiStrings.amY());
        QueryText = "";
        ActiveHighlightQuery = null;
    }

    // Combine search queries into a single query, normalizing each one.
    public string GetCombinedSearchQuery()
    {
        // Returns an empty string when there are no queries, and a single query without the gS()
        // join.
        if (excludedValues.Count == 0)
            return "";

        if (excludedValues.Count == 1)
            return NormalizeSearchQuery(excludedValues[0]);

        return string.Join(UiStrings.gS(), excludedValues.Select(NormalizeSearchQuery));
    }

    // Splits a typed query into tokens: quoted phrases, operators and terms. Grouping
    // parentheses around a term are kept; terms with other characters are quoted.
    private static string NormalizeSearchQuery(string input)
    {
        // A null, empty or whitespace-only input comes back unchanged.
        if (string.IsNullOrWhiteSpace(input))
            return input;

        var tokens = new List<string>();
        var i = 0;
        while (i < input.Length)
        {
            var c = input[i];
            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            // A quote starts a phrase that runs to the next lone quote or to the end of the input;
            // an unclosed quote takes the rest of the input.
            if (c == '"')
            {
                var sb = new StringBuilder();
                i++;
                while (i < input.Length)
                {
                    if (input[i] == '"')
                    {
                        // A doubled quote inside a phrase stands for one literal quote character,
                        // so "a""b" gives the phrase a"b.
                        if (i + 1 < input.Length && input[i + 1] == '"')
                        {
                            sb.Append('"');
                            i += 2;
                            continue;
                        }
                        i++;
                        break;
                    }
                    sb.Append(input[i]);
                    i++;
                }

                // An empty phrase adds no token; a non-empty one is re-wrapped in Fl() with each
                // Fl() inside replaced by FM().
                if (sb.Length > 0)
                    tokens.Add(UiStrings.Fl() + sb.ToString().Replace(UiStrings.Fl(), UiStrings.FM()) + UiStrings.Fl());
                continue;
            }

            var start = i;
            // A bare token ends at whitespace or at a quote, so text directly followed by a quote
            // becomes a separate term and phrase.
            while (i < input.Length && !char.IsWhiteSpace(input[i]) && input[i] != '"')
                i++;
            var rawToken = input[start..i];

            // Operators pass through unchanged.
            var upper = rawToken.ToUpperInvariant();
            // The operator test is case-insensitive, and the token is emitted in upper case.
            if (upper == UiStrings.HP() || upper == UiStrings.Hp() || upper == UiStrings.HQ())
            {
                tokens.Add(upper);
                continue;
            }
            // Tokens equal to Hq() or starting with HR() are rewritten to the HP() operator.
            if (upper == UiStrings.Hq() || upper.StartsWith(UiStrings.HR(), StringComparison.Ordinal))
            {
                tokens.Add(UiStrings.HP());
                continue;
            }

            // Tokens made only of ASCII letters, digits, underscores or characters from 128 up
            // pass through unchanged.
            if (rawToken.All(static c => char.IsAsciiLetterOrDigit(c) || c == '_' || c >= 128))
            {
                tokens.Add(rawToken);
                continue;
            }

            // Preserve any leading/trailing grouping-parenthesis markers around a term exactly as entered.
            var leadingParens = 0;
            // Leading open parentheses are counted first; the trailing count is capped so the two
            // runs never overlap.
            while (leadingParens < rawToken.Length && rawToken[leadingParens] == '(')
                leadingParens++;

            var trailingParens = 0;
            while (trailingParens < rawToken.Length - leadingParens
                   && rawToken[^(1 + trailingParens)] == ')')
                trailingParens++;

            var inner = rawToken.Substring(leadingParens, rawToken.Length - leadingParens - trailingParens);
            // Trailing asterisks are dropped from the term, so abc* becomes abc.
            inner = inner.TrimEnd('*');

            // For "((", two leading parentheses are counted, none trailing, and the inner text is
            // empty.
            if (inner.Length == 0)
            {
                // Only grouping parentheses were typed (e.g. "(" alone); keep them as-is.
                var parenTokens = new string('(', leadingParens) + new string(')', trailingParens);
                if (parenTokens.Length > 0)
                    tokens.Add(parenTokens);
                continue;
            }

            // Any remaining character other than an ASCII letter, digit or underscore gets the
            // term wrapped in Fl(); here characters from 128 up also count, unlike the check
            // above.
            if (inner.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '_'))
            {
                inner = UiStrings.Fl() + inner.Replace(UiStrings.Fl(), UiStrings.FM()) + UiStrings.Fl();
            }

            // The parentheses are put back around the term, so (foo-bar) keeps its group while
            // foo-bar is wrapped inside it.
            tokens.Add(new string('(', leadingParens) + inner + new string(')', trailingParens));
        }

        // Tokens are joined with FK(), whatever spacing the input had.
        return string.Join(UiStrings.FK(), tokens);
    }

    /// <summary>
    /// Uses the same character test as the bare-token check in NormalizeSearchQuery.
    /// </summary>
    private static bool IsSearchWordChar(char character) =>
        char.IsAsciiLetterOrDigit(character) || character == '_' || character >= 128;

    public void AddSearchQuery(string query)
    {
        // Surrounding whitespace is trimmed, and a null query counts as empty and is ignored.
        var normalizedQuery = (query ?? "").Trim();
        if (string.IsNullOrEmpty(normalizedQuery)) return;
        // Duplicates are detected by exact, case-sensitive comparison, so "Foo" and "foo" are both
        // kept.
        if (excludedValues.Any(existingQuery => string.Equals(existingQuery, normalizedQuery, StringComparison.Ordinal)))
            return;

        excludedValues.Add(normalizedQuery);
        // The new query's order entry is recorded at its index, so its chip goes to the end of the
        // strip.
        SetFilterOrder(UiStrings.amY(), excludedValues.Count - 1);
    }

    public void RemoveSearchQuery(int index)
    {
        // Out-of-range indexes are ignored.
        if (index < 0 || index >= excludedValues.Count) return;

        excludedValues.RemoveAt(index);
        // Order entries of later queries shift down by one to stay aligned with excludedValues;
        // removing index 1 of three turns the entry for index 2 into index 1.
        filterOrder.RemoveAll(o => o.FilterType == UiStrings.amY() && o.Index == index);
        // Adjust indices for remaining search-query order entries after removal
        for (int i = 0; i < filterOrder.Count; i++)
        {
            var entry = filterOrder[i];
            if (entry.FilterType == UiStrings.amY() && entry.Index > index)
                filterOrder[i] = entry with { Index = entry.Index - 1 };
        }
    }

    public void ClearMessageTypeFilter()
    {
        // Going back to the aMV() entry is what RefreshActiveFilters treats as no message-type
        // filter.
        SelectedMessageType = UiStrings.aMV();
        RemoveFilterOrder(UiStrings.aNa());
    }
}
