/*
 * Handles the main window's menu and ribbon actions: jumping to a message in a tab, building HL7
 * field-filter views, removing PHI, saving to local or remote targets, exporting to Excel, PDF or
 * archives, keeping the recent files and folders menus, and saving session state when the window
 * closes. Most handlers read the active document from _vm, run heavy work either through Task.Run
 * or through awaited document methods, and report back with SetStatus, message boxes and
 * SaveProgressWindow. Selection comes from the visible DocumentView when the document is active,
 * and otherwise from the document's own selection rows. On close, window geometry and open
 * documents are saved before _vm is disposed, and the database paths of restorable documents are
 * handed to Dispose.
 */
using ClosedXML.Excel;
using Microsoft.Win32;
using QuestPDF.Fluent;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Collections.Generic;

namespace WelviRo;

public partial class MainWindow : Window
{
    /// <summary>
    /// The grid's selection is only consulted when doc is the active document. For any other
    /// document, or when the grid has nothing selected, the document's own GetSelectionRows list is
    /// used. The result is a new list of refs and can be empty.
    /// </summary>
    private IReadOnlyList<MessageRef> SelectedMessageRefsOf(DocumentViewModel doc)
    {
        IReadOnlyList<MessageRow> selectedItems = doc == _vm.ActiveDocument
            ? FindVisualChild<DocumentView>(DocumentTabs)?.SelectedRows(doc) ?? Array.Empty<MessageRow>()
            : Array.Empty<MessageRow>();

        if (selectedItems.Count == 0)
        {
            selectedItems = doc.GetSelectionRows();
        }
        return selectedItems.Select(row => row.Ref).ToList();
    }

    /// <summary>
    /// Adds a position suffix only when two or more open documents share exactly the same Title.
    /// Example: for documents [A, B, A], the first becomes "A (1)", the second "A (3)", and B stays
    /// "B". The number is the 1-based index in the whole list, not a count among the duplicates. A
    /// blank Title is shown as "File".
    /// </summary>
    private static string TabTitleFor(
        DocumentViewModel doc,
        IReadOnlyList<DocumentViewModel> documents)
    {
        string baseTitle = string.IsNullOrWhiteSpace(doc.Title) ? "File" : doc.Title;
        if (documents.Count(candidate => candidate.Title == doc.Title) < 2)
        {
            return baseTitle;
        }

        int instance = 0;
        // ReferenceEquals finds this exact instance, so documents with equal titles still get
        // different numbers. If doc is not in the list, instance stays 0 and the suffix reads
        // "(0)".
        for (int index = 0; index < documents.Count; index++)
        {
            if (ReferenceEquals(documents[index], doc))
            {
                instance = index + 1;
                break;
            }
        }

        return $"{baseTitle} ({instance})";
    }

