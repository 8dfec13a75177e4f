/*
 * Handles three main-window events: the send button opens the transmission window in send mode,
 * dropped files are imported into a document database, and startup restores the ribbon, the window
 * placement and the recent lists. A drop moves through a fixed chain. Files are collected off the
 * UI thread, then validated, then the user may be asked about acknowledgements. After that a
 * document is chosen, disk space is checked, the database is created and the files are imported.
 * Last, the recent lists are updated. Any step that fails or finds nothing ends the chain early.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WelviRo;

public partial class MainWindow
{
    private async void SendButton_Click(object sender, RoutedEventArgs e)
    {
        await OpenTransmissionWindowAsync(TransmissionMode.Send);
    }

    /// <summary>
    /// Imports files dropped onto the window into the active empty document or a new one,
    /// then records them in the recent files and folders lists.
    /// </summary>
    private async void Window_Drop(object sender, DragEventArgs e)
    {
        // Drags that carry no file list are ignored.
        if (!e.Data.GetDataPresent(DataFormats.FileDrop))
            return;
        var inputPaths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (inputPaths == null || inputPaths.Length == 0)
            return;

        List<string> hl7Files;
        try
        {
            // Collection runs on a thread-pool thread so the window stays responsive. Any
            // exception from it is shown in an error box and ends the drop.
            hl7Files = await Task.Run(() => CollectHl7Files(inputPaths));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Resources2.UiStrings.BOh() + ex.Message, Resources2.UiStrings.BOI(),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        if (hl7Files.Count == 0)
        {
            MessageBox.Show(this, Resources2.UiStrings.BOi(), Resources2.UiStrings.BOJ(),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Skipped files are reported before the early return, so the user still learns why nothing
        // was imported when every file is rejected.
        var (files, skipped) = ValidateHl7Files(hl7Files.ToArray());
        NotifySkippedFiles(skipped);
        if (files.Length == 0)
            return;

        bool excludeAcks = false;
        // The prompt appears only when the files contain acknowledgements. A null answer cancels
        // the whole drop, and true or false decides whether acknowledgements are left out of the
        // import.
        if (FilesContainAcks(files))
        {
            bool? answer = PromptAboutAcks();
            if (!answer.HasValue)
                return;
            excludeAcks = answer.Value;
        }

        DocumentViewModel document;
        // An open document with no data and no work running is reused, so a drop into a blank document fills it.
        // Otherwise a new document is created and given the user's settings.
        if (_vm.ActiveDocument != null && !_vm.ActiveDocument.HasData && !_vm.ActiveDocument.IsBusy)
        {
            document = _vm.ActiveDocument;
        }
        else
        {
            document = _vm.CreateNewDocument();
            ApplyUserSettings(document);
        }

        // When space runs short, the document is closed only if it is not the active one, so a
        // reused active document stays open.
        if (!HasSufficientSpace(document.DatabasePath, files, out string spaceMessage))
        {
            if (!ReferenceEquals(_vm.ActiveDocument, document))
                _vm.CloseDocument(document);
            MessageBox.Show(this, spaceMessage, Resources2.UiStrings.BNU(),
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // The database must exist before files are added and imported. The recent lists change
        // only after the import has finished.
        await document.EnsureDatabaseAsync();
        document.AddFiles(files);
        await document.ImportAsync(excludeAcks);
        await _recentFilesService.AddFileSetAsync(files);
        UpdateRecentFilesMenuVisibility();

        // Only the first file's folder is recorded, even when the files come from several folders.
        // The array is non-empty here because of the earlier return.
        string? folder = Path.GetDirectoryName(files[0]);
        if (!string.IsNullOrEmpty(folder))
        {
            await _recentFoldersService.AddLocalFolderAsync(folder);
            UpdateRecentFoldersMenuVisibility();
        }
    }

    /// <summary>
    /// Applies saved ribbon and window placement settings, loads the recent lists
    /// and schedules the session restore.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        SetResourceReference(BackgroundProperty, Resources2.UiStrings.BOj());
        // When App.SuppressSyntaxHighlights is set, a six-second timer is started whose Tick runs
        // OnSplashSuppressionFallbackTick.
        if (App.SuppressSyntaxHighlights)
        {
            _splashSuppressionFallback = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
            _splashSuppressionFallback.Tick += OnSplashSuppressionFallbackTick;
            _splashSuppressionFallback.Start();
        }
        UpdateRegisterButton();

        // Any exception while loading or applying settings is swallowed, which leaves the default
        // size, position and ribbon layout.
        try
        {
            UserSettings userSettings = App.SettingsService.Load();
            if (userSettings.RibbonCollapsed)
            {
                _ribbonCollapsed = true;
                ApplyRibbonLayout();
            }
            // Saved placement is used only when it is enabled and both saved sizes are positive.
            if (userSettings.RememberWindowPosition && userSettings.WindowWidth > 0 && userSettings.WindowHeight > 0)
            {
                double left = userSettings.WindowLeft;
                double top = userSettings.WindowTop;
                double width = userSettings.WindowWidth;
                double height = userSettings.WindowHeight;
                double screenLeft = SystemParameters.VirtualScreenLeft;
                double screenTop = SystemParameters.VirtualScreenTop;
                double screenRight = screenLeft + SystemParameters.VirtualScreenWidth;
                double screenBottom = screenTop + SystemParameters.VirtualScreenHeight;

                // Keep at least part of the window on a visible screen.
                if (left + width < screenLeft + 50)
                    left = screenLeft;
                // Each edge keeps a 50-unit margin. On a virtual screen from 0 to 1920, a saved
                // left of -900 with width 800 ends at -100, which is below 50, so left becomes 0.
                // A saved left of 1900 exceeds 1870, so left becomes 1920 - 800 = 1120.
                if (top + height < screenTop + 50)
                    top = screenTop;
                if (left > screenRight - 50)
                    left = screenRight - width;
                if (top > screenBottom - 50)
                    top = screenBottom - height;

                Left = left;
                Top = top;
                Width = width;
                Height = height;
                // Maximizing after the bounds are set keeps those bounds as the size the window
                // returns to on restore.
                if (userSettings.WindowMaximized)
                    WindowState = WindowState.Maximized;
            }
        }
        catch
        {
        }

        try
        {
            // If either load throws, the failure is only logged and neither menu is refreshed.
            await _recentFilesService.LoadAsync();
            await _recentFoldersService.LoadAsync();
            UpdateRecentFilesMenuVisibility();
            UpdateRecentFoldersMenuVisibility();
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.BOK() + AppLogger.Describe(ex));
        }

        // Session restore is queued at Background priority so it runs after the loading work
        // already pending on the dispatcher.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(StartSessionRestore));
    }
}
