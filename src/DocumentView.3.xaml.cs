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
    /// Counts the data rows a given modal filter + dropdowns would match.
    /// Runs the work on a threadpool task so the UI stays responsive on long logs.
    /// </summary>
    private async Task<long?> CountForEditAsync(DocumentViewModel vm)
    {
        // The query runs on the thread pool, so the await in the click handlers keeps the
        // dispatcher free on long logs. The result is null when HistoryModel is null, and callers
        // store it as it is.
        return await Task.Run(() =>
        {
            // Blank or whitespace-only filter text is passed as null, so the query adds no extra
            // condition instead of matching on an empty string.
            string? filterForWhere = string.IsNullOrWhiteSpace(vm.EditFilterText) ? null : vm.EditFilterText;
            return vm.HistoryModel?.QueryForEditApply(vm.EditDomain, vm.EditFieldIndex,
                vm.EditOldValue, filterForWhere);
        });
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

    /// <summary>
    /// Opens the Edit from Grid modal scoped to the clicked table row.
    /// Populates Domain / Field index / Old value and runs the count
    /// so the user sees how many rows this pinpointed edit would touch.
    /// The user can then optionally clear the Old value and/or add
    /// filter text to broaden the scope.
    /// </summary>
    private async void EditFieldFromTable_Click(object sender, RoutedEventArgs e)
    {
        // Each guard returns silently. The menu item's Tag must carry the Hl7TableRow the menu was
        // opened on, and ViewModel must be set.
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow row) return;
        if (ViewModel == null) return;

        // Build Domain: "PID" (+ occurrence if repeated)
        string domainBase = row.Segment;
        // Counts every table row whose segment name matches, ignoring case, so the "#occurrence"
        // suffix is added whenever more than one row has that name. With one matching row the
        // plain name is used, for example "MSH". Otherwise the result is, for example, "OBX #2"
        // when SegmentOccurrence is 2.
        int sameSegCount = 0;
        foreach (var r in ViewModel.ParsedTableRows)
        {
            if (r.Segment.Equals(row.Segment, StringComparison.OrdinalIgnoreCase)) sameSegCount++;
        }
        string domain = sameSegCount <= 1 ? domainBase : $"{domainBase} #{row.SegmentOccurrence}";

        // The domain, repetition and old value pin the first count to this exact row value. New
        // value, filter and result text are cleared so nothing from an earlier edit carries over
        // into the modal.
        ViewModel.EditDomain = domain;
        ViewModel.EditFieldIndex = FindSegmentRepetition(row);
        ViewModel.EditOldValue = row.Value;
        ViewModel.EditNewValue = string.Empty;
        ViewModel.EditFilterText = string.Empty;
        ViewModel.EditApplyResultText = string.Empty;

        // The count is awaited before the overlay becomes visible, so the modal opens already
        // showing how many rows the edit would touch.
        ViewModel.EditMatchedRowCount = await CountForEditAsync(ViewModel);

        if (ViewModel.EditOverlay != null)
        {
            ViewModel.EditOverlay.Visibility = Visibility.Visible;
        }

        // Marks the modal as opened from the table path. EditField_Click sets the same flag to
        // true for the tree path.
        ViewModel.IsEditFromTableModal = false;

        // Defer focus until the overlay is in the visual tree and laid out;
        // otherwise focus stays in the grid and arrow keys scroll it.
        await Task.Delay(50);
        
        // Loaded priority runs the focus call after the dispatcher has handled layout for the
        // newly visible overlay. If EditFilterBox is null, nothing is queued and focus stays where
        // it was.
        ViewModel.EditFilterBox?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => { ViewModel.EditFilterBox.Focus(); }));
    }

    #endregion

    #region SearchFieldFromTable_Click

    /// <summary>Pops the Field Search dialog for the clicked table row.</summary>
    private async void SearchFieldFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow row) return;
        // BuildFieldPathFromRow returns the path passed to the field search. An empty result ends
        // the handler without opening anything.
        string fieldPath = BuildFieldPathFromRow(row);
        if (string.IsNullOrEmpty(fieldPath)) return;
        await RunFieldSearchAsync(fieldPath);
    }

    #endregion

    #region FilterOnValueFromTable_Click

    /// <summary>
    /// Appends "AND {fieldPath} = {value}" to the main filter text.
    /// Only the filter text is touched; the normal filter pipeline reloads the rows.
    /// </summary>
    private async void FilterOnValueFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow row) return;
        if (ViewModel == null) return;

        // The row's field path becomes the left side of the clause. If it comes back empty, the
        // filter text is left alone.
        string fieldPath = BuildFieldPathFromRow(row);
        if (string.IsNullOrEmpty(fieldPath)) return;

        string value = row.Value;
        string clause;
        // An empty value produces an IS NULL clause instead of a comparison with an empty literal.
        if (string.IsNullOrEmpty(value))
        {
            clause = $"{fieldPath} IS NULL";
        }
        else
        {
            // Single quotes are doubled so the value stays one quoted literal: O'BRIEN becomes
            // 'O''BRIEN'.
            string escapedValue = value.Replace("'", "''");
            clause = $"{fieldPath} = '{escapedValue}'";
        }

        // The clause is ANDed onto the current text after trailing spaces are trimmed. With
        // current text "X = '1' " and clause "Y IS NULL", the result is "X = '1' AND Y IS NULL".
        // An empty or blank filter is replaced by the clause alone.
        string current = ViewModel.FilterText ?? string.Empty;
        string newFilter = string.IsNullOrWhiteSpace(current)
            ? clause
            : current.TrimEnd() + " AND " + clause;

        // Route through the normal filter pipeline.
        ViewModel.FilterText = newFilter;
        
        // Defer focus with Input priority so the filter update completes first.
        await System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Input,
            new Action(() => { if (ViewModel.FilterBox != null) ViewModel.FilterBox.Focus(); }));
    }

    #endregion

    #region ShowUniqueValuesFromTable_Click

    /// <summary>
    /// "Show All Unique Values For Domain": queries the value history with
    /// segment-level scoping (no field filter) so the overlay shows every
    /// value seen for that field across the log.
    /// </summary>
    private async void ShowUniqueValuesFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not Hl7TableRow row) return;
        // Same guards as the other table handlers: a table row in the Tag and a ViewModel are both
        // required.
        if (ViewModel == null) return;

        // The domain is built the same way as in EditFieldFromTable_Click, so both menus address a
        // field with the same "name" or "name #occurrence" text.
        string domainBase = row.Segment;
        int sameSegCount = 0;
        foreach (var r in ViewModel.ParsedTableRows)
        {
            if (r.Segment.Equals(row.Segment, StringComparison.OrdinalIgnoreCase)) sameSegCount++;
        }
        string domain = sameSegCount <= 1 ? domainBase : $"{domainBase} #{row.SegmentOccurrence}";
        int fieldIndex = FindSegmentRepetition(row);

        // Both filter arguments are null, so the history is not narrowed by old value or filter
        // text and every value recorded for the domain and index comes back. Entries is null when
        // HistoryModel is null and is passed on unchanged.
        System.Collections.Generic.IReadOnlyList<UniqueValueEntry>? entries =
            ViewModel.HistoryModel?.GetUniqueValueHistoryFiltered(domain, fieldIndex, null, null);

        // The overlay is owned by the window that hosts this control. When no overlay is set, the
        // query result is discarded.
        if (ViewModel.UniqueValuesOverlay != null)
        {
            ViewModel.UniqueValuesOverlay.Show(System.Windows.Window.GetWindow(this), domain, fieldIndex, entries);
        }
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

    /// <summary>
    /// Document View tree: Edit all with this value opens the Edit from Grid modal
    /// with Domain and column repetition bound from the selected node.
    /// Clearing the Old value textbox and optionally adding filters broadens scope.
    /// </summary>
    private async void EditField_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        // The tree menu carries the ParsedNode in its Tag. A missing node or ViewModel ends the
        // handler before any state changes.
        if (menuItem.Tag is not ParsedNode node) return;
        if (ViewModel == null) return;

        // Both overlay flags are set before the parent check below, so they change even when the
        // handler stops there.
        ViewModel.IsEditFromTableModal = true;
        // The unique values overlay flag must not carry over into the edit modal.
        ViewModel.IsUniqueValuesOverlayOpen = false;
        // Build Domain from Field Name and repetition among equal names among siblings
        var parent = node.Parent;
        // A node with no parent, such as the root, ends the handler here without opening the
        // modal.
        if (parent == null) return;
        // sibOrd is the node's one-based position among siblings that share its FieldName and
        // Segment. With three such siblings and the node second, the loop stops at 2, and siblings
        // with other names are not counted.
        int sibOrd = 0;
        foreach (var s in parent.Children)
        {
            if (s.FieldName == node.FieldName && s.Segment == node.Segment)
            {
                sibOrd++;
                if (ReferenceEquals(s, node)) break;
            }
        }
        // The Domain field expects the exact Field cell text format, e.g. "PID-5.1 (PATIENT_NAME)".
        string cleanFieldText = !string.IsNullOrEmpty(node.FieldName) ? $"PID-{node.FieldIndex}.{node.ComponentIndex} ({node.FieldName})" : $"PID-{node.FieldIndex}.{node.ComponentIndex}";
        // n and llRep are the two repetition numbers passed to BindLeafLabelRepetitionOnly, and
        // persp holds the labels BuildFromNode makes for the node. The branches below choose all
        // three by segment.
        int n = sibOrd;
        int llRep = 0;
        string[] persp = Array.Empty<string>();
        // OBR and NTE-3 nodes use the sibling ordinal for both numbers, but llRep drops to 0 when
        // BuildFromNode returns no labels.
        if (node.Segment == StringResources.Segment_OBR)
        {
            n = sibOrd;
            persp = Domains.LeafLabelLibrary.BuildFromNode(node);
            llRep = persp.Length > 0 ? sibOrd : 0;
        }
        else if (node.Segment == StringResources.Segment_NTE && node.FieldIndex == 3)
        {
            n = sibOrd;
            persp = Domains.LeafLabelLibrary.BuildFromNode(node);
            llRep = persp.Length > 0 ? sibOrd : 0;
        }
        else if (node.Segment == StringResources.Segment_OBX || node.Segment == StringResources.Segment_PID)
        {
            // OBX and PID nodes always pass 0 for both numbers, whatever their position among
            // siblings.
            n = 0;
            llRep = 0;
            persp = Domains.LeafLabelLibrary.BuildFromNode(node);
        }
        else
        {
            // Every other segment passes the sibling ordinal as n and 0 as llRep.
            n = sibOrd;
            persp = Domains.LeafLabelLibrary.BuildFromNode(node);
        }
        // The binding lock is set before EditDomain is assigned and stays set afterwards.
        // FilterOnValue_Click is the handler here that clears it.
        ViewModel.IsLeafLabelBindingLocked = true;
        ViewModel.EditDomain = cleanFieldText;
        ViewModel.BindLeafLabelRepetitionOnly(n, llRep, persp);
        // EditFieldIndex gets the segment repetition from FindSegmentRepetition, not the field
        // number. A field under the second OBX node gives 2.
        ViewModel.EditFieldIndex = FindSegmentRepetition(node);
        ViewModel.EditOldValue = node.Value;
        // Empty values use the null sentinel so the edit also matches empty fields.
        if (string.IsNullOrEmpty(ViewModel.EditOldValue)) ViewModel.EditOldValue = StringResources.Sentinel_NullString;
        ViewModel.EditNewValue = string.Empty;
        ViewModel.EditFilterText = string.Empty;
        ViewModel.EditApplyResultText = string.Empty;
        // As on the table path, the count finishes before the overlay is shown, and focus is
        // queued after a short delay so the overlay has been laid out.
        ViewModel.EditMatchedRowCount = await CountForEditAsync(ViewModel);
        if (ViewModel.EditOverlay != null)
        {
            ViewModel.EditOverlay.Visibility = System.Windows.Visibility.Visible;
        }
        await Task.Delay(50);
        ViewModel.EditFilterBox?.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() => { ViewModel.EditFilterBox.Focus(); }));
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

    /// <summary>
    /// Document View tree: Search shows every value seen so far for the
    /// selected tree node.
    /// </summary>
    private async void SearchField_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        // Same Tag and ViewModel guards as the other tree handlers.
        if (ViewModel == null) return;

        string fieldPath;
        // The aggregate NTE-3 node is addressed by segment and field only, with no component. Its
        // path becomes the all-repetitions search path when the parent is the matching NTE-3 node
        // and its label ends with either prune label.
        if (node.Segment == StringResources.Segment_NTE && node.FieldIndex == 3 && node.IsNoteAggregate)
        {
            // NTE-3 aggregate node: search across all repetitions.
            fieldPath = StringResources.Segment_NTE + StringResources.FieldPath_Dot + node.FieldIndex;
            if (node.Parent != null &&
                node.Parent.Segment == StringResources.Segment_NTE &&
                node.Parent.FieldIndex == node.FieldIndex &&
                (node.Parent.Label.EndsWith(StringResources.Label_NTE_Note_Both_Schema_PruneLabel) ||
                 node.Parent.Label.EndsWith(StringResources.Label_NTE_Note_Repeated_In_PruneLabel)))
            {
                fieldPath = StringResources.FieldPath_Search_NTE_Value_AllReps;
            }
        }
        else
        {
            // Other nodes get the segment constant, the dot constant and the field index. The
            // component index is added only when it is above zero, so a whole field and its first
            // component produce different paths.
            fieldPath = node.ComponentIndex > 0
                ? StringResources.Segment_PID + StringResources.FieldPath_Dot + node.FieldIndex + StringResources.FieldPath_Dot + node.ComponentIndex
                : StringResources.Segment_PID + StringResources.FieldPath_Dot + node.FieldIndex;
        }

        // When the parent is an OBR node whose LeafLabelPath parses as a positive whole number,
        // that ordinal is appended: LeafLabelPath "2" adds "@OBR:2". Non-numeric or zero paths add
        // nothing.
        if (node.Parent != null &&
            string.Equals(node.Parent.Segment, StringResources.Segment_OBR, StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(node.Parent.LeafLabelPath, out int obrOrd) && obrOrd >= 1)
        {
            fieldPath += $"@OBR:{obrOrd}";
        }

        await RunFieldSearchAsync(fieldPath);
    }

    #endregion

    #region FilterOnValue_Click

    /// <summary>
    /// Document View tree: Filter on value appends "AND PID-N.X = 'value'" (or IS NULL)
    /// to the main FilterText box.
    /// </summary>
    private async void FilterOnValue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        if (ViewModel == null) return;

        string fieldPath;
        // Builds the same path as SearchField_Click, so searching and filtering on one tree node
        // address the same field.
        if (node.Segment == StringResources.Segment_NTE && node.FieldIndex == 3 && node.IsNoteAggregate)
        {
            // NTE-3 aggregate node: filter across all repetitions.
            fieldPath = StringResources.Segment_NTE + StringResources.FieldPath_Dot + node.FieldIndex;
            if (node.Parent != null &&
                node.Parent.Segment == StringResources.Segment_NTE &&
                node.Parent.FieldIndex == node.FieldIndex &&
                (node.Parent.Label.EndsWith(StringResources.Label_NTE_Note_Both_Schema_PruneLabel) ||
                 node.Parent.Label.EndsWith(StringResources.Label_NTE_Note_Repeated_In_PruneLabel)))
            {
                fieldPath = StringResources.FieldPath_Search_NTE_Value_AllReps;
            }
        }
        else
        {
            fieldPath = node.ComponentIndex > 0
                ? StringResources.Segment_PID + StringResources.FieldPath_Dot + node.FieldIndex + StringResources.FieldPath_Dot + node.ComponentIndex
                : StringResources.Segment_PID + StringResources.FieldPath_Dot + node.FieldIndex;
        }

        if (node.Parent != null &&
            string.Equals(node.Parent.Segment, StringResources.Segment_OBR, StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(node.Parent.LeafLabelPath, out int obrOrd2) && obrOrd2 >= 1)
        {
            fieldPath += $"@OBR:{obrOrd2}";
        }

        // An empty value gives IS NULL. Otherwise every quote constant in the value is doubled and
        // the value is wrapped in it, which keeps the value a single literal.
        string value = node.Value;
        string clause;
        if (string.IsNullOrEmpty(value))
        {
            clause = $"{fieldPath} IS NULL";
        }
        else
        {
            string escaped = value.Replace(StringResources.SqlQuote, StringResources.SqlQuote + StringResources.SqlQuote);
            clause = $"{fieldPath} = {StringResources.SqlQuote}{escaped}{StringResources.SqlQuote}";
        }

        // Releases the lock set by EditField_Click and recomputes the table's search rows for this
        // path before FilterText changes.
        ViewModel.IsLeafLabelBindingLocked = false;
        ViewModel.ParsedTableSearchRows(ViewModel.ParsedTableRows, fieldPath);
        // Joins with FilterText_AppendPattern after trailing spaces are trimmed. An empty or blank
        // filter is replaced by the clause alone.
        string current = ViewModel.FilterText ?? string.Empty;
        string newFilter = string.IsNullOrWhiteSpace(current)
            ? clause
            : current.TrimEnd() + StringResources.FilterText_AppendPattern + clause;

        ViewModel.FilterText = newFilter;
        // Focus moves straight away here, while the table version queues it at Input priority.
        if (ViewModel.FilterBox != null)
        {
            ViewModel.FilterBox.Focus();
        }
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

        // Without a LeafFieldRef, the reference falls back to segment and field number, for
        // example "OBX-5". The label falls back to that reference when Label is empty. This
        // version passes FindNodeWindow, while the table version passes FindWindow.
        string fieldRef = string.IsNullOrEmpty(node.LeafFieldRef) ? $"{node.Segment}-{node.FieldIndex}" : node.LeafFieldRef;
        string leafLabel = string.IsNullOrEmpty(node.Label) ? fieldRef : node.Label;

        await ViewModel.RunReferencedByAsync(ViewModel.FindNodeWindow, fieldRef, leafLabel);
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

        // The number after the dash is FindSegmentRepetition's result for the row. The label is
        // the trimmed field name, or empty when there is none.
        int fieldOrdinal = FindSegmentRepetition(row);
        string label = row.FieldName?.Trim() ?? string.Empty;
        string fieldRef = $"{row.Segment}-{fieldOrdinal}";

        await ViewModel.RunReferencedByAsync(ViewModel.FindWindow, fieldRef, label);
    }

    #endregion

    #region ShowUniqueValues_Click

    /// <summary>
    /// Document View tree: Show Unique Values queries the value history for
    /// the selected node's field and shows every value observed in the
    /// unique values overlay.
    /// </summary>
    private async void ShowUniqueValues_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.MenuItem menuItem) return;
        if (menuItem.Tag is not ParsedNode node) return;
        // Tag and ViewModel guards run before either overlay flag is changed.
        if (ViewModel == null) return;

        // Clear the edit modal flag so the edit overlay stays hidden while the
        // unique values overlay is shown.
        ViewModel.IsEditFromTableModal = false;

        // Set the flag before querying so the overlay does not flash.
        ViewModel.IsUniqueValuesOverlayOpen = true;

        string? fieldPath;
        // The OBR check uses node.Parent?.Segment, so a parentless node moves on to the MSH and
        // default branches. For children of an OBR node, the field name itself is the history key.
        if (string.Equals(node.Parent?.Segment, StringResources.Segment_OBR, StringComparison.OrdinalIgnoreCase))
        {
            fieldPath = node.FieldName;
        }
        else if (string.Equals(node.Segment, StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase) && node.FieldIndex == 1)
        {
            fieldPath = StringResources.HL7_MSH_Field_Name;
        }
        else if (string.Equals(node.Segment, StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase) && node.FieldIndex == 2)
        {
            fieldPath = StringResources.HL7_MSH_Encoding_Name;
        }
        else
        {
            // The default key is the segment constant, the dot and the field index, with the
            // component added when it is above zero.
            fieldPath = node.ComponentIndex > 0
                ? StringResources.Segment_PID + StringResources.FieldPath_Dot + node.FieldIndex + StringResources.FieldPath_Dot + node.ComponentIndex
                : StringResources.Segment_PID + StringResources.FieldPath_Dot + node.FieldIndex;
            if (node.Parent != null &&
                string.Equals(node.Parent.Segment, StringResources.Segment_OBR, StringComparison.OrdinalIgnoreCase) &&
                int.TryParse(node.Parent.LeafLabelPath, out int obrOrd3) && obrOrd3 >= 1)
            {
                fieldPath += $"@OBR:{obrOrd3}";
            }
        }
        // Queries history by the chosen key. Entries is null when HistoryModel is null and goes to
        // the overlay unchanged.
        var entries = ViewModel.HistoryModel?.GetUniqueValueHistory(fieldPath);

        var owner = System.Windows.Window.GetWindow(this);
        if (ViewModel.UniqueValuesOverlay != null)
        {
            // The label choice repeats the branch tests above. When one matches, the overlay gets
            // a human label; otherwise it gets the field path.
            bool handledNodeLabel = false;
            string? humanLabel = null;
            if (node.Parent != null &&
                string.Equals(node.Parent.Segment, StringResources.Segment_OBR, StringComparison.OrdinalIgnoreCase))
            {
                humanLabel = node.FieldName;
                handledNodeLabel = true;
            }
            else if (string.Equals(node.Segment, StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase) && node.FieldIndex == 1)
            {
                humanLabel = StringResources.HL7_MSH_Field_Name;
                handledNodeLabel = true;
            }
            else if (string.Equals(node.Segment, StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase) && node.FieldIndex == 2)
            {
                humanLabel = StringResources.HL7_MSH_Encoding_Name;
                handledNodeLabel = true;
            }

            if (handledNodeLabel)
            {
                ViewModel.UniqueValuesOverlay.ShowWithLeafLabel(owner!, humanLabel!, entries, node.Segment, node.FieldIndex);
            }
            else
            {
                // In JSON mode, a non-blank CanvasCheatSegmentKey replaces the segment passed as
                // the last argument. Outside JSON mode the node's own segment is used.
                string segForCanVal = ViewModel.IsJsonMode
                    ? (string.IsNullOrWhiteSpace(node.CanvasCheatSegmentKey)
                       ? node.Segment
                       : node.CanvasCheatSegmentKey!)
                    : node.Segment;
                ViewModel.UniqueValuesOverlay.ShowWithFieldPath(owner!, fieldPath, entries, node.Segment, node.FieldIndex, segForCanVal);
            }
        }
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

        // _parsedTableValueWidthSet holds the width this handler last assigned, and is NaN before
        // the first assignment.
        var targetColumn = ParsedTableValueColumn;
        if (!double.IsNaN(_parsedTableValueWidthSet))
        {
            // A column that is no longer an absolute width, or that differs from the last set
            // width by half a pixel or more, was resized by the user. Its current width becomes
            // the floor for later stretching.
            if (!targetColumn.Width.IsAbsolute ||
                Math.Abs(targetColumn.Width.Value - _parsedTableValueWidthSet) >= 0.5)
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
        _parsedTableValueWidthSet = targetColumn.Width.Value;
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

        string fieldValue = row.Field;
        if (string.IsNullOrEmpty(fieldValue)) return;

        string fieldSegment;
        int fieldIndex = 0;
        int componentIndex = 0;
        int targetRepetition = 1;

        // A Field cell without a dash has no field number and is ignored.
        if (!fieldValue.Contains('-')) return;

        // The segment repetition comes from ExtractRepetitionFromHeader on the full cell text,
        // before the name part is removed.
        targetRepetition = ExtractRepetitionFromHeader(fieldValue);

        // Strip a trailing " (NAME)" part.
        string fieldPath = fieldValue;
        // The trailing name is cut at the last space only when an opening parenthesis follows it,
        // so "PID-5.1 (PATIENT_NAME)" becomes "PID-5.1".
        int lastSpace = fieldValue.LastIndexOf(' ');
        if (lastSpace > 0 && fieldValue.IndexOf('(', lastSpace) > 0)
        {
            fieldPath = fieldValue[..lastSpace];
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
            bool isMshFixture = segment.Equals(StringResources.Segment_MSH, StringComparison.OrdinalIgnoreCase);
            // MSH-1 is the field separator character itself.
            if (isMshFixture && fieldIndex == 1)
                return (charPosition + 3, 1);

            // In MSH the separator counts as field 1, so the field numbers shift by one.
            int segFieldIndex = isMshFixture ? fieldIndex - 1 : fieldIndex;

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
            if (isMshFixture && fieldIndex == 2)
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
