/*
 * Backs the Document View control, which shows one HL7 message as raw text beside a parsed tree
 * and a flat table and keeps the three in step. A selection in the tree or table becomes a segment
 * name, segment repetition, field, component and field repetition. FindFieldPosition finds that
 * location in the raw text, and the dispatcher then selects and scrolls it. Clicking a segment
 * name in the raw text works the other way and selects that segment in whichever parsed view is
 * active. Context menu handlers take the clicked row or node from the menu item's Tag, fill edit,
 * filter or search state on ViewModel, and pass the work to history queries and overlays.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace WelviRo;

// =============================================================================
// DocumentView.xaml.cs — DocumentView user control
//
// Parsed Document View (tree and table), Edit from Grid modal, filter by value,
// field search, and linked selection between raw message, tree and table.
// =============================================================================

public partial class DocumentView : System.Windows.Controls.UserControl
{
    #region ParseFieldPath

    /// <summary>
    /// Parses a field path like "PID-5.1", "MSH-9", "OBX-5.2.3" into its parts.
    /// Returns (segment, fieldIndex, componentIndex, repetitionIndex).
    /// </summary>
    private static (string segment, int fieldIndex, int componentIndex, int repetitionIndex) ParseFieldPath(
        string? fieldPath)
    {
        // A null or empty path gives an empty segment and zeros, where zero means "not given" for
        // every index.
        if (string.IsNullOrEmpty(fieldPath))
        {
            return (string.Empty, 0, 0, 0);
        }

        // Strip parenthesized tooltip text: "PID-3 (PATIENT_IDENTIFIER_LIST)" -> "PID-3"
        string path = Regex.Replace(fieldPath, RegexPatterns.ParenthesizedTooltip, string.Empty);
        // Once the tooltip text is removed, a path with no dash is treated as a bare segment name,
        // so "PID" gives ("PID", 0, 0, 0).
        int dashPos = path.IndexOf('-');
        if (dashPos < 0)
        {
            return (path, 0, 0, 0);
        }

        string segment = path[..dashPos];
        string remainder = path[(dashPos + 1)..];
        // Dots split the rest into up to three numbers. "OBX-5.2.3" gives field 5, component 2 and
        // repetition 3, and any part past the third is ignored.
        string[] parts = remainder.Split('.');

        // TryParse leaves zero for text that is not a number, so "PID-X.1" gives field 0 and
        // component 1 rather than throwing.
        _ = int.TryParse(parts[0], out int fieldIndex);
        int componentIndex = 0;
        int repetitionIndex = 0;

        if (parts.Length > 1)
        {
            _ = int.TryParse(parts[1], out componentIndex);
        }

        if (parts.Length > 2)
        {
            _ = int.TryParse(parts[2], out repetitionIndex);
        }

        return (segment, fieldIndex, componentIndex, repetitionIndex);
    }

    #endregion

    #region CountForEditAsync

    /// <summary>
    /// Counts the messages an edit applied to all messages would touch, as the edit handlers do.
    /// </summary>
    private async Task<long?> CountForEditAsync(DocumentViewModel vm)
    {
        return await vm.Repository.CountMatchesAsync("", null, CancellationToken.None);
    }

    // ---------------------------------------------------------------------
    // Context menu — value cell
    //   Copy Value              : puts the cell's plain-text value on
    //                             the clipboard
    //   Edit field in this row  : opens the Edit from Grid modal scoped to
    //                             this specific row
    //   Search field...         : opens the Field Search dialog
    // ---------------------------------------------------------------------

    #endregion

    #region EditFieldFromTable_Click

    private async void EditFieldFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow tableRow) return;
        if (ViewModel == null) return;
        
        var (segment, fieldIndex, componentIndex, _) = ParseFieldPath(tableRow.Field);
        if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Select a specific field (e.g., PID-3) to edit.", "Edit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var label = componentIndex > 0
            ? $"{segment}-{fieldIndex}.{componentIndex}"
            : $"{segment}-{fieldIndex}";
        var currentValue = tableRow.Value ?? "";

        var messageCount = await ViewModel.Repository.CountMatchesAsync("", null, CancellationToken.None);
        var dialog = new EditFieldWindow(label, currentValue, messageCount)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true) return;

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        if (dialog.ApplyToAllMessages)
        {
            ViewModel.StatusText = $"Updating {label} in all messages...";
            await ViewModel.UpdateFieldInAllMessagesAsync(segment, fieldIndex, componentIndex, dialog.NewValue);
        }
        else
        {
            ViewModel.StatusText = $"Updating {label}...";
            await ViewModel.UpdateFieldInSelectedMessageAsync(segment, fieldIndex, componentIndex, dialog.NewValue);
        }
        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    #endregion

    #region SearchFieldFromTable_Click

    private async void SearchFieldFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow tableRow) return;
        if (ViewModel == null) return;
        
        var (segment, fieldIndex, componentIndex, subComponentIndex) = ParseFieldPath(tableRow.Field);
        if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Select a specific field (e.g., PID-3) to search.", "Search", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var label = subComponentIndex > 0
            ? $"{segment}-{fieldIndex}.{componentIndex}.{subComponentIndex}"
            : componentIndex > 0
                ? $"{segment}-{fieldIndex}.{componentIndex}"
                : $"{segment}-{fieldIndex}";

        var dialog = new SearchFieldWindow(label) { Owner = System.Windows.Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SearchValue)) return;

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        ViewModel.StatusText = $"Filtering on {label} = \"{dialog.SearchValue}\"...";
        await ViewModel.ApplyFieldFilterAsync(segment, fieldIndex, componentIndex, dialog.SearchValue, subComponentIndex);
        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    #endregion

    #region FilterOnValueFromTable_Click

    private async void FilterOnValueFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow tableRow) return;
        if (ViewModel == null) return;
        
        var (segment, fieldIndex, componentIndex, subComponentIndex) = ParseFieldPath(tableRow.Field);
        if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Select a specific field (e.g., PID-3) to filter.", "Filter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var label = subComponentIndex > 0
            ? $"{segment}-{fieldIndex}.{componentIndex}.{subComponentIndex}"
            : componentIndex > 0
                ? $"{segment}-{fieldIndex}.{componentIndex}"
                : $"{segment}-{fieldIndex}";
        var value = tableRow.Value ?? "";

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        ViewModel.StatusText = $"Filtering on {label} = \"{value}\"...";
        await ViewModel.ApplyFieldFilterAsync(segment, fieldIndex, componentIndex, value, subComponentIndex);
        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    #endregion

    #region ShowUniqueValuesFromTable_Click

    private async void ShowUniqueValuesFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow tableRow) return;
        if (ViewModel == null) return;
        
        var (segment, fieldIndex, componentIndex, subComponentIndex) = ParseFieldPath(tableRow.Field);
        if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Select a specific field (e.g., PID-3) to show unique values.", "Unique Values", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var label = subComponentIndex > 0
            ? $"{segment}-{fieldIndex}.{componentIndex}.{subComponentIndex}"
            : componentIndex > 0
                ? $"{segment}-{fieldIndex}.{componentIndex}"
                : $"{segment}-{fieldIndex}";

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        ViewModel.StatusText = $"Computing unique values for {label}...";

        var uniqueValues = await ViewModel.GetUniqueValuesAsync(segment, fieldIndex, componentIndex, subComponentIndex);

        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;

        var viewModel = new UniqueValuesViewModel(uniqueValues, segment, fieldIndex, componentIndex, subComponentIndex);
        // As in the tree version, the callbacks read ViewModel when invoked.
        var window = new UniqueValuesWindow(viewModel, async (uv) =>
        {
            await ViewModel.ApplyFieldFilterAsync(segment, fieldIndex, componentIndex, uv.Value, subComponentIndex);
        }, async (excludedValues) =>
        {
            await ViewModel.ApplyExcludeFieldFiltersAsync(segment, fieldIndex, componentIndex, excludedValues, subComponentIndex);
        })
        {
            Owner = System.Windows.Window.GetWindow(this),
            Title = $"Unique Values: {viewModel.FieldLabel}"
        };
        window.ShowDialog();
    }

    /// <summary>Copies the table row's full Value to the clipboard.</summary>
    private void CopyValueFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow row) return;
        // An empty value returns before the clipboard is touched, so the status text does not
        // change either.
        if (string.IsNullOrEmpty(row.Value)) return;

        // Clipboard.SetText can throw while another process holds the clipboard. The error appears
        // as a warning owned by this window, and the status line is not updated.
        try
        {
            System.Windows.Clipboard.SetText(row.Value);
            if (ViewModel != null)
                ViewModel.StatusText = StringResources.Status_DV_ValueCopied;
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                StringResources.Message_DV_ErrorCopyingValue + exception.Message,
                StringResources.Title_DV_ErrorCopyingToClipboard,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    #endregion

    #region EditField_Click

    private async void EditField_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        if (ViewModel == null) return;
        
        if (node.FieldIndex <= 0 || string.IsNullOrWhiteSpace(node.Segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Right-click a specific field (e.g., PID-3) to edit.", "Edit", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var label = node.ComponentIndex > 0
            ? $"{node.Segment}-{node.FieldIndex}.{node.ComponentIndex}"
            : $"{node.Segment}-{node.FieldIndex}";
        var currentValue = node.Value ?? "";
        
        // Get message count for the dialog
        var messageCount = await ViewModel.Repository.CountMatchesAsync("", null, CancellationToken.None);

        var dialog = new EditFieldWindow(label, currentValue, messageCount)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        
        if (dialog.ShowDialog() != true) return;

        // Capture field info BEFORE updates so tree selection works afterward
        var segment = node.Segment;
        int fieldIndex = node.FieldIndex;
        int componentIndex = node.ComponentIndex;
        int segmentRepetition = FindSegmentRepetition(node);

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        
        if (dialog.ApplyToAllMessages)
        {
            ViewModel.StatusText = $"Updating {label} in all messages...";
            await ViewModel.UpdateFieldInAllMessagesAsync(
                segment,
                fieldIndex,
                componentIndex,
                dialog.NewValue);
        }
        else
        {
            ViewModel.StatusText = $"Updating {label}...";
            await ViewModel.UpdateFieldInSelectedMessageAsync(
                segment,
                fieldIndex,
                componentIndex,
                dialog.NewValue,
                node.RepetitionIndex,
                segmentRepetition);
        }
        
        // Re-select just this one item in tree view (after edit, so tree gets fresh data)
        if (ViewModel.IsTreeViewMode)
        {
            // The lookup goes by segment, repetition and field numbers captured earlier, so it
            // does not depend on the old node object.
            ExpandAndSelectTreeViewItem(segment, segmentRepetition, fieldIndex, componentIndex, focusTreeView: false);
        }
        
        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Returns the one-based repetition of the given node's segment among the
    /// top-level segments of the message, or 1 if it is not found.
    /// </summary>
    private int FindSegmentRepetition(ParsedNode fieldOrComponentNode)
    {
        // Without a ViewModel the first repetition is assumed.
        if (ViewModel == null) return 1;
        string segName = fieldOrComponentNode.Segment;

        // Counts top-level segment nodes with the same name, ignoring case, until one holds the
        // node as a direct child (a field) or a grandchild (a component). A component under the
        // third PID node returns 3.
        int repetition = 0;
        foreach (var child in ViewModel.ParsedRoot.Children)
        {
            if (child.Segment.Equals(segName, StringComparison.OrdinalIgnoreCase))
            {
                repetition++;
                if (child.Children.Contains(fieldOrComponentNode))
                {
                    return repetition;
                }
                // Handle component nodes: they sit one level below the field nodes.
                foreach (var sub in child.Children)
                {
                    if (sub.Children.Contains(fieldOrComponentNode))
                    {
                        return repetition;
                    }
                }
            }
        }

        // A node deeper than two levels, or one missing from the tree, also gives 1, the same
        // value as the first repetition.
        return 1;
    }

    #endregion

    #region SearchField_Click

    private async void SearchField_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        if (ViewModel == null) return;
        
        if (node.FieldIndex <= 0 || string.IsNullOrWhiteSpace(node.Segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Right-click a specific field (e.g., PID-3) to search.", "Search", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var label = node.ComponentIndex > 0
            ? $"{node.Segment}-{node.FieldIndex}.{node.ComponentIndex}"
            : $"{node.Segment}-{node.FieldIndex}";
        
        var dialog = new SearchFieldWindow(label)
        {
            Owner = System.Windows.Window.GetWindow(this)
        };
        
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.SearchValue)) return;

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        ViewModel.StatusText = $"Filtering on {label} = \"{dialog.SearchValue}\"...";
        
        await ViewModel.ApplyFieldFilterAsync(
            node.Segment,
            node.FieldIndex,
            node.ComponentIndex,
            dialog.SearchValue);
        
        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    #endregion

    #region FilterOnValue_Click

    private async void FilterOnValue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        if (ViewModel == null) return;
        
        if (node.FieldIndex <= 0 || string.IsNullOrWhiteSpace(node.Segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Right-click a specific field (e.g., PID-3) to filter.", "Filter", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var label = node.ComponentIndex > 0
            ? $"{node.Segment}-{node.FieldIndex}.{node.ComponentIndex}"
            : $"{node.Segment}-{node.FieldIndex}";
        var value = node.Value ?? "";

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        ViewModel.StatusText = $"Filtering on {label} = \"{value}\"...";
        
        await ViewModel.ApplyFieldFilterAsync(
            node.Segment,
            node.FieldIndex,
            node.ComponentIndex,
            value);
        
        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;
    }

    #endregion

    #region ShowWhereExists_Click

    /// <summary>
    /// Tree mirror of ShowWhereExistsFromTable_Click (Referenced by).
    /// </summary>
    private async void ShowWhereExists_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        if (ViewModel == null) return;

        // Shows the messages in which the node's field exists.
        await ViewModel.ApplyExistsFieldFilterAsync(node.Segment, node.FieldIndex, node.ComponentIndex, node.SubComponentIndex);
    }

    #endregion

    #region ShowWhereExistsFromTable_Click

    /// <summary>
    /// Show Where Exists (Referenced by) for the clicked table row's field.
    /// </summary>
    private async void ShowWhereExistsFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow row) return;
        if (ViewModel == null) return;

        // The row's field path gives segment, field, component and subcomponent.
        var (segment, fieldIndex, componentIndex, subComponentIndex) = ParseFieldPath(row.Field);
        if (fieldIndex <= 0) return;
        await ViewModel.ApplyExistsFieldFilterAsync(segment, fieldIndex, componentIndex, subComponentIndex);
    }

    #endregion

    #region ShowUniqueValues_Click

    private async void ShowUniqueValues_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        if (ViewModel == null) return;
        
        // Validate field path
        if (node.FieldIndex <= 0 || string.IsNullOrWhiteSpace(node.Segment))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "Right-click a specific field (e.g., PID-3) to show unique values.", "Unique Values", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var sub = node.SubComponentIndex;
        var label = sub > 0
            ? $"{node.Segment}-{node.FieldIndex}.{node.ComponentIndex}.{sub}"
            : node.ComponentIndex > 0
                ? $"{node.Segment}-{node.FieldIndex}.{node.ComponentIndex}"
                : $"{node.Segment}-{node.FieldIndex}";

        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        ViewModel.StatusText = $"Computing unique values for {label}...";

        var uniqueValues = await ViewModel.GetUniqueValuesAsync(
            node.Segment,
            node.FieldIndex,
            node.ComponentIndex,
            sub);

        // The wait cursor is lifted before the dialog opens, because ShowDialog blocks until the
        // dialog closes.
        ViewModel.StatusText = "Ready.";
        System.Windows.Input.Mouse.OverrideCursor = null;

        var viewModel = new UniqueValuesViewModel(uniqueValues, node.Segment, node.FieldIndex, node.ComponentIndex, sub);
        // The callbacks read the ViewModel property when they run, not when the window is built,
        // and they can run while the modal window is still open.
        var window = new UniqueValuesWindow(viewModel, async (uv) =>
        {
            await ViewModel.ApplyFieldFilterAsync(
                node.Segment,
                node.FieldIndex,
                node.ComponentIndex,
                uv.Value,
                sub);
        }, async (excludedValues) =>
        {
            await ViewModel.ApplyExcludeFieldFiltersAsync(
                node.Segment,
                node.FieldIndex,
                node.ComponentIndex,
                excludedValues,
                sub);
        })
        {
            Owner = System.Windows.Window.GetWindow(this),
            Title = $"Unique Values: {viewModel.FieldLabel}"
        };
        
        window.ShowDialog();
    }

    #endregion

    #region FindAncestor

    /// <summary>
    /// Walks up the visual tree from the given element until it finds a parent of type T.
    /// </summary>
    private static T? FindAncestor<T>(System.Windows.DependencyObject current) where T : System.Windows.DependencyObject
    {
        // The starting element counts as a match. Null is returned when no ancestor of type T
        // exists.
        while (current != null && current is not T)
        {
            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }
        return current as T;
    }

    /// <summary>
    /// Checks if the given element is, or lies inside, a scrollbar.
    /// Prevents field tooltips from displaying while the user is on a scrollbar.
    /// </summary>
    private static bool IsMouseOverScrollBar(System.Windows.DependencyObject element)
    {
        // The starting element counts too. A null element, or reaching the top of the visual tree,
        // gives false.
        while (element != null)
        {
            if (element is System.Windows.Controls.Primitives.ScrollBar)
            {
                return true;
            }
            element = System.Windows.Media.VisualTreeHelper.GetParent(element);
        }
        return false;
    }

    #endregion

    #region TruncateForMenu

    /// <summary>
    /// Truncates long values for menu display (max ~30 chars).
    /// </summary>
    private static string? TruncateForMenu(string? value, int maxLength = 30)
    {
        // Null and empty values come back unchanged.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        if (value.Length <= maxLength)
        {
            return value;
        }

        // Three characters are reserved for the ellipsis so the result is exactly maxLength long.
        // A 40-character value with the default limit keeps its first 27 characters plus "...".
        return value[..(maxLength - 3)] + "...";
    }

    #endregion

    /// <summary>
    /// When a node is selected in the parsed tree, find and highlight that field/component
    /// in the raw message TextBox. The segment repetition is found by counting the
    /// segments with the same name up to the one that contains the node.
    /// </summary>
    private void ParsedTree_SelectedItemChanged(
        object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The suppress flag lets code that selects tree items itself keep this handler from moving
        // the raw selection.
        if (_suppressTreeHighlight) return;
        if (e.NewValue is not ParsedNode node) return;
        // Nodes without a segment name, or with no ViewModel present, are skipped.
        if (string.IsNullOrWhiteSpace(node.Segment)) return;
        if (ViewModel == null) return;

        // Only field and component nodes carry a field index.
        if (node.FieldIndex <= 0) return;

        // An empty raw box has nothing to highlight.
        if (string.IsNullOrEmpty(RawMessageBox.Text)) return;

        // Find the correct segment repetition by counting how many segments
        // with the same name appear before this node in the tree.
        int targetRepetition = 1;
        // instanceNum counts same-name segment nodes, ignoring case, and the node is looked for by
        // reference as a direct child or grandchild of each. If it is never found,
        // targetRepetition stays 1.
        int instanceNum = 0;
        foreach (var root in ViewModel.ParsedRoot.Children)
        {
            if (root.Segment.Equals(node.Segment, StringComparison.OrdinalIgnoreCase))
            {
                instanceNum++;
                bool containsNode = false;
                foreach (var child in root.Children)
                {
                    if (ReferenceEquals(child, node))
                    {
                        containsNode = true;
                        break;
                    }
                    foreach (var sub in child.Children)
                    {
                        if (ReferenceEquals(sub, node))
                        {
                            containsNode = true;
                            break;
                        }
                    }
                    if (containsNode) break;
                }

                if (containsNode)
                {
                    targetRepetition = instanceNum;
                    break;
                }
            }
        }

        // The node's own component and repetition indexes narrow the highlight. Zero for either
        // leaves the whole field or all repetitions selected.
        HighlightFieldInRawMessage(node.Segment, targetRepetition,
                         node.FieldIndex, node.ComponentIndex, node.RepetitionIndex);
    }

    /// <summary>
    /// Handles ScrollChanged events for the Document View table grid. Stretches the
    /// Value column to fill the viewport, but never below a width the user dragged it to.
    /// </summary>
    private void ParsedTable_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // Only width changes matter here. Pure vertical scrolling leaves both changes at zero and
        // returns at this point.
        if (e.ExtentWidthChange == 0 && e.ViewportWidthChange == 0)
            return;
            
        // Only react to the grid's own ScrollViewer.
        if (e.OriginalSource is not System.Windows.Controls.ScrollViewer scrollViewer ||
            !ReferenceEquals(scrollViewer.TemplatedParent, ParsedTable))
            return;

        // _parsedTableValueLastSetWidth holds the width this handler last assigned, and is NaN before
        // the first assignment.
        var targetColumn = ParsedTableValueColumn;
        if (!double.IsNaN(_parsedTableValueLastSetWidth))
        {
            // A column that is no longer an absolute width, or that differs from the last set
            // width by half a pixel or more, was resized by the user. Its current width becomes
            // the floor for later stretching.
            if (!targetColumn.Width.IsAbsolute ||
                Math.Abs(targetColumn.Width.Value - _parsedTableValueLastSetWidth) >= 0.5)
            {
                // The width differs from the one last set here, so the user resized it.
                _parsedTableValueUserWidth = targetColumn.ActualWidth;
            }
        }

        // Sums the ActualWidth of the visible columns other than Value.
        double otherWidthTotal = 0;
        foreach (var col in ParsedTable.Columns)
        {
            if (ReferenceEquals(col, targetColumn)) continue;
            if (col.Visibility != System.Windows.Visibility.Visible) continue;
            otherWidthTotal += col.ActualWidth;
        }

        // Example: a viewport of 900 and other columns of 560 give 340. With MinWidth 100 and a
        // user width of 420, the column is set to 420, so it never shrinks below what the user
        // dragged it to.
        var valueWidth = Math.Floor(scrollViewer.ViewportWidth - otherWidthTotal);

        // A non-finite result ends the handler without changing the column.
        if (!double.IsFinite(valueWidth)) return;

        var newValueWidth = Math.Max(Math.Max(targetColumn.MinWidth, valueWidth), _parsedTableValueUserWidth);
        
        // The width is reassigned only for a change of one pixel or more, so tiny differences do
        // not keep resetting it.
        if (!targetColumn.Width.IsAbsolute ||
            Math.Abs(targetColumn.Width.Value - newValueWidth) >= 1.0)
        {
            targetColumn.Width = new System.Windows.Controls.DataGridLength(newValueWidth);
        }
        // Recorded on every pass so the next call can tell the user's resizes apart from its own.
        _parsedTableValueLastSetWidth = targetColumn.Width.Value;
    }


    /// <summary>
    /// When a row is selected in the parsed table, find and highlight that
    /// field/component in the raw message TextBox.
    /// The Field cell text (e.g. "PID-5.1 (PATIENT_NAME)") gives the segment,
    /// field and component; the segment repetition is read from the same text.
    /// </summary>
    private void ParsedTable_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Suppressed while code selects table rows itself. Only the first added item is used.
        if (_suppressTableHighlight) return;
        if (e.AddedItems.Count == 0) return;
        if (e.AddedItems[0] is not Hl7TableRow row) return;
        if (ViewModel == null) return;

        string fieldCellText = row.Field;
        if (string.IsNullOrEmpty(fieldCellText)) return;

        string fieldSegment;
        int fieldIndex = 0;
        int componentIndex = 0;
        int targetRepetition = 1;

        // A Field cell without a dash has no field number and is ignored.
        if (!fieldCellText.Contains('-')) return;

        // The segment repetition comes from ExtractRepetitionFromHeader on the full cell text,
        // before the name part is removed.
        targetRepetition = ExtractRepetitionFromHeader(fieldCellText);

        // Strip a trailing " (NAME)" part.
        string fieldPath = fieldCellText;
        // The trailing name is cut at the last space only when an opening parenthesis follows it,
        // so "PID-5.1 (PATIENT_NAME)" becomes "PID-5.1".
        int lastSpace = fieldCellText.LastIndexOf(' ');
        if (lastSpace > 0 && fieldCellText.IndexOf('(', lastSpace) > 0)
        {
            fieldPath = fieldCellText[..lastSpace];
        }

        int dashPos = fieldPath.IndexOf('-');
        fieldSegment = fieldPath[..dashPos];
        string remainder = fieldPath[(dashPos + 1)..];
        // Only the first dot separates field from component. "PID-5.1" gives field 5 and component
        // 1, while "OBX-5.2.3" gives field 5 and component 0 because "2.3" does not parse.
        if (remainder.Contains('.'))
        {
            int dotPos = remainder.IndexOf('.');
            _ = int.TryParse(remainder[..dotPos], out fieldIndex);
            _ = int.TryParse(remainder[(dotPos + 1)..], out componentIndex);
        }
        else
        {
            _ = int.TryParse(remainder, out fieldIndex);
        }

        // A field number that is missing or not positive means there is nothing to locate.
        if (fieldIndex <= 0) return;

        // The field repetition comes from the row's FieldRepetitionIndex, not from the cell text.
        HighlightFieldInRawMessage(fieldSegment, targetRepetition, fieldIndex, componentIndex, row.FieldRepetitionIndex);
    }

    /// <summary>
    /// Finds the given field in the raw message and selects it.
    /// </summary>
    private void HighlightFieldInRawMessage(
        string segment,
        int targetRepetition,
        int fieldIndex,
        int componentIndex,
        int repetitionIndex)
    {
        // A start of -1 means the field was not found, and the current selection is left as it
        // was.
        var (start, length) = FindFieldPositionInRawMessage(
            segment, targetRepetition, fieldIndex, componentIndex, repetitionIndex);
        if (start >= 0)
        {
            SelectAndScrollRawMessage(start, length);
        }
    }

    /// <summary>
    /// Finds the character offset and length of a field value in the raw message text.
    /// </summary>
    /// <returns>The start index and length of the field value location, or (-1, 0) if not found.</returns>
    private (int start, int length) FindFieldPositionInRawMessage(
        string segment, 
        int targetRepetition, 
        int fieldIndex, 
        int componentIndex, 
        int repetitionIndex,
        string? overrideText = null) =>
        FindFieldPosition(overrideText ?? RawMessageBox.Text, segment, targetRepetition,
            fieldIndex, componentIndex, repetitionIndex);

    /// <summary>
    /// Static counterpart of FindFieldPositionInRawMessage, taking explicit
    /// message text so it can be unit-tested headlessly. Lines are split on
    /// Environment.NewLine; the requested segment repetition, field, field
    /// repetition and component are located with the message's own encoding
    /// characters.
    /// </summary>
    internal static (int start, int length) FindFieldPosition(
        string? text,
        string segment,
        int targetRepetition,
        int fieldIndex,
        int componentIndex,
        int repetitionIndex)
    {
        // Offsets assume lines joined by Environment.NewLine. Text that uses other line breaks is
        // treated as one line.
        if (string.IsNullOrEmpty(text)) return (-1, 0);
        string[] lines = text.Split([Environment.NewLine], StringSplitOptions.None);
        // Separators are read from the message's own lines, so non-default encoding characters are
        // respected.
        Hl7EncodingCharacters enc = Hl7EncodingCharacters.FromLines(lines);

        // charPosition is the offset of the current line's first character. Each skipped line adds
        // its length plus the newline length.
        int charPosition = 0;
        int segmentInstance = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            string line = lines[i];
            // A line matches when it starts with the segment name followed by the field separator,
            // ignoring case. MSH lines match on the name alone.
            if (!line.StartsWith(segment + enc.FieldSeparator, StringComparison.OrdinalIgnoreCase) &&
                !(segment.Equals(StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase) && line.StartsWith(StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase)))
            {
                charPosition += line.Length + Environment.NewLine.Length;
                continue;
            }

            // segmentInstance counts matching lines, so targetRepetition 2 picks the second one.
            segmentInstance++;

            if (segmentInstance != targetRepetition)
            {
                charPosition += line.Length + Environment.NewLine.Length;
                continue;
            }

            // Marks MSH lines for the two special cases and the shifted numbering below.
            bool isMsh = segment.Equals(StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase);
            // MSH-1 is the field separator character itself.
            if (isMsh && fieldIndex == 1)
                return (charPosition + 3, 1);

            // In MSH the separator counts as field 1, so the field numbers shift by one.
            int segFieldIndex = isMsh ? fieldIndex - 1 : fieldIndex;

            // Navigate to the target field with a single forward scan over the separators.
            int fieldCount = 0;
            // Example: in "PID|1||12345^^^MRN~67890^^^SSN||DOE^JOHN", field 3 starts after the
            // third separator at 7 and ends at the fourth separator at 30. fieldEnd stays at the
            // line end when the field is the last one.
            int fieldStart = 0;
            int fieldEnd = line.Length;
            int scanPos = 0;

            // The scan stops once the separator after the field is found or the separators run
            // out.
            while (scanPos < line.Length && fieldCount <= segFieldIndex + 1)
            {
                int pos = line.IndexOf(enc.FieldSeparator, scanPos);
                if (pos < 0) break;
                fieldCount++;

                if (fieldCount == segFieldIndex)
                {
                    fieldStart = pos + 1;
                }
                else if (fieldCount == segFieldIndex + 1)
                {
                    fieldEnd = pos;
                    break;
                }
                scanPos = pos + 1;
            }

            // With too few separators, (-1, 0) is returned at once, and later lines with the same
            // segment name are not tried.
            if (fieldCount < segFieldIndex) return (-1, 0); // field not found in this segment

            // MSH example: in "MSH|^~\&|APP", field 2 maps to segment field 1, spanning offsets 4
            // to 8. "^~\&" is returned whole because those characters are the separators
            // themselves.
            int targetStart = fieldStart;
            int targetEnd = fieldEnd;
            // MSH-2 (encoding characters) is returned whole.
            if (isMsh && fieldIndex == 2)
                return (charPosition + fieldStart, fieldEnd - fieldStart);

            // Repetitions are one-based, and 0 keeps the whole field. In the PID example,
            // repetition 2 finds the '~' at 18, and the tail check below sets the range to 19..30,
            // "67890^^^SSN".
            if (repetitionIndex > 0)
            {
                int repCount = 0;
                // lastRepStart starts one before the field so that the first repetition begins at
                // fieldStart.
                int lastRepStart = fieldStart - 1;

                // Narrow to the requested repetition within the field.
                for (int k = fieldStart; k < fieldEnd; k++)
                {
                    if (line[k] == enc.RepetitionSeparator)
                    {
                        repCount++;
                        if (repCount == repetitionIndex)
                        {
                            targetStart = lastRepStart + 1;
                            targetEnd = k;
                            break;
                        }

                        lastRepStart = k;
                    }
                }

                // The last repetition has no trailing separator, so it runs from the last
                // separator to the field end. A repetition number beyond that leaves the whole
                // field as the range.
                if (repCount < repetitionIndex)
                {
                    repCount++;
                    if (repCount == repetitionIndex)
                    {
                        targetStart = lastRepStart + 1;
                        targetEnd = fieldEnd;
                    }
                }
            }

            // Narrow to the requested component.
            if (componentIndex > 0)
            {
                // Components are one-based within the chosen range. Component 1 of "67890^^^SSN"
                // ends at the first '^', giving offset 19 and length 5, "67890".
                int compCount = 0;
                int currentStart = targetStart;
                int compEnd = targetEnd;

                for (int k = targetStart; k < targetEnd; k++)
                {
                    if (line[k] == enc.ComponentSeparator)
                    {
                        compCount++;
                        if (compCount < componentIndex)
                        {
                            currentStart = k + 1;
                        }
                        else if (compCount == componentIndex)
                        {
                            compEnd = k;
                            break;
                        }
                    }
                }

                // Passes when at least componentIndex-1 separators were seen, and the last
                // component then runs to the range end: component 2 of "DOE^JOHN" is "JOHN". A
                // component beyond that falls through to the whole range.
                if (compCount >= componentIndex - 1)
                    return (charPosition + currentStart, compEnd - currentStart);
            }

            // The returned start is the line's offset plus the position within the line.
            return (charPosition + targetStart, targetEnd - targetStart);
        }

        // No line has this segment at the requested repetition.
        return (-1, 0);
    }

    /// <summary>
    /// Selects and scrolls to the specified character range in the raw message TextBox.
    /// The range is clamped to the text; selections longer than MaxSelectionLength
    /// only place the caret. The selection is applied later on the dispatcher.
    /// </summary>
    /// <param name="start">Character offset where the highlight begins.</param>
    /// <param name="length">Number of characters to highlight.</param>
    private void SelectAndScrollRawMessage(int start, int length)
    {
        // Clamp the range to the message text.
        int total = RawMessageBox.Text.Length;
        // A negative start moves to 0, a start past the end returns without selecting, and length
        // is cut to fit the text. With 500 characters, start 490 and length 30 select 10.
        if (start < 0) start = 0;
        if (start > total) return;
        if (length < 0) length = 0;
        if (length > total - start) length = total - start;

        int captured = start;
        // Ranges longer than MaxSelectionLength only place the caret, but scrolling still uses the
        // full range.
        int selLen = length > MaxSelectionLength ? 0 : length;
        
        // Input priority runs the selection after the current event finishes. Start and sizes are
        // captured now and checked again when it runs.
        base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() =>
        {
            // The text changed in the meantime; the range may be stale.
            if (RawMessageBox.Text.Length < total) return;
            RawMessageBox.Select(captured, selLen);
            // ScrollIntoViewWithVisualOffset gets the full end offset, even when only the caret
            // was placed.
            ScrollIntoViewWithVisualOffset(captured, captured + length);
        }));
    }


    /// <summary>
    /// Scrolls the raw message to a field after an edit, once pending work has
    /// completed, by queuing ScrollToFieldDirect on the dispatcher.
    /// </summary>
    private async Task ScrollToFieldAfterEditAsync(
        string segment,
        int segmentRepetition,
        int fieldIndex,
        int componentIndex,
        int repetitionIndex)
    {
        // Awaiting an empty thread-pool task makes the rest of the method continue later, after
        // the calling edit code has returned. The scroll is then queued at Input priority behind
        // the pending work, and it is not awaited.
        await Task.Run(() => { });
        base.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, (Action)(() => ScrollToFieldDirect(segment, segmentRepetition, fieldIndex, componentIndex, repetitionIndex)));
    }

    /// <summary>
    /// Selects the given field in the raw message and scrolls so that its line
    /// sits about a third of the way down the box, aligned to whole lines.
    /// </summary>
    private void ScrollToFieldDirect(
        string segment,
        int segmentRepetition,
        int fieldIndex,
        int componentIndex,
        int repetitionIndex)
    {
        // Locates the field in the current text. If it is not found, nothing changes.
        var (start, length) = FindFieldPositionInRawMessage(
            segment, segmentRepetition, fieldIndex, componentIndex, repetitionIndex);
        if (start < 0) return;
        // Forces layout so that line metrics and scroll extent match the current text before
        // scrolling.
        RawMessageBox.UpdateLayout();
        int total = RawMessageBox.Text.Length;
        int clampedStart = Math.Max(0, Math.Min(start, total));
        int clampedLength = Math.Max(0, Math.Min(length, total - clampedStart));
        // Same clamp and caret-only rule as SelectAndScrollRawMessage, but applied at once instead
        // of queued.
        if (clampedLength > MaxSelectionLength) clampedLength = 0;
        RawMessageBox.Select(clampedStart, clampedLength);

        double lineH = GetRawMessageLineHeight();
        if (lineH > 0)
        {
            string text = RawMessageBox.Text;
            // The line index is the number of '\n' characters before the start.
            int lineIndex = 0;
            for (int i = 0; i < clampedStart && i < text.Length; i++)
            {
                if (text[i] == '\n') lineIndex++;
            }

            double lineTop = lineIndex * lineH;
            double vp = RawMessageBox.ActualHeight;
            double targetOffset = Math.Max(0, lineTop - vp / 3);
            targetOffset = Math.Round(targetOffset / lineH) * lineH;

            RawMessageBox.ScrollToVerticalOffset(targetOffset);
        }
    }


    /// <summary>
    /// Handles MouseLeftButtonUp on the raw message TextBox: when the caret is on the
    /// segment name at the start of a line, navigates to that segment repetition
    /// in the parsed views.
    /// </summary>
    private void RawMessageBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel == null) return;

        string text = RawMessageBox.Text;
        if (string.IsNullOrEmpty(text)) return;

        // By the time MouseLeftButtonUp runs, the click has already moved the caret, so it marks
        // the clicked character.
        int caretIndex = RawMessageBox.CaretIndex;
        string[] lines = text.Split([Environment.NewLine], StringSplitOptions.None);
        Hl7EncodingCharacters enc = Hl7EncodingCharacters.FromLines(lines);

        // Find which line the caret is on
        int charPos = 0;
        string? line = null;
        int lineOffset = 0;
        int lineIndex = 0;
        // Each line covers its start through its end inclusive, so a caret just after a line's
        // last character belongs to that line. The last line takes any caret left over.
        for (int i = 0; i < lines.Length; i++)
        {
            int lineEnd = charPos + lines[i].Length;

            if (caretIndex <= lineEnd || i == lines.Length - 1)
            {
                lineIndex = i;
                line = lines[i];
                lineOffset = caretIndex - charPos;
                break;
            }

            charPos += lines[i].Length + Environment.NewLine.Length;
        }

        // Lines shorter than three characters cannot hold a segment name.
        if (line == null || line.Length < 3) return;
        // Only navigate when the line starts with a 3-char segment name followed by
        // its field separator and the caret sits within that segment name.
        if (line.IndexOf(enc.FieldSeparator) < 3) return;
        // Offsets 0 to 3 are on the name or just after it. Anything further right ends the
        // handler: on "OBX|1", caret 2 navigates and caret 5 does not.
        if (lineOffset > 3) return;

        // The name is uppercased, and the repetition counts earlier lines whose first three
        // characters match it, ignoring case. A click on the third "OBX" line gives 3.
        string segName = line[..3].ToUpperInvariant();
        int targetRep = 1;
        for (int i = 0; i < lineIndex; i++)
        {
            if (lines[i].Length >= 3 && lines[i][..3].Equals(segName, StringComparison.OrdinalIgnoreCase))
                targetRep++;
        }

        NavigateToSegmentInViews(segName, targetRep);
    }

    /// <summary>
    /// Navigates to a specific segment repetition in the parsed tree view or
    /// parsed table view, whichever is active: selects the segment node or header
    /// row and brings it into view.
    /// </summary>
    private void NavigateToSegmentInViews(string segmentName, int segmentRepetition)
    {
        if (ViewModel == null) return;

        // Finds the nth top-level tree node with that name, ignoring case. Nothing happens when
        // there are fewer.
        int repetition = 0;
        ParsedNode? targetNode = null;
        foreach (var child in ViewModel.ParsedRoot.Children)
        {
            if (child.Segment.Equals(segmentName, StringComparison.OrdinalIgnoreCase))
            {
                repetition++;
                if (repetition == segmentRepetition)
                {
                    targetNode = child;
                    break;
                }
            }
        }

        if (targetNode == null) return;

        // Expand and select the segment node in the tree view.
        if (ViewModel.IsTreeViewMode)
        {
            // Gets the container from GetTreeViewItem. When it is null, the tree is left
            // unchanged; otherwise the node is expanded to show its fields, selected, and brought
            // into view.
            var tvi = GetTreeViewItem(ParsedTree, targetNode);
            if (tvi != null)
            {
                tvi.IsExpanded = true;
                tvi.IsSelected = true;
                tvi.BringIntoView();
            }
        }
        else if (ViewModel.IsTableViewMode)
        {
            // Find the target segment's header row in the parsed table and select it.
            // Segment header rows are counted per segment name.
            var repetitionCounter = new Dictionary<string, int>();
            // Only header rows are counted, each under the name ExtractSegmentFromHeader reads
            // from its Field text, so the nth header of the target name is chosen.
            Hl7TableRow? targetHeaderRow = null;

            foreach (var row in ViewModel.ParsedTableRows)
            {
                if (!row.IsSegmentHeader) continue;

                string rowSegment = ExtractSegmentFromHeader(row.Field);
                repetitionCounter[rowSegment] = repetitionCounter.GetValueOrDefault(rowSegment, 0) + 1;

                if (rowSegment.Equals(segmentName, StringComparison.OrdinalIgnoreCase) &&
                    repetitionCounter[rowSegment] == segmentRepetition)
                {
                    targetHeaderRow = row;
                    break;
                }
            }

            if (targetHeaderRow != null)
            {
                // The header row is selected and then scrolled to the top of the grid by
                // ScrollParsedTableToTop.
                ParsedTable.SelectedItem = targetHeaderRow;
                ScrollParsedTableToTop(targetHeaderRow);
            }
        }
    }

    /// <summary>
    /// Document View: each mouse wheel tick scrolls the raw message TextBox by three
    /// lines, snapped to whole line boundaries.
    /// </summary>
    private void RawMessageBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        double lineHeight = GetRawMessageLineHeight();
        // A positive Delta means the wheel turned away from the user, which scrolls up. Each notch
        // moves three lines whatever its size. Example: line height 16, offset 100 and a notch
        // down give 148, which snaps to 9 lines, 144.
        int ticks = e.Delta > 0 ? -3 : 3;
        double target = RawMessageBox.VerticalOffset + (ticks * lineHeight);
        target = Math.Round(target / lineHeight) * lineHeight;
        RawMessageBox.ScrollToVerticalOffset(target);
        // Marking the event handled stops the TextBox's own wheel scrolling from running as well.
        e.Handled = true;
    }

    /// <summary>
    /// Returns the rendered line height of the TextBox by measuring the first
    /// character's rectangle, falling back to a measured sample text. Cached once found.
    /// </summary>
    private double GetRawMessageLineHeight()
    {
        // Once the cache is positive, it is returned on every later call, even after font changes.
        if (_cachedLineHeight > 0) return _cachedLineHeight;
        if (!string.IsNullOrEmpty(RawMessageBox.Text))
        {
            try
            {
                // The first character's rectangle height is taken as the rendered line height. Any
                // exception is swallowed and the fallback below runs.
                var rect = RawMessageBox.GetRectFromCharacterIndex(0);
                if (!rect.IsEmpty && rect.Height > 0)
                {
                    _cachedLineHeight = rect.Height;
                    return _cachedLineHeight;
                }
            }
            catch { }
        }
        // The fallback measures a sample string in the box's font at this element's DPI, and its
        // height is cached the same way.
        var typeface = new Typeface(RawMessageBox.FontFamily, RawMessageBox.FontStyle, RawMessageBox.FontWeight, RawMessageBox.FontStretch);
        var sample = new FormattedText(StringResources.Icon_SearchChar, System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, typeface, RawMessageBox.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        _cachedLineHeight = sample.Height;
        return _cachedLineHeight;
    }

    /// <summary>
    /// Snaps the raw message scroll position to the nearest whole line boundary when the
    /// offset lands mid-line.
    /// </summary>
    /// <param name="e">The ScrollChangedEventArgs containing the vertical change.</param>
    /// <returns>True if the scroll position was adjusted.</returns>
    private bool SnapScrollToLineBoundary(ScrollChangedEventArgs e)
    {
        // Changes smaller than a thousandth of a pixel are ignored.
        if (Math.Abs(e.VerticalChange) < 0.001) return false;
        double lineH = GetRawMessageLineHeight();
        if (lineH <= 0) return false;
        double offset = RawMessageBox.VerticalOffset;
        // Rounds to the nearest whole line, then caps at the last whole line inside
        // ScrollableHeight. With 1000 scrollable and a line height of 16, the cap is 992.
        double snapped = Math.Round(offset / lineH) * lineH;
        // Clamp so the scroll can't overshoot: cap at the last whole
        // line boundary within ScrollableHeight.
        var sv = FindScrollViewer(RawMessageBox);
        if (sv != null)
        {
            double maxSnapped = Math.Floor(sv.ScrollableHeight / lineH) * lineH;
            snapped = Math.Min(snapped, maxSnapped);
        }
        // Moves only when the offset is more than half a pixel off. _isSnapping is true only while
        // the scroll call runs, and it is reset even if that call throws.
        if (Math.Abs(snapped - offset) > 0.5)
        {
            _isSnapping = true;
            try
            {
                RawMessageBox.ScrollToVerticalOffset(snapped);
            }
            finally
            {
                _isSnapping = false;
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the first ScrollViewer found below the given element in the visual tree.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        // Depth-first search in child order. The element itself is not tested, and null is
        // returned when no ScrollViewer is found.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer sv) return sv;
            ScrollViewer? result = FindScrollViewer(child);
            if (result != null) return result;
        }
        return null;
    }

    /// <summary>
    /// Handles the MouseMove event on the raw message TextBox to show a popup
    /// with the field location under the mouse position.
    /// </summary>
    private void RawMessageBox_MouseMove(object sender, MouseEventArgs e)
    {
        // Every early exit closes the popup and clears the last text, so a stale location never
        // stays open.
        string? text = RawMessageBox.Text;
        if (string.IsNullOrEmpty(text))
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }

        // Don't show tooltip when hovering over scrollbar
        if (IsMouseOverScrollBar(e.OriginalSource as DependencyObject))
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }

        var pos = e.GetPosition(RawMessageBox);
        // snapToText returns the nearest character index. An index outside the text hides the
        // popup.
        int charIdx = RawMessageBox.GetCharacterIndexFromPoint(pos, snapToText: true);
        if (charIdx < 0 || charIdx >= text.Length)
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }

        // FieldLocationAt returns null where no field location applies.
        string? tooltip = FieldLocationAt(text, charIdx);
        if (tooltip == null)
        {
            FieldLocationPopup.IsOpen = false;
            _lastFieldLocationTooltip = null;
            return;
        }
        // The text is set only when it changes, so moving within one field just moves the popup.
        if (_lastFieldLocationTooltip != tooltip)
        {
            _lastFieldLocationTooltip = tooltip;
            FieldLocationText.Text = tooltip;
        }
        // Places the popup 10 units to the right of and 25 above the pointer position measured in
        // RawMessageBox.
        FieldLocationPopup.HorizontalOffset = pos.X + 10;
        FieldLocationPopup.VerticalOffset = pos.Y - 25;
        FieldLocationPopup.IsOpen = true;
    }
}
