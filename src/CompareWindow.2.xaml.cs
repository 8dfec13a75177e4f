/*
 * Builds a side-by-side diff of two HL7 messages picked from the open documents, then lets the
 * user step through the differences and export them as text or HTML. Segments are split by line,
 * grouped by their three-character type, and paired by position within each type; paired segments
 * are compared field by field, and differing fields are compared component by component. Every
 * comparison rebuilds `_diffLines`, the single list that both panels display, along with
 * `_diffIndices`, which holds the row numbers of highlighted lines. Navigation, the summary and
 * both export formats all read those two lists, so they must follow a comparison. A version
 * counter drops results from comparisons that an older selection started.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace WelviRo;

public partial class CompareWindow : Window
{
    /// <summary>
    /// Source of the candidate messages: each document in its `Documents` collection contributes at
    /// most one entry.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// One entry per document that has data and a selected row, rebuilt by
    /// `PopulateAvailableMessages`; its count drives the default combo selections and the
    /// no-selection summary.
    /// </summary>
    private readonly List<CompareMessageItem> _availableMessages = new();
    /// <summary>
    /// Rows shown in both panels; both ItemsControls bind to this same list, so a given row index
    /// means the same row on the left and on the right.
    /// </summary>
    private readonly List<DiffLine> _diffLines = new();
    /// <summary>
    /// Positions in `_diffLines` of the highlighted rows, in display order; the navigation buttons
    /// step through this list.
    /// </summary>
    private readonly List<int> _diffIndices = new();
    /// <summary>
    /// Set while one scroll handler is moving the other viewer, so that the second handler does not
    /// act during that call.
    /// </summary>
    private bool _isSyncingScroll;
    /// <summary>
    /// Index into `_diffIndices` of the difference last navigated to; -1 means none has been
    /// visited yet, which makes Next go to the first difference.
    /// </summary>
    private int _currentDiffIndex = -1;
    /// <summary>
    /// Increased by every comparison run, so a run that resumes after its awaits can tell whether a
    /// newer run has started since.
    /// </summary>
    private int _comparisonVersion;
    /// <summary>
    /// Stays true until the constructor finishes, so the selection changes made while filling and
    /// preselecting the combos do not start comparisons.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Mirrors the checkbox; when set, labels get field and component names from `Hl7FieldNames` as
    /// well as their numeric notation.
    /// </summary>
    private bool _showFieldNames;
    private Brush _modifiedBackground;
    private Brush _addedBackground;
    private Brush _removedBackground;
    private Brush _modifiedText;
    private Brush _addedText;
    private Brush _removedText;

    /// <summary>
    /// Fills both combos, then applies any preselection and switches on comparison by selection.
    /// The first comparison runs once the window has loaded.
    /// </summary>
    public CompareWindow(MainViewModel mainViewModel, CompareMessageItem preselectedLeft = null, CompareMessageItem preselectedRight = null)
    {
        InitializeComponent();
        _mainViewModel = mainViewModel;

        // Initialize brushes from resources
        InitializeBrushes();

        // Populate message selection dropdowns
        PopulateAvailableMessages();

        // Set preselected messages if provided
        if (preselectedLeft != null)
        {
            // The combos hold their own copies of the items, so the preselection is found by
            // document ID and message ID rather than by reference; an item that is not found
            // leaves the default selection in place.
            var match = LeftMessageCombo.Items.OfType<CompareMessageItem>().FirstOrDefault(m =>
                m.Document.DocumentId == preselectedLeft.Document.DocumentId &&
                m.MessageId == preselectedLeft.MessageId);
            if (match != null)
                LeftMessageCombo.SelectedItem = match;
        }

        if (preselectedRight != null)
        {
            var match = RightMessageCombo.Items.OfType<CompareMessageItem>().FirstOrDefault(m =>
                m.Document.DocumentId == preselectedRight.Document.DocumentId &&
                m.MessageId == preselectedRight.MessageId);
            if (match != null)
                RightMessageCombo.SelectedItem = match;
        }

        // From here on, selection changes trigger comparisons; earlier ones were only the default
        // and preselected choices.
        _isInitializing = false;

        // Auto-compare if both messages are selected
        Loaded += (s, e) =>
        {
            // Queued at Background priority, so the comparison runs after the dispatcher has
            // handled the work of higher priority that is pending when the window is loaded.
            Dispatcher.InvokeAsync(async () => await PerformComparisonAsync(), System.Windows.Threading.DispatcherPriority.Background);
        };
    }

    /// <summary>
    /// Reads the diff colours from resources once. `FindResource` throws if a key cannot be
    /// resolved, so every key used here must exist in the window's resource scope.
    /// </summary>
    private void InitializeBrushes()
    {
        _modifiedBackground = (Brush)FindResource("DiffModifiedBackgroundBrush");
        _addedBackground = (Brush)FindResource("DiffAddedBackgroundBrush");
        _removedBackground = (Brush)FindResource("DiffRemovedBackgroundBrush");
        _modifiedText = (Brush)FindResource("DiffModifiedTextBrush");
        _addedText = (Brush)FindResource("DiffAddedTextBrush");
        _removedText = (Brush)FindResource("DiffRemovedTextBrush");
    }

    private void PopulateAvailableMessages()
    {
        // Clearing first means a second call does not duplicate entries.
        _availableMessages.Clear();

        foreach (var document in _mainViewModel.Documents)
        {
            // A document with no data or no selected row cannot supply a message, so it never
            // appears in either combo.
            if (document.HasData && document.SelectedRow != null)
            {
                _availableMessages.Add(new CompareMessageItem
                {
                    Document = document,
                    Message = document.SelectedRow
                });
            }
        }

        // Create independent lists for each dropdown
        var leftItems = _availableMessages.Select(m => new CompareMessageItem { Document = m.Document, Message = m.Message }).ToList();
        // Each combo receives its own freshly built objects, so the two lists never share
        // instances; this is why the matching elsewhere is done by IDs.
        var rightItems = _availableMessages.Select(m => new CompareMessageItem { Document = m.Document, Message = m.Message }).ToList();

        LeftMessageCombo.ItemsSource = leftItems;
        RightMessageCombo.ItemsSource = rightItems;

        // Default selection
        if (_availableMessages.Count >= 1)
            LeftMessageCombo.SelectedIndex = 0;
        // With two or more messages the defaults are the first and second; with exactly one, both
        // sides pick it, and the comparison then reports that the same message is selected.
        if (_availableMessages.Count >= 2)
            RightMessageCombo.SelectedIndex = 1;
        else if (_availableMessages.Count == 1)
            RightMessageCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Each selection change starts a new comparison; the version check inside
    /// `PerformComparisonAsync` discards any earlier run that is still awaiting.
    /// </summary>
    private async void LeftMessageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        await PerformComparisonAsync();
    }

    private async void RightMessageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        await PerformComparisonAsync();
    }

    /// <summary>
    /// Validates the two selections, fetches both raw messages, and hands them to
    /// `CompareMessages`, then fills in the headers and enables export and navigation. Failures
    /// while fetching or comparing are reported in a message box, not thrown.
    /// </summary>
    private async Task PerformComparisonAsync()
    {
        // Captures this run's version. If another call starts while this one awaits, the counter
        // moves past the captured value (for example, 1 becomes 2), and this run then returns
        // without touching the view.
        var version = ++_comparisonVersion;
        var leftItem = LeftMessageCombo.SelectedItem as CompareMessageItem;
        var rightItem = RightMessageCombo.SelectedItem as CompareMessageItem;

        // Selection state shown when nothing can be compared
        var leftIdx = LeftMessageCombo.SelectedIndex;
        var rightIdx = RightMessageCombo.SelectedIndex;
        var itemCount = _availableMessages.Count;

        if (leftItem == null || rightItem == null)
        {
            // `SelectedIndex` is -1 for an empty combo, so with no documents loaded this reads "No
            // selection (L:-1, R:-1, Items:0)".
            SummaryText.Text = $"No selection (L:{leftIdx}, R:{rightIdx}, Items:{itemCount})";
            NoComparisonText.Visibility = Visibility.Visible;
            return;
        }

        // The same document and message on both sides would only produce an identical diff, so the
        // view is cleared and the user is asked to pick different messages.
        if (leftItem.Document.DocumentId == rightItem.Document.DocumentId &&
            leftItem.MessageId == rightItem.MessageId)
        {
            ClearComparison();
            SummaryText.Text = "Same message selected - please select different messages to compare";
            NoComparisonText.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            // The two fetches run one after the other; the stale check below follows both of them,
            // because either await can let another comparison begin.
            var leftRaw = await leftItem.Document.GetRawMessageFreshAsync(leftItem.MessageId);
            var rightRaw = await rightItem.Document.GetRawMessageFreshAsync(rightItem.MessageId);
            // A newer selection has started its own comparison, so this result is dropped rather
            // than allowed to overwrite the newer one.
            if (version != _comparisonVersion)
                return;

            // A null or empty side cannot be split into segments, so the view is cleared and the
            // lengths are shown; null counts as 0.
            if (string.IsNullOrEmpty(leftRaw) || string.IsNullOrEmpty(rightRaw))
            {
                ClearComparison();
                SummaryText.Text = $"Error: Empty message data (left={leftRaw?.Length ?? 0}, right={rightRaw?.Length ?? 0})";
                return;
            }

            CompareMessages(leftRaw, rightRaw);

            // Headers are set only after a successful comparison, so `ClearComparison` resets them
            // to "Source" and "Compare To" on the failure paths.
            LeftHeader.Text = $"{leftItem.TabTitle} - {leftItem.MessageInfo}";
            RightHeader.Text = $"{rightItem.TabTitle} - {rightItem.MessageInfo}";
            NoComparisonText.Visibility = Visibility.Collapsed;
            ExportButton.IsEnabled = true;
            UpdateNavigationState();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Error comparing messages: {ex.Message}", "Compare Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Puts the window back into its no-comparison state: it empties both lists, resets navigation
    /// to none visited, unbinds both panels, and disables export and both navigation buttons.
    /// </summary>
    private void ClearComparison()
    {
        _diffLines.Clear();
        _diffIndices.Clear();
        _currentDiffIndex = -1;

        LeftDiffItems.ItemsSource = null;
        RightDiffItems.ItemsSource = null;

        LeftHeader.Text = "Source";
        RightHeader.Text = "Compare To";
        NoComparisonText.Visibility = Visibility.Visible;
        SummaryText.Text = "No comparison";
        ExportButton.IsEnabled = false;
        PrevDiffButton.IsEnabled = false;
        NextDiffButton.IsEnabled = false;
        DiffPositionText.Text = "";
    }

    /// <summary>
    /// Rebuilds `_diffLines` and `_diffIndices` from the two raw messages. Within each segment
    /// type, pairs are taken by position. For example, with left MSH, PID, OBX, OBX and right MSH,
    /// PID, OBX, the first OBX on each side is compared, and the second left OBX has no partner, so
    /// it shows as removed.
    /// </summary>
    private void CompareMessages(string leftRaw, string rightRaw)
    {
        _diffLines.Clear();
        _diffIndices.Clear();

        // Blank lines and surrounding whitespace are removed by `SplitIntoSegments`, so only the
        // segment text is compared.
        var leftSegments = SplitIntoSegments(leftRaw);
        var rightSegments = SplitIntoSegments(rightRaw);

        // Group segments by type (for repeating segments like OBX, NTE)
        var leftGrouped = GroupSegmentsByType(leftSegments);
        // Grouping by type means the output follows segment type rather than the original line
        // order of either message.
        var rightGrouped = GroupSegmentsByType(rightSegments);

        // Get all segment types from both messages
        var allSegmentTypes = leftGrouped.Keys.Concat(rightGrouped.Keys).Distinct().ToList();

        // These counts rise once per highlighted row, not once per segment, and the summary is
        // built from them.
        int modifiedCount = 0, addedCount = 0, removedCount = 0;
        int lineIndex = 0;

        foreach (var segType in allSegmentTypes)
        {
            // A type present on only one side gives an empty list for the other side, so every
            // segment of that type pairs with null and becomes added or removed.
            var leftSegs = leftGrouped.GetValueOrDefault(segType) ?? new List<string>();
            var rightSegs = rightGrouped.GetValueOrDefault(segType) ?? new List<string>();

            int maxCount = Math.Max(leftSegs.Count, rightSegs.Count);

            for (int i = 0; i < maxCount; i++)
            {
                var leftSeg = i < leftSegs.Count ? leftSegs[i] : null;
                var rightSeg = i < rightSegs.Count ? rightSegs[i] : null;

                // `CompareSegments` can return lists of different lengths. The loop below pads the
                // shorter side with empty, transparent cells so that both panels keep the same row
                // count.
                var (diffType, leftLines, rightLines) = CompareSegments(leftSeg, rightSeg);

                // Add all lines with their highlighting
                int maxLines = Math.Max(leftLines.Count, rightLines.Count);
                for (int j = 0; j < maxLines; j++)
                {
                    var leftBg = j < leftLines.Count ? leftLines[j].Highlight : Brushes.Transparent;
                    var rightBg = j < rightLines.Count ? rightLines[j].Highlight : Brushes.Transparent;

                    // A row counts as a difference only if either side carries a brush other than
                    // `Brushes.Transparent`; unchanged components inside a modified segment
                    // therefore stay as Same rows.
                    var isDiffLine = leftBg != Brushes.Transparent || rightBg != Brushes.Transparent;

                    var diffLine = new DiffLine
                    {
                        LeftText = j < leftLines.Count ? leftLines[j].Text : "",
                        RightText = j < rightLines.Count ? rightLines[j].Text : "",
                        LeftBackground = leftBg,
                        RightBackground = rightBg,
                        Type = isDiffLine ? diffType : DiffType.Same,
                        LineIndex = lineIndex
                    };

                    if (isDiffLine)
                    {
                        // The indicator marks the side that holds content: ≠ on both sides for
                        // modified, − on the left for removed, and + on the right for added.
                        switch (diffType)
                        {
                            case DiffType.Modified:
                                diffLine.LeftIndicator = "≠";
                                diffLine.RightIndicator = "≠";
                                diffLine.IndicatorColor = _modifiedText;
                                modifiedCount++;
                                break;
                            case DiffType.Removed:
                                diffLine.LeftIndicator = "−";
                                diffLine.IndicatorColor = _removedText;
                                removedCount++;
                                break;
                            case DiffType.Added:
                                diffLine.RightIndicator = "+";
                                diffLine.IndicatorColor = _addedText;
                                addedCount++;
                                break;
                        }

                        // Records the row position so that Prev and Next can jump to it;
                        // `lineIndex` matches the row's index in `_diffLines`.
                        _diffIndices.Add(lineIndex);
                    }

                    _diffLines.Add(diffLine);
                    lineIndex++;
                }
            }
        }

        // Force refresh of ItemsSource
        LeftDiffItems.ItemsSource = null;
        RightDiffItems.ItemsSource = null;
        LeftDiffItems.ItemsSource = _diffLines;
        RightDiffItems.ItemsSource = _diffLines;

        // Update summary
        var totalDiffs = modifiedCount + addedCount + removedCount;
        if (totalDiffs == 0)
        {
            SummaryText.Text = "Messages are identical";
        }
        else
        {
            var parts = new List<string>();
            if (modifiedCount > 0) parts.Add($"{modifiedCount} modified");
            if (addedCount > 0) parts.Add($"{addedCount} added");
            if (removedCount > 0) parts.Add($"{removedCount} removed");
            // For example, 2 modified rows and 1 added row read "3 field differences (2 modified,
            // 1 added)"; a total of one drops the plural "s".
            SummaryText.Text = $"{totalDiffs} field difference{(totalDiffs != 1 ? "s" : "")} ({string.Join(", ", parts)})";
        }

        // A fresh diff starts with no difference visited, so the first press of Next goes to
        // `_diffIndices[0]`.
        _currentDiffIndex = -1;
        UpdateNavigationState();
    }

    /// <summary>
    /// Splits on CR and on LF, so CRLF, LF-only and CR-only separators all give one entry per
    /// segment; the empty pieces that a CRLF produces are removed.
    /// </summary>
    private List<string> SplitIntoSegments(string raw)
    {
        if (string.IsNullOrEmpty(raw))
            return new List<string>();

        return raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
    }

    /// <summary>
    /// Keys are the first three characters of each segment; a segment shorter than three
    /// characters, such as "ZX", is its own key. The segments in each list keep their input order,
    /// which the positional pairing depends on.
    /// </summary>
    private Dictionary<string, List<string>> GroupSegmentsByType(List<string> segments)
    {
        var result = new Dictionary<string, List<string>>();
        foreach (var segment in segments)
        {
            var segType = segment.Length >= 3 ? segment.Substring(0, 3) : segment;
            if (!result.ContainsKey(segType))
                result[segType] = new List<string>();
            result[segType].Add(segment);
        }
        return result;
    }

    /// <summary>
    /// Compares two segments and returns the diff type and formatted lines for each side.
    /// Returns lines with highlight info for each component/field.
    /// </summary>
    private (DiffType type, List<(string Text, Brush Highlight)> leftLines, List<(string Text, Brush Highlight)> rightLines)
        CompareSegments(string leftSeg, string rightSeg)
    {
        // In every branch, each step adds exactly one entry to each list, so the two lists come
        // back the same length.
        var leftLines = new List<(string Text, Brush Highlight)>();
        var rightLines = new List<(string Text, Brush Highlight)>();

        // Only reachable if both groups are empty at the same index, which the caller's loop
        // bounds prevent; it gives empty lists and Same.
        if (leftSeg == null && rightSeg == null)
            return (DiffType.Same, leftLines, rightLines);

        if (leftSeg == null)
        {
            // Added segment
            var rightFields = rightSeg.Split('|');
            // `Split` always returns at least one element, so element 0 is the segment name even
            // for a segment with no '|'.
            var segName = rightFields.Length > 0 ? rightFields[0] : "???";
            for (int i = 0; i < rightFields.Length; i++)
            {
                var fieldIdx = GetFieldIndex(segName, i);
                // The field index equals the array index after splitting on '|', except in MSH
                // where it is one higher. Index 0 is the segment name and is labelled with the
                // name alone.
                AddFieldWithComponents(leftLines, rightLines, segName, fieldIdx, "", rightFields[i],
                    _addedBackground, isAdded: true);
            }
            // Every row of an added segment has a transparent, empty left cell and a highlighted
            // right cell.
            return (DiffType.Added, leftLines, rightLines);
        }

        if (rightSeg == null)
        {
            // Removed segment
            var leftFields = leftSeg.Split('|');
            var segName = leftFields.Length > 0 ? leftFields[0] : "???";
            for (int i = 0; i < leftFields.Length; i++)
            {
                // Same labelling as the added case, mirrored: the content goes to the left and the
                // blank padding to the right.
                var fieldIdx = GetFieldIndex(segName, i);
                AddFieldWithComponents(leftLines, rightLines, segName, fieldIdx, leftFields[i], "",
                    _removedBackground, isRemoved: true);
            }
            return (DiffType.Removed, leftLines, rightLines);
        }

        // An exact text match yields a single row holding the whole segment, not one row per
        // field.
        if (leftSeg == rightSeg)
        {
            // Identical - show the whole segment on both sides
            leftLines.Add((leftSeg, Brushes.Transparent));
            rightLines.Add((rightSeg, Brushes.Transparent));
            return (DiffType.Same, leftLines, rightLines);
        }

        // Modified - compare field by field, then component by component
        var leftParts = leftSeg.Split('|');
        var rightParts = rightSeg.Split('|');

        // The name is taken from the left segment; both share it, because grouping put them under
        // the same three-character key.
        var segmentName = leftParts.Length > 0 ? leftParts[0] : "???";
        // A field missing on one side is treated as empty. For example, "A|B" against "A|B|"
        // compares "" with "", finds no difference, and returns Same even though the raw texts
        // differ.
        var maxFields = Math.Max(leftParts.Length, rightParts.Length);
        bool hasModifications = false;

        for (int i = 0; i < maxFields; i++)
        {
            var leftField = i < leftParts.Length ? leftParts[i] : "";
            var rightField = i < rightParts.Length ? rightParts[i] : "";
            var fieldIdx = GetFieldIndex(segmentName, i);

            // Differing fields are broken into components; equal fields take one unhighlighted
            // row, labelled with the field number.
            if (leftField != rightField)
            {
                // Fields differ - need to drill down into components
                hasModifications = true;
                CompareFieldComponents(leftLines, rightLines, segmentName, fieldIdx, leftField, rightField);
            }
            else
            {
                // Identical field - show without highlight
                var label = GetFieldLabel(segmentName, fieldIdx);
                leftLines.Add(($"{label}: {leftField}", Brushes.Transparent));
                rightLines.Add(($"{label}: {rightField}", Brushes.Transparent));
            }
        }

        return (hasModifications ? DiffType.Modified : DiffType.Same, leftLines, rightLines);
    }

    /// <summary>
    /// Compares components within a field that differs between left and right.
    /// Each differing component gets its own line with highlight.
    /// </summary>
    private void CompareFieldComponents(
        List<(string Text, Brush Highlight)> leftLines,
        List<(string Text, Brush Highlight)> rightLines,
        string segmentName, int fieldIdx, string leftField, string rightField)
    {
        // Two fields with no '^' give one component each, and are shown as one highlighted row
        // apiece.
        var leftComponents = leftField.Split('^');
        var rightComponents = rightField.Split('^');

        // If no components (simple field), just show as modified
        if ((leftComponents.Length == 1 && rightComponents.Length == 1) || (segmentName == "MSH" && fieldIdx == 2))
        {
            var label = GetFieldLabel(segmentName, fieldIdx);
            leftLines.Add(($"{label}: {leftField}", _modifiedBackground));
            rightLines.Add(($"{label}: {rightField}", _modifiedBackground));
            return;
        }

        // Get data type for this field to show component names
        var fieldKey = $"{segmentName}-{fieldIdx}";
        // The data type is looked up only when field names are on, because `GetComponentLabel`
        // ignores it otherwise.
        var dataType = _showFieldNames ? Hl7FieldNames.GetDataTypeForField(fieldKey) : null;

        // A side with fewer components is padded with "". For example, "Smith" against "Smith^J"
        // gives PID-5.1 unchanged and PID-5.2 "" against "J", which is highlighted.
        int maxComponents = Math.Max(leftComponents.Length, rightComponents.Length);
        for (int c = 0; c < maxComponents; c++)
        {
            var leftComp = c < leftComponents.Length ? leftComponents[c] : "";
            var rightComp = c < rightComponents.Length ? rightComponents[c] : "";
            // Component numbers start at 1, so array slot 0 becomes ".1", as in PID-5.1.
            var compLabel = GetComponentLabel(segmentName, fieldIdx, c + 1, dataType);

            if (leftComp != rightComp)
            {
                // Modified component - show with highlight
                leftLines.Add(($"{compLabel}: {leftComp}", _modifiedBackground));
                rightLines.Add(($"{compLabel}: {rightComp}", _modifiedBackground));
            }
            else
            {
                // Identical component - no highlight
                leftLines.Add(($"{compLabel}: {leftComp}", Brushes.Transparent));
                rightLines.Add(($"{compLabel}: {rightComp}", Brushes.Transparent));
            }
        }
    }

    /// <summary>
    /// Adds a field (possibly with components) highlighted as added or removed.
    /// </summary>
    private void AddFieldWithComponents(
        List<(string Text, Brush Highlight)> leftLines,
        List<(string Text, Brush Highlight)> rightLines,
        string segmentName, int fieldIdx, string leftField, string rightField,
        Brush highlightBrush, bool isAdded = false, bool isRemoved = false)
    {
        // Exactly one of `isAdded` and `isRemoved` is expected; when `isAdded` is false, the left
        // field is used and its content is placed on the left.
        var field = isAdded ? rightField : leftField;
        var components = field.Split('^');

        // Get data type for this field to show component names
        var fieldKey = $"{segmentName}-{fieldIdx}";
        var dataType = _showFieldNames ? Hl7FieldNames.GetDataTypeForField(fieldKey) : null;

        // Index 0, the segment name, has no '^' and takes this branch, so `GetFieldLabel` labels
        // it with the name alone, for example "PID: PID".
        if (components.Length == 1 || (segmentName == "MSH" && fieldIdx == 2))
        {
            // Simple field - no components
            var label = GetFieldLabel(segmentName, fieldIdx);
            if (isAdded)
            {
                // The blank cell on the other side keeps the rows aligned between the two panels.
                leftLines.Add(("", Brushes.Transparent));
                rightLines.Add(($"{label}: {field}", highlightBrush));
            }
            else
            {
                leftLines.Add(($"{label}: {field}", highlightBrush));
                rightLines.Add(("", Brushes.Transparent));
            }
        }
        else
        {
            // Field with components - show each component on its own line
            for (int c = 0; c < components.Length; c++)
            {
                var compLabel = GetComponentLabel(segmentName, fieldIdx, c + 1, dataType);
                if (isAdded)
                {
                    leftLines.Add(("", Brushes.Transparent));
                    rightLines.Add(($"{compLabel}: {components[c]}", highlightBrush));
                }
                else
                {
                    leftLines.Add(($"{compLabel}: {components[c]}", highlightBrush));
                    rightLines.Add(("", Brushes.Transparent));
                }
            }
        }
    }

    /// <summary>
    /// In MSH, the first '|' is itself field MSH-1, so array slot 1 holds MSH-2 and every later
    /// slot is one higher: slot 9 becomes MSH-10. Other segments keep the slot number, so PID slot
    /// 3 is PID-3.
    /// </summary>
    private int GetFieldIndex(string segmentName, int arrayIndex)
    {
        return segmentName == "MSH" && arrayIndex > 0 ? arrayIndex + 1 : arrayIndex;
    }

    /// <summary>
    /// Produces "SEG-n", or "SEG-n (name)" when field names are on and a name is found; field 0
    /// gives the bare segment name.
    /// </summary>
    private string GetFieldLabel(string segmentName, int fieldIdx)
    {
        if (fieldIdx == 0)
            return segmentName;

        var baseLabel = $"{segmentName}-{fieldIdx}";
        if (!_showFieldNames)
            return baseLabel;

        // The segment is upper-cased before the lookup, so a lowercase segment type still finds
        // its name.
        var fieldName = Hl7FieldNames.GetFieldName(segmentName.ToUpperInvariant(), fieldIdx);
        return !string.IsNullOrEmpty(fieldName) ? $"{baseLabel} ({fieldName})" : baseLabel;
    }

    /// <summary>
    /// Prefers the component name from the field's data type; next it uses the field's own name,
    /// and otherwise keeps the plain "SEG-n.c" notation.
    /// </summary>
    private string GetComponentLabel(string segmentName, int fieldIdx, int componentIdx, string dataType)
    {
        if (fieldIdx == 0)
            return segmentName;

        // Primary label is always the traditional HL7 notation (PID-5.1)
        var baseLabel = $"{segmentName}-{fieldIdx}.{componentIdx}";
        if (!_showFieldNames)
            return baseLabel;

        var segment = segmentName.ToUpperInvariant();

        // If we have a data type, use it for component name
        if (!string.IsNullOrEmpty(dataType))
        {
            var componentName = Hl7FieldNames.GetComponentName(dataType.ToUpperInvariant(), componentIdx);
            // A component name starting with "Component " is passed over, and the field name is
            // tried instead.
            if (!string.IsNullOrEmpty(componentName) && !componentName.StartsWith("Component "))
            {
                return $"{baseLabel} ({componentName})";
            }
        }

        // Fall back to field name if available
        var fieldName = Hl7FieldNames.GetFieldName(segment, fieldIdx);
        // A field name that is only "SEG-n" again would repeat the base label, so it is skipped.
        if (!string.IsNullOrEmpty(fieldName) && fieldName != $"{segment}-{fieldIdx}")
        {
            return $"{baseLabel} ({fieldName})";
        }

        return baseLabel;
    }

    /// <summary>
    /// For example, with three differences and index 0 this shows "1 of 3", with Prev disabled and
    /// Next enabled. Before any navigation (index -1) it shows "0 of 3", and Next is enabled
    /// because -1 &lt; 2.
    /// </summary>
    private void UpdateNavigationState()
    {
        var hasIndices = _diffIndices.Count > 0;
        PrevDiffButton.IsEnabled = hasIndices && _currentDiffIndex > 0;
        NextDiffButton.IsEnabled = hasIndices && _currentDiffIndex < _diffIndices.Count - 1;

        if (hasIndices && _currentDiffIndex >= 0)
        {
            DiffPositionText.Text = $"{_currentDiffIndex + 1} of {_diffIndices.Count}";
        }
        else
        {
            DiffPositionText.Text = hasIndices ? $"0 of {_diffIndices.Count}" : "";
        }
    }

    /// <summary>
    /// Labels are baked into the row text when rows are built, so changing the setting needs a full
    /// comparison to relabel them.
    /// </summary>
    private async void ShowFieldNames_Changed(object sender, RoutedEventArgs e)
    {
        _showFieldNames = ShowFieldNamesCheckBox.IsChecked == true;

        // Re-run comparison to update labels
        if (LeftMessageCombo.SelectedItem != null && RightMessageCombo.SelectedItem != null)
        {
            await PerformComparisonAsync();
        }
    }

    /// <summary>
    /// The guard keeps the index at 0 or above, so the first difference is as far back as Prev can
    /// go.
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
    /// From -1 the first press goes to index 0; the guard stops at the last entry of
    /// `_diffIndices`.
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
    /// Marks the target row as the current navigation row, clearing the flag on every other row,
    /// then scrolls to it. Out-of-range indices do nothing.
    /// </summary>
    private void ScrollToDiff(int lineIndex)
    {
        if (lineIndex < 0 || lineIndex >= _diffLines.Count)
            return;

        // Set navigation highlight
        foreach (var line in _diffLines) line.IsCurrentNavigation = false;
        _diffLines[lineIndex].IsCurrentNavigation = true;

        // Try to scroll the ItemsControl items into view
        var leftContainer = LeftDiffItems.ItemContainerGenerator.ContainerFromIndex(lineIndex) as FrameworkElement;
        var rightContainer = RightDiffItems.ItemContainerGenerator.ContainerFromIndex(lineIndex) as FrameworkElement;

        if (leftContainer != null)
        {
            // Only one panel is scrolled directly; the scroll-sync handlers then move the other
            // viewer to the same offsets.
            leftContainer.BringIntoView();
        }
        else if (rightContainer != null)
        {
            rightContainer.BringIntoView();
        }
        else
        {
            // Fallback: calculate scroll position from an assumed line height
            var lineHeight = 24.0;
            var targetOffset = lineIndex * lineHeight;

            LeftScrollViewer.ScrollToVerticalOffset(targetOffset);
            RightScrollViewer.ScrollToVerticalOffset(targetOffset);
        }
    }

    /// <summary>
    /// Copies both offsets from the left viewer to the right one. The guard flag keeps the right
    /// viewer's handler from mirroring the offsets back while this call runs.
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

    /// <summary>
    /// Mirror of the left handler, copying offsets from right to left under the same guard.
    /// </summary>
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
    /// Exports the current diff rows and summary for the two selected messages; if either combo has
    /// no selection, nothing happens.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var leftItem = LeftMessageCombo.SelectedItem as CompareMessageItem;
        var rightItem = RightMessageCombo.SelectedItem as CompareMessageItem;

        if (leftItem == null || rightItem == null) return;

        var dialog = new SaveFileDialog
        {
            Title = "Export Comparison",
            Filter = "Text File (*.txt)|*.txt|HTML File (*.html)|*.html",
            DefaultExt = "txt",
            FileName = $"compare_{DateTime.Now:yyyyMMdd_HHmmss}"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                // `FilterIndex` is 1-based, so 1 is the text filter and any other choice writes
                // HTML.
                if (dialog.FilterIndex == 1)
                {
                    ExportToText(dialog.FileName, leftItem, rightItem);
                }
                else
                {
                    ExportToHtml(dialog.FileName, leftItem, rightItem);
                }
                MessageBox.Show(this, $"Comparison exported to:\n{dialog.FileName}", "Export Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Error exporting comparison: {ex.Message}", "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Writes a header and the summary, then groups consecutive non-Same rows of one type into
    /// sections. A Same row or a change of type ends the current section. For example, Modified,
    /// Modified, Same, Added gives a Modified section of two rows followed by an Added section.
    /// </summary>
    private void ExportToText(string filePath, CompareMessageItem leftItem, CompareMessageItem rightItem)
    {
        var sb = new StringBuilder();
        sb.AppendLine("HL7 Message Comparison Report");
        sb.AppendLine($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine($"LEFT:  {leftItem.TabTitle} - {leftItem.MessageInfo}");
        sb.AppendLine($"RIGHT: {rightItem.TabTitle} - {rightItem.MessageInfo}");
        sb.AppendLine();
        sb.AppendLine($"SUMMARY: {SummaryText.Text}");
        sb.AppendLine();
        sb.AppendLine(new string('=', 80));
        sb.AppendLine();

        DiffType? currentSection = null;
        var leftBuffer = new StringBuilder();
        var rightBuffer = new StringBuilder();

        foreach (var line in _diffLines)
        {
            if (line.Type != DiffType.Same)
            {
                if (currentSection.HasValue && currentSection != line.Type)
                {
                    OutputDiffSection(sb, currentSection.Value, leftBuffer.ToString(), rightBuffer.ToString());
                    leftBuffer.Clear();
                    rightBuffer.Clear();
                }
                currentSection = line.Type;
                // Empty cells are not buffered, so the blank padding of added and removed rows
                // does not appear in the report.
                if (!string.IsNullOrEmpty(line.LeftText)) leftBuffer.AppendLine(line.LeftText);
                if (!string.IsNullOrEmpty(line.RightText)) rightBuffer.AppendLine(line.RightText);
            }
            else if (currentSection.HasValue)
            {
                OutputDiffSection(sb, currentSection.Value, leftBuffer.ToString(), rightBuffer.ToString());
                leftBuffer.Clear();
                rightBuffer.Clear();
                currentSection = null;
            }
        }

        // Flushes a section that runs to the last row, where no Same row follows to end it.
        if (currentSection.HasValue)
            OutputDiffSection(sb, currentSection.Value, leftBuffer.ToString(), rightBuffer.ToString());

        File.WriteAllText(filePath, sb.ToString());
    }

    /// <summary>
    /// Splitting on '\n' and then trimming also removes the '\r' that `AppendLine` may leave, and
    /// empty entries are dropped. Added sections print only the right side, removed sections only
    /// the left, and modified sections print both.
    /// </summary>
    private void OutputDiffSection(StringBuilder sb, DiffType type, string leftContent, string rightContent)
    {
        sb.AppendLine(new string('-', 60));
        switch (type)
        {
            case DiffType.Modified:
                sb.AppendLine("[MODIFIED]");
                sb.AppendLine("  LEFT:");
                foreach (var l in leftContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    sb.AppendLine($"    {l.Trim()}");
                sb.AppendLine("  RIGHT:");
                foreach (var l in rightContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    sb.AppendLine($"    {l.Trim()}");
                break;
            case DiffType.Added:
                sb.AppendLine("[ADDED] (in RIGHT only)");
                foreach (var l in rightContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    sb.AppendLine($"  {l.Trim()}");
                break;
            case DiffType.Removed:
                sb.AppendLine("[REMOVED] (in LEFT only)");
                foreach (var l in leftContent.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    sb.AppendLine($"  {l.Trim()}");
                break;
        }
        sb.AppendLine();
    }

    /// <summary>
    /// Writes a self-contained page with inline styles and two panels listing the same rows, so row
    /// n lines up across the panels. All message-derived text is HTML-encoded before it is written.
    /// </summary>
    private void ExportToHtml(string filePath, CompareMessageItem leftItem, CompareMessageItem rightItem)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html><head>");
        sb.AppendLine("<meta charset=\"UTF-8\">");
        sb.AppendLine("<title>HL7 Message Comparison</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body { font-family: 'Segoe UI', Arial, sans-serif; margin: 20px; background: #1E1E1E; color: #E0E0E0; }");
        sb.AppendLine("h1 { color: #64B5F6; }");
        sb.AppendLine(".header { margin-bottom: 20px; padding: 15px; background: #2D2D2D; border-radius: 6px; }");
        sb.AppendLine(".summary { padding: 10px; background: #252525; border-radius: 4px; margin: 15px 0; }");
        sb.AppendLine(".compare-container { display: flex; gap: 10px; }");
        sb.AppendLine(".panel { flex: 1; background: #2D2D2D; border-radius: 6px; overflow: hidden; }");
        sb.AppendLine(".panel-header { padding: 10px 15px; background: #252525; font-weight: bold; }");
        sb.AppendLine(".panel-content { padding: 10px; font-family: Consolas, monospace; font-size: 12px; white-space: pre-wrap; word-break: break-all; }");
        sb.AppendLine(".line { padding: 2px 4px; margin: 1px 0; border-radius: 2px; }");
        sb.AppendLine(".modified { background: #4A3D00; }");
        sb.AppendLine(".added { background: #1B3D1B; }");
        sb.AppendLine(".removed { background: #3D1B1B; }");
        sb.AppendLine(".indicator { margin: 0 5px; }");
        sb.AppendLine(".indicator-modified { color: #FFC107; }");
        sb.AppendLine(".indicator-added { color: #4CAF50; }");
        sb.AppendLine(".indicator-removed { color: #F44336; }");
        sb.AppendLine("</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine("<h1>HL7 Message Comparison Report</h1>");
        sb.AppendLine("<div class=\"header\">");
        sb.AppendLine($"<p><strong>Generated:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");
        sb.AppendLine($"<p><strong>LEFT:</strong> {System.Net.WebUtility.HtmlEncode(leftItem.TabTitle)} - {System.Net.WebUtility.HtmlEncode(leftItem.MessageInfo)}</p>");
        sb.AppendLine($"<p><strong>RIGHT:</strong> {System.Net.WebUtility.HtmlEncode(rightItem.TabTitle)} - {System.Net.WebUtility.HtmlEncode(rightItem.MessageInfo)}</p>");
        sb.AppendLine("</div>");
        sb.AppendLine($"<div class=\"summary\"><strong>Summary:</strong> {System.Net.WebUtility.HtmlEncode(SummaryText.Text)}</div>");

        sb.AppendLine("<div class=\"compare-container\">");
        sb.AppendLine("<div class=\"panel\">");
        sb.AppendLine($"<div class=\"panel-header\">{System.Net.WebUtility.HtmlEncode(leftItem.TabTitle)}</div>");
        sb.AppendLine("<div class=\"panel-content\">");
        foreach (var line in _diffLines)
        {
            // The left panel colours modified and removed rows; added rows stay plain here,
            // because their left cell is blank padding.
            var cssClass = line.Type == DiffType.Modified ? "modified" : (line.Type == DiffType.Removed ? "removed" : "");
            var indicatorClass = line.Type == DiffType.Modified ? "indicator-modified" : (line.Type == DiffType.Removed ? "indicator-removed" : "");
            var indicator = line.ShowLeftIndicator ? $"<span class=\"indicator {indicatorClass}\">{System.Net.WebUtility.HtmlEncode(line.LeftIndicator)}</span>" : "";
            sb.AppendLine($"<div class=\"line {cssClass}\">{System.Net.WebUtility.HtmlEncode(line.LeftText)}{indicator}</div>");
        }
        sb.AppendLine("</div></div>");

        sb.AppendLine("<div class=\"panel\">");
        sb.AppendLine($"<div class=\"panel-header\">{System.Net.WebUtility.HtmlEncode(rightItem.TabTitle)}</div>");
        sb.AppendLine("<div class=\"panel-content\">");
        foreach (var line in _diffLines)
        {
            // The right panel colours modified and added rows; the indicator comes before the text
            // here, whereas on the left it follows the text.
            var cssClass = line.Type == DiffType.Modified ? "modified" : (line.Type == DiffType.Added ? "added" : "");
            var indicatorClass = line.Type == DiffType.Modified ? "indicator-modified" : (line.Type == DiffType.Added ? "indicator-added" : "");
            var indicator = line.ShowRightIndicator ? $"<span class=\"indicator {indicatorClass}\">{System.Net.WebUtility.HtmlEncode(line.RightIndicator)}</span>" : "";
            sb.AppendLine($"<div class=\"line {cssClass}\">{indicator}{System.Net.WebUtility.HtmlEncode(line.RightText)}</div>");
        }
        sb.AppendLine("</div></div>");
        sb.AppendLine("</div>");

        sb.AppendLine("</body></html>");

        File.WriteAllText(filePath, sb.ToString());
    }

    /// <summary>
    /// Closes the window with no further cleanup here.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
