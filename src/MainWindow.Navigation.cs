/*
 * Creates new document tabs and clears the recent-file and recent-folder lists, refreshing each
 * menu's visibility after its list is cleared.
 */
using System.Windows;

namespace WelviRo;

public partial class MainWindow
{
    /// <summary>
    /// Settings and the database are set up before the title is assigned, so the timeline entry
    /// records the final title and document id. Nothing happens when no more tabs may be added.
    /// </summary>
    private async void CreateDocument(string title, bool hideEmptyState)
    {
        if (!_vm.CanAddNewTab)
            return;

        var document = _vm.CreateNewDocument();
        ApplyUserSettings(document);
        await document.EnsureDatabaseAsync();
        document.Title = title;
        if (hideEmptyState)
            document.ShowEmptyState = false;
        App.ActivityTimeline.Record(AllText.Message("Hmz1GZuhGLnCcrP3"), AllText.Message("IgVXHZDnC19gZbmf"), null, document.DocumentId, document.Title);
    }

    private async void RecentFilesClear_Click(object sender, RoutedEventArgs e)
    {
        await _recentFilesService.ClearAsync();
        // Runs after the clear finishes, so the menu sees the emptied list.
        UpdateRecentFilesMenuVisibility();
    }

    private async void RecentFoldersClear_Click(object sender, RoutedEventArgs e)
    {
        await _recentFoldersService.ClearAsync();
        UpdateRecentFoldersMenuVisibility();
    }
}
