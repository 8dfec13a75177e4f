/*
 * Code-behind for the document view that drives navigation in the parsed tree and table, opening
 * of embedded documents, and the message grid's sorting, paging box, context menu, CSV copy and
 * export, selection syncing and paste. The grid handlers share state: the preview right-click
 * handler records the column, header flag and row under the pointer into _rightClickedColumn,
 * _rightClickedOnHeader and _rightClickedRow, and ContextMenuOpening, RemoveColumn_Click and
 * PasteIntoDocument_Click read or clear them afterwards. _customColumnPaths maps user-added grid
 * columns to their field paths and decides how sorting, sort arrows, CSV headers and cells treat
 * each column. Sorting and paging are delegated to the view model, and the grid only reflects its
 * state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace WelviRo;

public partial class DocumentView : UserControl
{
    /// <summary>
    /// Counts segments whose name matches case-insensitively, so segmentRepetition is 1-based: for
    /// "OBX" with repetition 2, the second OBX is used. It selects the deepest node it can reach. A
    /// fieldIndex of 0 or less selects the segment. A fieldRepetitionIndex of 0 or less accepts the
    /// first field with that index. A component that is missing or not applicable falls back to
    /// selecting the field.
    /// </summary>
    private void ExpandAndSelectTreeViewItem(string segment, int segmentRepetition, int fieldIndex, int componentIndex, bool focusTreeView = true, int fieldRepetitionIndex = 0)
    {
        if (ViewModel == null)
            return;

        int currentSegmentCount = 0;
        foreach (var segmentNode in ViewModel.ParsedRoot.Children)
        {
            if (segmentNode.Segment.Equals(segment, StringComparison.OrdinalIgnoreCase))
            {
                currentSegmentCount++;

                if (currentSegmentCount == segmentRepetition)
                {
                    var segmentTreeItem = GetTreeViewItem(ParsedTree, segmentNode);
                    // If the segment's container cannot be realized, the loop goes on, but no
                    // later segment can match the count again, so nothing is selected.
                    if (segmentTreeItem != null)
                    {
                        segmentTreeItem.IsExpanded = true;
                        // Forcing layout after expanding makes the child containers exist, so the
                        // field lookup below can find them.
                        segmentTreeItem.UpdateLayout();

                        if (fieldIndex > 0)
                        {
                            foreach (var fieldNode in segmentNode.Children)
                            {
                                if (fieldNode.FieldIndex == fieldIndex &&
                                    (fieldRepetitionIndex <= 0 || fieldNode.RepetitionIndex == fieldRepetitionIndex))
                                {
                                    var fieldTreeItem = GetTreeViewItem(segmentTreeItem, fieldNode);
                                    if (fieldTreeItem != null)
                                    {
                                        // Encoding-character fields are never descended into, even
                                        // when they have children, so a component request on them
                                        // selects the field itself.
                                        if (componentIndex > 0 && fieldNode.Children.Count > 0 && !fieldNode.IsEncodingCharacters)
                                        {
                                            fieldTreeItem.IsExpanded = true;
                                            fieldTreeItem.UpdateLayout();

                                            foreach (var componentNode in fieldNode.Children)
                                            {
                                                if (componentNode.ComponentIndex == componentIndex)
                                                {
                                                    var componentTreeItem = GetTreeViewItem(fieldTreeItem, componentNode);
                                                    if (componentTreeItem != null)
                                                    {
                                                        componentTreeItem.IsSelected = true;
                                                        componentTreeItem.BringIntoView();
                                                        if (focusTreeView)
                                                            ParsedTree.Focus();
                                                    }
                                                    // Returns once the component is matched, even when
                                                    // its container could not be realized, so in that
                                                    // case no node is selected.
                                                    return;
                                                }
                                            }
                                        }

                                        fieldTreeItem.IsSelected = true;
                                        fieldTreeItem.BringIntoView();
                                        if (focusTreeView)
                                            ParsedTree.Focus();
                                        return;
                                    }
                                }
                            }
                        }

                        segmentTreeItem.IsSelected = true;
                        segmentTreeItem.BringIntoView();
                        if (focusTreeView)
                            ParsedTree.Focus();
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Under virtualization, items that are off-screen have no container. When the first lookup
    /// fails, this expands the parent, forces layout, scrolls the item's index into view through
    /// the panel and asks again. It returns null if the item is not in Items or still has no
    /// container.
    /// </summary>
    private static TreeViewItem? GetTreeViewItem(ItemsControl container, object item)
    {
        var tvi = container.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
        if (tvi != null) return tvi;

        if (container is TreeViewItem parentTvi)
        {
            parentTvi.IsExpanded = true;
            parentTvi.UpdateLayout();
        }

        var index = container.Items.IndexOf(item);
        if (index >= 0)
        {
            var stackPanel = FindVisualChild<VirtualizingStackPanel>(container);
            // With no VirtualizingStackPanel in the container, nothing is scrolled and the second
            // lookup relies on the forced layout alone.
            stackPanel?.BringIndexIntoViewPublic(index);
            container.UpdateLayout();
        }

        return container.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
    }

    /// <summary>
    /// ScrollIntoView only makes the row visible, often at the bottom edge. The row's offset inside
    /// the viewport is then added to the current offset so the row lands at the top. Example: with
    /// VerticalOffset 120 and the row drawn at Y=300, the new offset is 420.
    /// </summary>
    private void ScrollParsedTableToTop(object item)
    {
        ParsedTable.ScrollIntoView(item);
        ParsedTable.UpdateLayout();

        var scrollViewer = FindVisualChild<ScrollViewer>(ParsedTable);
        if (scrollViewer == null) return;

        var row = ParsedTable.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
        if (row == null) return;

        var presenter = FindVisualChild<ScrollContentPresenter>(scrollViewer);
        // Measures against the content presenter when there is one, otherwise against the
        // ScrollViewer itself.
        Visual ancestor = (Visual?)presenter ?? scrollViewer;

        var transform = row.TransformToAncestor(ancestor);
        var position = transform.Transform(new Point(0, 0));

        scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + position.Y);
    }

    /// <summary>
    /// Searches depth-first: each child's whole subtree is searched before the next sibling. It
    /// returns the first match, or null if none is found.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match) return match;

            var descendant = FindVisualChild<T>(child);
            if (descendant != null) return descendant;
        }
        return null;
    }

    private void OpenEmbeddedContent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (button.Tag is not ParsedNode node) return;
        if (!node.HasEmbeddedContent) return;

        // The button's type is only a fallback. The content itself is always extracted again from
        // the whole selected raw message.
        OpenEmbeddedContent(node.EmbeddedContentType);
    }

    private void OpenEmbeddedContentFromTable_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button) return;
        if (button.Tag is not Hl7TableRow row) return;
        if (!row.HasEmbeddedContent) return;

        OpenEmbeddedContent(row.EmbeddedContentType);
    }

    /// <summary>
    /// Tries structured extraction first, which may also report the content type and document type,
    /// then a plain base64 scan. A type detected from the data wins over the caller's type. Any
    /// exception from extraction or from building a window is reported in an error box and not
    /// rethrown.
    /// </summary>
    private void OpenEmbeddedContent(EmbeddedContentType contentType)
    {
        try
        {
            var rawMessage = (DataContext as DocumentViewModel)?.SelectedRawMessage;

            if (string.IsNullOrEmpty(rawMessage))
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    "No message selected or message data is not available.",
                    "Embedded Content",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var (base64, detectedType, documentType) = Hl7Parser.ExtractEmbeddedDataFromRawMessage(rawMessage);

            if (string.IsNullOrEmpty(base64))
                base64 = Hl7Parser.ExtractBase64FromRawMessage(rawMessage);

            if (string.IsNullOrEmpty(base64))
            {
                MessageBox.Show(
                    Window.GetWindow(this),
                    "No embedded content (PDF or RTF) found in this message.",
                    "Embedded Content",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Example: extraction detects None and the button says Rtf, so the RTF viewer is used.
            // Any type other than Rtf goes to the PDF viewer.
            var effectiveType = detectedType != EmbeddedContentType.None ? detectedType : contentType;

            switch (effectiveType)
            {
                case EmbeddedContentType.Pdf:
                    new PdfViewerWindow(base64) { Owner = Window.GetWindow(this) }.Show();
                    break;
                case EmbeddedContentType.Rtf:
                    new EmbeddedContentViewerWindow(base64, effectiveType, documentType) { Owner = Window.GetWindow(this) }.Show();
                    break;
                default:
                    new PdfViewerWindow(base64) { Owner = Window.GetWindow(this) }.Show();
                    break;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                Window.GetWindow(this),
                $"Error opening content: {ex.Message}",
                "Embedded Content",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Preview events run before the context menu opens, so this records what lay under the pointer
    /// for ContextMenuOpening. The column comes from the header if one was hit, otherwise from the
    /// cell.
    /// </summary>
    private void MessagesGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        var header = FindAncestor<DataGridColumnHeader>(source);
        _rightClickedOnHeader = header != null;
        _rightClickedColumn = header?.Column ?? FindAncestor<DataGridCell>(source)?.Column;

        if (FindAncestor<DataGridRow>(source) is DataGridRow row &&
            sender is DataGrid grid)
        {
            _rightClickedRow = row.DataContext as MessageRow;

            // Right-clicking a row inside a multi-row selection keeps that selection; any other
            // row becomes the single selection.
            if (!(grid.SelectedItems.Count > 1 && grid.SelectedItems.Contains(row.DataContext)))
            {
                // SetCurrentValue changes the selection without replacing a binding on
                // SelectedItem with a local value.
                grid.SetCurrentValue(Selector.SelectedItemProperty, row.DataContext);
            }
        }
        else
        {
            _rightClickedRow = null;
        }
    }

    private async void MessagesGrid_Sorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the DataGrid from sorting its own view; ordering comes
        // only from the view model.
        e.Handled = true;
        if (ViewModel == null) return;

        // A null SortMemberPath becomes empty, which falls to the default case and leaves the sort
        // unchanged.
        string path = e.Column.SortMemberPath ?? "";

        // Custom columns are checked before the built-in paths, so a custom path that equals a
        // built-in name still sorts by the custom field.
        if (_customColumnPaths.TryGetValue(e.Column, out var cfSortPath))
        {
            ViewModel.SortByCustomField(cfSortPath);
            ApplySortIndicators();
            return;
        }

        switch (path)
        {
            case var p when p == Strings.DataCol_Original:
                ViewModel.SortBy(MessageSortColumn.Original);
                break;
            case var p when p == Strings.DataCol_MsgType:
                ViewModel.SortBy(MessageSortColumn.MsgType);
                break;
            case var p when p == Strings.DataCol_ControlId:
                ViewModel.SortBy(MessageSortColumn.ControlId);
                break;
            case var p when p == Strings.DataCol_Name:
                ViewModel.SortBy(MessageSortColumn.PatientName);
                break;
            case var p when p == Strings.DataCol_PatientId:
                ViewModel.SortBy(MessageSortColumn.PatientId);
                break;
            case var p when p == Strings.DataCol_File:
                ViewModel.SortBy(MessageSortColumn.File);
                break;
            case var p when p == Strings.DataCol_Timestamp:
                ViewModel.SortBy(MessageSortColumn.Timestamp);
                break;
            default:
                // Unknown columns return before the indicators are touched.
                return;
        }

        ApplySortIndicators();

        var desired = ViewModel.CurrentOrderIds;
        var sourceItem = Mouse.DirectlyOver as DependencyObject;
        // Walks up from the element under the mouse to find whether the sort came from a row, a
        // header or a scrollbar.
        while (sourceItem != null &&
               !(sourceItem is DataGridRow || sourceItem is DataGridColumnHeader || sourceItem is ScrollBar))
        {
            sourceItem = VisualTreeHelper.GetParent(sourceItem);
        }

        var stillCurrent = ViewModel.CurrentOrderIds.SequenceEqual(desired);
        // A header click whose order still matches stops here. Other origins also commit whatever
        // is in the page box.
        if (sourceItem is DataGridColumnHeader && stillCurrent)
            return;

        await CommitPageBoxAsync();
    }

    /// <summary>
    /// Returns null for any other path, so those columns never show a sort arrow. It must stay in
    /// step with the switch in MessagesGrid_Sorting.
    /// </summary>
    private static MessageSortColumn? MapSortColumn(string sortMemberPath)
    {
        switch (sortMemberPath)
        {
            case var p when p == Strings.DataCol_Original: return MessageSortColumn.Original;
            case var p when p == Strings.DataCol_MsgType: return MessageSortColumn.MsgType;
            case var p when p == Strings.DataCol_ControlId: return MessageSortColumn.ControlId;
            case var p when p == Strings.DataCol_Name: return MessageSortColumn.PatientName;
            case var p when p == Strings.DataCol_PatientId: return MessageSortColumn.PatientId;
            case var p when p == Strings.DataCol_File: return MessageSortColumn.File;
            case var p when p == Strings.DataCol_Timestamp: return MessageSortColumn.Timestamp;
            default: return null;
        }
    }

    /// <summary>
    /// Custom columns never show an arrow, even while sorted by a custom field. A built-in column
    /// shows one only when it is the sort column and the sort is not the default. Example:
    /// Timestamp descending puts a Descending arrow on the timestamp column and clears all others.
    /// </summary>
    private void ApplySortIndicators()
    {
        MessageSort sort = ViewModel?.Sort ?? MessageSort.Default;
        foreach (var col in MessagesGrid.Columns)
        {
            if (_customColumnPaths.ContainsKey(col))
            {
                col.SortDirection = null;
                continue;
            }
            MessageSortColumn? mapped = MapSortColumn(col.SortMemberPath);
            col.SortDirection = (mapped != null && mapped == sort.Column && !sort.IsDefault)
                ? (sort.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending)
                : null;
        }
    }

    private async void PageBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter is marked handled so no other handler acts on it. A later loss of focus
            // commits again, but the page then equals CurrentPage, so nothing reloads.
            e.Handled = true;
            await CommitPageBoxAsync();
        }
    }

    private async void PageBox_LostFocus(object sender, RoutedEventArgs e)
    {
        await CommitPageBoxAsync();
    }

    private void PageBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Selecting all on focus lets a typed number replace the old one.
        PageBox.SelectAll();
    }

    /// <summary>
    /// Holds seven fixed cells, then one per custom column in MessagesGrid.Columns order, with an
    /// empty string for a missing value. It must match RowHeaders in count and order, and both walk
    /// the columns the same way.
    /// </summary>
    private List<string> RowCells(MessageRow row)
    {
        var cells = new List<string>
        {
            row.RowNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
            row.MsgType,
            row.ControlId,
            row.PatientName,
            row.PatientId,
            row.File,
            row.Msh7
        };
        foreach (var col in MessagesGrid.Columns)
        {
            if (_customColumnPaths.TryGetValue(col, out var cfPath))
                cells.Add(row.CustomFields != null && row.CustomFields.TryGetValue(cfPath, out var v) ? v : "");
        }
        return cells;
    }

    /// <summary>
    /// Custom headers use the column's Header text, or an empty string when there is none.
    /// </summary>
    private List<string> RowHeaders()
    {
        var headers = new List<string>
        {
            Strings.Col_Hash,
            Strings.Col_MessageType,
            Strings.Col_ControlId,
            Strings.Col_Name,
            Strings.Col_PatientId,
            Strings.Col_File,
            Strings.Col_Msh7
        };
        foreach (var col in MessagesGrid.Columns)
        {
            if (_customColumnPaths.ContainsKey(col))
                headers.Add(col.Header?.ToString() ?? "");
        }
        return headers;
    }

    /// <summary>
    /// Uses the selected rows in selection order, otherwise all rows of the view model. It returns
    /// an empty list when there is no view model.
    /// </summary>
    private List<MessageRow> RowsForExport()
    {
        var selected = MessagesGrid.SelectedItems.OfType<MessageRow>().ToList();
        return selected.Count > 0 ? selected : ViewModel?.Rows.ToList() ?? new List<MessageRow>();
    }

    /// <summary>
    /// Message ids in row-number order, with duplicates removed.
    /// </summary>
    public IReadOnlyList<long> SelectedMessageIds(DocumentViewModel doc) =>
        SelectedRows(doc).Select(r => r.Id).Distinct().ToList();

    public void ShowLinkedMessage(DocumentViewModel doc, long messageId)
    {
        // Acts only when doc is the document shown here and its current row is that message.
        if (ViewModel != doc || MessagesGrid.SelectedItem is not MessageRow row ||
            row.Id != messageId)
            return;

        // Trims a multi-selection down to that one row. The removals are listed first with ToList
        // so the collection is not changed while it is being enumerated.
        foreach (var stale in MessagesGrid.SelectedItems.OfType<MessageRow>()
                     .Where(r => r != row).ToList())
            MessagesGrid.SelectedItems.Remove(stale);
        MessagesGrid.ScrollIntoView(row);
    }

    /// <summary>
    /// Rows are ordered by RowNumber. The list is empty when doc is not the document shown in this
    /// view.
    /// </summary>
    public IReadOnlyList<MessageRow> SelectedRows(DocumentViewModel doc) =>
        ViewModel == doc
            ? MessagesGrid.SelectedItems.OfType<MessageRow>().OrderBy(r => r.RowNumber).ToList()
            : Array.Empty<MessageRow>();

    private void CopySelectedRows_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = RowsForExport();
            if (rows.Count == 0)
                return;

            var sb = new StringBuilder();
            // Header cells are joined without escaping; only data cells go through
            // CsvWriter.Escape.
            sb.AppendLine(string.Join(Strings.Csv_Separator, RowHeaders()));
            foreach (var row in rows)
                sb.AppendLine(string.Join(Strings.Csv_Separator, RowCells(row).Select(CsvWriter.Escape)));

            // The status line reports success with the row count, or failure. Exceptions are only
            // logged, with no dialog shown.
            bool copied = ClipboardHelper.TrySetText(sb.ToString());
            if (ViewModel != null)
                ViewModel.StatusText = !copied
                    ? Strings.DataCol_CopySelected_Failed
                    : $"{Strings.DataCol_CopySelected_Copied_Prefix}{rows.Count}{Strings.Common_RowsSeparator}{(rows.Count == 1 ? Strings.Common_Row : Strings.Common_Rows)}{Strings.Common_ToClipboardSuffix}";
        }
        catch (Exception ex)
        {
            AppLogger.Error(Strings.DataCol_CopySelected_Log, ex);
        }
    }

    private void ExportRows_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var rows = RowsForExport();
            if (rows.Count == 0)
                return;

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = Strings.DataCol_Export_Title,
                Filter = Strings.DataCol_Export_Filter,
                DefaultExt = Strings.DataCol_Export_DefaultExt,
                FileName = Strings.DataCol_Export_DefaultFileName,
                AddExtension = true,
                OverwritePrompt = true
            };
            // A cancelled dialog returns before any CSV is built.
            if (dlg.ShowDialog(Window.GetWindow(this)) != true)
                return;

            var csv = CsvWriter.Build(RowHeaders(), rows.Select(r => (IEnumerable<string>)RowCells(r)));
            CsvWriter.WriteFile(dlg.FileName, csv);

            if (ViewModel != null)
                ViewModel.StatusText = $"{Strings.DataCol_Export_Exported_Prefix}{rows.Count}{Strings.Common_RowsSeparator}{(rows.Count == 1 ? Strings.Common_Row : Strings.Common_Rows)}{Strings.Common_To}{dlg.FileName}";
        }
        catch (Exception ex)
        {
            AppLogger.Error(Strings.DataCol_Export_Log, ex);
            MessageBox.Show(Window.GetWindow(this),
                            $"{Strings.Export_CouldNotWriteFilePrefix}{ex.Message}",
                            Strings.DataCol_Export_Title,
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
        }
    }

    private void MessagesGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewModel == null)
            return;
        if (sender is not DataGrid grid)
            return;

        // Selection changes while a switch is in progress are ignored, so they do not overwrite
        // the view model's selection.
        if (IsSwitchInProgress)
            return;

        // The full selection is pushed first, then the primary row. The equality checks avoid
        // needless assignments.
        ViewModel.SetSelectedRows(grid.SelectedItems.OfType<MessageRow>());

        if (grid.SelectedItem is MessageRow row)
        {
            if (ViewModel.SelectedRow != row)
                ViewModel.SelectedRow = row;
        }
        else if (grid.SelectedItem == null && ViewModel.SelectedRow != null)
        {
            ViewModel.SelectedRow = null;
        }
    }

    private void MessagesGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (MessagesGrid.ContextMenu == null)
        {
            e.Handled = true;
            return;
        }

        // WPF reports both cursor coordinates as -1 when the menu is opened from the keyboard. The
        // recorded mouse state is then stale and is cleared.
        if (e.CursorLeft < 0 && e.CursorTop < 0)
        {
            _rightClickedColumn = null;
            _rightClickedOnHeader = false;
            _rightClickedRow = null;
        }

        string? customPath = null;
        string? columnHeader = null;
        if (_rightClickedColumn != null && _customColumnPaths.TryGetValue(_rightClickedColumn, out var cfPath))
        {
            customPath = cfPath;
            columnHeader = _rightClickedColumn.Header?.ToString();
        }
        bool isCustomColumn = customPath != null;

        // With no row recorded and no header hit, the selected row stands in, so keyboard-opened
        // menus still act on it.
        if (!_rightClickedOnHeader && _rightClickedRow == null &&
            MessagesGrid.SelectedItem is MessageRow sel)
        {
            _rightClickedRow = sel;
        }

        bool rowHit = _rightClickedRow != null;
        string? clipboardText = ClipboardHelper.TryGetText();
        // Pasting is not offered from a header.
        bool pasteAvailable = !_rightClickedOnHeader && Hl7Parser.ContainsMessageStart(clipboardText);

        // When there is nothing to show, the menu is suppressed.
        if (!rowHit && !pasteAvailable && !isCustomColumn)
        {
            e.Handled = true;
            return;
        }

        var rowVisibility = rowHit ? Visibility.Visible : Visibility.Collapsed;
        CopyMessageMenuItem.Visibility = rowVisibility;
        DeleteSeparator.Visibility = rowVisibility;
        DeleteMessageMenuItem.Visibility = rowVisibility;
        DeleteBulkSeparator.Visibility = rowVisibility;
        DeleteAllButThisMenuItem.Visibility = rowVisibility;
        DeleteAllAboveMenuItem.Visibility = rowVisibility;
        DeleteAllBelowMenuItem.Visibility = rowVisibility;

        var documents = (Window.GetWindow(this) as MainWindow)?.DataContext is MainViewModel mainVm
            ? mainVm.Documents
            : null;
        // A null document list makes this comparison false.
        bool canCompare = documents?.Count >= 2;
        var compareVisibility = rowHit && canCompare ? Visibility.Visible : Visibility.Collapsed;
        CompareWithMenuItem.Visibility = compareVisibility;
        CompareStructureWithMenuItem.Visibility = compareVisibility;
        // Compare items appear with two documents, but structure comparison is enabled only when
        // another document has data.
        CompareStructureWithMenuItem.IsEnabled = documents != null &&
            documents.Any(d => d != ViewModel && d.HasData);
        CompareWithSeparator.Visibility = compareVisibility;

        PasteMessageMenuItem.Visibility = pasteAvailable ? Visibility.Visible : Visibility.Collapsed;
        PasteMessageSeparator.Visibility = pasteAvailable && rowHit ? Visibility.Visible : Visibility.Collapsed;

        RemoveColumnMenuItem.Visibility = isCustomColumn ? Visibility.Visible : Visibility.Collapsed;
        // Separators appear only when there are items on both sides of them.
        RemoveColumnSeparator.Visibility = isCustomColumn && (rowHit || pasteAvailable) ? Visibility.Visible : Visibility.Collapsed;
        if (isCustomColumn)
            RemoveColumnMenuItem.Header = string.IsNullOrWhiteSpace(columnHeader)
                ? Strings.DataCol_RemoveColumn_Generic
                : $"{Strings.DataCol_RemoveColumn_Named_Prefix}{columnHeader}{Strings.Common_QuoteCloseSuffix}";

        if (rowHit)
        {
            int selCount = MessagesGrid.SelectedItems.OfType<MessageRow>().Count();
            CopyMessageMenuItem.Header = selCount <= 1
                ? Strings.DataCol_Copy_Single
                : $"{Strings.DataCol_Copy_Multiple_Prefix}{selCount}{Strings.Common_Rows}";
        }
    }

    private void RemoveColumn_Click(object sender, RoutedEventArgs e)
    {
        // Uses the column from the last right-click. Built-in columns are ignored.
        if (ViewModel == null || _rightClickedColumn == null)
            return;
        if (_customColumnPaths.TryGetValue(_rightClickedColumn, out var path))
            ViewModel.RemoveCustomFieldColumn(path);
    }

    private async void PasteIntoDocument_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null)
            return;

        // The clipboard is read again because it may have changed since the menu opened.
        string? clipboardText = ClipboardHelper.TryGetText();
        if (!Hl7Parser.ContainsMessageStart(clipboardText))
        {
            ViewModel.StatusText = Strings.DataCol_Paste_NoMessages;
            return;
        }

        // Clears the recorded row so a later keyboard-opened menu does not reuse it.
        _rightClickedRow = null;
        await ViewModel.PasteMessagesFromText(clipboardText!);
    }
}
