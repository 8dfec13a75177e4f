/*
 * Adds user-chosen files to a document in one pass. The steps are a multi-select dialog, existence
 * and HL7 validation with skipped files reported, one acknowledgement question, choice of target
 * document, a disk-space check, then import. Files are appended to the active document when it
 * holds data and is idle, loaded into it when it is empty, or loaded into a new document
 * otherwise. Each early exit after a new document was created closes it again. Only a completed
 * import records the file set and the first file's folder for reopening.
 */
using WelviRo;
using UiStrings = Resources2.UiStrings;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using WpfMessageBox = System.Windows.MessageBox;

namespace WelviRo
{
    public partial class MainWindow : Window
    {
        private async Task AddFilesAsync()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = UiStrings.BNT(),
                Filter = UiStrings.BNt(),
                Multiselect = true
            };

            if (dlg.ShowDialog(this) != true) return;

            // Names whose files no longer exist are dropped without notice, and an empty result
            // ends here.
            string[] files = dlg.FileNames.Where(File.Exists).ToArray();
            if (files.Length == 0) return;

            await OpenLocalFilesAsync(files);
        }

        /// <summary>
        /// Imports local files into the active document (appended when it holds data, filled when it
        /// is empty) or into a new one, then records them in the recent files and folders lists.
        /// </summary>
        private async Task OpenLocalFilesAsync(string[] files)
        {
            var (valid, skipped) = ValidateHl7Files(files);
            files = valid;
            NotifySkippedFiles(skipped);

            // Validation can reject every file, so this second check stops an empty set from
            // reaching the prompt and the import.
            if (files.Length == 0) return;

            // Scan for ACK content upfront and ask the user once before adding any files
            bool excludeAcks = false;
            if (FilesContainAcks(files))
            {
                bool? ackChoice = PromptAboutAcks();
                // Null means the prompt was dismissed; no document has been created yet, so
                // returning leaves nothing behind.
                if (ackChoice == null) return; // user cancelled
                excludeAcks = ackChoice.Value;
            }

            // Ensure an active document exists
            bool createdNew = false;
            bool appendToExisting = false;
            DocumentViewModel target;

            // An active document that has data but shows progress is never appended to; it fails
            // both tests and a new document is created.
            if (_vm.ActiveDocument != null &&
                _vm.ActiveDocument.HasData &&
                !_vm.ActiveDocument.IsProgressVisible)
            {
                target = _vm.ActiveDocument;
                appendToExisting = true;
            }
            else if (_vm.ActiveDocument != null && !_vm.ActiveDocument.HasData && !_vm.ActiveDocument.IsBusy)
            {
                target = _vm.ActiveDocument;
            }
            else
            {
                target = _vm.CreateNewDocument();
                ApplyUserSettings(target);
                createdNew = true;
            }

            // Preflight: confirm the data volume can hold the incoming files
            if (!HasSufficientSpace(target.DatabasePath, files, out string spaceError))
            {
                if (createdNew) _vm.CloseDocument(target);
                WpfMessageBox.Show(this, spaceError, UiStrings.BNU(), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (appendToExisting)
            {
                // A false result ends the method with the existing document left open and the
                // recent lists unchanged.
                if (!await target.AppendFilesAsync(files, excludeAcks)) return;
            }
            else
            {
                await target.EnsureDatabaseAsync();

                target.AddFiles(files);

                if (!await target.ImportAsync(excludeAcks))
                {
                    if (createdNew) _vm.CloseDocument(target);
                    return;
                }

                // Track the source when importing a single file
                if (files.Length == 1)
                {
                    string singleFile   = files[0];
                    string singleFileName = Path.GetFileName(singleFile);
                    bool wasGzipped = singleFileName.EndsWith(UiStrings.gh(), StringComparison.OrdinalIgnoreCase);
                    // GetFileNameWithoutExtension removes only the last extension, so a name like
                    // data.hl7.x becomes data.hl7.
                    string saveFileName = wasGzipped ? Path.GetFileNameWithoutExtension(singleFileName) : singleFileName;

                    target.SourceInfo = new DocumentSourceInfo
                    {
                        IsRemote     = false,
                        OriginalPath = singleFile,
                        SaveFileName = saveFileName,
                        WasGzipped   = wasGzipped,
                        Directory    = Path.GetDirectoryName(singleFile) ?? UiStrings.al()
                    };
                }
            }

            await _recentFilesService.AddFileSetAsync(files);
            UpdateRecentFilesMenuVisibility();

            // Only the first file's folder is stored; a null or empty folder, as for a root path,
            // skips the recent-folder update.
            string? folderPath = Path.GetDirectoryName(files[0]);
            if (!string.IsNullOrEmpty(folderPath))
            {
                await _recentFoldersService.AddLocalFolderAsync(folderPath);
                UpdateRecentFoldersMenuVisibility();
            }
        }
    }
}
