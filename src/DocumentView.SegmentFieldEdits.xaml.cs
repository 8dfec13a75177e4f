/*
 * Menu commands on the document view become edit requests to the view model: adding, deleting and
 * duplicating fields and segments, and updating one field value. Targets come either from explicit
 * arguments or from _rightClickedLocation, which must be set before the direct duplicate handlers
 * run. Each operation checks its inputs and stops quietly if they fail. Header segments are
 * refused with a message box. A wait cursor is shown while the view-model call is awaited, and a
 * finally block clears it even when the call throws. A field update also keeps table highlighting
 * off during the edit and then scrolls back to the edited field.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelviRo;

/// <summary>
/// Interaction logic for DocumentView.xaml
/// </summary>
public partial class DocumentView : UserControl
{
    private async Task DoAddFieldAsync(string segmentName, int segmentRepetition, int fieldIndex, int fieldRepetition)
    {
        // Field numbers start at 1, so a zero or negative index ends the method before any dialog
        // opens.
        if (ViewModel == null || string.IsNullOrEmpty(segmentName) || fieldIndex < 1) return;

        string version = GetMessageVersion(ViewModel.SelectedRawMessage);
        // The message version picks the component names, which the dialog uses to label each
        // component input.
        var componentNames = GetComponentNamesForField(segmentName, fieldIndex, version);

        var win = new AddFieldWindow($"{segmentName}-{fieldIndex}", componentNames) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;

        var components = win.Components;
        // If no components come back from the dialog, there is nothing to add.
        if (components.Count == 0) return;

        // The components are joined with the selected message's own component separator. For
        // example, if that separator is "^", the inputs "A" and "B" become "A^B".
        string newValue = string.Join(
            Hl7EncodingCharacters.FromMessage(ViewModel.SelectedRawMessage ?? string.Empty).ComponentSeparator,
            components);

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await ViewModel.AddFieldRepetitionInSelectedMessageAsync(segmentName, segmentRepetition, fieldIndex, fieldRepetition, newValue);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async Task DoDeleteFieldAsync(string segmentName, int segmentRepetition, int fieldIndex, int fieldRepetition)
    {
        if (ViewModel == null || string.IsNullOrEmpty(segmentName) || segmentRepetition < 1) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await ViewModel.DeleteFieldInSelectedMessageAsync(segmentName, segmentRepetition, fieldIndex, fieldRepetition);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async Task DoDeleteSegmentAsync(string segmentName, int segmentRepetition)
    {
        if (ViewModel == null || string.IsNullOrEmpty(segmentName) || segmentRepetition < 1) return;

        // The comparison ignores case, so "msh" is blocked too. The model is never called for a
        // header segment.
        if (segmentName.Equals("MSH", StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this), L.T("msg.msh_delete_forbidden"), L.T("msg.segment_delete"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await ViewModel.DeleteSegmentInSelectedMessageAsync(segmentName, segmentRepetition);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async void OnDuplicateSegmentDirect(object sender, RoutedEventArgs e)
    {
        // When no location was recorded at the right-click, the handler does nothing.
        if (_rightClickedLocation == null) return;
        await DoDuplicateSegmentAsync(
            _rightClickedLocation.Value.Segment,
            _rightClickedLocation.Value.SegmentRepetition);
    }

    private async void OnDuplicateFieldDirect(object sender, RoutedEventArgs e)
    {
        if (_rightClickedLocation == null) return;
        var loc = _rightClickedLocation.Value;
        // Only a positive field index leads to a duplicate. Zero or less ends the handler.
        if (loc.FieldIndex <= 0) return;

        await DoDuplicateFieldAsync(loc.Segment, loc.SegmentRepetition, loc.FieldIndex, loc.FieldRepetition);
    }

    private async Task DoDuplicateSegmentAsync(string segmentName, int segmentRepetition)
    {
        if (ViewModel == null || string.IsNullOrEmpty(segmentName) || segmentRepetition < 1) return;

        if (segmentName.Equals("MSH", StringComparison.OrdinalIgnoreCase))
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this), L.T("msg.msh_duplicate_forbidden"), L.T("msg.msh_duplicate_forbidden_title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await ViewModel.DuplicateSegmentInSelectedMessageAsync(segmentName, segmentRepetition);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async Task DoDuplicateFieldAsync(string segmentName, int segmentRepetition, int fieldIndex, int fieldRepetition)
    {
        if (ViewModel == null || string.IsNullOrEmpty(segmentName) || segmentRepetition < 1) return;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            await ViewModel.DuplicateFieldInSelectedMessageAsync(segmentName, segmentRepetition, fieldIndex, fieldRepetition);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private async void OnUpdateField(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag must carry the table row being edited. Otherwise the handler exits.
        if (sender is not MenuItem menuItem || menuItem.Tag is not Hl7TableRow tableRow)
            return;
        if (ViewModel == null) return;

        string fieldName = tableRow.Field;
        string currentValue = tableRow.Value ?? string.Empty;

        // The parsed segment name and field number, as the label below shows.
        var (segmentName, fieldIndex, component, sub) = ParseFieldPath(fieldName);

        if (fieldIndex <= 0 || string.IsNullOrWhiteSpace(segmentName))
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this), L.T("msg.path_parse_failed_edit_body"), L.T("msg.field_edit"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // With segmentName "PID", fieldIndex 5 and component 1, the label is "PID-5.1" when sub is 0,
        // and "PID-5.1.2" when sub is 2.
        string fieldLabel = component > 0
            ? (sub > 0 ? $"{segmentName}-{fieldIndex}.{component}.{sub}" : $"{segmentName}-{fieldIndex}.{component}")
            : $"{segmentName}-{fieldIndex}";

        long? selectedCount = await CountForEditAsync(ViewModel);
        // A null count cancels the edit before the dialog opens.
        if (selectedCount == null) return;

        var win = new EditFieldWindow(fieldLabel, currentValue, selectedCount.Value) { Owner = Window.GetWindow(this) };
        if (win.ShowDialog() != true) return;

        // The segment repetition is read from the row's Field text, while the field repetition
        // comes from a property of the row.
        int segmentRepetition = ExtractRepetitionFromHeader(tableRow.Field);
        int fieldRepetition = tableRow.FieldRepetitionIndex;

        try
        {
            Mouse.OverrideCursor = Cursors.Wait;

            // Table highlighting stays off while the model rewrites the data, and the finally
            // block turns it back on.
            _suppressTableHighlight = true;

            if (win.ApplyToAllMessages)
            {
                ViewModel.StatusText = $"{L.T("prefix.update")}{fieldLabel}{L.T("status.suffix.all_messages")}";
                // The all-messages update passes no repetition indexes, only the field path and
                // the new value.
                await ViewModel.UpdateFieldInAllMessagesAsync(segmentName, fieldIndex, component, win.NewValue, sub);
            }
            else
            {
                ViewModel.StatusText = $"{L.T("prefix.update")}{fieldLabel}{L.T("status.suffix.selected_message")}";
                await ViewModel.UpdateFieldInSelectedMessageAsync(segmentName, fieldIndex, component, win.NewValue, fieldRepetition, segmentRepetition, sub);
            }

            // The cursor is cleared before scrolling so the scroll runs with the normal cursor.
            // The finally block clears it again, which does no harm.
            Mouse.OverrideCursor = null;
            await ScrollToFieldAfterEditAsync(
                segmentName,
                segmentRepetition,
                fieldIndex,
                component,
                fieldRepetition);
        }
        finally
        {
            _suppressTableHighlight = false;
            Mouse.OverrideCursor = null;
        }
    }
}
