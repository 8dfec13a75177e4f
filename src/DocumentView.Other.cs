// Second copies of DocumentView members: the kept copy of each stands in the partial piece named in the csproj's
// repeats block comment (DocumentView.GridCommands, .SegmentFieldEdits, .LinkedSelection and .LocationRecords). This file stays out of the build.
namespace WelviRo;

public partial class DocumentView
{

    // from DocumentView.MatchesAndMenus.xaml.cs
    private async void ClearAllFilters_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        await ViewModel.ClearAllFiltersAndReapply();
    }

    // from DocumentView.MatchesAndMenus.xaml.cs
    private async void DismissNoResults_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        await ViewModel.ReapplyCurrentFilter();
    }

    // from DocumentView.RawLocations.xaml.cs
        private async void AddField_Click(object sender, RoutedEventArgs e)
        {
            if (_rightClickedLocation == null) return;
            var (segment, segmentRepetition, fieldIndex, fieldRepetition) = _rightClickedLocation.Value;
            await DoAddFieldAsync(segment, segmentRepetition, fieldIndex, fieldRepetition);
        }

    // from DocumentView.RawLocations.xaml.cs
        private async Task DoDuplicateSegmentAsync(string segment, int segmentRepetition)
        {
            // The view model's raw message is preferred and the text box content is used only when
            // it is null.
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DuplicateSegment(raw, segment, segmentRepetition);
            // A null result leaves the message, views and sibling untouched.
            if (newRaw != null)
            {
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition);
                // Runs only after the awaited rebuild has finished, so the sibling and main window
                // are notified after the view model holds the new text.
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.RawLocations.xaml.cs
        private async Task DoDeleteSegmentAsync(string segment, int segmentRepetition)
        {
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DeleteSegment(raw, segment, segmentRepetition);
            if (newRaw != null)
            {
                // Counts the remaining occurrences of the segment in the new text to pick which
                // repetition to focus.
                var lines = newRaw.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                int segCount = 0;
                for (int i = 0; i < lines.Length; i++)
                {
                    int firstF = lines[i].IndexOf(Hl7EncodingCharacters.FromLines(lines).FieldSeparator);
                    if (firstF > 0 && lines[i].Substring(0, firstF).Equals(segment, StringComparison.OrdinalIgnoreCase)) segCount++;
                }
                // Focus keeps the same repetition if it still exists, otherwise the one before it,
                // but never below 1. Example: deleting the third of three OBX leaves 2, so focus
                // moves to 2. Deleting the only PID leaves 0, so focus is 1.
                int focus = segCount >= segmentRepetition ? segmentRepetition : Math.Max(1, segmentRepetition - 1);
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: focus);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.RawLocations.xaml.cs
        private async Task DoDuplicateFieldAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetition)
        {
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DuplicateField(raw, segment, segmentRepetition, fieldIndex, fieldRepetition);
            if (newRaw != null)
            {
                // Focus asks for the repetition after the clicked one, for example 2 becomes 3 and
                // 0 becomes 1.
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition, focusField: fieldIndex, focusFieldRepetition: fieldRepetition + 1);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.RawLocations.xaml.cs
        private async Task DoDeleteFieldAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetition)
        {
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.DeleteField(raw, segment, segmentRepetition, fieldIndex, fieldRepetition);
            if (newRaw != null)
            {
                // A field without repetitions (0) keeps 0; otherwise focus moves to the previous
                // repetition, floored at 1, for example 3 becomes 2 and 1 stays 1.
                int newFieldRep = fieldRepetition > 0 ? Math.Max(1, fieldRepetition - 1) : 0;
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition, focusField: fieldIndex, focusFieldRepetition: newFieldRep);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.RawLocations.xaml.cs
        private async Task DoAddFieldAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetition)
        {
            var dlg = new AddFieldDialog(ViewModel.MessageVersion);
            dlg.Owner = Window.GetWindow(this);
            // ShowDialog returns true only when the dialog is accepted. A cancel or close leaves
            // the message unchanged.
            if (dlg.ShowDialog() != true) return;
            var raw = ViewModel.RawMessage ?? RawMessageBox.Text;
            var newRaw = Hl7MessageTransformer.AddField(raw, segment, segmentRepetition, fieldIndex, fieldRepetition, dlg.FieldValue);
            if (newRaw != null)
            {
                await ViewModel.RebuildFromRawAsync(newRaw, focusSegment: segment, focusSegmentRepetition: segmentRepetition, focusField: fieldIndex, focusFieldRepetition: fieldRepetition);
                PushSiblingRawIfInConnection();
                ((MainWindow)Window.GetWindow(this)!).OnSegmentChanged();
            }
        }

    // from DocumentView.MessagesGrid.xaml.cs
    private async Task CommitPageBoxAsync()
    {
        if (ViewModel == null)
            return;

        // Text that is not a number or falls outside 1..TotalPages only restores the displayed
        // page. Example: with 5 pages, "7" is rejected. With TotalPages 0, every page is rejected.
        if (!int.TryParse(PageBox.Text.Trim(), out int page) || page < 1 || page > ViewModel.TotalPages)
        {
            ViewModel.UpdatePageBoxDisplay();
            return;
        }

        try
        {
            // Reloads only when the page changes. Entering the current page just refreshes the
            // display.
            if (page != ViewModel.CurrentPage)
            {
                ViewModel.CurrentPage = page;
                await ViewModel.LoadMessages();
            }

            ViewModel.UpdatePageBoxDisplay();
        }
        catch
        {
            ViewModel.UpdatePageBoxDisplay();
        }
    }

    // from DocumentView.ToolbarHandlers.xaml.cs
  private async Task ScrollToFieldAfterEditAsync(string fieldPath, int fieldIndex, int repeatIndex, int componentIndex, int subComponentIndex)
  {
    // Let pending layout work finish before scrolling to the edited field
    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
    ScrollToFieldDirect(fieldPath, fieldIndex, repeatIndex, componentIndex, subComponentIndex);
  }

    // from DocumentView.MatchesAndMenus.xaml.cs
    private async void RemoveFilter_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null) return;
        // The clicked chip's DataContext identifies the ActiveFilter to remove; clicks from any
        // other element are ignored.
        if ((sender as FrameworkElement)?.DataContext is not ActiveFilter filter) return;
        await ViewModel.RemoveFilterAndReapply(filter);
    }

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.LinkedSelection.xaml.cs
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

    // from DocumentView.ToolbarHandlers.xaml.cs (wired nowhere; calls another version's ApplyFieldFilterAsync(..., exactMatch))
  private async void OnSearchFieldExactClick(object sender, RoutedEventArgs e)
  {
    if (sender is MenuItem menuItem && menuItem.Tag is Hl7TableRow row && ViewModel != null)
    {
      // Parse Field to get segment name, segment index, and field index
      var (segmentName, segmentIdx, fieldIdx, componentIndex) = ParseFieldPath(row.Field);

      if (segmentIdx <= 0 || string.IsNullOrWhiteSpace(segmentName))
      {
        MessageBox.Show(Window.GetWindow(this),
          Resources2.StringTable.BMq(),
          Resources2.StringTable.aTc(),
            MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }

      // Show field-level search dialog: segment[segmentIndex]-field[fieldIndex]
      var path = componentIndex > 0
        ? $"{segmentName}[{segmentIdx}]-field[{fieldIdx}].{componentIndex}"
        : fieldIdx > 0
          ? $"{segmentName}[{segmentIdx}]-field[{fieldIdx}]"
          : $"{segmentName}[{segmentIdx}]";
      var dialog = new SearchFieldWindow(path)
      {
        Owner = Window.GetWindow(this)
      };

      var dialogResult = dialog.ShowDialog();
      if (dialogResult == true && !string.IsNullOrEmpty(dialog.SearchValue))
      {
        Mouse.OverrideCursor = Cursors.Wait;
        ViewModel.StatusText = $"Searching {path} for exact match '{dialog.SearchValue}'...";
        // This is the same filter call as the plain field search, but with exactMatch: true.
        await ViewModel.ApplyFieldFilterAsync(segmentName, segmentIdx, fieldIdx, dialog.SearchValue, componentIndex, exactMatch: true);
        ViewModel.ShowReady();
        Mouse.OverrideCursor = null;
      }
    }
  }
}
