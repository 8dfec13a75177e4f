/*
 * Moves the user to a linked message in a document tab and opens a chart window for the active
 * document.
 */
using System.Windows;
using System.Windows.Threading;

namespace WelviRo;

public partial class MainWindow
{
    /// <summary>
    /// Waits one dispatcher pass at background priority so the tab switch completes before the
    /// message is examined. It stops if the user has switched tabs in the meantime.
    /// </summary>
    private async Task GoToMessageAsync(DocumentViewModel targetDoc, long targetDbId)
    {
        if (!_vm.Documents.Contains(targetDoc) || targetDoc.IsDetached)
            return;

        targetDoc.SnapshotRow(targetDbId);
        _vm.ActiveDocument = targetDoc;
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        if (_vm.ActiveDocument != targetDoc)
            return;

        if (!await targetDoc.ExamineMessageAsync(targetDbId))
        {
            targetDoc.StatusText = AllText.Message("i4pzvlJueIt7hfae");
            return;
        }

        // Nothing is shown if no DocumentView is found in the tab control's visual tree.
        FindVisualChild<DocumentView>(DocumentTabs)?.ShowLinkedMessage(targetDoc, targetDbId);
    }

    private async void Graph_Click(object sender, RoutedEventArgs e)
    {
        var doc = _vm.ActiveDocument;
        if (doc == null || !doc.HasData)
            return;

        var analyticsVm = new GraphViewModel(_vm.ActiveDocument.Repository);
        var window = new GraphWindow(analyticsVm) { Owner = this };
        await analyticsVm.InitializeAsync();
        // The window is built before initialisation but is shown only when event types exist.
        if (analyticsVm.AllEventTypes.Count == 0)
        {
            MessageBox.Show(this, AllText.Message("L8LDNEriFscfLHCB"), AllText.Message("CN1H6i0GFgqlfjgJ"), MessageBoxButton.OK, MessageBoxImage.Information);
            window.Close();
            return;
        }

        window.ShowDialog();
    }
}
