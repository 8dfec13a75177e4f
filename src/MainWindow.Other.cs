/*
 * Second copies of MainWindow members that stand twice (MainWindow.RibbonAndTabs.xaml.cs and MainWindow.MenusAndClosing.xaml.cs,
 * written against another version of the program). The copies the program calls stay in the built
 * pieces; these are kept here, out of the build (README: "Left out of the build").
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelviRo
{
    public partial class MainWindow : Window
    {
        // ── from MainWindow.RibbonAndTabs.xaml.cs ──

        /// <summary>
        /// True while only the strip shows. ApplyRibbonLayout reads it to hide the body and to swap
        /// the chevron, border and tooltip, and SetRibbonCollapsed saves it to settings.
        /// </summary>
        private bool _ribbonCollapsed;
        /// <summary>
        /// Holds the collapse state captured at the first press of a click, before RibbonTab_Click
        /// can expand the ribbon. The double-click handler reads it to tell whether that first
        /// click already revealed the body.
        /// </summary>
        private bool _ribbonHiddenAtFirstPress;
        /// <summary>
        /// The tab whose panel is shown. While it is null, no tab matches in ApplyRibbonLayout, so
        /// every panel stays collapsed.
        /// </summary>
        private RadioButton? _ribbonTab;

        private async void AddLocalFiles_Click(object sender, RoutedEventArgs e)
        {
            // The first file offers the blank document that New Database creates.
            var reuseBlank = _vm.ActiveDocument is { CanPaste: true, HasData: false } blank;
            // A shared offset answers the remaining files; "No Shift" answers
            // with 0 (never shifted), kept separate from the unanswered null.
            var ask = Settings.Default.ShiftDates;
            // Starts from the document's stored answer, so a document that already has an answer
            // is never asked again.
            int? shared = _vm.ActiveDocument?.ShiftDates;

            // The directory is remembered once imports are complete, not when
            // the picker opens—cancelling shouldn't move the user.
            var selection = await ImportFilesPanel.PickAsync(this, new ImportFileOptions(
                "Open HL7 Files", "hl7", "Add HL7 Files to Current Document",
                @"HL7 Text|*.hl7|All files|*.*", 9,
                onFilesSelected: _ => Settings.Default.HL7FilesDirectory,
                beforeImport: async index =>
                {
                    // Once shared holds an answer, whether from the document or from an earlier
                    // file, every later call returns true without asking.
                    if (!ask || shared.HasValue) return true;
                    switch (await ShiftDatesChoice.AskAsync(this, "import",
                        baseOffsetMinutes: Settings.Default.ShiftBaseOffsetMinutes))
                    {
                        case ShiftResult.Shift:
                            // Index 0 takes SuggestedShift. A later index, reached only while
                            // still unanswered, draws a fresh offset instead.
                            shared = index == 0 ? SuggestedShift() : ShiftChoice.NextOffsetMinutes();
                            return true;
                        case ShiftResult.NoShift:
                            shared = 0;
                            return true;
                        default:
                            return false;   // nothing has been created yet
                    }
                }));
            if (selection is not var (files, progress))
                return;   // the user cancelled, or the directory had no HL7 files

            var path = _vm.ActiveDocument!.DatabasePath;
            // Free space is checked on the drive that holds the active document's database before
            // any file is imported.
            if (!HasSufficientSpace(path, files, out var error))
            {
                ModernDialog.ShowWarning(this, error, "WelviRo");
                return;
            }

            // A NUL character cannot occur in a Windows path, so it separates the file list in one
            // string without ambiguity.
            var paths = string.Join("\0", files);
            // 0 means no shift, so it must not become SQL NULL: the bloater
            // would then apply its own default window instead.
            var shiftSeconds = shared is > 0 ? (int?)(shared.Value * 60) : 0;
            try
            {
                var response = await _vm.RemoteDatabase.RunAsync(
                    new ImportHl7FilesCommand(paths, shiftSeconds, reuseBlank,
                                              Settings.Default.LocalDataProcessingMode));
                if (response.Result is ImportOperationResult { Canceled: true })
                {
                    // Discard the document created just for this import.
                    _vm.CloseDocument(_vm.ActiveDocument!);
                    return;
                }
                // Reloads the document without a refresh, then remembers the picked directory and
                // saves settings. The directory is therefore stored only after an import that
                // succeeded and was not cancelled.
                await _vm.ActiveDocument!.ReloadAsync(refresh: false);
                Settings.Default.HL7FilesDirectory = selection.Directory;
                Settings.Default.Save();
                progress.Complete($"{files.Length} HL7 files added");
            }
            catch (Exception ex)
            {
                // On failure, the document's status and the progress completion show the same
                // text. The finally block disposes the progress in every outcome, including the
                // cancelled return.
                AppLogger.Error("WelviRo File Import Failed", "HL7 Import", "Could not import HL7 files.", ex);
                _vm.ActiveDocument!.StatusText = "The files could not be imported";
                progress.Complete("The files could not be imported");
            }
            finally
            {
                progress.Dispose();
            }
        }

        private async void AddRemoteFiles_Click(object sender, RoutedEventArgs e)
        {
            var document = _vm.ActiveDocument;
            // The last remote directory used is where the browser window starts.
            var directory = Settings.Default.SFTPDirectory;
            // Connection storage and credential decryption are disk I/O.
            await Task.Run(() => ConnectionStore.ApplyCredentials(Settings.Default.FTPConnections));
            // The dialog is modal. Nothing is imported unless it returns true with at least one
            // remote path selected.
            var window = new RemoteFilesWindow(directory, document) { Owner = this };
            if (window.ShowDialog() != true || window.SelectedRemotePaths.Length == 0)
                return;

            // The active document is checked only after the dialog, so the browser can open
            // without one, but nothing is then imported.
            if (document is null) return;

            // The same offset covers every downloaded file.
            var ask = Settings.Default.ShiftDates;
            int? shared = document.ShiftDates;
            // The progress panel calls back once per file index. While shifting is enabled and no
            // answer is held, the callback asks the user, and its continuation runs on the UI
            // synchronization context so shared is updated on the UI thread. Cancel yields false;
            // in every other case the result is true.
            var progress = ImportProgressPanel.Show(this, window.SelectedRemotePaths.Length,
                index => ask && !shared.HasValue
                    ? ShiftDatesChoice.AskAsync(this, "import")
                          .ContinueWith(c =>
                          {
                              var choice = c.Result;
                              if (choice == ShiftResult.Shift)
                                  shared = index == 0 ? SuggestedShift() : ShiftChoice.NextOffsetMinutes();
                              else if (choice == ShiftResult.NoShift)
                                  shared = 0;
                              return choice != ShiftResult.Cancel;
                          }, TaskScheduler.FromCurrentSynchronizationContext())
                    : Task.FromResult(true));
            document.StatusText = "Importing remote HL7 files ...";
            // The selected paths go through the repository's AddGeneratedRemoteImportPaths before
            // they are joined with NUL separators.
            var paths = string.Join("\0", document.Repository.AddGeneratedRemoteImportPaths(window.SelectedRemotePaths));
            // 0 means no shift, so it must not become SQL NULL: the bloater
            // would then apply its own default window instead.
            var shiftSeconds = shared is > 0 ? (int?)(shared.Value * 60) : 0;
            try
            {
                // The server connection already exists by this point; only the
                // individual files remain as work items.
                var connectionString = ConnectionStore.Serialize([window.Connection]);
                var response = await _vm.RemoteDatabase.RunAsync(
                    new DownloadFtpFilesCommand(connectionString, paths, shiftSeconds,
                                                   Settings.Default.LocalDataProcessingMode));
                // The retry queue is synchronized from the response before the cancel check, so it
                // is updated even when the download was cancelled.
                _vm.SynchronizeRemoteRetryQueue(response.RemoteRetryQueue);
                if (response.Result is DownloadOperationResult { Canceled: true })
                {
                    // Nothing was stored, so the document this import opened
                    // has nothing to show; discard it like a cancelled file
                    // pick. Everything in the queue is already on disk.
                    _vm.CloseDocument(document);
                    return;
                }
                await document.ReloadAsync(refresh: false);

                // Settings keep the browsed directory and a connection list ordered most recent
                // first. The used connection goes first and stored entries that are the Same as it
                // are dropped. Entries without a last remote file are removed, and at most 10
                // remain, each joined with '|' and separated by newlines.
                Settings.Default.SFTPDirectory = window.CurrentDirectory;
                var connections = new List<ConnectionSettings> { window.Connection };
                connections.AddRange(Settings.Default.FTPConnections
                    .Where(c => !c.Same(window.Connection)));
                Settings.Default.FTPConnections = string.Join("\n", connections
                    .Where(c => !string.IsNullOrWhiteSpace(c.LastRemoteFile))
                    .Take(10).Select(c => new Metadata.RemoteConnectionRecord(c).JoinFields('|')));
                
                Settings.Default.Save();
                // The completion text is RetryQueueStatusSuffix applied to "imported".
                progress.Complete(_vm.RetryQueueStatusSuffix("imported"));
            }
            catch (Exception ex)
            {
                AppLogger.Error("WelviRo File Download Failed", "HL7 Download", "Could not download the remote HL7 files.", ex);
                document.StatusText = "The files could not be imported";
                progress.Complete("The files could not be imported");
            }
            finally
            {
                progress.Dispose();   // remove the import screen either way
            }
        }

        /// <summary>HL7 Remote Files dialog, button-less: Connect asks the server.</summary>
        private async Task AddRemoteFilesAsync()
        {
            var document = _vm.ActiveDocument;
            // Passes connectOnLoad: true so the window connects as soon as it loads.
            var window = new RemoteFilesWindow(Settings.Default.SFTPDirectory, document, connectOnLoad: true) { Owner = this };
            if (window.ShowDialog() != true || window.SelectedRemotePaths.Length == 0)
                return;
            if (document is null) return;

            // The same offset covers every downloaded file.
            var ask = Settings.Default.ShiftDates;
            int? shared = document.ShiftDates;
            var progress = ImportProgressPanel.Show(this, window.SelectedRemotePaths.Length,
                index => ask && !shared.HasValue
                    ? ShiftDatesChoice.AskAsync(this, "import")
                          .ContinueWith(c =>
                          {
                              var choice = c.Result;
                              if (choice == ShiftResult.Shift)
                                  shared = index == 0 ? SuggestedShift() : ShiftChoice.NextOffsetMinutes();
                              else if (choice == ShiftResult.NoShift)
                                  shared = 0;
                              return choice != ShiftResult.Cancel;
                          }, TaskScheduler.FromCurrentSynchronizationContext())
                    : Task.FromResult(true));
            document.StatusText = "Importing remote HL7 files ...";
            // Here the selected paths are joined directly, without going through the repository.
            var paths = string.Join("\0", window.SelectedRemotePaths);
            // 0 means no shift, so it must not become SQL NULL: the bloater
            // would then apply its own default window instead.
            var shiftSeconds = shared is > 0 ? (int?)(shared.Value * 60) : 0;
            try
            {
                var connectionString = ConnectionStore.Serialize([window.Connection]);
                var response = await _vm.RemoteDatabase.RunAsync(
                    new DownloadFtpFilesCommand(connectionString, paths, shiftSeconds,
                                                   Settings.Default.LocalDataProcessingMode));
                _vm.SynchronizeRemoteRetryQueue(response.RemoteRetryQueue);
                if (response.Result is DownloadOperationResult { Canceled: true })
                {
                    // Nothing was stored; the document this import opened has
                    // nothing to show, and everything is already on disk.
                    _vm.CloseDocument(document);
                    return;
                }
                await document.ReloadAsync(refresh: false);

                Settings.Default.SFTPDirectory = window.CurrentDirectory;
                var connections = new List<ConnectionSettings> { window.Connection };
                connections.AddRange(Settings.Default.FTPConnections
                    .Where(c => !c.Same(window.Connection)));
                Settings.Default.FTPConnections = string.Join("\n", connections
                    .Where(c => !string.IsNullOrWhiteSpace(c.LastRemoteFile))
                    .Take(10).Select(c => new Metadata.RemoteConnectionRecord(c).JoinFields('|')));
                Settings.Default.Save();
                // The completion text counts the selected paths, for example "3 remote HL7 files
                // added", before RetryQueueStatusSuffix is applied.
                progress.Complete(_vm.RetryQueueStatusSuffix(
                        $"{window.SelectedRemotePaths.Length} remote HL7 files added"));
            }
            catch (Exception ex)
            {
                AppLogger.Error("WelviRo File Download Failed", "HL7 Download", "Could not download the remote HL7 files.", ex);
                document.StatusText = "The files could not be imported";
                progress.Complete("The files could not be imported");
            }
            finally
            {
                progress.Dispose();   // remove the import screen either way
            }
        }

        private async void Graph_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            if (doc == null || !doc.HasData) return;
            
            // StructureState is cached per document generation and shared with Stats,
            // so repeatedly opening Graph does not repeatedly scan the database.
            var structure = await doc.StructureState(doc.SelectedRow?.Id);
            
            // The structure can be null, and GraphWindow receives it as it is.
            var window = new GraphWindow(
                doc.Repository,
                doc.WriteLock,
                structure.Structure) { Owner = this };
            window.Show();
        }

        private async void CompareStructure_Click(object sender, RoutedEventArgs e)
        {
            var source = _vm.ActiveDocument;
            if (source is null || !source.HasData) return;

            // Starts the structure task once and reuses it. If the task has already completed, the
            // compare opens without a progress window, and a missing structure shows its failure
            // text instead.
            var structureTask = source.StructureState(source.SelectedRow?.Id);
            if (structureTask.IsCompleted)
            {
                var state = await structureTask;
                if (state.Structure is not null)
                {
                    await OpenStructureCompareAsync(source);
                    EnsureStructure(source, state.Generation, structureLabel: null, state.SelectedRowId, state.Structure);
                    return;
                }
                UnableToRunMessageBox.Show("Structure Compare Requires a Selected Message", state.Failure ?? "Unknown structure load failure.");
                return;
            }

            // On the slower path, a busy window covers the wait. The finally block closes it even
            // if opening the compare fails.
            var progress = new BusyProgressWindow
            {
                Owner = this,
                Title = "Opening Structure Compare",
                InitialMessage = "Creating the Structure Compare window ...",
            };
            progress.Show();
            try
            {
                // Let the progress window draw before the compare window is built.
                await Task.Yield();
                await OpenStructureCompareAsync(source);
                // Build and memoize the document structure while the
                // window is still appearing.
                var state = await structureTask;
                // On this path a null structure is neither memoized nor reported.
                if (state.Structure is not null)
                    EnsureStructure(source, state.Generation, structureLabel: null,
                                    state.SelectedRowId, state.Structure);
            }
            finally
            {
                progress.Close();
            }
        }

        private async void BackToStructureCompare_Click(object sender, RoutedEventArgs e)
        {
            // Acts only on an active compare tab that carries its source document in Tag and has a
            // saved compare state.
            if (_vm.ActiveDocument?.IsCompareTab != true ||
                _vm.ActiveDocument.Tag is not DocumentViewModel source ||
                _vm.ActiveDocument.SavedCompareState is not { } state)
                return;

            // If the source was closed independently, ignore the saved handle and
            // reopen its detached database file rather than selecting a stale tab.
            if (!_vm.Documents.Contains(source) || source.IsDetached)
            {
                await source.OpenDetachedDocumentAsync();
                return;
            }

            // The generation encoded in the saved state is later compared with the source's
            // current generation.
            var generation = DocumentViewModel.DecodeGeneration(state);

            // Stops here when the active document is detached and the close prompt keeps it open.
            if ((_vm.ActiveDocument is { IsDetached: true } also && !ConfirmCloseDocument(also)) ||
                (!source.HasData && state is null))
                return;

            // The informative message shape writes back only while its source
            // document is unchanged. The plain placeholder message is omitted.
            var composeMessage = CopyCodeToSourceButton.IsComposePlaceholder(source.CurrentRawMessage)
                ? null
                : CopyCodeToSourceButton.ComposeParameterWarning();

            // Direct path: with no warning, the source still open and a selection available, the
            // compare tab is taken down and the source is shown without a confirmation. The
            // compare document is detached, removed and disposed while it is still active, and
            // only then is the source made active, because those three calls read it through
            // _vm.ActiveDocument. Control returns once the source view has loaded.
            if (composeMessage is null && KeptTabOpen(source) &&
                BackReferenceRequirements(source, null, null) is { } selection)
            {
                FindVisualChild<DocumentView>(DocumentTabs)?.BringIntoView(selection);
                _vm.ActiveDocument.DetachCompareClose();
                _vm.RemoveCompareDocument(_vm.ActiveDocument);
                _vm.ActiveDocument.Dispose();
                _vm.ActiveDocument = source;
                await FindVisualChild<DocumentView>(DocumentTabs)!.WaitUntilLoadedAsync();
                return;
            }

            // Leaving via "Back" tears down this window, so compose the
            // confirmation first; only the source outlives the transition,
            // and a source changed since the back-reference falls back to no
            // selection rather than guessing which message to mark.
            var outlived = source.Generation == generation;
            // When a warning message exists, the dialog is built without a selected message.
            // Otherwise a back-reference selection is looked up only if the source's generation
            // still matches.
            var compose = composeMessage is not null
                ? BackConfirmMessage.WithoutSelectedMessage()
                : BackConfirmMessage.MessageSelected(
                    KeptTabOpen(source),
                    outlived ? BackReferenceRequirements(source, CarryBackReferenceRow, null) : null,
                    _vm.Documents.Any(d => !ReferenceEquals(d, source) && d.HasData));

            // Switch first: the active tab is locked, so the dialog choices
            // cannot act on this window. Cancel switches back.
            var compareDocument = _vm.ActiveDocument;
            // CarryBackReferenceRow is cleared when the source is still open. Otherwise it takes
            // the compare document's row, but only when the generation matches.
            if (KeptTabOpen(source))
                CarryBackReferenceRow = 0;
            else if (outlived)
                CarryBackReferenceRow = compareDocument.BackReferenceRow;
            compareDocument.DetachCompareClose();
            _vm.ActiveDocument = source;
            // A null FlightResult means the dialog was cancelled, and control switches back to the
            // compare tab. compareDocument was captured before the switch so it can be restored
            // here.
            var committed = await DocumentActions.ShowBackConfirmAsync(source, source.StatusText, compose);
            if (committed.FlightResult is null)
            {
                _vm.ActiveDocument = compareDocument;
                return;
            }
            // Keeping the tab open, or a queued flight, clears the carried row.
            if (committed.TabAction == TabAction.KeepOpen || committed.FlightResult == FlightResult.Queued)
                CarryBackReferenceRow = 0;

            // Always restore the source to the displayed data this structure was
            // computed from, so a "Cancel back flight" from back-confirm action
            // never leaves the source document frozen mid-flight.
            if (outlived)
            {
                // The source is restored only when its generation still matches the one the
                // structure was computed from.
                if (committed.FlightResult.HasValue)
                    source.RestoreAfterFlight(generation, state);
                else if (state is not null)
                    source.RestoreMessagesState(state, DetachedViewMode.LiveData);
            }
            var quicken = UserSettings.Load();
            // The close is offered only when the settings say to ask and the dialog chose Close.
            // The chosen tab action is then stored in UserSettings.
            var offerClose = quicken.BackDoneTabRemoval == BackDoneTabRemoval.Ask &&
                committed.TabAction == TabAction.Close;
            UserSettings.CloseCompareTabOnBack = committed.TabAction;

            await FindVisualChild<DocumentView>(DocumentTabs)!.WaitUntilLoadedAsync();
            // Waits for the source view to load before scrolling. A queued flight passes the
            // bitwise complement of Amrp, so Amrp 42 gives -43; any other flight passes Amrp
            // unchanged.
            source.BringMessageIntoView(committed.FlightResult.HasValue ?
                committed.FlightResult == FlightResult.Queued
                        ? ~Convert.ToInt64(committed.Amrp) : committed.Amrp
            : 0);
            // CloseDocumentIfPendingSave closes the source only if it is marked in
            // _pendingCloseAfterSave; otherwise the source stays open.
            if (offerClose)
                CloseDocumentIfPendingSave(source);
        }

        // ── from MainWindow.MenusAndClosing.xaml.cs ──

        /// <summary>
        /// Yields at Render priority so pending layout can run, switches tabs, then yields at
        /// Background priority so the new tab's content can be built before the visual tree is searched
        /// for its DocumentView. The selection step runs at Render priority and reads the live keyboard
        /// state, passing SelectMessage whether Shift and Control are held at that moment.
        /// </summary>
        private async Task GoToMessageAsync(DocumentViewModel doc, long messageId)
        {
            await Dispatcher.Yield(DispatcherPriority.Render);
            await _vm.SwitchToDocumentAsync(doc);
            await Dispatcher.Yield(DispatcherPriority.Background);

            await Dispatcher.InvokeAsync(() =>
            {
                // FindVisualChild returns the first DocumentView under the tab control. If none is
                // found yet, no message is selected and no error is raised.
                var documentView = FindVisualChild<DocumentView>(DocumentTabs);

                if (documentView != null)
                {
                    var modifierKeys = Keyboard.Modifiers;
                    documentView.SelectMessage(messageId, doc,
                        modifierKeys.HasFlag(ModifierKeys.Shift),
                        modifierKeys.HasFlag(ModifierKeys.Control));
                }
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// The filter result becomes a new document. It holds the filtered view of the grid selection,
        /// or of the document's selection rows when the grid has none. It is opened without activation
        /// or save tracking, receives the source document's open alert if one is set, and only then is
        /// switched to.
        /// </summary>
        private async Task ApplyFieldFilterAsync(string fieldPath)
        {
            if (_vm.ActiveDocument == null || !_vm.ActiveDocument.HasData)
            {
                MessageBox.Show(
                    "Open a file and wait for the messages to load before applying a field filter.",
                    "Field Filter",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // This is the same fallback as SelectedMessageRefsOf, written inline: grid rows if any are
            // selected, otherwise GetSelectionRows. Either way, only the refs are passed to the
            // filter.
            IReadOnlyList<MessageRef> rowsToFilter = FindVisualChild<DocumentView>(DocumentTabs)?
                .SelectedRows(_vm.ActiveDocument) is { Count: > 0 } selected
                ? selected.Select(row => row.Ref).ToList()
                : _vm.ActiveDocument!.GetSelectionRows().Select(row => row.Ref).ToList();

            if (rowsToFilter.Count == 0)
            {
                MessageBox.Show("There are no loaded messages to filter.", "Field Filter", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetStatus($"Applying HL7 Field Filter to {rowsToFilter.Count:N0} loaded message rows...");

            try
            {
                // Captured before the awaits, so the alert copy and the status text refer to the
                // document the filter was built from, even if the active tab changes while the filter
                // runs.
                DocumentViewModel sourceDocument = _vm.ActiveDocument;
                var result = await sourceDocument.CreateHl7FieldFilterViewAsync(
                    rowsToFilter,
                    fieldPath);

                // Opened with activation and save tracking turned off. The open alert is then enabled
                // on the new document before SwitchToDocumentAsync makes it the active tab.
                await _vm.OpenDocumentAsync(
                    result.Document!,
                    activateDocument: false,
                    startSaveTracking: false);

                if (sourceDocument.HasAnyOpenAlert)
                {
                    result.Document.EnableOpenAlert(sourceDocument.OpenAlertMessageType);
                }

                await _vm.SwitchToDocumentAsync(result.Document);
                SetStatus(
                    $"Field Filter on {result.DisplayPath} split {result.OriginalCount:N0} row(s) into " +
                    $"{result.MatchingCount:N0} match(es) and {result.NonMatchingCount:N0} non-match(es).");
            }
            catch (Exception ex)
            {
                // Any failure while building, opening or switching to the filtered view is logged,
                // reported in the status bar and shown in an error box.
                AppLogger.Error("Failed to apply an HL7 Field Filter", ex);
                SetStatus("HL7 Field Filter failed.");
                MessageBox.Show(
                    ex.Message,
                    "Field Filter",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private async void ClearAllData_Click(object sender, RoutedEventArgs e)
        {
            // The size is measured before the confirmation so the prompt can say how much will be
            // deleted. Any exception while measuring only changes the text to "an unknown amount".
            string sizeText = "calculating…";
            try
            {
                long folderSize = GetUserDataFolderSize(App.UserDataFolder);
                sizeText = FormatBytesShort(folderSize);
            }
            catch
            {
                sizeText = "an unknown amount";
            }

            var choice = MessageBox.Show(
                this,
                "Are you sure you want to delete all cached data?\n\n" +
                $"This will stop background activity, close open databases, and " +
                $"permanently delete {sizeText} of cached files. This includes any " +
                "files loaded into local cache, saved databases or resource inventory data." +
                "\nThe app will close when this completes.",
                "Clear All Data",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);
            // The box defaults to Cancel. Any answer other than OK leaves everything untouched.
            if (choice != MessageBoxResult.OK) return;

            // When ClearAllDataAsync reports false, the method returns and the window stays open.
            // Shutdown runs only after a successful clear.
            bool cleared = await App.ClearAllDataAsync(shutdownCurrentProcessAfterRestart: false);
            if (!cleared)
            {
                return;
            }

            // The log call is wrapped so that a failing log write cannot stop the Shutdown that
            // follows.
            try { AppLogger.Info("User cleared all cached data via the File menu."); } catch { }

            Shutdown();
        }

        private async void AdvancedSearch_Click(
            object sender,
            RoutedEventArgs e)
        {
            // Search needs an active document. Without one, the user is told to open a file and no
            // search starts.
            if (_vm.ActiveDocument == null)
            {
                MessageBox.Show(
                    "Open a file before using Advanced Search.",
                    "Advanced Search",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }
            await _vm.SearchAsync();
        }

        private async void RemovePhi_Click(object sender, RoutedEventArgs e)
        {
            // The PHI flow is: check for a document and messages, run the wizard, pick the target
            // refs, then scrub on a pool thread with a cancellable progress window. The output path
            // comes from the wizard, and the user may open the new file afterwards.
            if (_vm.ActiveDocument == null)
            {
                MessageBox.Show("Open a file before removing HIPAA PHI.", "Remove HIPAA PHI",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var doc = _vm.ActiveDocument;
            // Every message ref is fetched up front, so an empty document stops here before the wizard
            // is shown.
            var allMessageRefs = _vm.ActiveDocument.GetAllMessageRefs();

            if (allMessageRefs.Count == 0)
            {
                MessageBox.Show("There are no loaded messages to process.", "Remove HIPAA PHI",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var wizard = new RemoveHipaaWindow(this, _vm.ActiveDocument.DisplayFileName,
                allMessageRefs.Count, doc.IsRemote, doc.IsRemote)
            { Owner = this };
            if (wizard.ShowDialog() != true || wizard.Result == null) return;

            var result = wizard.Result;
            // RemoveFromAll scrubs every message. Otherwise the grid or document selection from
            // SelectedMessageRefsOf is used, and GetSelectionRows is used again when that is empty.
            var messageRefs = result.RemoveFromAll
                ? allMessageRefs
                : SelectedMessageRefsOf(doc) is { Count: > 0 } selectedMessageRefs
                    ? selectedMessageRefs
                    : doc.GetSelectionRows().Select(row => row.Ref).ToList();
            var options = result.Options;

            CancellationTokenSource cts = new();
            // progress is declared before it is constructed so the cancel callback can capture it.
            // That callback hands the window and cts to SafeCancelCurrentForwarding.
            SaveProgressWindow? progress = null;
            // Written from the worker's callback and read by the cancellation handler to report how
            // far the scrub got.
            long processed = 0;
            var timer = System.Diagnostics.Stopwatch.StartNew();

            progress = new SaveProgressWindow(this, async () =>
            {
                SafeCancelCurrentForwarding(progress, cts);
            })
            { Owner = this };

            progress.Dispatcher.BeginInvoke(() =>
            {
                var _ = progress.ShowAsync();

                if (progress.IsLoaded && PresentationSource.FromVisual(progress) is not null)
                {
                    return;
                }

                progress.Owner = this;
                var shown = progress.ShowAsync();
            });

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // RemovePhi runs on a pool thread. Its callback reports n, the messages processed so
                // far, and p, the fraction complete.
                int count = await Task.Run(() =>
                {
                    return doc.RemovePhi(
                        messageRefs,
                        options,
                        result.OutputPath,
                        progress,
                        cts.Token,
                        (n, p) =>
                        {
                            // Interlocked.Exchange keeps the 64-bit count consistent when it is read
                            // later on the UI thread.
                            Interlocked.Exchange(ref processed, n);

                            // Rate is messages per second, and ETA extrapolates the remaining fraction
                            // from elapsed time. Example: n = 500 and p = 0.25 after 10 s gives a rate
                            // of 50/s and an ETA of (0.75 / 0.25) × 10 = 30 s. A value of -1 means no
                            // estimate yet.
                            var elapsed = timer.Elapsed.TotalSeconds;
                            var rate = elapsed > 0 ? n / elapsed : 0;
                            var eta = rate > 0 && p >= 0
                                ? ((1 - p) / p) * elapsed
                                : -1;

                            // Dispatcher.Invoke is synchronous, so the worker waits for each UI update
                            // before it continues. This ties the reporting pace to the UI thread.
                            Dispatcher.Invoke(() =>
                            {
                                progress.UpdateProgress(
                                    n,
                                    p,
                                    eta,
                                    "HIPAA PHI scrub",
                                    rate);
                            });
                        });
                });

                SetStatus($"HIPAA PHI removed from {count:N0} message(s) in parallel. Saved to: {result.OutputPath}");

                // The scrubbed output is opened as a new local file only when the user answers Yes.
                // The current document is left open.
                if (MessageBox.Show(
                        this,
                        $"HIPAA PHI fields were removed from {count:N0} message(s).\n\n" +
                        $"The new file was saved to: {result.OutputPath}\n\n" +
                        "Open the new file?",
                        "Remove HIPAA PHI",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    OpenLocalFile(result.OutputPath);
                }
            }
            catch (OperationCanceledException)
            {
                // processed holds the last count the worker reported before cancellation was observed.
                SetStatus($"HIPAA PHI removal was cancelled. {processed:N0} message(s) had been processed.");
            }
            catch (Exception ex)
            {
                AppLogger.Error("HIPAA PHI removal failed", ex);
                SetStatus("HIPAA PHI removal failed.");
                MessageBox.Show(this, ex.Message, "Remove HIPAA PHI", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The cursor reset and the progress window close run after success, cancellation and
                // failure alike.
                Mouse.OverrideCursor = null;
                progress?.Close();
            }
        }

        /// <summary>
        /// Reads the document's current messages into a FilterSnapshot on a pool thread. Save_Click
        /// starts this after the progress window is shown and awaits it inside its try block.
        /// </summary>
        private async Task<DocumentViewModel.FilterSnapshot> BeginSaveReadAsync(
            DocumentViewModel doc)
        {
            return await Task.Run(() => doc.ReadCurrentMessagesForSave());
        }

        /// <summary>
        /// The save flow: snapshot the source info, read the messages in the background, and compare
        /// the source info again before writing. A source that changed during the read stops the save
        /// before anything is overwritten or uploaded. Remote documents go through SaveToRemoteAsync
        /// and local ones through SaveAsync.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.ActiveDocument == null)
            {
                SetStatus("Open a file or message set before saving.");
                return;
            }

            DocumentViewModel doc = _vm.ActiveDocument;
            DocumentSourceInfo sourceInfo = doc.SourceInfo;

            SetStatus($"Saving {doc.DisplayFileName}...");

            var progressWindow =
                new SaveProgressWindow(this);

            progressWindow.Owner = this;

            progressWindow.Show();

            Task<DocumentViewModel.FilterSnapshot> readTask = BeginSaveReadAsync(doc);

            // The token source is handed to SaveToRemoteAsync for the lock and the upload. The local
            // branch does not use it.
            var cancellationTokenSource = new CancellationTokenSource();

            try
            {
                DocumentViewModel.FilterSnapshot read =
                    await readTask.ConfigureAwait(true);

                // Compares the live SourceInfo with the value captured before the read. Equals decides
                // what counts as a change.
                if (!doc.SourceInfo.Equals(sourceInfo))
                {
                    progressWindow.Close();

                    SetStatus(
                        "Save cancelled because the document source changed.");

                    MessageBox.Show(
                        this,
                        "This document's source changed while the save preparation was running. Nothing was overwritten or uploaded.",
                        "Save cancelled",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    return;
                }

                if (doc.IsRemote)
                {
                    // Cancellation and failures thrown inside SaveToRemoteAsync are handled by the
                    // catch blocks below, which close the progress window.
                    await SaveToRemoteAsync(
                        doc,
                        sourceInfo,
                        read,
                        progressWindow,
                        cancellationTokenSource);
                }
                else
                {
                    SetStatus(
                        $"Saving {doc.DisplayFileName} at " +
                        $"{FormatByteCount(read.Snapshot.Length)}...");

                    // The local save writes the snapshot taken by the background read, not a fresh
                    // read of the document.
                    int saved = await doc.SaveAsync(
                        read.Snapshot);

                    progressWindow.Close();

                    SetStatus(
                        $"Saved {saved:N0} message(s) to " +
                        $"{doc.SourceFilePath}.");

                    MessageBox.Show(
                        this,
                        $"Saved {saved:N0} message(s).",
                        "Save",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (OperationCanceledException)
            {
                progressWindow.Close();

                SetStatus("Save was cancelled.");
            }
            catch (Exception ex)
            {
                // The file name in the log and status message comes from the document, because the
                // exception text is shown separately in the error box.
                AppLogger.Error(
                    $"Failed to save file {doc.DisplayFileName}",
                    ex);

                progressWindow.Close();

                SetStatus(
                    $"Failed to save {doc.DisplayFileName}.");

                MessageBox.Show(
                    this,
                    ex.Message,
                    "Save failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Writes the snapshot to local working files, may ask for a passphrase, prepares decrypted
        /// temporary copies, takes the replacement lock, uploads, and then refreshes the source
        /// validation. There is no catch here: every exception goes to the caller. The finally block
        /// only removes the decrypted temporary files.
        /// </summary>
        private async Task SaveToRemoteAsync(
            DocumentViewModel doc,
            DocumentSourceInfo sourceInfo,
            DocumentViewModel.FilterSnapshot read,
            SaveProgressWindow progressWindow,
            CancellationTokenSource cts,
            string providedPassword = null)
        {
            // Progress<T> posts each report to the context it was created on. Since it is created on
            // the UI thread, the window and status updates inside it are safe to make directly.
            var progress = new Progress<RemoteTransferProgress>(p =>
            {
                // The transfer reports percentages from 0 to 100, and they are scaled to 0 to 1 for
                // the window. For example, 45% becomes 0.45. A missing transfer rate is passed as 0.
                progressWindow.UpdateProgress(
                    p.Percent / 100.0,
                    p.FileName,
                    p.ActualBytesPerSecond.GetValueOrDefault(),
                    p.OverallPercent / 100.0,
                    TimeSpan.FromSeconds(p.OverallEstimatedSecondsRemaining),
                    p.FileIndex,
                    p.FileCount);

                SetStatus(
                    $"Uploading {p.FileName}: {p.Percent:F0}%  " +
                    $"{FormatByteCount(p.TransferredBytes)} / " +
                    $"{FormatByteCount(p.TotalBytes)}. " +
                    $"Full save: {p.OverallPercent:F0}%, " +
                    $"{p.FileIndex:N0} of {p.FileCount:N0} files.");
            });

            SetStatus(
                $"Writing {FormatByteCount(read.Snapshot.Length)} of HL7 messages locally for upload...");

            // includeExtraRemoteFiles: true asks the document to write its extra remote files along
            // with the messages. saved is the message count shown in the final status and box.
            int saved = await doc.SaveForRemoteUploadAsync(
                read.Snapshot,
                includeExtraRemoteFiles: true);

            SetStatus(
                $"Uploading {doc.DisplayTitle} to " +
                $"{sourceInfo.DisplayName}...");

            var info = doc.SourceInfo;

            // A password passed in by the caller takes precedence over the one stored in the source's
            // credential.
            string password = providedPassword
                ?? info.Credential?.Password;

            DecryptedTemp? decrypted = null;

            try
            {
                if ((info.IsOpenPgpConfidential ||
                     (info.IsSshPrivateKeyAuthentication &&
                      ScpPassphraseModal.IsEncryptedPrivateKeyError(password == null
                          ? new InvalidOperationException()
                          : null))) &&
                    password == null &&
                    info.Protocol != RemoteProtocol.S3)
                {
                    password = ScpPassphraseModal.Prompt(
                        this,
                        info.Host,
                        info.Protocol == RemoteProtocol.Sftp &&
                            info.SshKeyPath != null,
                        info.Protocol == RemoteProtocol.PgpRecipientList,
                        AppSettings.Load().IsPassphraseMemorized(
                            info.Host,
                            info.Username));
                }

                // DecryptedTemp holds the temporary files that are uploaded below. The finally block
                // disposes it whether the upload completes or throws.
                decrypted = await DecryptedTemp.CreateAsync(
                    doc.LoadedFiles,
                    info,
                    password);

                await OpenReplacementFileLockAsync(
                    doc.SourceFilePath,
                    sourceInfo,
                    progressWindow,
                    cts);

                // The same password and token reach the upload. A cancel from the progress window
                // surfaces here as an exception for Save_Click to handle.
                await RemoteFileExchange.UploadAsync(
                    info,
                    decrypted.Files,
                    progress,
                    cts.Token,
                    password);

                await RefreshDocumentSourceValidationAsync(
                    doc,
                    readRecordedResource: false);

                progressWindow.Close();

                SetStatus(
                    $"Saved {saved:N0} message(s) to " +
                    $"{info.DisplayName}.");

                // The count of remote files comes from the decrypted set, so it reflects how many
                // files the messages were spread across.
                MessageBox.Show(
                    this,
                    $"Saved {saved:N0} message(s) distributed across {decrypted.Files.Count:N0} remote file(s).",
                    "Save",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            finally
            {
                decrypted?.Dispose();
            }
        }

        private async void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            if (_vm.ActiveDocument == null)
            {
                SetStatus("Open a file or message set before saving.");
                return;
            }

            DocumentViewModel doc = _vm.ActiveDocument;

            // The tab title, stripped of invalid file-name characters and shortened, becomes the
            // dialog's suggested file name.
            string defaultFileName = SanitizeFileName(doc.Title);

            await SaveLocallyAsync(defaultFileName);
        }

        // ── from MainWindow.MenusAndClosing.xaml.cs (open-recent helpers of another version; this version's are in MainWindow.Helpers.cs) ──

        /// <summary>
        /// TryRestoreLocalPath runs on a pool thread for every path and keeps the non-null results,
        /// which are paths backed by a removable copy of a remote file. If there are any, the user
        /// chooses to recover the remote set, open the local copies, or cancel.
        /// </summary>
        private async Task OpenRecentLocalFilesAsync(string[] files)
        {
            List<DocumentSourceRestoreResult> restoreResults;
            try
            {
                restoreResults = await Task.Run(() =>
                    files
                        .Select(DocumentSourceRestore.TryRestoreLocalPath)
                        .Where(result => result != null)
                        .Cast<DocumentSourceRestoreResult>()
                        .ToList());
            }
            catch (IOException ex)
            {
                // An IOException while checking the paths stops the whole open and leaves the recent
                // entries as they were.
                MessageBox.Show(
                    this,
                    $"{ex.Message}\n\nThe recent file entry was not changed.",
                    "Cannot remove file",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            if (restoreResults.Count > 0)
            {
                string names = string.Join(
                    ", ",
                    restoreResults.Select(result =>
                        string.IsNullOrEmpty(result.SourceInfo.DisplayName)
                            ? Path.GetFileName(result.OriginalPath)
                            : result.SourceInfo.DisplayName));
                var choice = MessageBox.Show(
                    this,
                    $"{names} {(restoreResults.Count == 1 ? "uses" : "use")} a removable remote-file copy.\n\nYes = Recover the remote file set\n\nNo = Open the stored local working copy",
                    "Remote file",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);

                if (choice == MessageBoxResult.Cancel)
                {
                    return;
                }

                if (choice == MessageBoxResult.Yes)
                {
                    // On Yes, each path with a restore result is removed from recent files before
                    // opening and added back if opening fails, which also ends the loop. Paths without
                    // a result open as plain local files. Matching on the original path ignores case.
                    for (int index = 0; index < files.Length; index++)
                    {
                        DocumentSourceRestoreResult result = restoreResults
                                .FirstOrDefault(candidate =>
                                    candidate.OriginalPath.Equals(
                                        files[index],
                                        StringComparison.OrdinalIgnoreCase));
                        if (result != null)
                        {
                            _recentFilesService.Remove(files[index]);
                            bool opened = await OpenRestoredDocumentAsync(
                                result,
                                () => !restoreResults.Remove(result));
                            if (!opened)
                            {
                                _recentFilesService.Add(result.OriginalPath);
                                return;
                            }
                        }
                        else
                        {
                            await OpenLocalAsync(files[index]);
                        }
                    }
                    UpdateRecentFilesMenuVisibility();
                    return;
                }
            }
            else if (await OpenRestoredDocumentsAsync(files))
            {
                return;
            }

            // Reached after answering No, or when the restored-document handling declined. Every path
            // is then opened as a local file.
            foreach (string filePath in files)
            {
                await OpenLocalAsync(filePath);
            }
        }

        /// <summary>
        /// Entries without a Protocol are ignored here. The decision window supplies the dataset kind,
        /// the credential and whether every peer is included. The download then runs on a pool thread
        /// into the downloads folder, with a cancellable progress window.
        /// </summary>
        private async Task OpenRecentRemoteFileAsync(RecentFileEntry entry)
        {
            if (entry.Protocol == null) return;

            var decisionWindow = new RecentRemoteFileDecisionWindow(entry, CountRemotePeers(entry)) { Owner = this };
            if (decisionWindow.ShowDialog() != true) return;

            // SelectedPeerCount is 0 unless every peer was chosen. In that case CountRemotePeers is
            // evaluated again for the load options.
            int selectedPeerCount = decisionWindow.UseEveryPeer ? CountRemotePeers(entry) : 0;
            var datasetKind = decisionWindow.Kind;

            var loadOptions = new RemoteLoadOptions
            {
                DownloadCopy = true,
                Credential = decisionWindow.Credential,
                SelectedPeerCount = selectedPeerCount
            };

            string? downloadDir = AppRuntime.DownloadsFolder;
            bool optionsSaved = false;

            var progressWindow = new SaveProgressWindow(this)
            {
                Owner = this,
                Title = "Downloading Remote File"
            };

            var cts = new CancellationTokenSource();
            var progress = CreateDownloadProgress(downloadDir, progressWindow, () => cts.Cancel());

            progressWindow.Show();
            Mouse.OverrideCursor = Cursors.Wait;

            // Yielding at Render priority lets the progress window and the wait cursor appear before
            // the download starts.
            await Dispatcher.Yield(DispatcherPriority.Render);

            try
            {
                // The token is passed both to DownloadForLoad and to Task.Run. A cancel that arrives
                // before the task starts means the download never runs.
                var result = await Task.Run(
                    () => RemoteFileExchange.DownloadForLoad(entry.Url ?? "", downloadDir, progress, cts.Token, loadOptions),
                    cts.Token);

                optionsSaved = SaveRemoteOptions(loadOptions);

                var (matchingItems, matchingFiles) = MatchSourceFiles(entry.GroupFiles ?? new List<string>(), result.Files);

                // For a recorded multi-file set, the user picks the whole set or a subset. Closing
                // either dialog returns without opening anything.
                if (entry.GroupFiles != null && entry.GroupFiles.Count > 0)
                {
                    var decision = new RemoteFileSetDecisionWindow(entry, result.Files.Count) { Owner = this };

                    Mouse.OverrideCursor = null;

                    if (decision.ShowDialog() == true)
                    {
                        if (decision.UseWholeSet)
                        {
                            await OpenRemoteFilesAsync(
                                async () => await OpenRemoteSetAsync(result, entry, datasetKind, decisionWindow),
                                entry);
                            return;
                        }
                        else
                        {
                            var messageSelectionWindow = new RemoteMessageSelectionWindow(matchingItems, result.Files.Count) { Owner = this };
                            
                            if (messageSelectionWindow.ShowDialog() == true)
                            {
                                var selectedItems = messageSelectionWindow.SelectedItems.ToList();

                                var candidateUniqueFiles = selectedItems.Select(x => x.UniqueRelativePath).ToList();
                                string documentLabel;
                                
                                // The document label is the relative path of the single selected file,
                                // or the selection's common parent directory. When that parent is ".",
                                // the entry's file name is used instead.
                                if (candidateUniqueFiles.Count == 1)
                                {
                                    documentLabel = candidateUniqueFiles[0];
                                }
                                else
                                {
                                    string commonDir = CalculateCommonParentDirectory(candidateUniqueFiles);
                                    documentLabel = commonDir == "." ? Path.GetFileName(entry.Path) : commonDir;
                                }

                                // A downloaded file is kept when its base path matches a selected
                                // item's ProcurerPath, compared without regard to case.
                                var selectedTargetPaths = selectedItems.Select(x => x.ProcurerPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
                                var selectedResultFiles = result.Files
                                    .Where(dl => selectedTargetPaths.Contains(FindBasePath(dl.RelativePath, dl.TargetPath)))
                                    .ToList();

                                // Recorded files matching no selection, by file name or by full path,
                                // are passed on as skipped. When any are skipped, the recent entry is
                                // rewritten to hold only the selected relative paths. A failure in
                                // that rewrite is only logged.
                                var skippedSourceFiles = entry.GroupFiles
                                    .Where(src => !selectedItems.Any(sel => sel.UniqueRelativePath.Equals(Path.GetFileName(src), StringComparison.OrdinalIgnoreCase) || sel.ProcurerPath.Equals(src, StringComparison.OrdinalIgnoreCase)))
                                    .ToList();

                                if (skippedSourceFiles.Count > 0)
                                {
                                    var updatedSet = selectedItems.Select(x => x.UniqueRelativePath).ToList();
                                    try
                                    {
                                        _recentFilesService.Remove(entry.Path);
                                        _recentFilesService.Add(entry.Path, updatedSet, entry.GroupDisplayBase);
                                    }
                                    catch
                                    {
                                        AppLogger.Warn("Failed to update remote recent file set group.");
                                    }
                                }

                                await OpenRemoteFilesAsync(
                                    async () => await OpenRemoteSetAsync(
                                        new RemoteFilesDownloadResult(selectedResultFiles, skippedSourceFiles),
                                        new RecentFileEntry
                                        {
                                            Path = entry.Url ?? "",
                                            DisplayName = documentLabel,
                                            UploadObjectName = entry.UploadObjectName,
                                            UploadObjectNames = entry.UploadObjectNames
                                        },
                                        datasetKind,
                                        decisionWindow),
                                    entry);
                                return;
                            }
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // Reached when the entry has no recorded file set: the whole download opens as one
                // set.
                await OpenRemoteFilesAsync(
                    async () => await OpenRemoteSetAsync(result, entry, datasetKind, decisionWindow),
                    entry);
            }
            catch (RemoteArchiveSelectionRequiredException archiveEx)
            {
                // A downloaded archive that needs a member choice is passed to
                // CreateRemoteArchiveDocumentAsync instead of opening directly.
                Mouse.OverrideCursor = null;
                progressWindow.Close();
                await CreateRemoteArchiveDocumentAsync(entry, decisionWindow, archiveEx.ArchiveZipPath, archiveEx.Archive);
                return;
            }
            catch (OperationCanceledException)
            {
                progressWindow.Close();
                SetStatus("Download was cancelled.");
            }
            catch (Exception ex)
            {
                AppLogger.Error($"Failed to download remote file {entry.Url}", ex);
                progressWindow.Close();
                SetStatus($"Failed to download {entry.DisplayName}.");
                MessageBox.Show(this, ex.Message, "Download failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // The progress sampler is disposed before the window closes, unless async write
                // completion is enabled, in which case it is disposed afterwards. An async disposable
                // is started and not awaited.
                void StopProgressSampling()
                {
                    if (progress is IAsyncDisposable asyncDisposable)
                    {
                        _ = asyncDisposable.DisposeAsync();
                    }
                    else if (progress is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }

                if (!AppSettings.IsResourceUsageAsyncWriteCompletionEnabled())
                {
                    StopProgressSampling();
                }

                if (progressWindow.IsLoaded)
                {
                    progressWindow.Close();
                }

                Mouse.OverrideCursor = null;

                if (AppSettings.IsResourceUsageAsyncWriteCompletionEnabled())
                {
                    StopProgressSampling();
                }
            }
        }

        private async Task OpenRecentLocalFolderAsync(RecentFolderEntry entry)
        {
            var scanWindow = new FileScanWindow(entry.Path, false, entry.IncludeSubfolders) { Owner = this };
            if (scanWindow.ShowDialog() != true) return;

            // Only the selected files and the subfolder choice are used. An empty selection stops with
            // a status message.
            scanWindow.GetResult(out List<string> selectedFiles, out bool includeSubfolders, out bool download);
            if (selectedFiles.Count == 0)
            {
                SetStatus("No files were selected.");
                return;
            }

            await OpenLocalFilesAsync(entry.Path, selectedFiles, includeSubfolders);
        }

        private async Task OpenRecentRemoteFolderAsync(RecentFolderEntry entry)
        {
            var picker = new RemotePickerWindow(entry.Protocol, entry.Host, entry.Username, entry.Port, entry.Path, false, entry.IncludeSubfolders) { Owner = this };
            if (picker.ShowDialog() != true) return;

            if (picker.SelectedFiles.Count == 0)
            {
                SetStatus("No files were selected.");
                return;
            }

            // The picker's result, or empty lists when it has none, is wrapped as a download result
            // and opened under the folder's URL and display name.
            await OpenRemoteFilesAsync(() => OpenDownloadedSetAsync(
                new RemoteFilesDownloadResult(picker.Result?.Files ?? new List<RemoteDownloadedFile>(), picker.Result?.Skipped ?? new List<string>()),
                new RecentFileEntry { Path = entry.FullUrl, DisplayName = entry.DisplayName },
                picker.Kind,
                picker.Credential));
        }

        private void ClearRecentFiles_Click(object sender, RoutedEventArgs e)
        {
            _recentFilesService.Clear();
            UpdateRecentFilesMenuVisibility();
        }

        private void ClearRecentFolders_Click(object sender, RoutedEventArgs e)
        {
            _recentFoldersService.Clear();
            UpdateRecentFoldersMenuVisibility();
        }


        // ── from MainWindow.MenusAndClosing.xaml.cs: local Save As of another version; this version's is in MainWindow.Helpers.cs ──

        /// <summary>
        /// The output format is chosen by the extension of the picked file. .xlsx and .pdf are written
        /// here in size-limited parts, split output for binary sources goes to SplitOutputBinary, and
        /// everything else is written by SaveTarGzInMemory. The chosen rows' message bodies are
        /// decrypted into memory first, and resource statistics are recorded before and after the
        /// write.
        /// </summary>
        private async Task SaveLocallyAsync(string defaultFileName)
        {
            DocumentViewModel doc = _vm.ActiveDocument;

            var dialog = new SaveFileDialog
            {
                Title = "Save HL7 File As",
                Filter =
                    "HL7 Files (*.hl7;*.txt;*.evn;*.dat)|" +
                    "*.hl7;*.txt;*.evn;*.dat|" +
                    "Excel Workbook (*.xlsx)|*.xlsx|" +
                    "PDF Document (*.pdf)|*.pdf|" +
                    "Tar Gzip Archive (*.tar.gz)|*.tar.gz|" +
                    "All Files (*.*)|*.*",
                FileName = defaultFileName,
                DefaultExt = ".hl7",
                AddExtension = true,
                OverwritePrompt = true
            };

            bool? result = dialog.ShowDialog(this);

            if (result != true)
            {
                SetStatus("Save canceled.");
                return;
            }

            string localPath = dialog.FileName;
            var selectedRows = SelectedMessageRefsOf(doc);
            // When anything is selected, SaveAsWindow lets the user choose the client selection, a
            // field filter view, or the document's selection rows. With no selection, the dialog is
            // skipped and the empty ref list is passed on.
            int clientSelectionCount = selectedRows.Count;

            var saveOptions = new SaveAsOptions();

            if (clientSelectionCount > 0)
            {
                var saveOptionsWindow = new SaveAsWindow(clientSelectionCount, saveOptions) { Owner = this };

                if (saveOptionsWindow.ShowDialog() != true)
                {
                    SetStatus("Save canceled.");
                    return;
                }

                if (saveOptions.UseClientSelection)
                {
                    // The selection is read again after the modal dialog closes, rather than reusing
                    // the list taken before it.
                    selectedRows = SelectedMessageRefsOf(doc);
                }
                else if (saveOptions.IsFilter)
                {
                    SetStatus("Building HL7 view filter...");
                    // The filter option builds and opens a filtered document and switches to it. doc
                    // is reassigned so that the rest of the save reads from the filtered document,
                    // which holds only the chosen messages, so all of it is saved: the refs of the
                    // original document name no messages there.
                    var results = await doc.CreateHl7FieldFilterViewAsync(
                        doc.GetSelectionRows().Select(row => row.Ref).ToList(),
                        saveOptions.FilterFieldPath);

                    await _vm.OpenDocumentAsync(
                        results.Document,
                        activateDocument: false,
                        startSaveTracking: false);
                    await _vm.SwitchToDocumentAsync(results.Document);
                    doc = results.Document;
                    selectedRows = Array.Empty<MessageRef>();

                    SetStatus("Saving view filter...");
                }
                else
                {
                    selectedRows = doc.GetSelectionRows().Select(row => row.Ref).ToList();
                }
            }

            var progressWindow = new SaveProgressWindow(this) { Owner = this };
            var cts = new CancellationTokenSource();
            // Decryption is started before the format is checked but awaited inside the try block. Any
            // decryption failure therefore reaches the catch below.
            var decryptTask = doc.LoadAllDecryptedAsync(selectedRows);

            // ToLowerInvariant lets ".XLSX" and ".PDF" match. A name ending in ".tar.gz" yields ".gz"
            // and so falls through to the archive branch.
            string ext = System.IO.Path.GetExtension(localPath).ToLowerInvariant();

            try
            {
                var memoryDecryption = await decryptTask;
                // Memory figures from the decryption step are stored before any output is written, so
                // the statistics show what was held in memory at the start of the save.
                saveOptions.Statistics.DecryptedBytesHeldInMemory =
                    memoryDecryption.DecryptedBytes;
                saveOptions.Statistics.PeakDecryptedBytesHeldInMemory =
                    memoryDecryption.PeakManagedBytes;
                saveOptions.Statistics.PeakWorkingSetBytes =
                    Environment.WorkingSet;
                saveOptions.Statistics.Milestones.AfterDatabaseMessagesHeldInMemory =
                    ResourceInventoryService.CaptureFunctionMemory(
                        "Decrypted PGP bytes held in memory before save",
                        memoryDecryption.PeakManagedBytes,
                        "Save As",
                        "Message bodies selected for this save combined in memory across all recipients.");

                if (ext == ".xlsx")
                {
                    // Messages are packed into workbooks that each hold about 965,000 estimated bytes.
                    // The first part uses the chosen path and later parts add " Part N".
                    var roots = new List<XLWorkbook>();
                    int XlsxPart = 1;
                    const int XlsxThreshold = 965_000;
                    // Each part's running estimate starts at 1,500 bytes and is reset to that value
                    // after every flush.
                    long xlsxSizeEstimate = 1500;

                    // Example: "Out\Msgs.xlsx" stays as is for part 1 and becomes "Out\Msgs Part
                    // 2.xlsx" for part 2. A path with no directory is combined with ".".
                    string BuildXlsxPath(int partNumber) =>
                        partNumber == 1 ? localPath
                        : System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(localPath) ?? ".",
                            System.IO.Path.GetFileNameWithoutExtension(localPath) +
                            $" Part {partNumber}" +
                            System.IO.Path.GetExtension(localPath));

                    // Writes one workbook for the current batch, then clears the batch, advances the
                    // part number and resets the size estimate. An empty batch writes nothing, so
                    // calling it again after the loop cannot produce an empty file.
                    void FlushXlsx(List<string> currentBatch, string path, string workbookTitle)
                    {
                        if (currentBatch.Count == 0) return;

                        var root = new XLWorkbook();
                        var worksheet = root.Worksheets.Add("HL7 Messages");
                        var headerStyle = root.Style;
                        
                        headerStyle.Font.Bold = true;
                        headerStyle.Fill.BackgroundColor = XLColor.FromArgb(0x3F, 0x72, 0xAF);
                        headerStyle.Font.FontColor = XLColor.White;
                        
                        // Rows 1 to 4 hold the title, the save metadata and two header labels. Message
                        // rows start at row 5.
                        worksheet.Cell(1, 1).Value = workbookTitle;
                        worksheet.Cell(1, 1).Style = headerStyle;
                        worksheet.Cell(2, 1).SetValue(saveOptions.GetMetadataString());
                        worksheet.Cell(3, 1).SetValue("Message Length");
                        worksheet.Cell(4, 1).SetValue("HL7 Message");
                        worksheet.Row(3).Style = headerStyle;
                        worksheet.Row(4).Style = headerStyle;

                        int currentRow = 5;
                        const string charFontName = "Courier New";
                        const double charFontSize = 6;
                        const double metaWidth = 8.8;

                        // Each message is split into lines, blank lines are skipped, and each
                        // remaining line is cut into 8-character pieces, since (int)8.8 is 8. Each
                        // piece is padded with spaces and written on its own row in column 2. Example:
                        // a 20-character segment gives two full pieces and a last piece of 4
                        // characters plus 4 spaces.
                        foreach (var hl7 in currentBatch)
                        {
                            string cleaned = MainViewModel.RemoveIllegalChars(hl7 ?? string.Empty);
                            var lineList = new List<string>();
                            using var reader = new StringReader(cleaned);
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                line = MainViewModel.RemoveIllegalChars(line);
                                if (string.IsNullOrWhiteSpace(line)) continue;

                                int subLen = line.Length;
                                int idx = 0;
                                while (idx < subLen)
                                {
                                    char[] chunk = new char[(int)metaWidth];
                                    Array.Fill(chunk, ' ');
                                    int cap = Math.Min((int)metaWidth, line.Length - idx);
                                    line.CopyTo(idx, chunk, 0, cap);
                                    lineList.Add(new string(chunk));
                                    idx += (int)metaWidth;
                                }
                            }

                            // A message made only of blank lines adds no rows at all.
                            if (lineList.Count == 0) continue;

                            // The rows merged in column 1 are the rows the line pieces take: one per
                            // started 8 characters of each non-blank line. Example: lines of 20 and 5
                            // characters give 3 + 1 = 4 rows.
                            int mergeRows = 0;
                            var charCounts = new List<int>();
                            using var msgReader = new StringReader(cleaned);
                            string msgLine;
                            while ((msgLine = msgReader.ReadLine()) != null)
                            {
                                if (string.IsNullOrWhiteSpace(msgLine)) continue;
                                charCounts.Add(msgLine.Length);
                                int len = msgLine.Length;
                                mergeRows += (int)Math.Ceiling(len / (double)(int)metaWidth);
                            }
                            if (charCounts.Count == 0) charCounts.Add(cleaned.Length);

                            // Column 1 lists the length of each non-blank line, formatted with
                            // thousands separators, for example "1,234, 56".
                            string charString = string.Join(", ", charCounts.Select(c => c.ToString("N0")));
                            worksheet.Cell(currentRow, 1).SetValue(charString);
                            worksheet.Cell(currentRow, 1).Style.Alignment.SetVertical(XLAlignmentVerticalValues.Top);
                            if (mergeRows > 1)
                            {
                                worksheet.Range(currentRow, 1, currentRow + mergeRows - 1, 1).Merge();
                            }

                            worksheet.Cell(currentRow, 1).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            worksheet.Cell(currentRow, 1).Style.Border.OutsideBorderColor = XLColor.LightGray;

                            worksheet.Cell(currentRow, 2).Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                            worksheet.Cell(currentRow, 2).Style.Border.OutsideBorderColor = XLColor.LightGray;

                            foreach (var subLine in lineList)
                            {
                                var cell = worksheet.Cell(currentRow, 2);
                                cell.SetValue(subLine);
                                cell.Style.Font.FontName = charFontName;
                                cell.Style.Font.FontSize = charFontSize;
                                currentRow++;
                            }
                        }

                        // Every column first gets 144 / 6 / 0.9765 ≈ 24.6 width units and column 1 is
                        // set to 8.8. AdjustToContents then sizes every column from its contents.
                        worksheet.Columns().Width = 144.0 / charFontSize / 0.9765;
                        worksheet.Column(1).Width = 8.8;
                        worksheet.Columns()
                            .ToList<IXLColumn>()
                            .ForEach(col => col.AdjustToContents());
                        // roots holds at most this one workbook. It is disposed right after saving and
                        // the list is cleared, so only one batch's workbook is held in memory at a
                        // time.
                        roots.Add(root);

                        root.SaveAs(path);
                        foreach (var r in roots) r.Dispose();
                        
                        // The part and message totals build up across all parts and feed the final
                        // progress update and the statistics.
                        saveOptions.PartsSaved++;
                        saveOptions.MessagesSaved += currentBatch.Count;
                        currentBatch.Clear();
                        XlsxPart++;
                        xlsxSizeEstimate = 1500;
                        roots.Clear();
                    }

                    var batch = new List<string>();
                    // Each message's size is estimated through EstimateFileSizeBytes, from its raw
                    // byte length when there is only one message and from its text otherwise, plus a
                    // fixed per-message allowance. Only messages marked IncludeInSave are kept, and
                    // they are ordered largest first, so the big messages fill the earlier parts.
                    foreach (var (message, sizeEstimate) in memoryDecryption.Messages
                        .Select(message => (
                            message,
                            sizeEstimate: AppSettings.EstimateFileSizeBytes(
                                memoryDecryption.Messages.Count == 1
                                    ? message.Bytes.LongLength
                                    : AppSettings.EstimateFileSizeBytes(
                                        message.Message,
                                        Encoding.UTF8).SizeBytes,
                                Encoding.UTF8).SizeBytes
                                + AppSettings.EstimatedHl7MessageContentSizeBytes))
                        .Where(item => item.message.IncludeInSave)
                        .OrderByDescending(item => item.sizeEstimate))
                    {
                        // A message without decoded text is rendered from its bytes in the document's
                        // current view mode.
                        batch.Add(message.HasMessage
                            ? message.Message
                            : DocumentViewModel.TextForSaveMessage(doc.Hl7ViewMode, message.Bytes));
                        xlsxSizeEstimate += sizeEstimate +
                            Environment.NewLine.Length;

                        // The check runs after the message is added, so a part includes the message
                        // that crossed the limit. Example: 1,500 + 500,002 + 470,002 = 971,504 passes
                        // 965,000, so both messages go into part 1.
                        if (xlsxSizeEstimate >= XlsxThreshold)
                        {
                            FlushXlsx(batch, BuildXlsxPath(XlsxPart), saveOptions.Title);
                        }
                    }
                    // Writes whatever is left in the batch. FlushXlsx returns at once when the last
                    // flush already emptied it.
                    FlushXlsx(batch, BuildXlsxPath(XlsxPart), saveOptions.Title);
                }
                else if (ext == ".pdf")
                {
                    // For PDF, messages marked IncludeInSave are ordered by raw byte length, largest
                    // first, with ties kept in their original order through Ordinal. The text used is
                    // cleaned of illegal characters.
                    var messages = memoryDecryption.Messages
                        .Where(message => message.IncludeInSave)
                        .ToList();
                    var pdfMessages = messages
                        .Select((message, index) => (
                            Text: MainViewModel.RemoveIllegalChars(
                                message.HasMessage
                                    ? message.Message
                                    : DocumentViewModel.TextForSaveMessage(
                                        doc.Hl7ViewMode,
                                        message.Bytes)),
                            Length: message.Bytes.LongLength,
                            Ordinal: index))
                        .OrderByDescending(message => message.Length)
                        .ThenBy(message => message.Ordinal)
                        .ToList();

                    // QuestPDF requires a license type to be set before any document is generated.
                    QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

                    int outFilePart = 1;
                    bool fileExists;
                    string finalPath;

                    while (pdfMessages.Count > 0)
                    {
                        // The first part goes to the chosen path, whose overwrite the dialog
                        // confirmed; later parts are named with " Part N" from the current counter.
                        fileExists = outFilePart > 1;
                        finalPath = fileExists ? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(localPath), System.IO.Path.GetFileNameWithoutExtension(localPath) + $" Part {outFilePart}" + System.IO.Path.GetExtension(localPath)) : localPath;

                        int currentPdfSize = 0;
                        var currentDocSet = new List<string>();

                        // A part takes messages until its text length reaches 1,523,000 characters.
                        // The message that crosses the limit stays in that part, so every part has at
                        // least one message.
                        while (currentPdfSize < 1_523_000 && pdfMessages.Count > 0)
                        {
                            currentDocSet.Add(pdfMessages[0].Text);
                            currentPdfSize += pdfMessages[0].Text.Length;
                            pdfMessages.RemoveAt(0);
                        }

                        saveOptions.PartsSaved++;
                        saveOptions.MessagesSaved += currentDocSet.Count;

                        new HL7ToPdfRenderer(doc.Hl7ViewMode, saveOptions.GetMetadataString(), currentDocSet, saveOptions.Title).GeneratePdf(finalPath);

                        outFilePart++;
                    }
                }
                else if (saveOptions.DoSplit && doc.SourceFormat == DocumentSourceFormat.Binary)
                {
                    // Split output applies only to binary-source documents with DoSplit set. When
                    // AreSelected(selectedRows) is false, the overload without rows is used.
                    if (!AreSelected(selectedRows))
                    {
                        await Task.Run(() => doc.SplitOutputBinary(
                            localPath,
                            saveOptions.SplitNumber,
                            doc.Hl7ViewMode,
                            memoryDecryption,
                            environment: saveOptions.GetMetadataString(),
                            title: saveOptions.Title,
                            unique: saveOptions.DoUnique,
                            parent: this));
                    }
                    else
                    {
                        await Task.Run(() => doc.SplitOutputBinary(
                            selectedRows,
                            localPath,
                            saveOptions.SplitNumber,
                            doc.Hl7ViewMode,
                            memoryDecryption,
                            environment: saveOptions.GetMetadataString(),
                            title: saveOptions.Title,
                            unique: saveOptions.DoUnique,
                            parent: this));
                    }
                }
                else
                {
                    // Any other extension, including .hl7, .txt and .tar.gz, is written by
                    // SaveTarGzInMemory. This branch records one part and counts every decrypted
                    // message returned by the load.
                    await Task.Run(() => doc.SaveTarGzInMemory(
                        memoryDecryption,
                        localPath,
                        doc.Hl7ViewMode,
                        Environment.NewLine,
                        saveOptions.GetMetadataString(),
                        saveOptions.Title));
                    
                    saveOptions.PartsSaved = 1;
                    saveOptions.MessagesSaved = memoryDecryption.Messages.Count();
                }

                cts.Cancel();

                // Sets the progress display to complete, with the saved message count as both the done
                // and the total.
                progressWindow.UpdateProgress(1, saveOptions.Head,
                    0, 1, TimeSpan.MaxValue, saveOptions.MessagesSaved, saveOptions.MessagesSaved);

                // With more than one message, two refresh points are captured: ActiveSeconds floored
                // at 1 s and at 1.01 s. With zero or one message the list is empty and
                // DisplayedProgressSeconds is set to -1. Example: ActiveSeconds 0.3 gives points of 1
                // s and 1.01 s.
                var playback = ResourceInventoryService.CaptureProgressPlayback(
                    saveOptions.Statistics.MessageCount <= 1
                        ? Array.Empty<TimeSpan>()
                        : new[]
                        {
                            TimeSpan.FromSeconds(
                                Math.Max(1d,
                                    saveOptions.Statistics.ActiveSeconds)),
                            TimeSpan.FromSeconds(
                                Math.Max(1.01d,
                                    saveOptions.Statistics.ActiveSeconds))
                        },
                    maximumRefreshes: 2);
                saveOptions.Statistics.ProgressSeconds = playback.Seconds;
                saveOptions.Statistics.ProgressMilliseconds =
                    playback.Milliseconds;
                if (playback.Seconds.Length == 0)
                {
                    saveOptions.Statistics.DisplayedProgressSeconds = -1;
                }
                saveOptions.Statistics.RecordLifecycleMilestone(
                    "After all save-progress refreshes",
                    includedInSave: false);

                saveOptions.Statistics.PeakWorkingSetBytes =
                    Environment.WorkingSet;
                // The format label and the process working set are recorded as this save's function
                // memory. The entry is added both to the overall statistics and to the milestones.
                var functionMemory = ResourceInventoryService.CaptureFunctionMemory(
                    saveOptions.SaveFormatLabel,
                    saveOptions.Statistics.ProcessWorkingSetBytes,
                    "Save As",
                    $"{saveOptions.SaveFormatLabel} output written from decrypted PGP message bytes held in memory.",
                    milestones: saveOptions.Statistics.Milestones,
                    completionBehaviorOnly: true);
                saveOptions.Statistics.Functions.Add(functionMemory);
                saveOptions.Statistics.Milestones.Functions.Add(functionMemory);
                saveOptions.Statistics.Milestones.AfterSaveAllProgressRefreshes =
                    new ResourceMilestone(
                        "After save-all progress animation",
                        false,
                        ResourceInventoryService.CaptureCurrentProcessStatistics(
                            saveOptions.Statistics.Milestones));
                if (ext == ".pdf")
                {
                    saveOptions.Statistics.PdfFilesWritten = saveOptions.PartsSaved;
                }
                else if (doc.SourceFormat == DocumentSourceFormat.Binary)
                {
                    // For binary sources, one hidden file is counted for each part beyond the first.
                    // The output size adds two 512-byte records to the file's length, so a 10,240-byte
                    // file is recorded as 11,264 bytes.
                    saveOptions.Statistics.HiddenZZZFilesWritten =
                        Math.Max(0, saveOptions.PartsSaved - 1);
                    long tarBytes = ExistingFileLength(localPath);
                    foreach (string? ack in doc.Lines.Select(x => x.AckMessage))
                    {
                        AppendTarRecord(string.IsNullOrEmpty(ack)
                            ? new byte[512]
                            : ControlCharacters.Encode(Encoding.UTF8.GetBytes(ack)));
                    }

                    tarBytes += 2L * 512;
                    saveOptions.Statistics.SaveTotals.FinalOutputBytes = tarBytes;
                    var firstMessage = memoryDecryption.Messages.FirstOrDefault();
                    // With exactly one loaded file, the source estimate is the first message's byte
                    // length, or its UTF-8 estimate when it has no bytes. Otherwise it is the output
                    // file's length. The tar byte figure is added unless ACKs are excluded.
                    saveOptions.Statistics.SaveTotals.TarGzipSourceEstimatedBytes =
                        (doc.LoadedFiles is { Count: 1 }
                            ? firstMessage.HasBytes
                                ? firstMessage.Bytes.LongLength
                                : ResourceInventoryService.Utf8ByteCountEstimate(
                                    firstMessage.Message)
                            : ExistingFileLength(localPath))
                        + (doc.ExcludeAcks ? 0 : tarBytes);
                    saveOptions.Statistics.SaveTotals.TarGzipOutputBytes =
                        tarBytes;
                }
                else
                {
                    saveOptions.Statistics.SaveTotals.FinalOutputBytes =
                        ExistingFileLength(localPath);
                }
                saveOptions.Statistics.RecordLifecycleMilestone(
                    "Save As completion behavior",
                    false);

                progressWindow.Close();
                saveOptions.Statistics.RunTimer.Stop();

                // Statistics are completed and recorded as the last activity only when detailed
                // logging is on. Saving the usage file and tracking on the active document happen in
                // either case.
                if (saveOptions.Statistics.IsLoggingDetails)
                {
                    saveOptions.Statistics.Complete();
                }
                SaveResourceUsageFileIfEnabled(saveOptions.Statistics);
                _vm.ActiveDocument?.TrackStatistics(saveOptions.Statistics);

                if (saveOptions.Statistics.IsLoggingDetails)
                {
                    _vm.LastActivity = saveOptions.Statistics.ToActivityEntry();
                }
            }
            catch (Exception ex)
            {
                // Any exception from decrypting, writing or recording statistics lands here, including
                // cancellation, and is logged and shown in an error box.
                AppLogger.Error("Save As failed", ex);
                SetStatus("Save As failed.");
                MessageBox.Show(this, ex.Message, "Save As",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }


        // ── from MainWindow.RibbonAndTabs.xaml.cs: bodies of another version; this version's pieces do the job (CreateDocument, AddFilesAsync) ──

        private async void CreateNewEmptyDocument(bool switchToMainView = false,
                                                   string title = "New Document")
        {
            // Each new document gets its own database file under the app data root. The GUID in N
            // format (32 hex digits without hyphens) keeps file names from colliding between
            // documents.
            var tempPath = Path.Combine(AppDataPaths.Root, "WelviRo_" + Guid.NewGuid().ToString("N") + ".hl7db");

            // Switch view first if requested
            if (switchToMainView)
            {
                _vm.IsMainViewActive = true;
            }

            // The title and the saved view settings are applied after opening, and only if an
            // active document exists by then.
            await _vm.OpenDatabaseAsync(tempPath);
            if (_vm.ActiveDocument != null)
            {
                _vm.ActiveDocument.Title = title;
                ApplyUserSettings(_vm.ActiveDocument);
            }
        }

        private async Task AddLocalFilesAsync()
        {
            // Repeats AddLocalFiles_Click step for step. Returning a Task lets
            // TriggerOpenLocalFiles start it from the File menu.
            var reuseBlank = _vm.ActiveDocument is { CanPaste: true, HasData: false } blank;
            // A shared offset answers the remaining files; "No Shift" answers with
            // 0 (never shifted), kept separate from the unanswered null.
            var ask = Settings.Default.ShiftDates;
            int? shared = _vm.ActiveDocument?.ShiftDates;
            // The directory is remembered once imports are complete, not when the picker opens
            var selection = await ImportFilesPanel.PickAsync(this, new ImportFileOptions(
                "Open HL7 Files", "hl7", "Add HL7 Files to Current Document",
                "HL7 Text|*.hl7|All files|*.*", 9,
                onFilesSelected: _ => Settings.Default.HL7FilesDirectory,
                beforeImport: async index =>
                {
                    if (!ask || shared.HasValue) return true;
                    switch (await ShiftDatesChoice.AskAsync(this, "import",
                        baseOffsetMinutes: Settings.Default.ShiftBaseOffsetMinutes))
                    {
                        case ShiftResult.Shift:
                            shared = index == 0 ? SuggestedShift() : ShiftChoice.NextOffsetMinutes();
                            return true;
                        case ShiftResult.NoShift:
                            shared = 0;
                            return true;
                        default:
                            return false;   // nothing has been created yet
                    }
                }));
            // A selection that does not deconstruct into files and progress ends the method before
            // any space check or import.
            if (selection is not var (files, progress))
                return;

            var path = _vm.ActiveDocument!.DatabasePath;
            if (!HasSufficientSpace(path, files, out var error))
            {
                ModernDialog.ShowWarning(this, error, "WelviRo");
                return;
            }

            var paths = string.Join("\0", files);
            // 0 means no shift, so it must not become SQL NULL: the bloater
            // would then apply its own default window instead.
            var shiftSeconds = shared is > 0 ? (int?)(shared.Value * 60) : 0;
            try
            {
                var response = await _vm.RemoteDatabase.RunAsync(
                    new ImportHl7FilesCommand(paths, shiftSeconds, reuseBlank,
                        Settings.Default.LocalDataProcessingMode));
                if (response.Result is ImportOperationResult { Canceled: true })
                {
                    _vm.CloseDocument(_vm.ActiveDocument!);
                    return;
                }
                await _vm.ActiveDocument.ReloadAsync(refresh: false);
                Settings.Default.HL7FilesDirectory = selection.Directory;
                Settings.Default.Save();
                progress.Complete($"{files.Length} HL7 files added");
            }
            catch (Exception ex)
            {
                AppLogger.Error("WelviRo File Import Failed", "HL7 Import", "Could not import HL7 files.", ex);
                _vm.ActiveDocument!.StatusText = "The files could not be imported";
                progress.Complete("The files could not be imported");
            }
            finally
            {
                progress.Dispose();
            }
        }


        // ── from MainWindow.RibbonAndTabs.xaml.cs: send/receive against another version's windows; this version's SendWindow and ReceiveWindow are opened instead ──

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            // Nothing opens unless there is an active document that allows sending.
            if (doc == null || !doc.CanSend) return;

            var selected = doc.SelectedRow;
            // Refresh directly before the dialog displays its first preview.
            var dialog = new SendWindow(ConnectionStore.Load(), doc, selected) { Owner = this };
            // ShowDialog starts a nested dispatcher loop, so this call, queued beforehand, runs
            // inside that loop. Send is the highest dispatcher priority, which puts the refresh
            // ahead of other queued work.
            dialog.Dispatcher.BeginInvoke(new Func<Task>(() => dialog.RefreshAsync()),
                DispatcherPriority.Send);
            dialog.ShowDialog();
        }

        private async void Bidirectional_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            if (doc == null || !doc.CanBidirectional) return;

            var selected = doc.SelectedRow;
            // Follows the same pattern as Send_Click: the dialog's RefreshAsync is queued at Send
            // priority and runs inside the modal loop.
            var dialog = new BidirectionalWindow(doc, selected) { Owner = this };
            dialog.Dispatcher.BeginInvoke(new Func<Task>(() => dialog.RefreshAsync()),
                DispatcherPriority.Send);
            // Execution resumes only after the dialog closes. The tab is refreshed only when the
            // dialog reports Selected and a row was selected before it opened, and that row's id
            // is kept for the refresh.
            dialog.ShowDialog();
            // "Select" brought the response messages into the opened document
            if (dialog.Selected && selected != null)
                await RefreshRemoteTabAsync(doc, selected.Id);
        }

        /// <summary>
        /// Runs the matching click handler on the UI dispatcher. ShowDialog blocks inside the
        /// handler, so the returned task completes only after the dialog has closed; for
        /// Bidirectional it completes at the handler's first await after closing. Any other mode
        /// completes at once and opens nothing.
        /// </summary>
        private Task OpenTransmissionWindowAsync(TransmissionMode mode) => mode switch
        {
            TransmissionMode.SendMessage => Dispatcher.InvokeAsync(() => Send_Click(this, new RoutedEventArgs())).Task,
            TransmissionMode.Bidirectional => Dispatcher.InvokeAsync(() => Bidirectional_Click(this, new RoutedEventArgs())).Task,
            _ => Task.CompletedTask
        };

        private void Receive_Click(object sender, RoutedEventArgs e)
        {
            // Declared as null first so that the OnCompleted lambda can capture the variable and
            // refer to the window assigned to it.
            ReceiveWindow? dialog = null;
            dialog = new ReceiveWindow
            {
                Owner = this,
                // The task result closes the window from the UI thread, which is
                // safe even when its last server belongs to another window.
                OnCompleted = imported => _ = Dispatcher.InvokeAsync(() =>
                {
                    dialog!.DialogResult = imported;
                    dialog.Close();
                }),
            };
            // Show keeps the window modeless, so the main window stays usable while messages are
            // received.
            dialog.Show();
        }


        // ── from MainWindow.RibbonAndTabs.xaml.cs: paste and HL7 structure of another version; this version's pieces do the job ──

        private async void PasteMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var doc = _vm.ActiveDocument;
                if (doc is null || !doc.CanPaste)
                {
                    ModernDialog.ShowInfo(this,
                        "Create a new empty database or open an existing database before pasting.",
                        "Paste HL7 Message");
                    return;
                }

                // ShiftDates on the document has three states: null means not yet answered, 0
                // means no shift, and any other value is an offset in minutes. The user is asked
                // only when the document has no answer and shifting is enabled in settings. Once
                // an answer is stored, later pastes reuse it without asking.
                var shiftDates = doc.ShiftDates;
                if (shiftDates == null && Settings.Default.ShiftDates)
                {
                    switch (await ShiftDatesChoice.AskAsync(this, "paste",
                        baseOffsetMinutes: Settings.Default.ShiftBaseOffsetMinutes))
                    {
                        case ShiftResult.Shift:
                            // Draws a new offset and stores it on the document, so later pastes
                            // into the same document shift by the same amount.
                            shiftDates = ShiftChoice.NextOffsetMinutes();
                            doc.ShiftDates = shiftDates;   // remember the choice
                            break;
                        case ShiftResult.NoShift:
                            shiftDates = 0;
                            doc.ShiftDates = 0;   // never shifted
                            break;
                        default:
                            return;   // the user kept the date shift enabled by cancelling
                    }
                }
                // Clipboard text already in the internal row-id format is pasted unchanged; any
                // other text is converted first.
                var clipboardText = ClipboardHelper.TryGetText();
                
                if (!WelviRoConverter.IsInternalRowIdTextV2(clipboardText))
                {
                    // The paste buffer is acquired before the conversion and released once the
                    // converted text is available.
                    var pasteBuffer = _vm.AcquirePasteBuffer();
                    
                    // The boolean result is discarded and convertedText replaces the clipboard
                    // text. The count of shifted timestamps goes to the toast.
                    _ = WelviRoConverter.TryParseRawHl7ToInternalRowIdV2FastIfApplicable(
                            clipboardText, out var convertedText, out var shiftedTimestamps, 
                            shiftDates: shiftDates, migrateInternalRowId: true);
                    
                    clipboardText = convertedText;
                    _toast.SetShifted(shiftedTimestamps);
                    _vm.ReleasePasteBuffer(pasteBuffer);
                }

                // Pastes into doc, captured at the start, rather than into whatever is active now.
                // This keeps the target fixed across the awaited shift dialog.
                _vm.PasteFromClipboard(clipboardText, doc);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than rethrown; an exception escaping this async void
                // handler would otherwise reach the dispatcher.
                AppLogger.Error("WelviRo File Import Failed", "PasteMessage_Click", "Could not import the HL7 message from the clipboard.", ex);
            }
        }


        private async void Hl7Structure_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            if (doc == null || !doc.HasData) return;

            // First choice: the cached structure for the selected row.
            var structure = await doc.StructureState(doc.SelectedRow?.Id);
            if (structure.Structure is not null)
            {
                new StructureViewWindow(doc.Title, structure.Structure, _toast)
                    { Owner = this }.Show();
                return;
            }

            var metadataText = await doc.GetMetadataTextAsync();
            Conversion.Hl7Structure? recoveredStructure = null;
            // Second choice: metadata stored with the document, parsed on a background thread. If
            // parsing fails, the structure is built from the document itself. Empty metadata skips
            // both steps.
            if (!string.IsNullOrWhiteSpace(metadataText))
            {
                recoveredStructure = await Task.Run(() =>
                    StructureCompareHelper.TryParseStoredStructureMetadata(metadataText, out var parsed)
                        ? parsed
                        : StructureCompareHelper.BuildStructureFromDocument(doc));
            }

            if (recoveredStructure is not null)
            {
                // A recovered structure is memoized under the generation and row of the cached
                // state, so the next request finds it directly.
                doc.MemoizeStructure(structure.Generation, structure.SelectedRowId, recoveredStructure);
                new StructureViewWindow(doc.Title, recoveredStructure, _toast)
                    { Owner = this }.Show();
                return;
            }

            // Last choice: when the selection has a sample message, a structure compare tab opens
            // from that message. Otherwise the cached failure text, or a default text, is shown.
            if (await doc.SelectedNhapiSampleMessageAsync() is { Length: > 0 })
                await OpenStructureCompareAsync(doc, true);
            else
                UnableToRunMessageBox.Show("Structure Not Found", structure.Failure ?? "The message structure could not be loaded.");
        }
    

        // from MainWindow.RibbonAndTabs.xaml.cs: the other version's structure compare tab (StructureCompareDocumentViewModel,
        // DocumentTab, StructureCompareHostView); the built copy opens StructureCompareWindow.
        internal async Task OpenStructureCompareAsync(DocumentViewModel source,
                                               bool fromAMessage = false)
        {
            // A compare opened from a message is not prevalidated; every other compare is.
            var doc = new StructureCompareDocumentViewModel(source, prevalidated: !fromAMessage) { StructureType = StructureReferenceType.AMessage };
            var tab = new DocumentTab();
            // Selection changes refresh the ribbon when the compare document is active. Otherwise
            // the DocumentView bound to that document, if one is found, has its compare structure
            // ensured.
            doc.CompareSelectionChanged += docChanged =>
            {
                if (_vm.ActiveDocument == docChanged)
                    UpdateRibbonState();
                else if (FindVisualChildren<DocumentView>(DocumentTabs).FirstOrDefault(v => v.ViewModel == docChanged) is { } view)
                    EnsureCompareStructure(view, docChanged);
            };
            tab.CompareSelectionChanged += _ => UpdateRibbonState();
            // A live-mode change starts ApplyLiveModeAsync without awaiting it.
            doc.LiveModeChanged += docChanged => _ = docChanged.ApplyLiveModeAsync();
            tab.SetBinding(FrameworkElement.DataContextProperty, new Binding { Source = doc, Mode = BindingMode.OneWay });
            // The tab copies IsCurrentStructureMatch once now and again on every guard mismatch
            // change.
            doc.GuardMismatchChanged += _ =>
            {
                tab.IsCurrentStructureMatch = doc.IsCurrentStructureMatch;
            };
            tab.IsCurrentStructureMatch = doc.IsCurrentStructureMatch;
            // Only changes to structure reference, title and record count on the active compare
            // document refresh the ribbon.
            doc.PropertyChanged += (_, e) =>
            {
                if (object.ReferenceEquals(_vm.ActiveDocument, doc) &&
                    e.PropertyName is nameof(DocumentViewModel.StructureReference) or nameof(DocumentViewModel.Title) or nameof(DocumentViewModel.RecordCount))
                    UpdateRibbonState();
            };

            // Registers the document with the view model before the host view and the
            // back-reference are set up.
            _vm.AddCompareDocument(doc);
            var view = new StructureCompareHostView { DataContext = doc };
            view.StructureTypeChanged += (_, _) => UpdateRibbonState();
            tab.Content = view;
            doc.EnsureBackReference();
            // The tab is visible only while the document reports IsBackReferenceTab.
            tab.SetBinding(FrameworkElement.VisibilityProperty, new Binding(nameof(DocumentViewModel.IsBackReferenceTab))
            {
                Source = doc,
                Mode = BindingMode.OneWay,
                Converter = new BooleanToVisibilityConverter(),
            });

            tab.Opacity = 1;
            TabEnterFade.Play(tab);
            // Open the structure tab itself, not the ribbon tab which is already active when opening from a message
            DocumentTabs.SelectedItem = tab;
            // Queues the refresh at ApplicationIdle, after layout and input have been processed.
            // Awaiting InvokeAsync waits only until the queued call has started the refresh, whose
            // task is then discarded.
            await Dispatcher.InvokeAsync(() => _ = RefreshStructureCompareAsync(doc), DispatcherPriority.ApplicationIdle);
        }
}
}
