/*
 * DocumentView members that its pieces call and none of them holds: the deferred end of a
 * DataContext switch, the Enter-key search queue that Search_Click empties, the closing of an
 * advanced-search window this view's window owns, and scrolling the raw text to a range.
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
}
