/*
 * Steps through search matches in the raw text box and maps each match's character offset to a
 * segment, field, component and repetition, so the active tree or table view can select the same
 * element. _matchPositions and _currentMatchIdx are shared match state. The next/previous handlers
 * advance the index before NavigateToCurrentMatch reads it, and ClearMatchState resets both along
 * with the view model counters. Filter, chip, paging and import handlers forward to the view model
 * after a null check. Right-click handlers on the parsed tree and table build a fresh context menu
 * for each clicked element, choosing items from its segment, field position and value.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelviRo;

public partial class DocumentView : UserControl
{
    /// <summary>
    /// Advances with wrap-around: with 3 matches and index 2, (2 + 1) % 3 gives 0, the first match.
    /// After a reset the index is -1, so the first forward step lands on 0. The view model shows a
    /// 1-based index. Nothing happens without matches or with an empty trimmed query, because the
    /// query length sets the selection width.
    /// </summary>
    private void NextMatch_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _matchPositions.Count == 0) return;
        string search = ViewModel.QueryText?.Trim() ?? "";
        if (string.IsNullOrEmpty(search)) return;

        _currentMatchIdx = (_currentMatchIdx + 1) % _matchPositions.Count;
        ViewModel.CurrentMatchIndex = _currentMatchIdx + 1;
        NavigateToCurrentMatch(search);
    }

    private void PrevMatch_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || _matchPositions.Count == 0) return;
        string search = ViewModel.QueryText?.Trim() ?? "";
        if (string.IsNullOrEmpty(search)) return;

        // Adding the count before the modulo keeps the result non-negative: from index 0 with 3
        // matches, (0 - 1 + 3) % 3 gives 2, the last match.
        _currentMatchIdx = (_currentMatchIdx - 1 + _matchPositions.Count) % _matchPositions.Count;
        ViewModel.CurrentMatchIndex = _currentMatchIdx + 1;
        NavigateToCurrentMatch(search);
    }

    /// <summary>
    /// Highlights, selects and scrolls to the current match in RawMessageBox, then turns its offset
    /// into an HL7 position so the active parsed view can select the same element. The selection
    /// length comes from the trimmed query, so each match is taken to be exactly as long as the
    /// search text.
    /// </summary>
    private void NavigateToCurrentMatch(string searchText)
    {
        // Guards against a stale index, such as -1 after ClearMatchState or a position list that
        // has shrunk.
        if (_currentMatchIdx < 0 || _currentMatchIdx >= _matchPositions.Count)
            return;

        // Update current match highlight
        EnsureHighlightAdorner()?.SetCurrentMatchIndex(_currentMatchIdx);

        int charIndex = _matchPositions[_currentMatchIdx];
        int length = searchText.Length;

        // Update raw text box
        string rawText = RawMessageBox.Text;
        // The text box gets focus before the selection is made so that the selected range is shown
        // as active.
        RawMessageBox.Focus();
        RawMessageBox.Select(charIndex, length);

        // GetLineIndexFromCharacterIndex returns -1 when layout information is not available, and
        // scrolling is skipped in that case.
        int line = RawMessageBox.GetLineIndexFromCharacterIndex(charIndex);
        if (line >= 0)
            RawMessageBox.ScrollToLine(line);

        // Parse position in raw message to locate the match in the parsed view
        if (ViewModel == null || string.IsNullOrEmpty(rawText))
            return;

        var (segmentName, segInstance, fieldIndex, compIndex, fieldRepIndex) =
            ParsePositionInRawMessage(rawText, charIndex);

        // An offset inside the segment name, or on a line without a field separator, yields field
        // 0 and leaves the parsed view selection unchanged.
        if (string.IsNullOrEmpty(segmentName) || fieldIndex <= 0)
            return;

        // The tree path selects without moving focus to the tree.
        if (ViewModel.IsTreeViewMode)
        {
            ExpandAndSelectTreeViewItem(segmentName, segInstance,
                fieldIndex, compIndex, focusTreeView: false);
        }
        else if (ViewModel.IsTableViewMode)
        {
            SelectTableViewRow(segmentName, segInstance, fieldIndex,
                compIndex, fieldRepIndex);
        }
    }

    /// <summary>
    /// Parses a character index in the raw HL7 message text to determine the
    /// segment, field, and component indices at that position. Used for
    /// keeping the parsed view in sync when navigating search matches.
    /// </summary>
    internal static (string segmentName, int segmentInstance, int fieldIndex, int componentIndex, int fieldRepetitionIndex)
        ParsePositionInRawMessage(string rawText, int charIndex)
    {
        // Offsets advance by the platform newline length to match this split, so charIndex is
        // expected to count those same separators between lines.
        var lines = rawText.Split(Environment.NewLine);
        int offset = 0;
        string? currentLine = null;
        int charInLine = 0;
        int lineIdx = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            int lineEnd = offset + lines[i].Length;
            // An offset equal to lineEnd, just before the line break, still belongs to this line,
            // and the last line takes any offset past the end. Example: with a 20-character first
            // line and a 2-character newline, offset 25 lands in "PID|1" at charInLine 3.
            if (charIndex <= lineEnd || i == lines.Length - 1)
            {
                lineIdx = i;
                currentLine = lines[i];
                charInLine = charIndex - offset;
                break;
            }
            offset += lines[i].Length + Environment.NewLine.Length;
        }

        // Lines shorter than three characters cannot hold a segment name followed by a separator,
        // so they give the empty result with field 0.
        if (currentLine == null || currentLine.Length < 3)
            return ("", 1, 0, 0, 0);

        // Derive the encoding characters from MSH-1 / MSH-2
        var encoding = Hl7EncodingCharacters.FromLines(lines);

        int fsIndex = currentLine.IndexOf(encoding.FieldSeparator);
        // An fsIndex below 1 covers both a missing separator (-1) and a line that starts with one
        // (0); neither names a segment.
        if (fsIndex < 1)
            return ("", 1, 0, 0, 0);

        // Segment name is everything before the first field separator
        string segName = currentLine.Substring(0, fsIndex);
        bool isMsh = segName.Equals("MSH", StringComparison.OrdinalIgnoreCase);

        // Count which instance of this segment the match line belongs to
        int segInstance = 0;
        // Counts lines with the same segment name from the top down to and including the match
        // line, so the first PID gives instance 1. The comparison ignores case, like the MSH
        // check.
        for (int li = 0; li <= lineIdx; li++)
        {
            int sepIdx = lines[li].IndexOf(encoding.FieldSeparator);
            if (sepIdx > 0 && lines[li].Substring(0, sepIdx).Equals(segName, StringComparison.OrdinalIgnoreCase))
                segInstance++;
        }

        // Walk field separators to find which field contains the match position
        int fieldIdx = 0;
        int fieldStart = 0;
        int fieldEnd = currentLine.Length;
        // Each separator before the match moves the field number up and fieldStart past it, and
        // the first separator at or after the match ends the field. In "PID|1|DOE^JOHN", offset 10
        // ('J') passes the separators at 3 and 5, giving field 2 with start 6. A match starting on
        // a separator belongs to the preceding field.
        for (int i = 0; i < currentLine.Length; i++)
        {
            if (currentLine[i] == encoding.FieldSeparator)
            {
                if (i < charInLine)
                {
                    fieldIdx++;
                    fieldStart = i + 1;
                }
                else
                {
                    fieldEnd = i;
                    break;
                }
            }
        }

        // Handle MSH where field 1 = separator itself, fields shift by 1
        if (isMsh && fieldIdx > 0)
            fieldIdx++;

        // Now find component index within the field
        int compIdx = 0;
        int fieldRepIdx = 0;
        // Field 0 means the offset lies in the segment name. For MSH the counted number has
        // already been raised by one, because the separator itself is MSH-1 and the first text
        // after it is MSH-2. That field holds the encoding characters, so its separator-like
        // characters are not counted.
        if (fieldIdx > 0)
        {
            // MSH-2 holds the encoding characters themselves
            if (!isMsh || fieldIdx != 2)
            {
                int components = 0;
                int repParts = 0;
                // Scans only from the field start up to the match offset. Each repetition
                // separator starts a new repetition and resets the component count, so only
                // components in the match's own repetition are counted.
                for (int i = fieldStart; i < fieldEnd && i < charInLine; i++)
                {
                    char c = currentLine[i];
                    if (c == encoding.RepetitionSeparator)
                    {
                        repParts++;
                        components = 0;
                    }
                    else if (c == encoding.ComponentSeparator)
                    {
                        components++;
                    }
                }

                // The component index stays 0 in the first component and is otherwise 1-based: one
                // component separator before the match gives 2.
                if (components > 0)
                    compIdx = components + 1;
                // The fifth tuple value is the repetition count plus one, set only when the field
                // contains a repetition separator anywhere. For example, "A~B~C" with the match in
                // C gives 3, while a field without repetitions keeps 0.
                if (currentLine.IndexOf(encoding.RepetitionSeparator, fieldStart, fieldEnd - fieldStart) >= 0)
                    fieldRepIdx = repParts + 1;
            }
        }

        return (segName, segInstance, fieldIdx, compIdx, fieldRepIdx);
    }

    /// <summary>
    /// Resets the positions, the index and the remembered search text together with the adorner
    /// highlights and the view model counters. After this, the next/previous handlers return early
    /// until positions are rebuilt.
    /// </summary>
    private void ClearMatchState()
    {
        _matchPositions.Clear();
        _currentMatchIdx = -1;
        _lastSearchText = null;
        _highlightAdorner?.ClearHighlights();
        if (ViewModel != null)
        {
            ViewModel.TotalMatchCount = 0;
            ViewModel.CurrentMatchIndex = 0;
        }
    }

    // ---- Filters ----

    // ---- Copy / chips ----

    private void FilterChip_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Cleared first so that a value from an earlier chip cannot be copied when this menu
        // opening is cancelled.
        _chipContextCopyValue = null;

        if (sender is not FrameworkElement fe || fe.DataContext is not ActiveFilter af)
        {
            // Marking the event handled stops the context menu from opening.
            e.Handled = true;
            return;
        }

        // Only offer the copy option when the filter has a value to copy.
        if (string.IsNullOrEmpty(af.CopyValue))
        {
            e.Handled = true;
            return;
        }

        // Kept in a field because CopyFilterValue_Click no longer has access to the chip and reads
        // the value from here.
        _chipContextCopyValue = af.CopyValue;
    }

    private void CopyFilterValue_Click(object sender, RoutedEventArgs e)
    {
        var value = _chipContextCopyValue;
        if (string.IsNullOrEmpty(value)) return;
        try
        {
            // Clipboard.SetText can throw when the clipboard is held elsewhere, so a failure is
            // shown in a warning box instead of escaping the event handler.
            Clipboard.SetText(value);
            if (ViewModel != null)
                ViewModel.StatusText = "Filter value copied.";
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this), "Copy failed: " + ex.Message, "Copy", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- Page navigation ----

    private async void FirstPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        // Each paging handler awaits the matching view model command after a null check; page
        // bounds are decided there.
        await ViewModel.GoToFirstPageAsync();
    }

    private async void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        await ViewModel.GoToPreviousPageAsync();
    }

    private async void NextPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        await ViewModel.GoToNextPageAsync();
    }

    private async void LastPage_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        await ViewModel.GoToLastPageAsync();
    }

    // ---- Import progress ----

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.CancelImport();
    }

    #region Parsed Tree Right-Click Context Menu

    /// <summary>
    /// Selects the TreeViewItem that was clicked so the subsequent
    /// context menu operations can act on the correct node.
    /// </summary>
    private void ParsedTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The enclosing TreeViewItem is found from the clicked element, so clicking on an item's
        // inner content still selects that item.
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        if (item is null) return;

        item.IsSelected = true;
        item.Focus();
        // Don't set Handled; let WPF's normal click processing continue
        // (expanding/collapsing, etc.)
    }

    private void ParsedTree_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The node is selected on button down, before WPF opens the menu, so the menu matches the
        // node under the mouse. A new menu is built on every right click because its items depend
        // on this node's value, lookup target and position. The event is left unhandled here, so
        // WPF opens the assigned menu itself.
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        var node = item?.DataContext as ParsedNode;
        if (node is null)
            return;

        // item is non-null here because node was taken from its DataContext.
        item!.IsSelected = true;

        // Encoding-info rows are display-only and shouldn't get a context menu at all.
        if (node.IsEncodingInfo)
        {
            item!.ContextMenu = null;
            e.Handled = true;
            return;
        }

        var menu = new ContextMenu();

        var editFieldItem = new MenuItem { Header = "_Edit Field...", Tag = node };
        editFieldItem.Click += EditField_Click;
        menu.Items.Add(editFieldItem);

        menu.Items.Add(new Separator());

        var uniqueValuesItem = new MenuItem { Header = "Show _Unique Values...", Tag = node };
        uniqueValuesItem.Click += ShowUniqueValues_Click;
        menu.Items.Add(uniqueValuesItem);

        var searchFieldItem = new MenuItem { Header = "_Search messages for this field...", Tag = node };
        searchFieldItem.Click += SearchField_Click;
        menu.Items.Add(searchFieldItem);

        // The value filter is offered only when the node has a value to match on.
        if (!string.IsNullOrEmpty(node.Value))
        {
            var filterValueItem = new MenuItem { Header = "Filter on this _value...", Tag = node };
            filterValueItem.Click += FilterOnValue_Click;
            menu.Items.Add(filterValueItem);
        }

        var whereExistsItem = new MenuItem { Header = "Show where this field _exists...", Tag = node };
        whereExistsItem.Click += ShowWhereExists_Click;
        menu.Items.Add(whereExistsItem);

        // The lookup entry appears only when LookupTargetFor returns a target.
        var lookupTarget = LookupTargetFor(node);
        if (lookupTarget != null)
        {
            menu.Items.Add(MakeLookupItem(lookupTarget));
        }

        menu.Items.Add(new Separator());

        var copyValueItem = new MenuItem { Header = "_Copy Value", Tag = node };
        copyValueItem.Click += CopyValue_Click;
        menu.Items.Add(copyValueItem);

        var copyFieldPathItem = new MenuItem { Header = "Copy Field _Path", Tag = node };
        copyFieldPathItem.Click += CopyFieldPath_Click;
        menu.Items.Add(copyFieldPathItem);

        AddNodeStructuralMenuItems(menu, node);

        item!.ContextMenu = menu;
    }

    /// <summary>
    /// Finds the top-level child of ParsedRoot that holds the node, which is its segment root. A
    /// segment root gets copy items, and a field node gets copy items plus a
    /// move-to-first-repetition item. The MSH root gets nothing, and neither do MSH-1 and MSH-2,
    /// which carry the separators.
    /// </summary>
    private void AddNodeStructuralMenuItems(ContextMenu menu, ParsedNode node)
    {
        if (ViewModel == null)
            return;

        // Find the segment root for this node
        ParsedNode? segmentRoot = null;
        // Each top-level child is searched with a recursive reference walk until one contains the
        // node.
        foreach (var child in ViewModel.ParsedRoot.Children)
        {
            if (ReferenceEquals(child, node) || SubtreeContains(child, node))
            {
                segmentRoot = child;
                break;
            }
        }

        if (segmentRoot is null || string.IsNullOrEmpty(segmentRoot.Segment))
            return;

        int segmentOrdinal = 0;
        foreach (var r in ViewModel.ParsedRoot.Children)
        {
            if (r.Segment.Equals(segmentRoot.Segment, StringComparison.OrdinalIgnoreCase))
            {
                segmentOrdinal++;
                if (ReferenceEquals(r, segmentRoot)) break;
            }
        }

        bool isMsh = segmentRoot.Segment.Equals("MSH", StringComparison.OrdinalIgnoreCase);

        // ---- If node is the segment root, offer segment-level structural options
        if (ReferenceEquals(node, segmentRoot))
        {
            if (isMsh) return;

            menu.Items.Add(new Separator());
            menu.Items.Add(MakeClickItem($"Copy to beginning of '{segmentRoot.Segment}'", () => CopyToBeginning(segmentRoot.Segment)));
            menu.Items.Add(MakeClickItem($"Copy to end of '{segmentRoot.Segment}'", () => CopyToEnd(segmentRoot.Segment)));
            return;
        }

        // ---- Field-level structural options
        if (node.FieldIndex > 0)
        {
            int fieldIdx = node.FieldIndex;

            if (isMsh && fieldIdx <= 2) return;

            // The lambdas capture fieldIdx, repIdx and the segment name when the menu is built, so
            // the actions act on the right-clicked node even if the selection changes afterwards.
            int repIdx = node.RepetitionIndex;
            string fieldRef = $"{segmentRoot.Segment}.{fieldIdx}";

            menu.Items.Add(new Separator());
            menu.Items.Add(MakeClickItem($"Copy to beginning of '{fieldRef}'", () => CopyToBeginning(segmentRoot.Segment)));
            menu.Items.Add(MakeClickItem($"Copy to end of '{fieldRef}'", () => CopyToEnd(segmentRoot.Segment)));
            menu.Items.Add(MakeClickItem($"Move {fieldRef} to first repetition", () => MoveFieldRepetition(fieldIdx, repIdx, -1)));
        }
    }

    /// <summary>
    /// Depth-first search by reference, so two nodes with equal content count as different nodes.
    /// The recursion goes as deep as the tree.
    /// </summary>
    private static bool SubtreeContains(ParsedNode parent, ParsedNode target)
    {
        foreach (var child in parent.Children)
        {
            if (ReferenceEquals(child, target)) return true;
            if (SubtreeContains(child, target)) return true;
        }
        return false;
    }

    /// <summary>
    /// Wraps an async action in a Click handler. The handler is an async void lambda, so whoever
    /// raises Click does not wait for the action to finish.
    /// </summary>
    private static MenuItem MakeClickItem(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await action();
        return item;
    }

    /// <summary>
    /// Resolves the segment root in the same way as AddNodeStructuralMenuItems. A segment root maps
    /// to a target with field, component and subcomponent set to 0, and a field node maps to its
    /// own indices plus the OBX-2 value when the segment is OBX. Returns null without a view model,
    /// for a node outside every segment, or for a node without a field index.
    /// </summary>
    private Hl7LookupTarget? LookupTargetFor(ParsedNode node)
    {
        var segmentRoot = ViewModel?.ParsedRoot.Children
            .FirstOrDefault(c => ReferenceEquals(c, node) || DocumentView.SubtreeContains(c, node));
        if (segmentRoot == null || string.IsNullOrEmpty(segmentRoot.Segment))
            return null;

        if (ReferenceEquals(node, segmentRoot))
            return Hl7LookupTarget.ForElement(segmentRoot.Segment, 0, 0, 0, null);

        if (node.FieldIndex <= 0)
            return null;

        return Hl7LookupTarget.ForElement(
            segmentRoot.Segment,
            node.FieldIndex,
            node.ComponentIndex,
            node.SubComponentIndex,
            Obx2Of(segmentRoot));
    }

    /// <summary>
    /// Returns the value of the first child with field index 2 under an OBX segment root, and null
    /// for any other segment or when that child is missing. The root test ignores case, but the
    /// child test requires "OBX" exactly.
    /// </summary>
    private static string? Obx2Of(ParsedNode? segmentRoot)
    {
        if (segmentRoot == null || !segmentRoot.Segment.Equals("OBX", StringComparison.OrdinalIgnoreCase))
            return null;
        return segmentRoot.Children.FirstOrDefault(c => c.Segment == "OBX" && c.FieldIndex == 2)?.Value;
    }

    private MenuItem MakeLookupItem(Hl7LookupTarget target)
    {
        var item = new MenuItem { Header = "Open in _Code Lookup..." };
        item.Click += (_, _) => OpenInLookup(target);
        return item;
    }

    /// <summary>
    /// Opens the lookup window owned by this control's window and passes the version read from the
    /// selected raw message. Nothing opens when the control has no window, and failures are logged
    /// rather than shown to the user.
    /// </summary>
    private void OpenInLookup(Hl7LookupTarget target)
    {
        try
        {
            var window = Window.GetWindow(this);
            if (window != null)
                Hl7LookupWindow.OpenOn(window, target, GetMessageVersion(ViewModel?.SelectedRawMessage));
        }
        catch (Exception ex)
        {
            AppLogger.Error("Parsed Tree - Open Lookup", ex);
        }
    }

    private void EncodingLegendToggle_Click(object sender, MouseButtonEventArgs e)
    {
        ViewModel?.ToggleEncodingLegend();
        // Handled stops the click from reaching parent elements.
        e.Handled = true;
    }

    #endregion

    #region Table Right-Click Context Menu

    /// <summary>
    /// Selects the DataGrid row being right-clicked (so context-menu actions
    /// always operate on the correct field) and builds the context menu.
    /// </summary>
    private void ParsedTable_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Unlike the tree handler, this one opens the menu itself by setting IsOpen and marks the
        // event handled, so the grid's own right-click handling does not run.
        var row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        var item = row?.DataContext as Hl7TableRow;
        if (item == null) return;

        // Encoding rows are display-only summaries; no useful per-row context menu.
        if (item.IsEncodingInfo)
        {
            row!.ContextMenu = null;
            e.Handled = true;
            return;
        }

        // Segment header rows: build a segment-level menu (lookup + structural moves).
        if (item.IsSegmentHeader)
        {
            var headerSegment = ExtractSegmentFromHeader(item.Field);
            bool isMshHeader = headerSegment.Equals("MSH", StringComparison.OrdinalIgnoreCase);
            // The lookup target is built before the check below. The menu is suppressed for an
            // empty segment name, and for MSH only when no lookup target exists, because MSH never
            // gets copy items.
            var segLookupTarget = Hl7LookupTarget.ForElement(headerSegment, 0, 0, 0, null);

            // No structural moves for MSH and no value-lookup if nothing applies.
            if (string.IsNullOrEmpty(headerSegment) || (isMshHeader && segLookupTarget == null))
            {
                row!.ContextMenu = null;
                e.Handled = true;
                return;
            }

            int repIdx = ExtractRepetitionFromHeader(item.Field);
            // Selecting the row keeps the grid selection on the row whose menu is about to open.
            ParsedTable.SelectedItem = item;

            var segMenu = new ContextMenu();
            if (segLookupTarget != null)
                segMenu.Items.Add(MakeLookupItem(segLookupTarget));

            if (!isMshHeader)
            {
                // A separator is added only after a lookup item, so the menu never begins with
                // one.
                if (segMenu.Items.Count > 0)
                    segMenu.Items.Add(new Separator());
                segMenu.Items.Add(MakeClickItem($"Copy to beginning of '{headerSegment}'", () => CopyToBeginning(headerSegment)));
                segMenu.Items.Add(MakeClickItem($"Copy to end of '{headerSegment}'", () => CopyToEnd(headerSegment)));
            }

            row!.ContextMenu = segMenu;
            segMenu.IsOpen = true;
            e.Handled = true;
            return;
        }

        ParsedTable.SelectedItem = item;

        // The row's Field text is parsed into segment and indices. A result with field 0 gets no
        // menu and leaves the event unhandled.
        var (segName, fieldIndex, compIndex, subCompIndex) = ParseFieldPath(item.Field);

        // Skip if not a valid field
        if (fieldIndex <= 0) return;

        var menu = new ContextMenu();

        var editItem = new MenuItem { Header = "_Edit Field...", Tag = item };
        editItem.Click += OnUpdateField;
        menu.Items.Add(editItem);

        menu.Items.Add(new Separator());

        var uniqueValuesItem = new MenuItem { Header = "Show _Unique Values...", Tag = item };
        uniqueValuesItem.Click += ShowUniqueValuesFromTable_Click;
        menu.Items.Add(uniqueValuesItem);

        var searchFieldItem = new MenuItem { Header = "_Search messages for this field...", Tag = item };
        searchFieldItem.Click += SearchFieldFromTable_Click;
        menu.Items.Add(searchFieldItem);

        if (!string.IsNullOrEmpty(item.Value))
        {
            // Only the header is shortened, using a limit of 30; the click handler still receives
            // the whole row through Tag.
            var truncatedValue = TruncateForMenu(item.Value, 30);
            var filterValueItem = new MenuItem { Header = $"Filter on this _value: \"{truncatedValue}\"", Tag = item };
            filterValueItem.Click += FilterOnValueFromTable_Click;
            menu.Items.Add(filterValueItem);
        }

        var whereExistsItem = new MenuItem { Header = "Show where this field _exists...", Tag = item };
        whereExistsItem.Click += ShowWhereExistsFromTable_Click;
        menu.Items.Add(whereExistsItem);

        // OBX-2 (value type) is the lookup driver for OBX-5, so pull it from
        // the OBX segment that this row belongs to.
        string? obx2 = segName.Equals("OBX", StringComparison.OrdinalIgnoreCase)
            ? Obx2Of(ViewModel?.ParsedRoot.Children
                .Where(c => c.Segment.Equals("OBX", StringComparison.OrdinalIgnoreCase))
                .ElementAtOrDefault(ExtractRepetitionFromHeader(item.Field) - 1))
            : null;
        // For OBX rows, the repetition from the Field text is used as a 1-based position among the
        // OBX segment roots; for example, 2 reads OBX-2 from the second OBX. ElementAtOrDefault
        // gives null for 0 or an out-of-range position, and Obx2Of then returns null.
        var lookupTarget = Hl7LookupTarget.ForElement(
            segName, fieldIndex, compIndex, subCompIndex, obx2);
        if (lookupTarget != null)
            menu.Items.Add(MakeLookupItem(lookupTarget));

        menu.Items.Add(new Separator());

        var copyValueItem = new MenuItem { Header = "_Copy Value", Tag = item };
        copyValueItem.Click += CopyValueFromTable_Click;
        // Copy stays in the menu but is disabled for an empty value, whereas the value filter
        // above is left out entirely.
        copyValueItem.IsEnabled = !string.IsNullOrEmpty(item.Value);
        menu.Items.Add(copyValueItem);

        // Structural options - only for real fields
        if (segName.Equals("MSH", StringComparison.OrdinalIgnoreCase) && fieldIndex <= 2)
        {
            // MSH field sequencing must be preserved
        }
        else
        {
            // The copy and move lambdas capture segName, fieldIndex and fieldRepIdx when the menu
            // is built, not when an item is clicked.
            int fieldRepIdx = item.FieldRepetitionIndex;
            var segmentFieldRef = $"{segName}.{fieldIndex}";

            menu.Items.Add(new Separator());
            menu.Items.Add(MakeClickItem($"Copy to beginning of '{segmentFieldRef}'", () => CopyToBeginning(segName)));
            menu.Items.Add(MakeClickItem($"Copy to end of '{segmentFieldRef}'", () => CopyToEnd(segName)));
            menu.Items.Add(MakeClickItem($"Move {segmentFieldRef} to first repetition", () => MoveFieldRepetition(fieldIndex, fieldRepIdx, -1)));
        }

        // The menu is assigned, opened directly and the event marked handled, so the right click
        // goes no further.
        row!.ContextMenu = menu;
        menu.IsOpen = true;
        e.Handled = true;
    }

    #endregion
}
