/*
 * Helpers the other MainWindow pieces call: checking and collecting HL7 files before an import and
 * the question about acknowledgement messages, the status line, cancelling a tab drag, the ribbon's
 * document tests, the reload of a remote tab, the clean-up of downloaded remote files on close, the
 * open-recent paths, the jump from an activity-timeline entry and the rest of a tab drag.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Diagnostics;

namespace WelviRo;

public partial class MainWindow
{
    /// <summary>How much of a file's start is read to tell whether it holds HL7 messages.</summary>
    private const int Hl7ProbeChars = 64 * 1024;

    /// <summary>
    /// Opens a file for reading text; a file whose name ends in the gzip suffix is read through
    /// GZip.
    /// </summary>
    private static StreamReader OpenHl7Text(string path)
    {
        Stream stream = File.OpenRead(path);
        if (path.EndsWith(StringTable.gh(), StringComparison.OrdinalIgnoreCase))
        {
            stream = new GZipStream(stream, CompressionMode.Decompress);
        }

        return new StreamReader(stream);
    }

    /// <summary>
    /// True when the start of the file holds an MSH segment (the header every HL7 v2 message
    /// starts with), followed by its field separator. A file that can't be read gives false.
    /// </summary>
    private static bool LooksLikeHl7(string path)
    {
        try
        {
            using var reader = OpenHl7Text(path);
            var buffer = new char[Hl7ProbeChars];
            int read = reader.ReadBlock(buffer, 0, buffer.Length);
            var head = new string(buffer, 0, read);
            for (int i = head.IndexOf("MSH", StringComparison.Ordinal); i >= 0; i = head.IndexOf("MSH", i + 3, StringComparison.Ordinal))
            {
                if (i + 3 < head.Length && !char.IsLetterOrDigit(head[i + 3]) && !char.IsWhiteSpace(head[i + 3]))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Splits the paths into files that hold HL7 messages and files that are skipped (missing,
    /// unreadable or without an MSH segment), each in the order given.
    /// </summary>
    private static (string[] Valid, string[] Skipped) ValidateHl7Files(string[] files)
    {
        var valid = new List<string>();
        var skipped = new List<string>();
        foreach (var file in files)
        {
            (File.Exists(file) && LooksLikeHl7(file) ? valid : skipped).Add(file);
        }

        return (valid.ToArray(), skipped.ToArray());
    }

    /// <summary>Tells the user which files were left out; nothing is shown when none were.</summary>
    private void NotifySkippedFiles(string[] skipped)
    {
        if (skipped == null || skipped.Length == 0)
        {
            return;
        }

        const int MaxNamesShown = 10;
        var names = string.Join(Environment.NewLine, skipped.Take(MaxNamesShown).Select(Path.GetFileName));
        if (skipped.Length > MaxNamesShown)
        {
            names += Environment.NewLine + $"… and {skipped.Length - MaxNamesShown} more";
        }

        MessageBox.Show(this,
            "These files hold no HL7 messages and were skipped:" + Environment.NewLine + Environment.NewLine + names,
            "Files skipped",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Dropped or chosen paths as a list of files: a file is taken as it is, a folder gives every
    /// file below it that holds HL7 messages, in name order.
    /// </summary>
    private static List<string> CollectHl7Files(string[] inputPaths)
    {
        var files = new List<string>();
        foreach (var path in inputPaths)
        {
            if (File.Exists(path))
            {
                files.Add(path);
            }
            else if (Directory.Exists(path))
            {
                files.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                    .Where(LooksLikeHl7));
            }
        }

        return files;
    }

    /// <summary>
    /// True when any file holds an acknowledgement: a message whose MSH-9 message type starts with
    /// ACK. Files are read to the first one found; an unreadable file counts as holding none.
    /// </summary>
    private static bool FilesContainAcks(string[] files)
    {
        foreach (var file in files)
        {
            try
            {
                using var reader = OpenHl7Text(file);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    int msh = line.IndexOf("MSH", StringComparison.Ordinal);
                    if (msh < 0 || msh + 3 >= line.Length)
                    {
                        continue;
                    }

                    // MSH-1 is the separator itself, so after splitting MSH-9 is the ninth part.
                    var fields = line.Substring(msh).Split(line[msh + 3]);
                    if (fields.Length > 8 && fields[8].StartsWith("ACK", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
            }
        }

        return false;
    }

    /// <summary>
    /// Asks whether acknowledgement messages are left out of the import: true leaves them out,
    /// false keeps them, null cancels the import.
    /// </summary>
    private bool? PromptAboutAcks()
    {
        var answer = MessageBox.Show(this,
            "The files contain acknowledgement (ACK) messages." + Environment.NewLine + Environment.NewLine
            + "Leave the acknowledgements out of the import?",
            "Acknowledgement messages",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        return answer switch
        {
            MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            _ => null,
        };
    }

    /// <summary>Shows the text in the status bar.</summary>
    private void SetStatus(string text) => _vm.StatusText = text;

    /// <summary>Drops a tab drag that has begun; the tabs keep their order.</summary>
    private void CancelTabDrag()
    {
        // Only a drag that had begun holds the mouse capture, so only then is it released.
        if (_isDraggingTab && Mouse.Captured != null)
        {
            Mouse.Capture(null);
        }

        _isDraggingTab = false;
        _draggedTab = null;
        _dropTargetIndex = _dragFromIndex;
        _dropIndicator = null;
    }

    /// <summary>A document that can be picked for a message comparison: it holds data.</summary>
    private static bool IsSelectableDocument(DocumentViewModel doc) => doc.HasData;

    /// <summary>A document whose data is loaded and not being loaded or changed right now.</summary>
    private static bool HasLoadedData(DocumentViewModel doc) => doc.HasData && !doc.IsBusy;

    /// <summary>Reloads the active document from its remote source (RefreshRemoteCommand).</summary>
    private Task RefreshRemoteDocumentAsync()
        => _vm.ActiveDocument is { } doc ? RefreshRemoteTabAsync(doc) : Task.CompletedTask;

    /// <summary>
    /// Downloads a remote tab's files again and rebuilds its data; the message given by its id is
    /// shown again afterwards when the tab is still the active one.
    /// </summary>
    private async Task RefreshRemoteTabAsync(DocumentViewModel doc, long? selectedRowId)
    {
        await LoadRemoteFilesAsync(doc);
        if (selectedRowId.HasValue && _vm.ActiveDocument == doc && doc.HasData)
        {
            await GoToMessageAsync(doc, selectedRowId.Value);
        }
    }

    /// <summary>
    /// The element itself when it is of the given type, else its nearest such ancestor in the visual
    /// tree (the logical tree for content elements such as a Run).
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        var current = child;
        while (current != null)
        {
            if (current is T found)
            {
                return found;
            }

            current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        }

        return null;
    }

    /// <summary>
    /// Deletes the folders that remote files were downloaded into during this session; a folder
    /// still in use stays and is tried again on the next close.
    /// </summary>
    private static void CleanupRemoteDownloadFiles()
    {
        try
        {
            if (Directory.Exists(AppPaths.RemoteDownloadsRoot))
            {
                foreach (var dir in Directory.EnumerateDirectories(AppPaths.RemoteDownloadsRoot))
                {
                    try
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        AppLogger.Warn("Could not delete downloaded remote files: " + AppLogger.Describe(ex));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLogger.Warn("Could not clean up downloaded remote files: " + AppLogger.Describe(ex));
        }
    }

    /// <summary>Opens files from the recent list like files chosen in the Add Files dialog.</summary>
    private Task OpenRecentLocalFilesAsync(string[] files) => OpenLocalFilesAsync(files);

    /// <summary>Opens every file in a recent local folder (and below it) that holds HL7 messages.</summary>
    private async Task OpenRecentLocalFolderAsync(RecentFolderEntry entry)
    {
        var files = await Task.Run(() => CollectHl7Files(new[] { entry.Path }));
        if (files.Count == 0)
        {
            SetStatus("No HL7 files were found in " + entry.Path);
            return;
        }

        await OpenLocalFilesAsync(files.ToArray());
    }

    /// <summary>
    /// Opens the remote-files window connected to the recent file's server, in the folder that
    /// holds the file.
    /// </summary>
    private Task OpenRecentRemoteFileAsync(RecentFileEntry entry)
    {
        var remotePath = entry.RemotePath ?? string.Empty;
        int lastSlash = remotePath.LastIndexOf('/');
        var folder = lastSlash > 0 ? remotePath.Substring(0, lastSlash) : "/";
        return AddRemoteFilesAsync(window => window.PreFillConnection(entry.Host ?? string.Empty, entry.Port,
            entry.Protocol, entry.Username ?? string.Empty, entry.FtpEncryption, entry.ProfileId, folder, autoConnect: true));
    }

    /// <summary>Opens the remote-files window connected to the recent folder's server, in that folder.</summary>
    private Task OpenRecentRemoteFolderAsync(RecentFolderEntry entry)
        => AddRemoteFilesAsync(window => window.PreFillConnection(entry.Host ?? string.Empty, entry.Port,
            entry.Protocol, entry.Username ?? string.Empty, entry.FtpEncryption, entry.ProfileId, entry.Path, autoConnect: true));

    /// <summary>
    /// Save As on this computer: the chosen file becomes the document's save target, and the save
    /// then runs as Save does.
    /// </summary>
    private Task SaveLocallyAsync(string defaultFileName)
    {
        var doc = _vm.ActiveDocument;
        if (doc == null || !doc.HasData)
        {
            return Task.CompletedTask;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save As",
            FileName = defaultFileName,
            DefaultExt = Path.GetExtension(defaultFileName),
            AddExtension = true,
            OverwritePrompt = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return Task.CompletedTask;
        }

        RestoreSingleFileSourceInfo(doc, new[] { dialog.FileName });
        Save_Click(this, new RoutedEventArgs());
        return Task.CompletedTask;
    }

    /// <summary>
    /// Jumps from an activity-timeline entry: the tab that holds its document or its files is
    /// brought forward, and when that tab shows another list, or no tab matches, the entry is
    /// replayed there or in a new tab opened from the files the document had loaded.
    /// </summary>
    private async Task NavigateToActivityEntryAsync(ActivityEntry entry)
    {
        var entries = string.IsNullOrEmpty(entry.DocumentId)
            ? new[] { entry }
            : App.ActivityTimeline.GetDocumentEntriesUpTo(entry.DocumentId, entry.Id);
        var (files, _) = TimelineJumpResolver.CollectLoadedFiles(entries);
        var (kind, tab) = TimelineJumpResolver.ResolveJumpTarget(entry, entries, files, _vm.Documents);

        if (kind == TimelineJumpKind.ReplayInNewTab)
        {
            var existing = files.Where(File.Exists).ToArray();
            if (existing.Length == 0 || !_vm.CanAddNewTab)
            {
                SetStatus("The files of this activity are no longer available.");
                return;
            }

            tab = _vm.CreateNewDocument();
            ApplyUserSettings(tab);
            await tab.EnsureDatabaseAsync();
            tab.AddFiles(existing);
            if (!await tab.ImportAsync())
            {
                return;
            }
        }

        if (tab == null)
        {
            return;
        }

        _vm.ActiveDocument = tab;
        if (kind is TimelineJumpKind.Focus or TimelineJumpKind.ViewingThis || string.IsNullOrEmpty(entry.ReplayData))
        {
            return;
        }

        App.ActivityTimeline.IsReplaying = true;
        try
        {
            if (!await tab.RunReplayActionAsync(entry.ReplayData))
            {
                SetStatus(tab.LastReplayNote ?? string.Empty);
            }
        }
        finally
        {
            App.ActivityTimeline.IsReplaying = false;
        }
    }

    /// <summary>
    /// Continues a tab drag that TabItem_PreviewMouseLeftButtonDown began: once the mouse has
    /// moved past the system drag distance the tab is dragged, and the tab under the mouse becomes
    /// the drop target.
    /// </summary>
    private void TabItem_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedTab == null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(this);
        if (!_isDraggingTab)
        {
            if (Math.Abs(position.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            _isDraggingTab = true;
            Mouse.Capture(sender as IInputElement);
        }

        var hit = DocumentTabs.InputHitTest(e.GetPosition(DocumentTabs)) as DependencyObject;
        if (FindVisualParent<TabItem>(hit) is { DataContext: DocumentViewModel target })
        {
            _dropTargetIndex = _vm.Documents.IndexOf(target);
        }
    }

    /// <summary>Ends a tab drag: the dragged tab moves to the drop target and stays selected.</summary>
    private void TabItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var dragged = _draggedTab;
        if (dragged == null)
        {
            return;
        }

        if (_isDraggingTab && _dropTargetIndex >= 0 && _dropTargetIndex != _dragFromIndex)
        {
            _vm.MoveDocument(_dragFromIndex, _dropTargetIndex);
            _vm.ActiveDocument = dragged;
            e.Handled = true;
        }

        CancelTabDrag();
    }

    /// <summary>
    /// A document view changed a segment of its message (DocumentView's segment edits): the ribbon
    /// state follows the edited document.
    /// </summary>
    public void OnSegmentChanged() => QueueRibbonStateUpdate();
}
