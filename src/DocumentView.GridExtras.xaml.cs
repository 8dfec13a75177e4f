/*
 * Handles grid column sizing, the compare dialog, delete confirmation wording and the empty-state
 * menu for the document view. These handlers read the document view model and the row captured on
 * right-click. When the compare dialog or the empty-state menu needs the app window, they reach
 * the main window through the hosting window.
 */
using System.Windows;
using System.Windows.Controls;
using NHapi.Base.Model;

namespace WelviRo;

/// <summary>
/// Interaction logic for DocumentView.xaml
/// </summary>
public partial class DocumentView : UserControl
{
    /// <summary>
    /// Invalidates auto-width columns so WPF re-measures them from current content.
    /// </summary>
    public void InvalidateColumnWidths()
    {
        foreach (var col in MessagesGrid.Columns)
        {
            if (col.Width.IsAuto)
            {
                // Assigning a different width first makes the following Auto a real change, so the
                // column drops its previous measured width and sizes itself again from its current
                // cells.
                col.Width = new DataGridLength(0);
                col.Width = DataGridLength.Auto;
            }
        }
    }

    /// <summary>
    /// Opens the compare window with the right-clicked message preselected.
    /// </summary>
    private void CompareWith_Click(object sender, RoutedEventArgs e)
    {
        // Both the document view model and the row captured at right-click are needed. Without
        // either, no dialog opens.
        if (ViewModel is null || _rightClickedRow is null) return;

        var mw = Window.GetWindow(this) as MainWindow;
        // The compare dialog needs the main view model, read from the hosting window's
        // DataContext. Outside a MainWindow, the click does nothing.
        if (mw?.DataContext is not MainViewModel mainVm) return;

        var item = new CompareMessageItem { Document = ViewModel, Message = _rightClickedRow };
        // Setting Owner keeps the modal dialog above the main window, and ShowDialog blocks here
        // until it closes.
        new CompareWindow(mainVm, item, null) { Owner = mw }.ShowDialog();
    }

    /// <summary>
    /// Builds the confirmation question for deleting all messages above or below
    /// the right-clicked one, worded for filtered or unfiltered documents.
    /// </summary>
    private string DeleteAboveOrBelowQuestion(string where)
    {
        // The null-coalescing operator binds before the conditional, so a missing view model
        // counts as unfiltered and gets the wording for all messages.
        var scope = ViewModel?.HasActiveFilters ?? false
            ? Dialog_Strings.DeleteScopeFiltered
            : Dialog_Strings.DeleteScopeAll;
        return $"{Dialog_Strings.DeleteAboveOrBelowStart}{where}{Dialog_Strings.DeleteAboveOrBelowMiddle}{scope}{Dialog_Strings.DeleteAboveOrBelowEnd}";
    }

    /// <summary>
    /// Only shows the empty-state context menu when the clipboard holds an HL7 message.
    /// </summary>
    private void EmptyState_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // Marking the event handled stops the menu from opening when the clipboard text has no
        // message start.
        if (!Hl7Parser.ContainsMessageStart(ClipboardHelper.TryGetText()))
            e.Handled = true;
    }
}
