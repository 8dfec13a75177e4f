/*
 * Keeps user-defined field-path columns in the message grid in step with the view model. The add
 * button asks for a path and hands it to the view model. The collection-changed handler then
 * mirrors each added, removed or reset entry into DataGrid columns. The _customColumnPaths map
 * links each grid column to its field path. It is the only thing that marks a column as custom, so
 * built-in columns are never removed. Every add and remove changes the map and the grid together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WelviRo;

public partial class DocumentView
{
    /// <summary>
    /// Adds a new custom column for a user-supplied field path.
    /// Triggered by the + button in the header.
    /// </summary>
    private async void AddCustomColumn_Click(object sender, RoutedEventArgs e)
    {
        _ = sender; _ = e;
        // The handler is async void so it can await the input dialog. A null, empty or blank
        // answer adds nothing.
        var userPath = await CustomInputDialog.ShowAsync(
            this,
            Header_Strings.PromptFieldPathTitle,
            Header_Strings.PromptFieldPathMessage,
            labelWidth: 220);
        if (!string.IsNullOrWhiteSpace(userPath) && ViewModel != null)
        {
            // The trimmed text is both the header and the field path, so " PID.3 " becomes a
            // column headed "PID.3" for path "PID.3".
            await ViewModel.AddCustomFieldColumnAsync(userPath.Trim(), userPath.Trim());
        }
    }

    /// <summary>
    /// Keeps the grid's custom columns in sync with the ViewModel's custom column collection.
    /// </summary>
    private void CustomFieldColumns_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add, Remove and Reset change the grid. The view model's entries arrive here as
        // CustomFieldColumn items.
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
        {
            foreach (CustomFieldColumn col in e.NewItems)
            {
                AddCustomColumnToGrid(col);
            }
        }
        else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldItems != null)
        {
            foreach (CustomFieldColumn col in e.OldItems)
            {
                // Removal goes by field path, and each removed entry takes away one matching grid
                // column.
                RemoveCustomColumnFromGrid(col.FieldPath);
            }
        }
        else if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            RemoveAllCustomColumns();
        }
    }

    /// <summary>
    /// Adds a DataGridTextColumn bound to MessageRow.CustomFields for a specific HL7 path.
    /// </summary>
    private void AddCustomColumnToGrid(CustomFieldColumn col)
    {
        var converter = TryFindResource("CustomFieldValueConverter") as IValueConverter;
        // If the converter resource is missing, the column is not created and not recorded in the
        // map.
        if (converter == null) return;

        // The binding passes the row's whole CustomFields value to the converter, and
        // ConverterParameter tells it which field path to extract.
        var binding = new System.Windows.Data.Binding("CustomFields")
        {
            Converter = converter,
            ConverterParameter = col.FieldPath
        };

        // Auto width lets InvalidateColumnWidths resize this column. Sorting is turned off for it.
        var gridCol = new DataGridTextColumn()
        {
            Header = col.Header,
            Binding = binding,
            Width = DataGridLength.Auto,
            MinWidth = 60,
            CanUserSort = false
        };

        if (TryFindResource("Hl7Chip_CustomColumnValueStyle") is Style chipStyle)
            gridCol.ElementStyle = chipStyle;

        // The column is recorded before it is added, so the map never lacks a column that is in
        // the grid.
        _customColumnPaths[gridCol] = col.FieldPath;
        MessagesGrid.Columns.Add(gridCol);
    }

    /// <summary>
    /// Removes an existing custom column bound to a specific field path.
    /// </summary>
    private void RemoveCustomColumnFromGrid(string fieldPath)
    {
        // Walking backwards keeps indexes valid after RemoveAt. Stopping at the first match means
        // duplicate paths lose only one column per removed entry.
        for (int i = MessagesGrid.Columns.Count - 1; i >= 0; i--)
        {
            var col = MessagesGrid.Columns[i];
            if (_customColumnPaths.TryGetValue(col, out var path) && path == fieldPath)
            {
                _customColumnPaths.Remove(col);
                MessagesGrid.Columns.RemoveAt(i);
                break;
            }
        }
    }

    /// <summary>
    /// Clears all custom columns from the grid.
    /// </summary>
    private void RemoveAllCustomColumns()
    {
        // There is no break here, so every column in the map goes, and columns not in the map
        // stay.
        for (int i = MessagesGrid.Columns.Count - 1; i >= 0; i--)
        {
            var col = MessagesGrid.Columns[i];
            if (_customColumnPaths.ContainsKey(col))
            {
                _customColumnPaths.Remove(col);
                MessagesGrid.Columns.RemoveAt(i);
            }
        }
    }
}
