/*
 * Handles three main-window actions on the document view model: removing PHI from the selected or
 * all messages of the active document, saving that document locally or to a remote target, and
 * rebuilding the previous session's documents. Each async handler captures the active document
 * first and re-checks state after each await, because the user or a window shutdown can change
 * things while work is pending. Session restore tries to reattach each saved database only when
 * the stored schema version is 1. When that is skipped or fails, it re-imports the saved files
 * that still exist into a fresh document.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelviRo
{
    public partial class MainWindow : Window
    {
        // ── Remove PHI ───────────────────────────────────────────────────────

        private async void RemovePhi_Click(object sender, RoutedEventArgs e)
        {
            DocumentViewModel document = _vm.ActiveDocument;
            // Returns early while a count is already in flight, so a second click cannot open a
            // second dialog.
            if (document == null || !document.HasData || document.IsBusy || _countingForRemovePhi)
            {
                return;
            }

            // The flag is set before the await and cleared in finally, so a count that throws
            // still lets later clicks through.
            _countingForRemovePhi = true;
            long totalCount;
            try
            {
                // A default token is passed, so this count cannot be cancelled from here.
                totalCount = await document.CountAllMessagesAsync(default(CancellationToken));
            }
            finally
            {
                _countingForRemovePhi = false;
            }

            // The user may switch documents during the count, and the total belongs to the
            // captured document, so no dialog is shown for a different one.
            if (_vm.ActiveDocument != document)
            {
                return;
            }

            IReadOnlyList<long> selectedIds = SelectedMessageIdsOf(document);
            RemovePhiWindow dialog = new RemovePhiWindow(totalCount, selectedIds.Count) { Owner = this };
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // With exactly 1 selected the fixed Bnt text is used; otherwise the count formatted
            // with Fj sits between aFC and aFc, so 0 or 3 selected both take the plural branch.
            string selectionText = selectedIds.Count != 1
                ? Resources2.UiStrings.aFC() + selectedIds.Count.ToString(Resources2.UiStrings.Fj()) + Resources2.UiStrings.aFc()
                : Resources2.UiStrings.Bnt();

            string confirmText;
            // Confirmation for all-message removal quotes the total from the count above, using
            // the same singular/plural split on 1L; otherwise it quotes the selection text.
            if (dialog.RemoveFromAllMessages)
            {
                string countText = totalCount != 1L
                    ? Resources2.UiStrings.aFG() + totalCount.ToString(Resources2.UiStrings.Fj()) + Resources2.UiStrings.aFg()
                    : Resources2.UiStrings.BnV();
                confirmText = Resources2.UiStrings.BnU() + countText + Resources2.UiStrings.Bnu();
            }
            else
            {
                confirmText = Resources2.UiStrings.BnU() + selectionText + Resources2.UiStrings.Bnu();
            }

            // Any answer other than Yes, including closing the box, cancels the removal.
            if (MessageBox.Show(this, confirmText, Resources2.UiStrings.Bnv(), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            if (dialog.RemoveFromAllMessages)
            {
                await document.RemovePhiFromAllMessagesAsync();
            }
            else
            {
                await document.RemovePhiFromMessagesAsync(selectedIds);
            }
        }

        // ── Session restore ──────────────────────────────────────────────────

        private async Task RestoreSessionAsync(List<RestoredDocument> documents)
        {
            // Only a stored schema version of exactly 1 enables reattaching saved databases; any
            // other value sends every entry straight to file re-import.
            bool canReattachDatabases = global::WelviRo.App.SettingsService.Load().LastSessionSchemaVersion == 1;
            DocumentViewModel activeDocument = null;

            foreach (RestoredDocument saved in documents)
            {
                // Checked at the top of each pass and after every await, so a closing window stops
                // the restore instead of adding documents to a shutting-down view model.
                if (_isClosing)
                {
                    return;
                }
                if (saved == null)
                {
                    continue;
                }

                // A null list counts as empty and files that no longer exist are dropped, so an
                // entry whose files are all gone can only be restored through its database.
                string[] files = (saved.Files ?? new List<string>()).Where(File.Exists).ToArray();
                string databasePath = SessionMigrationService.ResolveSessionDatabasePath(saved.DatabasePath, null);

                // A null resolved path skips reattach for this entry.
                if (canReattachDatabases && databasePath != null)
                {
                    DocumentViewModel restored = null;
                    try
                    {
                        restored = _vm.CreateDocumentFromExistingDatabase(databasePath);
                        ApplyUserSettings(restored);
                        // An empty or null saved title is replaced by BnW.
                        bool attached = await restored.AttachToExistingDatabaseAsync(string.IsNullOrEmpty(saved.Title) ? Resources2.UiStrings.BnW() : saved.Title);
                        if (_isClosing)
                        {
                            return;
                        }
                        // A document detached during the await is skipped entirely, including the
                        // re-import below.
                        if (restored.IsDetached)
                        {
                            continue;
                        }
                        // Reattach counts as restored only if the attach succeeded and the
                        // database has data.
                        if (attached && restored.HasData)
                        {
                            restored.IsSessionRestorable = true;
                            if (ShouldRestoreSaveTarget(saved, files))
                            {
                                RestoreSingleFileSourceInfo(restored, files);
                            }
                            // A remote source saved with the session overrides any single-file
                            // source info set just before.
                            DocumentSourceInfo source = saved.Source;
                            if (source != null && source.IsRemote)
                            {
                                restored.SourceInfo = source;
                            }
                            // AllFiles and the unfiltered Files are both passed, with nulls
                            // treated as empty, so missing files stay in the list.
                            restored.RestoreFileList((saved.AllFiles ?? new List<string>()).Concat(saved.Files ?? new List<string>()));
                            restored.OriginDescription = saved.Origin;
                            restored.RestoreExtraRemoteFiles(saved.ExtraRemoteFiles);
                            restored.SetExcludeAcks(saved.ExcludeAcks);
                            if (saved.WasModified)
                            {
                                restored.RestoreUnsavedFlag();
                            }
                            if (saved.WasActive)
                            {
                                activeDocument = restored;
                            }
                            // A restored document skips the file re-import.
                            continue;
                        }
                        // An attached but empty database is closed normally; a failed attach uses
                        // the preserving close. Either way control falls through to re-import from
                        // files.
                        if (attached)
                        {
                            _vm.CloseDocument(restored);
                        }
                        else
                        {
                            _vm.CloseDocumentPreservingDatabase(restored);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are logged and the partial document is closed with its database
                        // preserved. Exceptions from that close are swallowed so one bad entry
                        // cannot stop the loop.
                        AppLogger.Warn(string.Concat(Resources2.UiStrings.Bnw(), databasePath, Resources2.UiStrings.aY(), AppLogger.Describe(ex)));
                        if (restored != null && !restored.IsDetached)
                        {
                            try
                            {
                                _vm.CloseDocumentPreservingDatabase(restored);
                            }
                            catch
                            {
                            }
                        }
                        if (_isClosing)
                        {
                            return;
                        }
                    }
                }

                // Re-import needs at least one existing file.
                if (files.Length == 0)
                {
                    continue;
                }

                DocumentViewModel document = null;
                try
                {
                    document = _vm.CreateNewDocument();
                    ApplyUserSettings(document);
                    // The space check uses the new document's database path; on shortage the
                    // document is closed and the entry skipped without a message.
                    if (!HasSufficientSpace(document.DatabasePath, files, out _))
                    {
                        _vm.CloseDocument(document);
                        continue;
                    }
                    // The database must exist before files are added and imported.
                    await document.EnsureDatabaseAsync();
                    if (_isClosing)
                    {
                        return;
                    }
                    if (document.IsDetached)
                    {
                        continue;
                    }
                    document.AddFiles(files);
                    // The session's ACK exclusion setting is applied during import.
                    bool imported = await document.ImportAsync(saved.ExcludeAcks);
                    if (_isClosing)
                    {
                        return;
                    }
                    if (document.IsDetached)
                    {
                        continue;
                    }
                    // A failed or empty import is closed so no blank document remains open.
                    if (!imported || !document.HasData)
                    {
                        _vm.CloseDocument(document);
                        continue;
                    }
                    // Unlike the reattach path, this always restores single-file source info and
                    // does not restore the origin, remote extras or unsaved flag.
                    RestoreSingleFileSourceInfo(document, files);
                    if (saved.WasActive)
                    {
                        activeDocument = document;
                    }
                }
                catch (Exception ex)
                {
                    // As above, the cleanup close may throw without ending the restore.
                    AppLogger.Warn(string.Concat(Resources2.UiStrings.BnX(), AppLogger.Describe(ex)));
                    if (document != null)
                    {
                        try
                        {
                            _vm.CloseDocument(document);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Applied once after the loop; if several entries were marked active, the last
            // restored one wins, and nothing changes if restore was interrupted or that document
            // detached.
            if (!_isClosing && activeDocument != null && !activeDocument.IsDetached)
            {
                _vm.ActiveDocument = activeDocument;
            }
        }

        // ── Ribbon ───────────────────────────────────────────────────────────

        private static IEnumerable<Button> RibbonCommandButtons(DependencyObject root)
        {
            // Depth-first: a parent is yielded before its descendants, and recursion continues
            // into buttons, so nested buttons are returned too. Logical children that are not
            // DependencyObjects, such as plain strings, are skipped.
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                if (child is Button button)
                {
                    yield return button;
                }
                foreach (Button nested in RibbonCommandButtons(child))
                {
                    yield return nested;
                }
            }
        }

        // ── Save as ──────────────────────────────────────────────────────────

        private async void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            DocumentViewModel document = _vm.ActiveDocument;
            if (document == null || !document.HasData || document.IsBusy)
            {
                return;
            }

            DocumentSourceInfo source = document.SourceInfo;
            // The sanitized title becomes the default name, falling back to aIn when blank. Bcf is
            // appended unless already present, compared case-insensitively.
            string fileName = SanitizeFileName(document.Title);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Resources2.UiStrings.aIn();
            }
            if (!fileName.EndsWith(Resources2.UiStrings.Bcf(), StringComparison.OrdinalIgnoreCase))
            {
                fileName += Resources2.UiStrings.Bcf();
            }

            SaveAsChoiceDialog choice = new SaveAsChoiceDialog { Owner = this };
            if (choice.ShowDialog() != true)
            {
                return;
            }
            if (choice.SaveLocally)
            {
                await SaveLocallyAsync(fileName);
                return;
            }

            // A document that came from a remote source opens the dialog prefilled with that
            // source; otherwise only the file name is offered.
            RemoteSaveAsDialog saveAsDialog = source?.IsRemote == true
                ? new RemoteSaveAsDialog(fileName, source, (string)null) { Owner = this }
                : new RemoteSaveAsDialog(fileName) { Owner = this };
            if (saveAsDialog.ShowDialog() != true)
            {
                return;
            }
            // The remote dialog can still redirect to a local save with the same name.
            if (saveAsDialog.SaveToLocal)
            {
                await SaveLocallyAsync(fileName);
                return;
            }
            if (saveAsDialog.RemoteSourceInfo == null)
            {
                return;
            }

            // A null snapshot means the read could not begin, so nothing is saved. Otherwise the
            // snapshot is disposed once the remote save ends.
            DocumentViewModel.FilterSnapshot snapshot = await BeginSaveReadAsync(document);
            if (snapshot == null)
            {
                return;
            }
            using (snapshot)
            {
                SaveProgressWindow progress = new SaveProgressWindow { Owner = this };
                // This method owns the token source: the progress window gets it for cancelling,
                // and it is disposed after the save completes.
                using (CancellationTokenSource cancellation = new CancellationTokenSource())
                {
                    progress.SetCancellationTokenSource(cancellation);
                    await SaveToRemoteAsync(document, saveAsDialog.RemoteSourceInfo, snapshot, progress, cancellation, saveAsDialog.Password);
                }
            }
        }
    }
}
