/*
 * DocumentView members that its pieces call and none of them holds: the deferred end of a
 * DataContext switch, the Enter-key search queue that Search_Click empties, the closing of an
 * advanced-search window this view's window owns, scrolling the raw text to a range, and the grid
 * menu's add-column item.
 */
using System.Windows;

namespace WelviRo;

public partial class DocumentView
{
    /// <summary>Searches asked for by Enter that have not run yet; a click on Search drops them.</summary>
    readonly Queue<string> _pendingSearchEnterQueue = new();

    /// <summary>
    /// Runs at Loaded priority after a switch to <paramref name="newDataContext"/>: restores the
    /// remembered multi-row selection and settles the switch. A newer switch to another context
    /// has its own finish queued, so this one then does nothing.
    /// </summary>
    void FinishPendingSwitch(object? newDataContext)
    {
        if (!ReferenceEquals(DataContext, newDataContext)) return;
        RestoreRememberedSelection(newDataContext as DocumentViewModel, _switchGeneration);
        SettleSwitch(_switchGeneration);
    }

    // The grid menu's "Add column..." item picks the field from the document's messages.
    void AddCustomColumnMenuItem_Click(object sender, RoutedEventArgs e) => AddCustomColumn();

    void CloseAdvancedSearch()
    {
        var owner = Window.GetWindow(this);
        if (owner == null) return;
        foreach (var window in owner.OwnedWindows.OfType<AdvancedSearchWindow>().ToList())
            window.Close();
    }

    /// <summary>
    /// Scrolls the raw message so the line holding <paramref name="start"/> is at the top and the
    /// range from <paramref name="start"/> to <paramref name="end"/> is in view horizontally.
    /// </summary>
    void ScrollIntoViewWithVisualOffset(int start, int end)
    {
        int line = RawMessageBox.GetLineIndexFromCharacterIndex(start);
        if (line >= 0) RawMessageBox.ScrollToLine(line);
        Rect first = RawMessageBox.GetRectFromCharacterIndex(start);
        Rect last = RawMessageBox.GetRectFromCharacterIndex(end);
        if (first.IsEmpty || last.IsEmpty) return;
        double viewport = RawMessageBox.ViewportWidth;
        if (first.Left < 0 || last.Right > viewport)
            RawMessageBox.ScrollToHorizontalOffset(Math.Max(0, RawMessageBox.HorizontalOffset + first.Left - 20));
    }

    // "Copy to beginning/end of 'SEG'": a copy of the first SEG segment of the selected message goes
    // right after MSH, or after the last segment.
    private Task CopyToBeginning(string segment) => CopySegmentAsync(segment, false);
    private Task CopyToEnd(string segment) => CopySegmentAsync(segment, true);

    private Task CopySegmentAsync(string segment, bool atEnd)
    {
        var raw = ViewModel?.SelectedRawMessage;
        if (ViewModel == null || string.IsNullOrEmpty(raw)) return Task.CompletedTask;
        var text = Hl7LineEndings.Normalize(raw);
        var sep = Hl7EncodingCharacters.FromMessage(text).FieldSeparator;
        var lines = text.Split('\r').ToList();
        int at = lines.FindIndex(l => l.StartsWith(segment + sep, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return Task.CompletedTask;
        lines.Insert(atEnd ? lines.FindLastIndex(l => l.Length > 0) + 1 : 1, lines[at]);
        return ViewModel.ReplaceSelectedRawAsync(string.Join('\r', lines), (atEnd ? "Copy to end of " : "Copy to beginning of ") + segment);
    }

    // "Move SEG.n to first repetition" in the first SEG segment: the segment is that of the tree node
    // or parsed-table row the menu was opened on (the right-click selects it in the view shown); a
    // target below 0 means the first place.
    private Task MoveFieldRepetition(int fieldIndex, int repetition, int target)
    {
        var raw = ViewModel?.SelectedRawMessage;
        if (ViewModel == null || string.IsNullOrEmpty(raw)) return Task.CompletedTask;
        var segment = ViewModel.IsTreeViewMode
            ? (ParsedTree.SelectedItem as ParsedNode)?.Segment
            : ParsedTable.SelectedItem is Hl7TableRow row ? ParseFieldPath(row.Field).segment : null;
        if (string.IsNullOrEmpty(segment)) return Task.CompletedTask;
        var text = Hl7LineEndings.Normalize(raw);
        var enc = Hl7EncodingCharacters.FromMessage(text);
        var lines = text.Split('\r');
        int at = Array.FindIndex(lines, l => l.StartsWith(segment + enc.FieldSeparator, StringComparison.OrdinalIgnoreCase));
        if (at < 0) return Task.CompletedTask;
        var fields = lines[at].Split(enc.FieldSeparator);
        int pos = segment.Equals("MSH", StringComparison.OrdinalIgnoreCase) ? fieldIndex - 1 : fieldIndex;
        int from = repetition > 0 ? repetition - 1 : 0;
        if (pos < 1 || pos >= fields.Length) return Task.CompletedTask;
        var reps = fields[pos].Split(enc.RepetitionSeparator).ToList();
        if (from >= reps.Count) return Task.CompletedTask;
        var moved = reps[from];
        reps.RemoveAt(from);
        reps.Insert(Math.Clamp(target, 0, reps.Count), moved);
        fields[pos] = string.Join(enc.RepetitionSeparator, reps);
        lines[at] = string.Join(enc.FieldSeparator, fields);
        return ViewModel.ReplaceSelectedRawAsync(string.Join('\r', lines), $"Move {segment}.{fieldIndex} to first repetition");
    }
}
