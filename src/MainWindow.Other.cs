/*
 * Second copies of MainWindow members that stand twice (MainWindow.2.xaml.cs and MainWindow.3.xaml.cs,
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
        // ── from MainWindow.2.xaml.cs ──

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

        // ── from MainWindow.3.xaml.cs ──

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
    }
}