    private void ResourcesUsed_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Toggles the resource statistics panel. HideResourceStats_Click below can only turn it
        // off.
        _vm.ShowResourceStats = !_vm.ShowResourceStats;
    }

    private void HideResourceStats_Click(
        object sender,
        RoutedEventArgs e)
    {
        _vm.ShowResourceStats = false;
    }

    private void Hl7Lookup_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Failures to open the lookup window are only logged. The user sees no message box.
        try
        {
            Hl7LookupWindow.ShowSingleton(this);
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to open the HL7 Lookup window", ex);
        }
    }

    private void InterfacePlanner_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Only the Registered license type opens the planner. Every other license type gets the
        // information box and no window.
        if (App.LicenseService.GetLicense().Type != LicenseType.Registered)
        {
            MessageBox.Show(
                "Interface Planner and test data builder are available to all registered users.",
                "Interface Planner",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var window = new InterfacePlannerWindow
        {
            Owner = this
        };
        
        // The planner is modeless and owned by this window. When it closes, this window is
        // activated again.
        window.Closed += (_, _) =>
        {
            Activate();
        };
        
        window.Show();
    }

    private void ActivityTimeline_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The callback given to the singleton timeline window routes a chosen entry back to
        // NavigateToActivityEntryAsync in this window.
        ActivityTimelineWindow.ShowSingleton(
            this,
            async entry =>
            {
                await NavigateToActivityEntryAsync(entry);
            });
    }

    private void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        CheckForUpdate_Click(sender, e);
    }

    private void About_Click(
        object sender,
        RoutedEventArgs e)
    {
        var window = new AboutWindow
        {
            Owner = this
        };

        window.ShowDialog();
    }

    private void HelpTopics_Click(
        object sender,
        RoutedEventArgs e)
    {
        OpenHelpWindow();
    }

    /// <summary>
    /// A null topicId opens help without a specific topic. The help window is modeless and owned by
    /// this window.
    /// </summary>
    private void OpenHelpWindow(string topicId = null)
    {
        var window = new HelpWindow(topicId)
        {
            Owner = this
        };
        window.Show();
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseWindow(App.LicenseService)
        {
            Owner = this
        };
        window.ShowDialog();
        // The register button is refreshed after the modal license dialog closes, whatever the
        // dialog returned.
        UpdateRegisterButton();
    }

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(App.SettingsService)
        {
            Owner = this
        };

        // Nothing is reapplied when the dialog is cancelled or reports no changed settings.
        if (window.ShowDialog() != true || !window.SettingsChanged) return;

        // Settings are reloaded from the service rather than read from the window. Theme and text
        // size are applied app-wide, and view mode and empty-field display are pushed to every
        // open document, not only the active one. Syntax highlights are then refreshed.
        var updated = App.SettingsService.Load();
        App.ApplyTheme(updated.Theme);
        App.ApplyTextSize(updated.TextSizePercent);

        foreach (var doc in _vm.Documents)
        {
            doc.Hl7ViewMode = updated.Hl7ViewMode;
            doc.ShowEmptyFields = updated.ShowEmptyFields;
        }

        RefreshActiveSyntaxHighlights();
    }

    /// <summary>
    /// Removes invalid file-name characters, trims, and cuts the result to 50 characters. Blank
    /// input, or a name that ends up empty, falls back to "HL7Messages". Example: "ADT:A01?"
    /// becomes "ADTA01". Trimming happens before the cut, so a 50-character result can end in a
    /// space.
    /// </summary>
    private static string SanitizeFileName(
        string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return "HL7Messages";
        }

        var invalidCharacters =
            System.IO.Path.GetInvalidFileNameChars();

        var result = new System.Text.StringBuilder();

        foreach (char character in fileName)
        {
            if (!invalidCharacters.Contains(character))
            {
                result.Append(character);
            }
        }

        string cleanedFileName = result.ToString().Trim();

        if (cleanedFileName.Length > 50)
        {
            cleanedFileName = cleanedFileName.Substring(0, 50);
        }

        if (!string.IsNullOrWhiteSpace(cleanedFileName))
        {
            return cleanedFileName;
        }

        return "HL7Messages";
    }

    private void UpdateRecentFilesMenuVisibility()
    {
        // The Recent Files menu is hidden while the service has no entries. The handlers below
        // call this after every change they make to the list, so items and ribbon state are
        // rebuilt together.
        RecentFilesMenuItem.Visibility = _recentFilesService.HasRecentFiles
            ? Visibility.Visible
            : Visibility.Collapsed;

        PopulateRecentFilesMenu();
        QueueRibbonStateUpdate();
    }

    /// <summary>
    /// Each entry is separated from the previous one by a separator. A set of several files becomes
    /// a submenu with an "Open All N Parts" item tagged with the entry, followed by one item per
    /// part tagged with its path string. The click handlers rely on these Tag types.
    /// </summary>
    private void PopulateRecentFilesMenu()
    {
        RecentFilesMenuItem.Items.Clear();

        bool first = true;
        foreach (var entry in _recentFilesService.RecentFiles)
        {
            if (!first)
            {
                RecentFilesMenuItem.Items.Add(new Separator());
            }
            first = false;

            // A group holding only one file is shown as a plain entry. A remote one opens through
            // OnOpenRecentFileEntryClick, which reconnects it; a local one through RecentFile_Click,
            // which offers to locate a moved file or remove it from the list.
            var isMultiFileSet = entry.GroupFiles != null && entry.GroupFiles.Count > 1;
            if (isMultiFileSet)
            {
                var fileSetMenu = new MenuItem
                {
                    Header = entry.DisplayName,
                    ToolTip = string.Join(Environment.NewLine, entry.GroupFiles!),
                };

                var openAllItem = new MenuItem
                {
                    Header = $"Open All {entry.GroupFiles!.Count} Parts",
                    FontWeight = FontWeights.SemiBold,
                    Tag = entry,
                };
                openAllItem.Click += RecentFileSet_Click;
                fileSetMenu.Items.Add(openAllItem);
                fileSetMenu.Items.Add(new Separator());

                foreach (var part in entry.GroupFiles!)
                {
                    var partItem = new MenuItem
                    {
                        Header = System.IO.Path.GetFileName(part),
                        ToolTip = part,
                        Tag = part,
                    };
                    partItem.Click += RecentFileSetMember_Click;
                    fileSetMenu.Items.Add(partItem);
                }

                RecentFilesMenuItem.Items.Add(fileSetMenu);
            }
            else
            {
                var item = new MenuItem
                {
                    Header = entry.DisplayName,
                    ToolTip = entry.Path,
                    Tag = entry
                };

                item.Click += entry.IsRemote ? OnOpenRecentFileEntryClick : RecentFile_Click;
                RecentFilesMenuItem.Items.Add(item);
            }
        }

        // The clear command is added only when entries exist, below a final separator.
        if (_recentFilesService.RecentFiles.Count > 0)
        {
            RecentFilesMenuItem.Items.Add(new Separator());

            var clearItem = new MenuItem
            {
                Header = "_Clear Recent Files"
            };

            clearItem.Click += RecentFilesClear_Click;
            RecentFilesMenuItem.Items.Add(clearItem);
        }
    }

    /// <summary>
    /// An existing file opens directly. A missing one offers a locate dialog, and declining that
    /// offers to remove the entry. A located file is opened, but the entry with the old path stays
    /// in the list.
    /// </summary>
    private async void RecentFile_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not RecentFileEntry entry)
        {
            return;
        }

        if (File.Exists(entry.Path))
        {
            await OpenRecentLocalFileAsync(entry.Path);
            return;
        }

        MessageBoxResult choice = MessageBox.Show(
            this,
            $"The recent file was not found at {entry.Path}.\n\nWould you like to locate it manually?",
            "File not found",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (choice != MessageBoxResult.Yes)
        {
            return;
        }

        string fileName = Path.GetFileName(entry.Path);
        var dialog = new OpenFileDialog
        {
            Title = "Locate " + fileName,
            FileName = fileName,
            CheckFileExists = true,
            CheckPathExists = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            await OpenRecentLocalFileAsync(dialog.FileName);
        }
        else
        {
            var removeChoice = MessageBox.Show(
                this,
                $"Would you like to remove {entry.DisplayName} from the recent files list?",
                "Remove from recent files?",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (removeChoice == MessageBoxResult.Yes)
            {
                _recentFilesService.Remove(entry.Path);
                UpdateRecentFilesMenuVisibility();
            }
        }
    }

    private async void RecentFileSet_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not RecentFileEntry entry || entry.GroupFiles == null)
        {
            return;
        }

        await OpenRecentLocalFilesAsync(entry.GroupFiles.ToArray());
    }

    private async void RecentFileSetMember_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is string filePath)
        {
            await OpenRecentLocalFileAsync(filePath);
        }
    }

    private Task OpenRecentLocalFileAsync(string filePath)
    {
        return OpenRecentLocalFilesAsync(new[] { filePath });
    }

    private void UpdateRecentFoldersMenuVisibility()
    {
        // Works like the Recent Files menu: hidden when empty, rebuilt on each change, and
        // followed by a queued ribbon refresh.
        RecentFoldersMenuItem.Visibility = _recentFoldersService.HasRecentFolders
            ? Visibility.Visible
            : Visibility.Collapsed;

        PopulateRecentFoldersMenu();
        QueueRibbonStateUpdate();
    }

    private void PopulateRecentFoldersMenu()
    {
        RecentFoldersMenuItem.Items.Clear();

        bool first = true;
        foreach (var entry in _recentFoldersService.RecentFolders)
        {
            if (!first)
            {
                RecentFoldersMenuItem.Items.Add(new Separator());
            }
            first = false;

            var item = new MenuItem
            {
                Header = entry.DisplayName.Replace("_", "__"),
                ToolTip = entry.IsRemote
                    ? $"{entry.Protocol}://{entry.Username}@{entry.Host}:{entry.Port}{entry.Path}"
                    : entry.Path,
                Tag = entry
            };

            item.Click += RecentFolder_Click;
            RecentFoldersMenuItem.Items.Add(item);
        }

        if (_recentFoldersService.RecentFolders.Count > 0)
        {
            RecentFoldersMenuItem.Items.Add(new Separator());

            var clearItem = new MenuItem
            {
                Header = "_Clear Recent Folders"
            };

            clearItem.Click += RecentFoldersClear_Click;
            RecentFoldersMenuItem.Items.Add(clearItem);
        }
    }

    private async void RecentFolder_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as MenuItem)?.Tag is not RecentFolderEntry entry)
        {
            return;
        }

        // Remote folders go straight to the picker without any existence check. A missing local
        // folder only offers removal from the list.
        if (entry.IsRemote)
        {
            await OpenRecentRemoteFolderAsync(entry);
            return;
        }

        if (!Directory.Exists(entry.Path))
        {
            MessageBoxResult removeChoice = MessageBox.Show(
                this,
                $"The folder {entry.Path} was not found.\n\nRemove it from the recent folders list?",
                "Folder not found",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (removeChoice == MessageBoxResult.Yes)
            {
                _recentFoldersService.Remove(entry.Path);
                UpdateRecentFoldersMenuVisibility();
            }

            return;
        }

        await OpenRecentLocalFolderAsync(entry);
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The user is prompted only when some document is modified. No clears
        // _pendingCloseAfterSave and lets the close go ahead, while Cancel keeps the window open.
        var dirty = _vm.Documents.Where(d => d.IsModified).ToList();
        if (dirty.Count == 0) return;

        string body = dirty.Count == 1
            ? $"'{dirty[0].Title}' has unsaved changes.\n\nSave before quitting?"
            : $"{dirty.Count} open files have unsaved changes.\n\nSave all before quitting?";

        var choice = MessageBox.Show(this, body, "Unsaved changes",
            MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

        if (choice == MessageBoxResult.Yes)
        {
            e.Cancel = true;
        }
        else if (choice == MessageBoxResult.No)
        {
            _pendingCloseAfterSave.Clear();
        }
        else
        {
            e.Cancel = true;
        }
    }

    /// <summary>
    /// Returns true when nothing is modified, or when the answer is No. Any other answer returns
    /// false.
    /// </summary>
    public bool ConfirmDiscardUnsavedChanges()
    {
        var dirty = _vm.Documents.Where(d => d.IsModified).ToList();
        if (dirty.Count == 0) return true;

        string body = dirty.Count == 1
            ? $"'{dirty[0].Title}' has unsaved changes.\n\nContinue with unsaved changes?"
            : $"{dirty.Count} open files have unsaved changes.\n\nContinue with unsaved changes?";

        var choice = MessageBox.Show(
            this,
            body,
            "Unsaved changes",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        return choice == MessageBoxResult.No;
    }

    private void Window_Closed(object sender, EventArgs e)
    {
        // _isClosing is set first so that CloseForInstaller can detect a normal close already in
        // progress.
        _isClosing = true;
        App.UsageTelemetry.EndSession();

        // Database paths of documents written into the session are collected case-insensitively
        // and passed to _vm.Dispose. If the session save fails, the set stays empty.
        var keptPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var restored in SaveSessionState())
            {
                if (!string.IsNullOrEmpty(restored.DatabasePath))
                    keptPaths.Add(restored.DatabasePath);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Failed to save main window settings on close: " + AppLogger.Describe(ex));
        }

        _vm.Dispose(keptPaths);
        CleanupRemoteDownloadFiles();
    }

    /// <summary>
    /// Geometry is saved only when RememberWindowPosition is on. The document list is left
    /// untouched while a session restore is still running, so a close during a restore keeps the
    /// previous list, and that previous list is what gets returned.
    /// </summary>
    public List<RestoredDocument> SaveSessionState(bool forInstaller = false)
    {
        var settings = App.SettingsService.Load();
        if (settings.RememberWindowPosition)
        {
            settings.WindowMaximized = WindowState == WindowState.Maximized;

            // Record the restored rectangle too (when the window isn't
            // maximized), so the next launch can default to it.
            if (WindowState == WindowState.Normal)
            {
                settings.WindowLeft   = Left;
                settings.WindowTop    = Top;
                settings.WindowWidth  = Width;
                settings.WindowHeight = Height;
            }
        }

        if (!_sessionRestoreInProgress)
        {
            // There are three cases. Restore-on-launch captures every restorable document. An
            // installer close without that setting captures only modified documents and sets
            // ReopenUnsavedTabsOnce when any exist. Otherwise the list is emptied.
            if (settings.RestoreOpenFilesOnLaunch)
            {
                settings.LastSessionDocuments =
                    CaptureOpenFileSession(forInstaller, false);
                settings.ReopenUnsavedTabsOnce = false;
            }
            else if (forInstaller)
            {
                settings.LastSessionDocuments =
                    CaptureOpenFileSession(true, true);
                settings.ReopenUnsavedTabsOnce =
                    settings.LastSessionDocuments.Count > 0;
            }
            else
            {
                settings.LastSessionDocuments = new List<RestoredDocument>();

                settings.ReopenUnsavedTabsOnce = false;
            }

            settings.LastSessionSchemaVersion = 1;
        }

        App.SettingsService.Save(settings);
        return settings.LastSessionDocuments;
    }

    internal Task SessionRestoreFinished
        => _sessionRestoreFinished.Task;

    /// <summary>
    /// If a normal close is already running, the normal sequence is left to finish. Otherwise the
    /// session is saved and Environment.Exit(0) ends the process, which skips Window_Closing and
    /// Window_Closed, so EndSession is called here. If the save fails, a normal Close is attempted
    /// with the window on top, and Topmost is cleared again when that close did not go through.
    /// </summary>
    internal void CloseForInstaller()
    {
        if (_isClosing)
        {
            AppLogger.Info(
                "Installer watcher found the application " +
                "already closing; using the normal close sequence.");
            return;
        }

        AppLogger.Info(
            "Update installer lock was reported by the watcher.");

        try
        {
            SaveSessionState(
                forInstaller: true);
        }
        catch (Exception ex)
        {
            AppLogger.Error(
                "Unable to save session before installer close",
                ex);

            Topmost = true;
            Close();

            if (!_isClosing)
            {
                Topmost = false;
            }

            return;
        }

        AppLogger.Info(
            "Closing application so update setup can replace files.");

        App.UsageTelemetry.EndSession();

        Environment.Exit(0);
    }

    /// <summary>
    /// Documents for which CaptureRestorableFiles returns null are left out. DatabasePath is not
    /// recorded while an import is still running. WasModified is set only when keepUnsavedFlags is
    /// true.
    /// </summary>
    private List<RestoredDocument> CaptureOpenFileSession(
        bool keepUnsavedFlags = false,
        bool unsavedOnly = false)
    {
        var sessionDocuments = new List<RestoredDocument>();

        foreach (var doc in _vm.Documents)
        {
            if (unsavedOnly && !doc.IsModified)
            {
                continue;
            }

            var paths = CaptureRestorableFiles(doc.IsRemote, doc.SourceInfo, doc.LoadedFiles, doc.HasData, null);

            if (paths == null)
            {
                continue;
            }

            sessionDocuments.Add(new RestoredDocument
            {
                Files = paths,
                ExcludeAcks = doc.ExcludeAcks,
                WasActive = doc == _vm.ActiveDocument,
                DatabasePath =
                    doc.IsImportInProgress
                        ? null
                        : doc.DatabasePath,
                Title = doc.Title,
                Source = doc.SourceInfo,
                Origin = doc.OriginDescription,
                ExtraRemoteFiles =
                    doc.ExtraRemoteFiles.ToList(),
                AllFiles =
                    doc.AllRecordedFiles.ToList(),
                WasModified = keepUnsavedFlags && doc.IsModified
            });
        }

        return sessionDocuments;
    }

    #region Tab Document Dragging
    /// <summary>
    /// A press that lands on a Button inside the tab does not start a drag. Otherwise the dragged
    /// document, the start point in window coordinates and its index are recorded, and the drop
    /// target starts at that same index.
    /// </summary>
    private void TabItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var tabItem = sender as TabItem;
        if (tabItem == null) return;

        var doc = tabItem.DataContext as DocumentViewModel;
        if (doc == null) return;

        var originalSource = e.OriginalSource as DependencyObject;
        if (originalSource != null)
        {
            var button = FindVisualParent<Button>(originalSource);
            if (button != null)
            {
                return;
            }
        }

        _draggedTab = doc;
        _dragStartPoint = e.GetPosition(this);
        _dragFromIndex = _vm.Documents.IndexOf(doc);
        _dropTargetIndex = _dragFromIndex;
    }

    #endregion
}
