/*
 * Brings HL7 files from remote servers into a document and narrows a document's rows by search, as
 * handlers of the main window. Remote import downloads files through a dialog and keeps only
 * existing, validated paths. After an optional prompt about acknowledgements, it either appends
 * them to a populated active document or imports them into an empty or new one, then records
 * source details and the recent file and folder lists. Both search paths run
 * doc.SearchAdvancedAsync behind a modal progress window that shares the search's cancellation
 * token, and apply the first page of results to the same document.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using ClosedXML.Excel;
using ScottPlot;
using ScottPlot.Plottables;

namespace WelviRo
{
    public partial class MainWindow : Window
    {
        // ==================== Open file menu handlers ====================

        private async void AddLocalFiles_Click(object sender, RoutedEventArgs e)
        {
            await AddLocalFilesAsync();
        }

        // ==================== Open remote file handler ====================

        /// <summary>
        /// Add remote files/folders into the current active document if one exists,
        /// otherwise open them in a new document.
        /// </summary>
        private async Task AddRemoteFilesAsync(Action<RemoteConnectionWindow>? prepare = null)
        {
            var dialog = new RemoteConnectionWindow();
            dialog.Owner = this;
            prepare?.Invoke(dialog);

            var result = dialog.ShowDialog();
            // Stops unless the user confirmed and the dialog produced at least one path; a null or
            // empty download list means there is nothing to import.
            if (result != true || dialog.DownloadedFiles is null || dialog.DownloadedFiles.Length == 0)
                return;

            // Keeps only downloaded paths that are still on disk, so validation never sees a
            // missing file.
            string[] existingFiles = dialog.DownloadedFiles.Where(File.Exists).ToArray();
            if (existingFiles.Length == 0) return;

            var (acceptedPaths, skippedPaths) = ValidateHl7Files(existingFiles);
            // Skipped files are reported before the empty-result check, so the user learns why
            // nothing was imported.
            NotifySkippedFiles(skippedPaths);
            if (acceptedPaths.Length == 0) return;

            bool removeAcks = false;
            if (FilesContainAcks(acceptedPaths))
            {
                bool? removeAnswer = this.PromptAboutAcks();
                // A null answer means the prompt was dismissed, and the whole import stops before
                // any document is chosen or created.
                if (removeAnswer is null) return;
                removeAcks = removeAnswer.Value;
            }

            bool createdNew = false;
            bool usedExisting = false;
            DocumentViewModel doc;
            // Picks the target document. An active document with data and no import in progress is
            // appended to. An active empty document is reused for a fresh import. Anything else,
            // including a document still showing progress, gets a new document with user settings
            // applied.
            if (_vm.ActiveDocument is { HasData: true, IsProgressVisible: false } existing)
            {
                doc = existing;
                usedExisting = true;
            }
            else if (_vm.ActiveDocument is not null && !_vm.ActiveDocument.HasData && !_vm.ActiveDocument.IsBusy)
            {
                doc = _vm.ActiveDocument;
            }
            else
            {
                doc = _vm.CreateNewDocument();
                ApplyUserSettings(doc);
                createdNew = true;
            }

            // Check disk space before committing to the import.
            if (!HasSufficientSpace(doc.DatabasePath, acceptedPaths, out string spaceWarning))
            {
                // Only a document created by this call is closed; an empty document that was
                // reused stays open.
                if (createdNew) _vm.CloseDocument(doc);
                MessageBox.Show(this, spaceWarning, MessageStrings.LowDiskSpaceTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (usedExisting)
            {
                bool appended = await doc.AppendFilesAsync(acceptedPaths, removeAcks);
                // When the append fails, no provenance or recent-file entry is recorded.
                if (!appended) return;

                var remoteFiles = dialog.DownloadedRemoteFiles;
                if (remoteFiles is not null && remoteFiles.Length > 0)
                {
                    // Remember where the appended files came from, grouped by host.
                    var acceptedSet = new HashSet<string>(acceptedPaths.Select(p => Path.GetFullPath(p)), StringComparer.OrdinalIgnoreCase);
                    foreach (var group in remoteFiles
                        .Where(r => acceptedSet.Contains(Path.GetFullPath(r.LocalPath)))
                        .GroupBy(r => r.Host ?? string.Empty))
                    {
                        doc.AddRemoteProvenance(group.Key, group.Select(r => r.RemotePath));
                    }
                    await _recentFilesService.AddRemoteFilesAsync(remoteFiles
                        .Where(r => acceptedSet.Contains(Path.GetFullPath(r.LocalPath)))
                        .ToArray());
                }
                UpdateRecentFilesMenuVisibility();
                return;
            }

            // The document's database must exist before files are added and imported into it.
            await doc.EnsureDatabaseAsync();
            doc.AddFiles(acceptedPaths);

            // Track source information for remote files
            if (dialog.DownloadedRemoteFiles is not null && dialog.DownloadedRemoteFiles.Length > 0)
            {
                // Chooses one download to describe the document. With one accepted file, the
                // download whose local path matches is used; if none matches and several were
                // downloaded, firstRemote becomes null and no source info is set. With several
                // accepted files, the first download stands for all of them.
                var firstRemote = dialog.DownloadedRemoteFiles[0];
                if (acceptedPaths.Length == 1)
                {
                    var matchedRemote = dialog.DownloadedRemoteFiles.FirstOrDefault(r => Path.GetFullPath(acceptedPaths[0]) == Path.GetFullPath(r.LocalPath));
                    if (matchedRemote is not null) firstRemote = matchedRemote;
                    else firstRemote = dialog.DownloadedRemoteFiles.Length == 1 ? dialog.DownloadedRemoteFiles[0] : null;
                }
                if (firstRemote is not null)
                {
                    string remoteDir = firstRemote.RemotePath;
                    // Takes the remote parent directory: "/data/in/a.hl7" gives "/data/in", while
                    // "/a.hl7" (slash at index 0) or a path without a slash gives "/".
                    int lastSlash = remoteDir.LastIndexOf('/');
                    if (lastSlash > 0)
                        remoteDir = remoteDir.Substring(0, lastSlash);
                    else
                        remoteDir = "/";

                    // A single remote file saves under its own name; multiple remote files produce
                    // a merged download, so fall back to the default name.
                    string saveFileName;
                    if (acceptedPaths.Length == 1)
                    {
                        string remoteName = Path.GetFileName(firstRemote.RemotePath);
                        bool wasGz = remoteName.EndsWith(SearchConstants.GzipExtension, StringComparison.OrdinalIgnoreCase);
                        // For example, "batch.hl7.gz" saves as "batch.hl7" with WasGzipped set,
                        // and "batch.hl7" is kept unchanged.
                        saveFileName = wasGz ? Path.GetFileNameWithoutExtension(remoteName) : remoteName;
                        doc.SourceInfo = new DocumentSourceInfo
                        {
                            IsRemote = true,
                            OriginalPath = firstRemote.RemotePath,
                            SaveFileName = saveFileName,
                            WasGzipped = wasGz,
                            Directory = remoteDir,
                            RemoteHost = firstRemote.Host,
                            RemotePort = firstRemote.Port,
                            RemoteProtocol = firstRemote.Protocol,
                            RemoteUsername = firstRemote.Username,
                            RemoteFtpEncryption = firstRemote.FtpEncryption,
                            RemoteProfileId = firstRemote.ProfileId
                        };
                    }
                    else
                    {
                        // Several files record the directory as the original path and list every
                        // downloaded remote path, not only the accepted ones.
                        doc.SourceInfo = new DocumentSourceInfo
                        {
                            IsRemote = true,
                            OriginalPath = remoteDir,
                            SaveFileName = MessageStrings.DefaultMergedFileName,
                            WasGzipped = false,
                            Directory = remoteDir,
                            RemoteHost = firstRemote.Host,
                            RemotePort = firstRemote.Port,
                            RemoteProtocol = firstRemote.Protocol,
                            RemoteUsername = firstRemote.Username,
                            RemoteFtpEncryption = firstRemote.FtpEncryption,
                            RemoteProfileId = firstRemote.ProfileId,
                            RemoteFilePaths = dialog.DownloadedRemoteFiles.Select(r => r.RemotePath).ToArray()
                        };
                    }
                }
            }

            await doc.ImportAsync(removeAcks);

            // An import that produced no rows discards a document created here and skips the
            // recent lists entirely.
            if (!doc.HasData)
            {
                if (createdNew) _vm.CloseDocument(doc);
                return;
            }

            // Record remote files in recent files list only if doc still has data (import had rows)
            if (dialog.DownloadedRemoteFiles is not null)
            {
                // Only downloads whose local copy was accepted go into recent files, matched by
                // case-insensitive full path.
                var accepted = dialog.DownloadedRemoteFiles
                    .Where(r => Array.Exists(acceptedPaths, p => string.Equals(
                        Path.GetFullPath(p), Path.GetFullPath(r.LocalPath), StringComparison.OrdinalIgnoreCase)))
                    .ToArray();
                await _recentFilesService.AddRemoteFilesAsync(accepted);
            }
            UpdateRecentFilesMenuVisibility();

            // Record remote folder in recent folders list (using the actual remote directory, not the initially configured one)
            await _recentFoldersService.AddRemoteFolderAsync(new RemoteFolderInfo
            {
                RemotePath = dialog.CurrentDirectory, Host = dialog.Host, Port = dialog.Port,
                Protocol = dialog.SelectedProtocol, Username = dialog.Username,
                FtpEncryption = dialog.FtpEncryption, ProfileId = dialog.SelectedProfileId
            });
            // The folder recorded is the dialog's current directory when it closed, together with
            // its connection settings.
            UpdateRecentFoldersMenuVisibility();
        }

        private async void AddRemoteFiles_Click(object sender, RoutedEventArgs e)
        {
            await AddRemoteFilesAsync();
        }

        // ==================== Advanced Search handlers ====================

        /// <summary>
        /// Open the search dialog for the currently-active HL7 document.
        /// Fetches the distinct segment list for that document and shows the dialog,
        /// then filters the rows displayed in that document only.
        /// </summary>
        private async void AdvancedSearch_Click(object sender, RoutedEventArgs e)
        {
            var doc = _vm.ActiveDocument;
            // The flag blocks a second open while initialisation is awaited, since the UI stays
            // responsive and the menu can be clicked again.
            if (doc is null || _advancedSearchOpening) return;

            // The view model receives the segment lookup as a delegate and loads the distinct
            // segments itself during InitializeAsync.
            var vm = new AdvancedSearchViewModel(doc.GetDistinctSegmentsAsync);

            // Save the current criteria so the search rows persist between opens.
            var savedCriteria   = doc.LastAdvancedSearchGroups;
            var savedAndLogic   = doc.LastAdvancedSearchUseAndLogic;

            _advancedSearchOpening = true;
            var oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Earlier criteria and the AND/OR choice are passed only when some were saved;
                // otherwise both are null and the dialog starts empty.
                await vm.InitializeAsync(
                    CancellationToken.None,
                    savedCriteria.Count > 0 ? savedCriteria : null,
                    savedCriteria.Count > 0 ? savedAndLogic : null);
            }
            catch (Exception ex)
            {
                AppLogger.Warn(LogLabels.AdvancedSearchInitFailed + AppLogger.Describe(ex));
                MessageBox.Show(this, MessageStrings.AdvancedSearchInitFailed, LogLabels.SearchTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            finally
            {
                // Runs on success, failure and the early return alike, so the cursor is restored
                // and the guard cleared in every case.
                Mouse.OverrideCursor = oldCursor;
                _advancedSearchOpening = false;
            }

            // The active tab may have changed during the await, and the dialog is built for doc
            // only, so it is not shown for a different tab.
            if (_vm.ActiveDocument != doc) return;

            // Unique values for a field are fetched from this document in pages described by skip
            // and take.
            bool? accepted = new AdvancedSearchWindow(vm, async (fieldKey, skip, take) => await doc.GetUniqueValuesAsync(fieldKey, skip, take)) { Owner = this }.ShowDialog();
            if (accepted != true) return;

            string searchDescription = vm.GetSearchDescription();
            var searchWindow = new SearchProgressWindow(searchDescription) { Owner = this };
            var ct = searchWindow.GetCancellationToken();

            // Only valid groups become criteria. The search requests the first page of 250
            // matches, starting at 0.
            var criteriaList = vm.Groups.Where(g => g.IsValid).Select(g => g.ToSearchCriteria()).ToList();
            bool useAndLogic = vm.UseAndLogic;
            var searchTask = doc.SearchAdvancedAsync(criteriaList, useAndLogic, 0, 250, null, ct);
            // The continuation closes the progress window on the UI thread once the search ends
            // for any reason. It is skipped after cancellation, when the window is already
            // closing. ShowDialog below blocks until one of these happens.
            _ = searchTask.ContinueWith(t => Dispatcher.Invoke(() => { if (!ct.IsCancellationRequested) searchWindow.Close(); }));

            searchWindow.ShowDialog();
            // After cancellation the task is not awaited, and its outcome is discarded.
            if (ct.IsCancellationRequested) return;

            try
            {
                // Awaiting rethrows any search failure. Cancellation is swallowed, and other
                // exceptions leave the handler.
                var result = await searchTask;

                if (result.TotalMatches == 0)
                {
                    MessageBox.Show(this, MessageStrings.NoMatchesPrefix + searchDescription, MessageStrings.AdvancedSearchNoMatchTitle,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                // Results reach the document only when at least one row matched, together with the
                // criteria and logic that produced them.
                await doc.ApplyAdvancedSearchResultsAsync(criteriaList, useAndLogic, result);
            }
            catch (OperationCanceledException) { /* user cancelled */ }
        }

        /// <summary>
        /// Filter the active document on a single field key of the form SEG-field.component.
        /// </summary>
        private async Task ApplyFieldFilterAsync(string fieldKey)
        {
            var doc = _vm.ActiveDocument;
            if (doc is null) return;

            // Parses the key, for example "PID-3.1" into segment PID, field 3 and component 1, or
            // "PID-5" into field 5 with no component. Without a dash, or with a dash at index 0,
            // the whole key is the segment and position takes
            // MessageStrings.DefaultMergedFileName, parsed like any other.
            int dash = fieldKey.IndexOf('-');
            string segment = dash > 0 ? fieldKey.Substring(0, dash) : fieldKey;
            string position = dash > 0 ? fieldKey.Substring(dash + 1) : MessageStrings.DefaultMergedFileName;
            int field = 0;
            int? component = null;
            int dot = position.IndexOf('.');
            if (dot > 0)
            {
                // A number that fails to parse leaves field at 0, which becomes null in the
                // criterion below.
                int.TryParse(position.Substring(0, dot), out field);
                if (int.TryParse(position.Substring(dot + 1), out int parsedComponent))
                    component = parsedComponent;
            }
            else
            {
                int.TryParse(position, out field);
            }

            var criteriaList = new List<SearchCriteria>
            {
                new SearchCriteria(segment, field > 0 ? field : null, component, true, null, false)
            };

            string searchDescription = MessageStrings.FieldFilterSearchPrefix + fieldKey + MessageStrings.FieldFilterSearchSuffix;
            var searchWindow = new SearchProgressWindow(searchDescription) { Owner = this };
            var ct = searchWindow.GetCancellationToken();

            // A single criterion searched with AND logic fetches the same first page of 250 rows
            // as the advanced search.
            var searchTask = doc.SearchAdvancedAsync(criteriaList, true, 0, 250, null, ct);
            _ = searchTask.ContinueWith(t => Dispatcher.Invoke(() => { if (!ct.IsCancellationRequested) searchWindow.Close(); }));

            searchWindow.ShowDialog();
            // Cancellation returns without awaiting the task, as in the advanced search.
            if (ct.IsCancellationRequested) return;

            try
            {
                var result = await searchTask;

                if (result.TotalMatches == 0)
                {
                    MessageBox.Show(this, MessageStrings.NoFieldFilterMatchesPrefix + fieldKey + MessageStrings.NoFieldFilterMatchesSuffix,
                        MessageStrings.NoFieldFilterMatchesTitle,
                        MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Applied with AND logic, matching the search that produced the result.
                await doc.ApplyAdvancedSearchResultsAsync(criteriaList, true, result);
            }
            catch (OperationCanceledException) { /* user cancelled */ }
        }
    }
}
