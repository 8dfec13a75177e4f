/*
 * Handles right-click entries on the parsed HL7 tree and forwards empty-state actions to the main
 * window. Each tree entry reads the ParsedNode stored in the clicked menu item's Tag and places
 * text on the clipboard. Success is reported through the view model's status text, and a clipboard
 * exception shows a warning box instead of escaping the handler. The empty-state actions do
 * nothing unless the view is hosted in a MainWindow.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelviRo;

/// <summary>
/// Right-click menu entries on the parsed HL7 tree view and the
/// empty-state actions that delegate to the main window.
/// </summary>
public partial class DocumentView
{
    private void CopyValue_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (mi.Tag is not ParsedNode node) return;
        // A null or empty value would put nothing useful on the clipboard, so the click is
        // ignored.
        if (string.IsNullOrEmpty(node.Value)) return;

        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, which is why
            // it sits inside the try.
            Clipboard.SetText(node.Value);
            if (ViewModel is not null)
                ViewModel.StatusText = Application_Strings.CopiedToClipboard;
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this),
                Application_Strings.CopyFailedPrefix + ex.Message,
                PageLayout_Strings.CopyErrorTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void CopyFieldPath_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem mi) return;
        if (mi.Tag is not ParsedNode node) return;
        // A node without a segment name cannot form a path, so nothing is copied.
        if (string.IsNullOrEmpty(node.Segment)) return;

        // The path uses only the indexes greater than zero. Segment "PID" with field 5 and
        // component 1 gives "PID.5.1", field 5 with component 0 gives "PID.5", and field 0 gives
        // "PID" whatever the component index is.
        var path = node.FieldIndex > 0
            ? (node.ComponentIndex > 0
                ? $"{node.Segment}.{node.FieldIndex}.{node.ComponentIndex}"
                : $"{node.Segment}.{node.FieldIndex}")
            : node.Segment;

        try
        {
            Clipboard.SetText(path);
            if (ViewModel is not null)
                ViewModel.StatusText = Application_Strings.CopiedFormat(path);
        }
        catch (Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this),
                Application_Strings.CopyFailedPrefix + ex.Message,
                PageLayout_Strings.CopyErrorTitle,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenLocalFiles_Click(object sender, RoutedEventArgs e)
    {
        // Opening files is the main window's job, so this only forwards the request.
        if (Window.GetWindow(this) is MainWindow mw)
            mw.TriggerOpenLocalFiles();
    }

    private void ConnectRemote_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is MainWindow mw)
            mw.TriggerConnectRemote();
    }
}
