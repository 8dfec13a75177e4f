/*
 * Builds a side-by-side comparison of two HL7 messages picked from the open documents. The
 * constructor fills both combo boxes with one message per document and picks a default pair. Each
 * selection change or field-name toggle reruns PerformComparisonAsync, which fetches both raw
 * messages and passes them to CompareMessages. CompareMessages pairs segments by type and
 * position, expands differing fields into component rows, and stores one DiffLine per display row
 * in _diffLines, which both panes bind to. _diffIndices and _currentDiffIndex drive Previous/Next,
 * the two scroll viewers mirror each other, and the export methods render _diffLines as text or
 * HTML.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using ApiPayloads;

namespace WelviRo;

public partial class CompareWindow : Window
{
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Holds at most one entry per open document, built once in the constructor; the combo boxes
    /// show copies of these entries rather than the entries themselves.
    /// </summary>
    private readonly List<CompareMessageItem> _availableMessages = new();
    /// <summary>
    /// One entry per display row, shared by both panes so that row N on the left always sits beside
    /// row N on the right; each entry's LineIndex equals its position in this list.
    /// </summary>
    private readonly List<DiffLine> _diffLines = new();
    /// <summary>
    /// Positions in _diffLines of every row that shows a difference, in display order;
    /// Previous/Next step through this list rather than through all rows.
    /// </summary>
    private readonly List<int> _diffIndices = new();
    /// <summary>
    /// Index into _diffIndices of the difference currently highlighted; -1 means none is selected
    /// yet, so the first Next click moves to 0.
    /// </summary>
    private int _currentDiffIndex = -1;
    /// <summary>
    /// Set while one scroll handler moves the other viewer, so that viewer's own ScrollChanged
    /// handler does not try to push the offset back.
    /// </summary>
    private bool _isSyncingScroll;
    /// <summary>
    /// Field and component labels are built into each row's text when the comparison runs, so
    /// changing this value only takes effect after a new comparison.
    /// </summary>
    private bool _showFieldNames;
    /// <summary>
    /// True until the constructor has set both combo selections, which keeps those programmatic
    /// selection changes from starting comparisons of their own.
    /// </summary>
    private bool _isInitializing = true;

    // Diff highlighting brushes (uses theme resources)
    private Brush _modifiedBackground = null!;
    private Brush _addedBackground = null!;
    private Brush _removedBackground = null!;
    private Brush _modifiedText = null!;
    private Brush _addedText = null!;
    private Brush _removedText = null!;

    // Incremented each time a comparison is requested; an in-flight comparison
    // whose generation no longer matches has been superseded (e.g. the user
    // changed a combo selection while the previous comparison was awaiting a
    // database fetch) and must not write its results to the UI.
    private int _comparisonGeneration;

    // Font for diff indicators - use DejaVu Sans Mono for proper ≠ rendering
    public static readonly FontFamily IndicatorFont = new("DejaVu Sans Mono");

    // Diff type indicator symbols
    internal const string ModifiedIndicator = "≠";
    /// <summary>
    /// CompareMessages shows the modified sign in both panes, the removed sign only in the left
    /// pane and the added sign only in the right pane.
    /// </summary>
    internal const string RemovedIndicator = "−";
    internal const string AddedIndicator = "+";
    internal const string StandardNoteIndicator = "!";

    public CompareWindow(MainViewModel mainViewModel, CompareMessageItem? preselectedLeft = null, CompareMessageItem? preselectedRight = null)
    {
        InitializeComponent();
        WindowHelper.ApplyTheme(this);

        _mainViewModel = mainViewModel;
        // The brushes must be loaded before any comparison runs, because CompareMessages and its
        // helpers read them while building rows; FindResource throws when a key cannot be found.
        InitializeBrushes();
        PopulateAvailableMessages(preselectedLeft, preselectedRight);
        // Cleared only after PopulateAvailableMessages has set both SelectedIndex values, so
        // neither of those changes reaches PerformComparisonAsync.
        _isInitializing = false;

        // The first comparison is deferred until the window has loaded and is queued at background
        // priority, so the window can render before the message fetch starts.
        Loaded += (s, e) =>
        {
            // Trigger initial comparison via Dispatcher to avoid blocking constructor
            Dispatcher.InvokeAsync(async () =>
            {
                await PerformComparisonAsync();
            }, System.Windows.Threading.DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// Fills the six diff brushes from resource lookups; until this runs they are null despite
    /// their non-null declarations.
    /// </summary>
    private void InitializeBrushes()
    {
        // Read brushes from theme resources for auto-theme support
        _modifiedBackground = (Brush)FindResource("Compare.Modified.Background");
        _addedBackground = (Brush)FindResource("Compare.Added.Background");
        _removedBackground = (Brush)FindResource("Compare.Removed.Background");
        _modifiedText = (Brush)FindResource("Compare.Modified.Text");
        _addedText = (Brush)FindResource("Compare.Added.Text");
        _removedText = (Brush)FindResource("Compare.Removed.Text");
    }

    /// <summary>
    /// Builds the message list from the open documents and selects the starting pair in both combo
    /// boxes.
    /// </summary>
    private void PopulateAvailableMessages(CompareMessageItem? preselectedLeft, CompareMessageItem? preselectedRight)
    {
        _availableMessages.Clear();

        // Add all open documents' messages
        foreach (var doc in _mainViewModel.Documents)
        {
            // Documents without data add nothing, so a document with no loaded messages never
            // shows up in either combo box.
            if (!doc.HasData) continue;

            // If user clicked Compare on a specific message, use that message instead of doc.SelectedRow
            var message = PreselectedIn(doc, preselectedLeft) ?? PreselectedIn(doc, preselectedRight) ?? doc.SelectedRow;
            // The left preselection takes priority for its own document, then the right one, then
            // the document's selected row; a document with none of these is skipped.
            if (message != null)
            {
                _availableMessages.Add(new CompareMessageItem
                {
                    Document = doc,
                    Message = message
                });
            }
        }

        // Separate instances for Left and Right combos to avoid WPF visual parent conflicts
        var leftItems = _availableMessages.Select(m => new CompareMessageItem { Document = m.Document, Message = m.Message }).ToList();
        var rightItems = _availableMessages.Select(m => new CompareMessageItem { Document = m.Document, Message = m.Message }).ToList();

        // Both lists keep the order of _availableMessages, so the index pair returned by
        // ChooseSides selects matching entries in both combo boxes.
        LeftMessageCombo.ItemsSource = leftItems;
        RightMessageCombo.ItemsSource = rightItems;

        // Because each document contributes one message, a right preselection from the same
        // document as the left one is only matched when it names that same message; otherwise the
        // right side falls back to a partner index.
        var (left, right) = ChooseSides(_availableMessages, preselectedLeft, preselectedRight);
        LeftMessageCombo.SelectedIndex = left;
        RightMessageCombo.SelectedIndex = right;
    }

    /// <summary>
    /// Finds the row in the given document that corresponds to the preselected message
    /// (matched by document + message id), or null if the preselection is for another document.
    /// </summary>
    private static MessageRow? PreselectedIn(DocumentViewModel doc, CompareMessageItem? preselected)
    {
        // Matches by DocumentId rather than by reference, and returns the preselected item's own
        // Message, which then replaces the document's selected row in the list.
        if (preselected is null || preselected.DocumentId != doc.DocumentId) return null;
        return preselected.Message;
    }

    /// <summary>
    /// Chooses which availability entries to select on the Left/Right combo boxes:
    /// a preselection (from "Compare with...") wins, otherwise the first two entries.
    /// </summary>
    internal static (int LeftIndex, int RightIndex) ChooseSides(
        IReadOnlyList<CompareMessageItem> items,
        CompareMessageItem? preselectedLeft,
        CompareMessageItem? preselectedRight)
    {
        // With no messages both combos get index -1, which leaves them empty and makes
        // PerformComparisonAsync report that two messages must be selected.
        if (items.Count == 0) return (-1, -1);

        // Compares document and message ids rather than references, because the list entries are
        // new objects that never equal the caller's instances.
        int FindIndex(CompareMessageItem? preselected)
        {
            if (preselected is null) return -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].DocumentId == preselected.DocumentId &&
                    items[i].MessageId == preselected.MessageId)
                {
                    return i;
                }
            }
            return -1;
        }

        // Example with three items and only a right preselection found at index 2: left starts at
        // -1, so it becomes DefaultPartnerIndex(2) = 0 and the result is (0, 2).
        var left = FindIndex(preselectedLeft);
        var right = FindIndex(preselectedRight);

        if (left < 0)
        {
            // No usable preselection (or it vanished): right is the explicit
            // selection when there is one, otherwise default to 0/1
            left = right < 0 ? 0 : DefaultPartnerIndex(right, items);
        }
        // Example with a single item and no preselection: left becomes 0, then right becomes
        // DefaultPartnerIndex(0) = 0, so both combos show the same message and the comparison
        // reports it cannot compare a message with itself.
        if (right < 0)
        {
            right = DefaultPartnerIndex(left, items);
        }

        return (left, right);
    }

    // With 2+ messages, prefer pairing index 0 with index 1; with a single
    // message, both sides share it (the "same message" case).
    private static int DefaultPartnerIndex(int index, IReadOnlyList<CompareMessageItem> items)
        => items.Count == 1 ? 0 : (index == 0 ? 1 : 0);

    /// <summary>
    /// Both handlers ignore changes made during construction; afterwards any selection change
    /// starts a new comparison, which supersedes any comparison still waiting on its fetch.
    /// </summary>
    private async void LeftMessageCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        await PerformComparisonAsync();
    }

    private async void RightMessageCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        await PerformComparisonAsync();
    }

    /// <summary>
    /// Runs one comparison for the current combo selections, ending in a rendered diff, a cleared
    /// view with a reason in the summary, or an error dialog.
    /// </summary>
    private async Task PerformComparisonAsync()
    {
        // Each invocation owns its own generation; a later invocation makes this
        // one stale, so it must stop before touching the UI
        var generation = ++_comparisonGeneration;

        // Export stays disabled from the moment a comparison starts until one finishes
        // successfully, so an export never writes rows left over from an earlier pair.
        ExportButton.IsEnabled = false;

        // SelectedItem is null when a combo has no selection, for example when no documents had
        // messages to list.
        if (LeftMessageCombo.SelectedItem is not CompareMessageItem leftItem ||
            RightMessageCombo.SelectedItem is not CompareMessageItem rightItem)
        {
            // ClearComparison writes its own default summary, so each specific reason is written
            // to SummaryText after it runs.
            ClearComparison();
            SummaryText.Text = "Select two messages to compare";
            return;
        }

        // The same message from the same document on both sides is rejected before any fetch is
        // made.
        if (leftItem.Document.DocumentId == rightItem.Document.DocumentId &&
            leftItem.MessageId == rightItem.MessageId)
        {
            ClearComparison();
            SummaryText.Text = "Cannot compare a message with itself";
            return;
        }

        try
        {
            // Fetch fresh content from DB, bypassing cache since the compare tool
            // needs the latest version even if the document's UI cache is empty
            var leftMessage = await leftItem.Document.GetRawMessageFreshAsync(leftItem.MessageId);
            // The two fetches run one after the other, and the staleness check follows both
            // awaits, so a newer request made during either fetch makes this one stop.
            var rightMessage = await rightItem.Document.GetRawMessageFreshAsync(rightItem.MessageId);

            // A superseded run returns without touching the panes, headers or buttons, so a slow
            // earlier fetch cannot overwrite a later result.
            if (generation != _comparisonGeneration)
            {
                return; // Superseded by a newer comparison — its results win
            }

            // A null or empty message on either side clears the view rather than showing every
            // segment of the other message as added or removed.
            if (string.IsNullOrEmpty(leftMessage) || string.IsNullOrEmpty(rightMessage))
            {
                ClearComparison();
                SummaryText.Text = "One or both messages are empty";
                return;
            }

            // CompareMessages fills _diffLines, binds both panes and writes the summary; the
            // headers and Export button are set only after it returns without throwing.
            CompareMessages(leftMessage, rightMessage);

            // Update headers with document context
            LeftHeader.Text = leftItem.TabTitle + " › " + leftItem.MessageInfo;
            RightHeader.Text = rightItem.TabTitle + " › " + rightItem.MessageInfo;
            NoComparisonText.Visibility = Visibility.Collapsed;
            ExportButton.IsEnabled = true;

            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Compare messages failed", ex);
            // The error is logged even for a superseded run, but only the current run clears the
            // view and shows the dialog.
            if (generation != _comparisonGeneration)
            {
                return;
            }
            ClearComparison();
            MessageBox.Show(this, "Error comparing messages: " + ex.Message, "Compare Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Resets the diff data, panes, headers, summary and navigation to the empty state; Export,
    /// Previous and Next all end up disabled.
    /// </summary>
    private void ClearComparison()
    {
        _diffLines.Clear();
        _diffIndices.Clear();
        _currentDiffIndex = -1;

        LeftDiffItems.ItemsSource = null;
        RightDiffItems.ItemsSource = null;

        LeftHeader.Text = "Left Message";
        RightHeader.Text = "Right Message";
        NoComparisonText.Visibility = Visibility.Visible;
        SummaryText.Text = "Select messages to compare";
        ExportButton.IsEnabled = false;
        PrevDiffButton.IsEnabled = false;
        NextDiffButton.IsEnabled = false;
        DiffPositionText.Text = "";
    }

    /// <summary>
    /// Rebuilds _diffLines and _diffIndices from two raw messages, binds both panes and writes the
    /// difference summary; the rows come out grouped by segment type rather than in the messages'
    /// original order.
    /// </summary>
    private void CompareMessages(string leftRaw, string rightRaw)
    {
        _diffLines.Clear();
        _diffIndices.Clear();

        var leftSegments = SplitIntoSegments(leftRaw);
        var rightSegments = SplitIntoSegments(rightRaw);

        // Separators are read from each message on its own, so each side is split with its own
        // delimiters even when the two messages use different ones.
        var leftEnc = Hl7EncodingCharacters.FromMessage(leftRaw);
        var rightEnc = Hl7EncodingCharacters.FromMessage(rightRaw);

        // Grouping puts all segments of one type together, so segments of one type that are
        // separated by others in the message are shown one after another.
        var leftGrouped = GroupSegmentsByType(leftSegments);
        var rightGrouped = GroupSegmentsByType(rightSegments);
        // Distinct keeps the first occurrence of each type, so types found in the left message
        // come first and types only in the right message follow.
        var allSegmentTypes = leftGrouped.Keys.Concat(rightGrouped.Keys).Distinct().ToList();

        int modifiedCount = 0;
        int addedCount = 0;
        int removedCount = 0;
        int lineIndex = 0;

        foreach (var segType in allSegmentTypes)
        {
            var leftOfType = leftGrouped.GetValueOrDefault(segType) ?? new List<string>();
            var rightOfType = rightGrouped.GetValueOrDefault(segType) ?? new List<string>();

            // Segments of one type are paired by position: with three OBX on the left and two on
            // the right, the first two pairs are compared and the third left OBX is shown as
            // removed.
            int maxCount = Math.Max(leftOfType.Count, rightOfType.Count);

            for (int i = 0; i < maxCount; i++)
            {
                var leftSeg = i < leftOfType.Count ? leftOfType[i] : null;
                var rightSeg = i < rightOfType.Count ? rightOfType[i] : null;

                var (diffType, leftLines, rightLines) = CompareSegments(leftSeg, rightSeg, leftEnc, rightEnc);

                // Each side pairs with its own background so the two panes
                // can be coloured independently (side-by-side diff)
                int maxLines = Math.Max(leftLines.Count, rightLines.Count);

                // A side with fewer lines is padded with empty transparent rows, so both panes get
                // the same number of rows.
                for (int lineIdx = 0; lineIdx < maxLines; lineIdx++)
                {
                    Brush? leftBg = lineIdx < leftLines.Count ? leftLines[lineIdx].Background : Brushes.Transparent;
                    Brush? rightBg = lineIdx < rightLines.Count ? rightLines[lineIdx].Background : Brushes.Transparent;

                    // A row counts as a difference only if either side was given a highlight
                    // brush; padding and unchanged rows use Brushes.Transparent, and the test
                    // compares against that exact brush.
                    bool isDiffLine = leftBg != Brushes.Transparent || rightBg != Brushes.Transparent;

                    // Unchanged rows inside a modified segment get DiffType.Same, so the segment
                    // type only applies to highlighted rows.
                    var diffLine = new DiffLine
                    {
                        LeftText = lineIdx < leftLines.Count ? leftLines[lineIdx].Text : "",
                        RightText = lineIdx < rightLines.Count ? rightLines[lineIdx].Text : "",
                        LeftBackground = leftBg,
                        RightBackground = rightBg,
                        Type = isDiffLine ? diffType : DiffType.Same,
                        LineIndex = lineIndex
                    };

                    if (isDiffLine)
                    {
                        // The counts are of highlighted rows, not segments: one modified segment
                        // with two changed components adds two to the modified count.
                        switch (diffType)
                        {
                            case DiffType.Modified:
                                diffLine.LeftIndicator = ModifiedIndicator;
                                diffLine.RightIndicator = ModifiedIndicator;
                                diffLine.IndicatorColor = _modifiedText;
                                modifiedCount++;
                                break;
                            case DiffType.Removed:
                                diffLine.LeftIndicator = RemovedIndicator;
                                diffLine.IndicatorColor = _removedText;
                                removedCount++;
                                break;
                            case DiffType.Added:
                                diffLine.RightIndicator = AddedIndicator;
                                diffLine.IndicatorColor = _addedText;
                                addedCount++;
                                break;
                        }

                        // The position recorded here is lineIndex, which is also this row's index
                        // in _diffLines, and ScrollToDiff depends on that.
                        _diffIndices.Add(lineIndex);
                    }
                    _diffLines.Add(diffLine);
                    // lineIndex grows with every row added, including unchanged and padding rows,
                    // which keeps it equal to _diffLines.Count.
                    lineIndex++;
                }
            }
        }

        // Bind to left and right panels
        LeftDiffItems.ItemsSource = null;
        // Both panes are reset to null first because _diffLines is the same list object every
        // time; assigning the same reference again would not make the panes redraw.
        RightDiffItems.ItemsSource = null;
        LeftDiffItems.ItemsSource = _diffLines;
        RightDiffItems.ItemsSource = _diffLines;

        // Update summary
        int totalDiffs = modifiedCount + addedCount + removedCount;
        // Example: 2 modified, 0 added and 1 removed rows give "3 differences: 2 modified, 1
        // removed"; with exactly one row the plural "s" is dropped.
        if (totalDiffs == 0)
        {
            SummaryText.Text = "Messages are identical";
        }
        else
        {
            var details = new List<string>();
            if (modifiedCount > 0) details.Add(modifiedCount + " modified");
            if (addedCount > 0) details.Add(addedCount + " added");
            if (removedCount > 0) details.Add(removedCount + " removed");
            SummaryText.Text = totalDiffs + " difference" + (totalDiffs != 1 ? "s" : "") + ": " + string.Join(", ", details);
        }

        // A new comparison starts with nothing highlighted, so the position reads "0 of N" and
        // only Next is enabled.
        _currentDiffIndex = -1;
        UpdateNavigationState();
    }

    /// <summary>
    /// Splits message into segments by segment boundary (\r or \n), skipping empty segments.
    /// </summary>
    private List<string> SplitIntoSegments(string raw)
    {
        // Splitting on both CR and LF handles CR, LF or CRLF segment endings; the empty pieces
        // between CR and LF are dropped, and each segment is trimmed so surrounding whitespace
        // never counts as a difference.
        if (string.IsNullOrEmpty(raw)) return new List<string>();
        return raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
    }

    /// <summary>
    /// Groups segments by segment type (first 3 characters).
    /// Returns dictionary mapping segment type to list of segments of that type.
    /// </summary>
    private Dictionary<string, List<string>> GroupSegmentsByType(List<string> segments)
    {
        // Segments shorter than three characters are keyed by their whole text; segments of one
        // type keep their message order, which is what the positional pairing in CompareMessages
        // relies on.
        var grouped = new Dictionary<string, List<string>>();
        foreach (var seg in segments)
        {
            var segType = seg.Length >= 3 ? seg.Substring(0, 3) : seg;
            if (!grouped.ContainsKey(segType))
            {
                grouped[segType] = new List<string>();
            }
            grouped[segType].Add(seg);
        }
        return grouped;
    }

    /// <summary>
    /// Compares two segments to determine:
    /// - What type of diff (Same, Modified, Added, Removed)
    /// - Line-by-line content with backgrounds per side
    ///
    /// Each line carries its own background: added lines are highlighted only
    /// on the right pane, removed lines only on the left pane, and modified
    /// fields only on the pane that holds that particular value.
    /// </summary>
    private (DiffType Type, List<(string Text, Brush Background)> LeftLines, List<(string Text, Brush Background)> RightLines) CompareSegments(
        string? leftSeg, string? rightSeg,
        Hl7EncodingCharacters leftEnc, Hl7EncodingCharacters rightEnc)
    {
        // Returns the left and right rows for one pair of segments along with the segment's diff
        // type; one side is null when that segment has no partner at that position.
        var leftLines = new List<(string Text, Brush Background)>();
        var rightLines = new List<(string Text, Brush Background)>();

        // CompareMessages always passes at least one segment, since its loop stops at the larger
        // count; two nulls produce no rows.
        if (leftSeg == null && rightSeg == null)
        {
            return (DiffType.Same, leftLines, rightLines);
        }

        // Added segment - only on right
        if (leftSeg == null)
        {
            // An added segment is split with the right message's separators and expanded field by
            // field, each row paired with a blank left row.
            var rightFields = rightSeg!.Split(rightEnc.FieldSeparator);
            var rightSegName = rightFields.Length > 0 ? rightFields[0] : "MSH";
            for (int i = 0; i < rightFields.Length; i++)
            {
                var fieldIdx = GetFieldIndex(rightSegName, i);
                AddFieldWithComponents(leftLines, rightLines, rightSegName, fieldIdx, "", rightFields[i], rightEnc, _addedBackground, isAdded: true);
            }
            return (DiffType.Added, leftLines, rightLines);
        }

        // Removed segment - only on left
        if (rightSeg == null)
        {
            var leftFields = leftSeg.Split(leftEnc.FieldSeparator);
            var leftSegName = leftFields.Length > 0 ? leftFields[0] : "MSH";
            for (int i = 0; i < leftFields.Length; i++)
            {
                var fieldIdx = GetFieldIndex(leftSegName, i);
                AddFieldWithComponents(leftLines, rightLines, leftSegName, fieldIdx, leftFields[i], "", leftEnc, _removedBackground, isRemoved: true);
            }
            return (DiffType.Removed, leftLines, rightLines);
        }

        // Both exist - compare
        if (leftSeg == rightSeg)
        {
            // Identical segments produce a single row holding the whole raw segment, without
            // splitting it into fields.
            leftLines.Add((leftSeg, Brushes.Transparent));
            rightLines.Add((rightSeg, Brushes.Transparent));
            return (DiffType.Same, leftLines, rightLines);
        }

        // Different raw text is compared field by field, so segments that differ only in their
        // delimiters but have equal fields come out as DiffType.Same.
        var leftFieldsArr = leftSeg.Split(leftEnc.FieldSeparator);
        var rightFieldsArr = rightSeg.Split(rightEnc.FieldSeparator);

        // The left segment name labels the rows in both panes; segments paired in CompareMessages
        // share their first three characters.
        var leftSegNameStr = leftFieldsArr.Length > 0 ? leftFieldsArr[0] : "MSH";
        // Fields missing on the shorter side are treated as empty: a left segment with 5 fields
        // against a right one with 7 compares fields 5 and 6 against "".
        var maxFields = Math.Max(leftFieldsArr.Length, rightFieldsArr.Length);
        bool hasModifications = false;

        for (int i = 0; i < maxFields; i++)
        {
            var leftField = i < leftFieldsArr.Length ? leftFieldsArr[i] : "";
            var rightField = i < rightFieldsArr.Length ? rightFieldsArr[i] : "";
            // The array position is turned into the HL7 field number before labelling, which
            // shifts MSH fields by one.
            var fieldIdx = GetFieldIndex(leftSegNameStr, i);

            // Only fields that differ are expanded into components; equal fields stay on one
            // transparent row each.
            if (leftField != rightField)
            {
                hasModifications = true;
                CompareFieldComponents(leftLines, rightLines, leftSegNameStr, fieldIdx, leftField, rightField, leftEnc, rightEnc);
            }
            else
            {
                var fieldLabel = GetFieldLabel(leftSegNameStr, fieldIdx);
                leftLines.Add((fieldLabel + ": " + leftField, Brushes.Transparent));
                rightLines.Add((fieldLabel + ": " + rightField, Brushes.Transparent));
            }
        }

        return (hasModifications ? DiffType.Modified : DiffType.Same, leftLines, rightLines);
    }

    /// <summary>
    /// Adds rows for one differing field, as one highlighted row when neither side has components,
    /// or one row per component otherwise with only the differing components highlighted.
    /// </summary>
    private void CompareFieldComponents(
        List<(string Text, Brush Background)> leftLines,
        List<(string Text, Brush Background)> rightLines,
        string segmentName, int fieldIdx,
        string leftField, string rightField,
        Hl7EncodingCharacters leftEnc, Hl7EncodingCharacters rightEnc)
    {
        var leftComponents = leftField.Split(leftEnc.ComponentSeparator);
        var rightComponents = rightField.Split(rightEnc.ComponentSeparator);

        // Simple field (no components)
        if ((leftComponents.Length == 1 && rightComponents.Length == 1) || (segmentName == "MSH" && fieldIdx == 2))
        {
            // This branch applies when neither side contains a component separator, and to MSH-2,
            // whose encoding characters are not split; if just one side has components, the other
            // is compared as a single first component.
            var label = GetFieldLabel(segmentName, fieldIdx);
            leftLines.Add((label + ": " + leftField, _modifiedBackground));
            rightLines.Add((label + ": " + rightField, _modifiedBackground));
            return;
        }

        var fieldCode = segmentName + "-" + fieldIdx;
        // The data type is looked up only when field names are shown, since component labels are
        // plain codes otherwise.
        var dataType = _showFieldNames ? Hl7FieldNames.GetDataTypeForField(fieldCode) : null;

        // The shorter side is padded with empty components: "A^B" against "A" gives an unchanged
        // row for component 1 and a highlighted row comparing "B" with "" for component 2.
        int maxComponents = Math.Max(leftComponents.Length, rightComponents.Length);
        for (int i = 0; i < maxComponents; i++)
        {
            var leftComp = i < leftComponents.Length ? leftComponents[i] : "";
            var rightComp = i < rightComponents.Length ? rightComponents[i] : "";
            var compLabel = GetComponentLabel(segmentName, fieldIdx, i + 1, dataType);

            if (leftComp != rightComp)
            {
                leftLines.Add((compLabel + ": " + leftComp, _modifiedBackground));
                rightLines.Add((compLabel + ": " + rightComp, _modifiedBackground));
            }
            else
            {
                leftLines.Add((compLabel + ": " + leftComp, Brushes.Transparent));
                rightLines.Add((compLabel + ": " + rightComp, Brushes.Transparent));
            }
        }
    }

    /// <summary>
    /// Emits a whole field whose values exist on only one side of an
    /// added/removed segment — each line coloured only on that side.
    /// </summary>
    private void AddFieldWithComponents(
        List<(string Text, Brush Background)> leftLines,
        List<(string Text, Brush Background)> rightLines,
        string segmentName, int fieldIdx,
        string leftField, string rightField,
        Hl7EncodingCharacters enc,
        Brush highlightBrush,
        bool isAdded = false, bool isRemoved = false)
    {
        // Takes its text from rightField when isAdded is set and from leftField otherwise,
        // splitting it with the one encoding passed in.
        var fieldValue = isAdded ? rightField : leftField;
        var components = fieldValue.Split(enc.ComponentSeparator);

        var fieldCode = segmentName + "-" + fieldIdx;
        var dataType = _showFieldNames ? Hl7FieldNames.GetDataTypeForField(fieldCode) : null;

        // An empty field splits into one empty component, so it is shown as one labelled row with
        // an empty value.
        if (components.Length == 1 || (segmentName == "MSH" && fieldIdx == 2))
        {
            // Simple field, no components
            var label = GetFieldLabel(segmentName, fieldIdx);
            if (isAdded)
            {
                // Every highlighted row is paired with a blank transparent row on the other side,
                // which keeps the two panes aligned row for row.
                leftLines.Add(("", Brushes.Transparent));
                rightLines.Add((label + ": " + fieldValue, highlightBrush));
            }
            else
            {
                leftLines.Add((label + ": " + fieldValue, highlightBrush));
                rightLines.Add(("", Brushes.Transparent));
            }
        }
        else
        {
            // Field with components - show each component
            for (int c = 0; c < components.Length; c++)
            {
                // Components are numbered from 1 in their labels, while the array is indexed from
                // 0.
                var compLabel = GetComponentLabel(segmentName, fieldIdx, c + 1, dataType);
                if (isAdded)
                {
                    leftLines.Add(("", Brushes.Transparent));
                    rightLines.Add((compLabel + ": " + components[c], highlightBrush));
                }
                else
                {
                    leftLines.Add((compLabel + ": " + components[c], highlightBrush));
                    rightLines.Add(("", Brushes.Transparent));
                }
            }
        }
    }

    /// <summary>
    /// MSH-1 is the field separator itself and does not appear in the split array, so for MSH every
    /// array index from 1 is one less than the field number: "MSH|^~\&amp;|APP" splits into MSH,
    /// ^~\&amp; and APP, which are labelled 0, 2 and 3.
    /// </summary>
    private static int GetFieldIndex(string segmentName, int arrayIndex)
    {
        if (segmentName == "MSH" && arrayIndex >= 1)
        {
            return arrayIndex + 1;
        }
        return arrayIndex;
    }

    /// <summary>
    /// Field 0 is the segment name and is labelled with the name alone; other fields read like
    /// "PID-5", followed by " — " and the field name when names are shown and the lookup returns
    /// one.
    /// </summary>
    private string GetFieldLabel(string segmentName, int fieldIdx)
    {
        if (fieldIdx == 0) return segmentName;
        var fieldCode = segmentName + "-" + fieldIdx;
        if (!_showFieldNames) return fieldCode;
        // The name lookup uses the upper-case segment name, while the visible code keeps the
        // segment's original case.
        var name = Hl7FieldNames.GetFieldName(segmentName.ToUpperInvariant(), fieldIdx);
        if (!string.IsNullOrEmpty(name)) return fieldCode + " — " + name;
        return fieldCode;
    }

    /// <summary>
    /// Builds a label such as "PID-5.2"; with names shown it appends the data type's component
    /// name, falling back to the field's name when there is no usable component name.
    /// </summary>
    private string GetComponentLabel(string segmentName, int fieldIdx, int componentIdx, string? dataType)
    {
        if (fieldIdx == 0) return segmentName;
        var baseCode = segmentName + "-" + fieldIdx + "." + componentIdx;
        if (!_showFieldNames) return baseCode;

        var segName = segmentName.ToUpperInvariant();

        // First try data type lookup
        if (!string.IsNullOrEmpty(dataType))
        {
            var componentName = Hl7FieldNames.GetComponentName(dataType.ToUpperInvariant(), componentIdx);
            // Component names starting with "Component " are skipped, so the field's name is used
            // for those instead.
            if (!string.IsNullOrEmpty(componentName) && !componentName.StartsWith("Component "))
            {
                return baseCode + " — " + componentName;
            }
        }

        // Fall back to base field name (avoid duplicating if same as component name)
        var fieldName = Hl7FieldNames.GetFieldName(segName, fieldIdx);
        if (!string.IsNullOrEmpty(fieldName))
        {
            var fieldCode = segName + "-" + fieldIdx;
            if (fieldName != fieldCode) // Don't repeat the field code
            {
                return baseCode + " — " + fieldName;
            }
        }
        return baseCode;
    }

    /// <summary>
    /// Example with 4 differences: at index -1 the text reads "0 of 4" with only Next enabled; at
    /// index 3 it reads "4 of 4" with only Previous enabled.
    /// </summary>
    private void UpdateNavigationState()
    {
        var hasDiffs = _diffIndices.Count > 0;
        PrevDiffButton.IsEnabled = hasDiffs && _currentDiffIndex > 0;
        NextDiffButton.IsEnabled = hasDiffs && _currentDiffIndex < _diffIndices.Count - 1;

        if (hasDiffs && _currentDiffIndex >= 0)
        {
            DiffPositionText.Text = (_currentDiffIndex + 1) + " of " + _diffIndices.Count;
        }
        else
        {
            DiffPositionText.Text = hasDiffs ? "0 of " + _diffIndices.Count : "";
        }
    }

    /// <summary>
    /// A full comparison is rerun, fetch included, because labels are baked into row text; without
    /// a selected pair the new setting waits for the next comparison.
    /// </summary>
    private async void ShowFieldNames_Changed(object sender, RoutedEventArgs e)
    {
        _showFieldNames = ShowFieldNamesCheckBox.IsChecked ?? false;
        if (LeftMessageCombo.SelectedItem != null && RightMessageCombo.SelectedItem != null)
        {
            await PerformComparisonAsync();
        }
    }

    /// <summary>
    /// The lower bound check means Previous does nothing before the first Next, since the index
    /// starts at -1.
    /// </summary>
    private void PrevDiff_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDiffIndex > 0)
        {
            _currentDiffIndex--;
            ScrollToDiff(_diffIndices[_currentDiffIndex]);
            UpdateNavigationState();
        }
    }

    /// <summary>
    /// From the starting index of -1 the first click moves to the first difference.
    /// </summary>
    private void NextDiff_Click(object sender, RoutedEventArgs e)
    {
        if (_currentDiffIndex < _diffIndices.Count - 1)
        {
            _currentDiffIndex++;
            ScrollToDiff(_diffIndices[_currentDiffIndex]);
            UpdateNavigationState();
        }
    }

    /// <summary>
    /// Highlights the row at lineIndex in both panes and scrolls it into view; an index outside
    /// _diffLines is ignored.
    /// </summary>
    private void ScrollToDiff(int lineIndex)
    {
        if (lineIndex < 0 || lineIndex >= _diffLines.Count) return;

        // Every other row's flag is cleared first so that only one row carries the navigation
        // border.
        foreach (var line in _diffLines)
        {
            line.IsCurrentNavigation = false;
        }
        _diffLines[lineIndex].IsCurrentNavigation = true;

        // ContainerFromIndex gives null for a row whose container has not been generated, which is
        // why there are fallbacks below.
        var leftContainer = LeftDiffItems.ItemContainerGenerator.ContainerFromIndex(lineIndex) as FrameworkElement;
        var rightContainer = RightDiffItems.ItemContainerGenerator.ContainerFromIndex(lineIndex) as FrameworkElement;

        if (leftContainer != null)
        {
            // Bringing one pane's row into view is enough, because the scroll handlers copy that
            // offset to the other pane.
            leftContainer.BringIntoView();
        }
        else if (rightContainer != null)
        {
            rightContainer.BringIntoView();
        }
        else
        {
            // With no container on either side, the offset is estimated as row index times a fixed
            // row height and applied to both viewers.
            double lineHeight = 24;
            double offset = lineIndex * lineHeight;
            LeftScrollViewer.ScrollToVerticalOffset(offset);
            RightScrollViewer.ScrollToVerticalOffset(offset);
        }
    }

    /// <summary>
    /// Copies vertical and horizontal offsets to the right viewer; because both end up equal, an
    /// echoed event from the other viewer finds nothing left to change.
    /// </summary>
    private void LeftScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_isSyncingScroll) return;

        _isSyncingScroll = true;
        try
        {
            RightScrollViewer.ScrollToVerticalOffset(LeftScrollViewer.VerticalOffset);
            RightScrollViewer.ScrollToHorizontalOffset(LeftScrollViewer.HorizontalOffset);
        }
        finally
        {
            _isSyncingScroll = false;
        }
    }

    private void RightScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_isSyncingScroll) return;

        _isSyncingScroll = true;
        try
        {
            LeftScrollViewer.ScrollToVerticalOffset(RightScrollViewer.VerticalOffset);
            LeftScrollViewer.ScrollToHorizontalOffset(RightScrollViewer.HorizontalOffset);
        }
        finally
        {
            _isSyncingScroll = false;
        }
    }

    /// <summary>
    /// Exports the comparison currently shown; it needs both combos to have a selection and writes
    /// whichever format matches the chosen filter.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        if (LeftMessageCombo.SelectedItem is not CompareMessageItem leftItem ||
            RightMessageCombo.SelectedItem is not CompareMessageItem rightItem) return;

        var dialog = new SaveFileDialog
        {
            Title = "Export Message Comparison",
            Filter = "Text files (*.txt)|*.txt|HTML files (*.html)|*.html",
            DefaultExt = ".txt",
            FileName = "HL7Compare-" + DateTime.Now.ToString("yyyy-MM-dd-HHmmss")
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                // FilterIndex counts from 1 in the order of the Filter string, so 1 is the text
                // format and any other value selects HTML.
                if (dialog.FilterIndex == 1)
                {
                    ExportToText(dialog.FileName, leftItem, rightItem);
                }
                else
                {
                    ExportToHtml(dialog.FileName, leftItem, rightItem);
                }
                MessageBox.Show(this, "Comparison exported to " + dialog.FileName, "Export Complete",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Error exporting: " + ex.Message, "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Writes a text report that lists only the difference rows, grouped into sections, under a
    /// header that repeats both message titles and the on-screen summary.
    /// </summary>
    private void ExportToText(string filePath, CompareMessageItem leftItem, CompareMessageItem rightItem)
    {
        var sb = new StringBuilder();
        sb.AppendLine("WelviRo - Message Comparison");
        sb.AppendLine("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        sb.AppendLine();
        sb.AppendLine("Left:  " + leftItem.TabTitle + " › " + leftItem.MessageInfo);
        sb.AppendLine("Right: " + rightItem.TabTitle + " › " + rightItem.MessageInfo);
        sb.AppendLine();
        sb.AppendLine("Summary: " + SummaryText.Text);
        sb.AppendLine();
        sb.AppendLine(new string('=', 80));
        sb.AppendLine();

        // Export only the diff lines (the compared, normalized items)
        DiffType? currentOutputType = null;
        var currentLeftContent = new StringBuilder();
        var currentRightContent = new StringBuilder();

        // Consecutive difference rows of one type are collected into one section, and any
        // unchanged row or change of type closes the section; two added segments in a row
        // therefore end up in a single ADDED section.
        foreach (var line in _diffLines)
        {
            // Skip unchanged lines - we only want to show differences
            if (line.Type == DiffType.Same)
            {
                // Flush any pending diff section
                if (currentOutputType != null)
                {
                    OutputDiffSection(sb, currentOutputType.Value, currentLeftContent.ToString(), currentRightContent.ToString());
                    currentLeftContent.Clear();
                    currentRightContent.Clear();
                    currentOutputType = null;
                }
                continue;
            }

            // Start new output section if type changed
            if (currentOutputType != null && currentOutputType != line.Type)
            {
                OutputDiffSection(sb, currentOutputType.Value, currentLeftContent.ToString(), currentRightContent.ToString());
                currentLeftContent.Clear();
                currentRightContent.Clear();
            }

            currentOutputType = line.Type;

            // Accumulate content for current section
            if (!string.IsNullOrEmpty(line.LeftText))
            {
                // Blank padding rows are skipped, so added sections list only right-side text and
                // removed sections only left-side text.
                currentLeftContent.AppendLine(line.LeftText);
            }
            if (!string.IsNullOrEmpty(line.RightText))
            {
                currentRightContent.AppendLine(line.RightText);
            }
        }

        // Output final section if any
        if (currentOutputType != null)
        {
            // A report that ends on a difference row would otherwise lose its last section, since
            // only unchanged rows and type changes trigger a write.
            OutputDiffSection(sb, currentOutputType.Value, currentLeftContent.ToString(), currentRightContent.ToString());
        }

        File.WriteAllText(filePath, sb.ToString());
    }

    /// <summary>
    /// Writes one section under a dashed rule; a modified section lists the left lines and then the
    /// right lines, while added and removed sections list only the side that has content.
    /// </summary>
    private void OutputDiffSection(StringBuilder sb, DiffType type, string leftContent, string rightContent)
    {
        sb.AppendLine(new string('-', 60));

        switch (type)
        {
            case DiffType.Modified:
                sb.AppendLine("MODIFIED SEGMENT");
                sb.AppendLine("LEFT (first message only):");
                // AppendLine ended each collected line with the platform newline; splitting on LF
                // and trimming each piece also removes any CR and leading spaces.
                foreach (var line in leftContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    sb.AppendLine("  " + line.Trim());
                }
                sb.AppendLine("RIGHT (second message only):");
                foreach (var line in rightContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    sb.AppendLine("  " + line.Trim());
                }
                break;

            case DiffType.Added:
                sb.AppendLine("ADDED SEGMENT (only in second message)");
                foreach (var line in rightContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    sb.AppendLine("  " + line.Trim());
                }
                break;

            case DiffType.Removed:
                sb.AppendLine("REMOVED SEGMENT (only in first message)");
                foreach (var line in leftContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    sb.AppendLine("  " + line.Trim());
                }
                break;
        }

        sb.AppendLine();
    }

    /// <summary>
    /// Writes a standalone HTML page with two columns that mirror the panes, escaping every piece
    /// of message text and every title.
    /// </summary>
    private void ExportToHtml(string filePath, CompareMessageItem leftItem, CompareMessageItem rightItem)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine("<title>WelviRo Comparison</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body { font-family: 'Consolas', monospace; margin: 20px; }");
        sb.AppendLine(".header { margin-bottom: 10px; }");
        sb.AppendLine(".meta { color: #555; margin: 2px 0; }");
        sb.AppendLine(".summary { margin: 10px 0; }");
        sb.AppendLine(".side-by-side { display: flex; gap: 20px; }");
        sb.AppendLine(".side { flex: 1; overflow: auto; }");
        sb.AppendLine(".side-header { font-weight: bold; padding: 4px 6px; border-bottom: 1px solid #ccc; }");
        sb.AppendLine(".lines { border: 1px solid #ccc; }");
        sb.AppendLine(".line { white-space: pre; padding: 1px 6px; min-height: 1.2em; }");
        sb.AppendLine(".modified { background-color: #FFEB9C; }");
        sb.AppendLine(".added { background-color: #C6EFCE; }");
        sb.AppendLine(".removed { background-color: #FFC7CE; }");
        sb.AppendLine(".indicator { display: inline-block; width: 1.5em; font-weight: bold; }");
        sb.AppendLine(".ind-modified { color: #9C6500; }");
        sb.AppendLine(".ind-added { color: #006100; }");
        sb.AppendLine(".ind-removed { color: #9C0006; }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine("<h1>Message Comparison</h1>");
        sb.AppendLine("<div class='header'>");
        sb.AppendLine("<div class='meta'>Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "</div>");
        sb.AppendLine("<div class='meta'>Left: " + System.Net.WebUtility.HtmlEncode(leftItem.TabTitle) + " › " + System.Net.WebUtility.HtmlEncode(leftItem.MessageInfo) + "</div>");
        sb.AppendLine("<div class='meta'>Right: " + System.Net.WebUtility.HtmlEncode(rightItem.TabTitle) + " › " + System.Net.WebUtility.HtmlEncode(rightItem.MessageInfo) + "</div>");
        sb.AppendLine("</div>");
        sb.AppendLine("<div class='summary'><strong>Summary:</strong> " + System.Net.WebUtility.HtmlEncode(SummaryText.Text) + "</div>");
        sb.AppendLine("<div class='side-by-side'>");

        // Left side
        sb.AppendLine("<div class='side'>");
        sb.AppendLine("<div class='side-header'>" + System.Net.WebUtility.HtmlEncode(leftItem.TabTitle) + "</div>");
        sb.AppendLine("<div class='lines'>");
        // Each column writes one div per row, unchanged and padding rows included, so the two
        // columns keep the same rows in the same order.
        foreach (var line in _diffLines)
        {
            // The left column only uses the modified and removed styles and the right column only
            // modified and added, matching where the panes put their highlights.
            var cssClass = line.Type == DiffType.Modified ? "modified" : line.Type == DiffType.Removed ? "removed" : "";
            var indicatorClass = line.Type == DiffType.Modified ? "ind-modified" : line.Type == DiffType.Removed ? "ind-removed" : "";
            var indicator = line.ShowLeftIndicator
                ? "<span class='indicator " + indicatorClass + "'>" + System.Net.WebUtility.HtmlEncode(line.LeftIndicator) + "</span>"
                : "";
            sb.AppendLine("<div class='line " + cssClass + "'>" + System.Net.WebUtility.HtmlEncode(line.LeftText) + indicator + "</div>");
        }
        sb.AppendLine("</div></div>");

        // Right side
        sb.AppendLine("<div class='side'>");
        sb.AppendLine("<div class='side-header'>" + System.Net.WebUtility.HtmlEncode(rightItem.TabTitle) + "</div>");
        sb.AppendLine("<div class='lines'>");
        foreach (var line in _diffLines)
        {
            var cssClass = line.Type == DiffType.Modified ? "modified" : line.Type == DiffType.Added ? "added" : "";
            var indicatorClass = line.Type == DiffType.Modified ? "ind-modified" : line.Type == DiffType.Added ? "ind-added" : "";
            var indicator = line.ShowRightIndicator
                ? "<span class='indicator " + indicatorClass + "'>" + System.Net.WebUtility.HtmlEncode(line.RightIndicator) + "</span>"
                : "";
            sb.AppendLine("<div class='line " + cssClass + "'>" + indicator + System.Net.WebUtility.HtmlEncode(line.RightText) + "</div>");
        }
        sb.AppendLine("</div></div>");
        sb.AppendLine("</div>");

        sb.AppendLine("</body></html>");
        File.WriteAllText(filePath, sb.ToString());
    }

    /// <summary>
    /// The Close button is also the window's cancel button, so pressing Escape runs this handler
    /// too.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
