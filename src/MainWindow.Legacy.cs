/*
 * Writes the active document's filtered messages out, either as an export to a file the user
 * picks, a save back to the document's local source or a save back to its remote server. All three
 * take a snapshot through BeginSaveReadAsync and hand it to Hl7FileWriter on a background task,
 * which writes one file, or parts split at its size limit. Local paths block on a modal progress
 * window until the task's continuation closes it, then read the shared savedPaths and saveError.
 * The remote path writes to a temp folder, resolves a password, uploads each file and always
 * deletes the temp files. Success marks the document saved, closes it if a close was pending and
 * records an activity event.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using ApiPayloads;
using static WelviRo.DocumentViewModel;
using static WelviRo.Hl7Parser;

namespace WelviRo;

public partial class MainWindow
{
    #region Export & Print

    private async Task ExportFilteredMessagesAsync(string? fileName)
    {
        // Nothing to export without an active document that holds data.
        if (_vm.ActiveDocument == null || !_vm.ActiveDocument.HasData) return;

        // A blank name falls back to the default, and the export extension is appended when
        // missing, case-insensitively, so "report" gains it but a name already ending in it in
        // upper case is left as is.
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = ExportDefaultFileName;
        if (!fileName.EndsWith(ExportCommaDelimitedFileDialogDefaultExtension, StringComparison.OrdinalIgnoreCase))
            fileName += ExportCommaDelimitedFileDialogDefaultExtension;

        var doc = _vm.ActiveDocument;
        // The count is taken before the dialog only to decide whether to warn, and it cannot be
        // cancelled.
        var totalCount = await doc.CountFilteredMessagesAsync(CancellationToken.None);

        var dlg = new SaveFileDialog
        {
            Title = Windows.Export_ExportFilteredMessages,
            Filter = ExportCommaDelimitedFileDialogFilter,
            DefaultExt = ExportCommaDelimitedFileDialogDefaultExtension,
            FileName = fileName
        };
        // Closing the save dialog without confirming ends the export before any messages are read.
        if (dlg.ShowDialog(this) != true) return;

        var savePath = dlg.FileName;

        // The warning appears only above 10,000, so 12,500 messages prompts while exactly 10,000
        // does not; any answer but Yes aborts.
        if (totalCount > 10000)
        {
            if (MessageBox.Show(this,
                    $"{Diag_ExportCountWarningPrefix}{totalCount:N0}{Diag_ExportCountWarningSuffix}" + Diag_ExportCountWarningQuestion,
                    Export_ConfirmLargeExport,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        // A null snapshot ends the export with nothing written.
        var exportMessages = await BeginSaveReadAsync(doc);
        if (exportMessages == null)
            return;

        // The using declaration disposes the snapshot on every return path, including the early
        // ones below.
        using var snapshot = exportMessages;
        // The reported total comes from the snapshot that is actually written, not from the
        // earlier filtered count.
        long totalWritten = exportMessages.Count;

        var saveForm = new SaveProgressWindow { Owner = this };
        using var cts = new CancellationTokenSource();
        saveForm.SetCancellationTokenSource(cts);
        var writer = new Hl7FileWriter();
        string[]? savedPaths = null;
        Exception? saveError = null;

        // The task is not awaited; instead the modal ShowDialog below blocks, and its message loop
        // lets the continuation's Dispatcher.Invoke run on the UI thread.
        Task.Run(() =>
            // Messages are streamed from the snapshot into the file, which is split at the writer's size limit.
            writer.ExportAsync(exportMessages.EnumerateResults(cts.Token), exportMessages.Count, savePath,
                new SaveProgressInfo(saveForm, background: true), cts.Token)).ContinueWith(task =>
        {
            // Results are stored on the UI thread before the form closes, so they are already set
            // when ShowDialog returns.
            Dispatcher.Invoke(() =>
            {
                // GetBaseException unwraps the AggregateException from the faulted task to reach
                // the writer's own error.
                if (task.IsFaulted)
                    saveError = task.Exception?.GetBaseException();
                else if (!task.IsCanceled)
                    savedPaths = task.Result;
                // The form is closed whatever the outcome, which is what releases the blocking
                // ShowDialog.
                saveForm.CloseWithSuccess();
            });
        });

        saveForm.ShowDialog();
        // Releases the snapshot as soon as writing has ended rather than at the end of the method.
        exportMessages.Dispose();

        // After a cancel, any files the writer reported are deleted; the empty catch lets a
        // missing or locked file not stop the remaining deletions.
        if (cts.Token.IsCancellationRequested)
        {
            if (savedPaths != null)
            {
                foreach (var p in savedPaths)
                    try { File.Delete(p); } catch { }
            }
            return;
        }
        if (saveError != null)
        {
            MessageBox.Show(this, $"{Diag_ExportErrorMessagePrefix}{saveError.Message}", Export_Error,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // With no error and no paths there is nothing to report, so the method ends quietly.
        if (savedPaths == null || savedPaths.Length == 0)
            return;

        if (savedPaths.Length == 1)
        {
            MessageDialog.Show(
                this,
                Cmn_Exported,
                $"{Diag_ExportedBodyPrefix}{Pluralizer.FormatWithCount(totalWritten, Cmn_Message, null)}{Diag_ExportedBodyToSingleFile}{Path.GetFileName(savedPaths[0])}",
                MessageDialogIcon.Success);

            var savedPath = savedPaths[0];
            var savedFileName = Path.GetFileName(savedPath);
            // A single-file export re-points the document at the new local file, so its title,
            // source info and file name follow the saved copy.
            _vm.ActiveDocument.Title = savedFileName;
            _vm.ActiveDocument.SourceInfo = new DocumentSourceInfo
            {
                IsRemote = false,
                OriginalPath = savedPath,
                SaveFileName = savedFileName,
                WasGzipped = false,
                Directory = Path.GetDirectoryName(savedPath) ?? string.Empty
            };
            await _vm.ActiveDocument.UpdateFileNameAsync(savedFileName);
        }
        else
        {
            // With several files only the count and a comma-joined list of names are shown, and
            // the document keeps its source.
            var fileNames = string.Join(Cmn_CommaSep, savedPaths.Select(Path.GetFileName));
            MessageDialog.Show(
                this,
                Cmn_Exported,
                $"{Diag_ExportedBodyPrefix}{totalWritten:N0}{Diag_ExportedBodyToMultipleFilesPrefix}{savedPaths.Length}{Diag_ExportedBodyToMultipleFilesListOpen}{fileNames}",
                MessageDialogIcon.Success);
        }

        // The document is marked saved before the pending-close check runs.
        doc.MarkSaved();
        CloseDocumentIfPendingSave(doc);

        // Track export activity using the saved file name or the new files summary.
        var fileSummary = savedPaths.Length == 1
            ? Path.GetFileName(savedPaths[0])
            : $"{savedPaths.Length}{Act_FilesSuffix}";
        App.ActivityTimeline.Record(
            ActivityEventKind.Export,
            Act_EventTitle_ExportCommaDelimitedPrefix + fileSummary,
            Pluralizer.FormatWithCount(totalWritten, Cmn_Message, null),
            doc.DocumentId,
            doc.Title);
    }

    /// <summary>
    /// Saves the active document back where it came from; as an event handler it is async void, so
    /// nothing awaits it.
    /// </summary>
    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        var doc = _vm.ActiveDocument;
        // Skipped when there is no document, it cannot be saved or it is already busy.
        if (doc == null || !doc.CanSave || doc.IsBusy) return;

        var sourceInfo = doc.SourceInfo;

        var exportMessages = await BeginSaveReadAsync(doc);
        if (exportMessages == null)
            return;

        using var snapshot = exportMessages;
        long totalWritten = exportMessages.Count;

        var saveForm = new SaveProgressWindow { Owner = this };
        using var cts = new CancellationTokenSource();
        saveForm.SetCancellationTokenSource(cts);
        string[]? savedPaths = null;
        Exception? saveError = null;

        // Remote documents go to SaveToRemoteAsync, which shows the form without blocking and
        // disposes the snapshot in its own finally block.
        if (sourceInfo.IsRemote)
        {
            await SaveToRemoteAsync(doc, sourceInfo, exportMessages, saveForm, cts);
            return;
        }

        var writer = new Hl7FileWriter();
        // The target is the source directory joined with the save file name, so the local original
        // location is written over.
        var savePath = Path.Combine(sourceInfo.Directory, sourceInfo.SaveFileName);

        Task.Run(() =>
            // Messages are streamed from the snapshot into the file, which is split at the writer's size limit.
            writer.ExportAsync(exportMessages.EnumerateResults(cts.Token), exportMessages.Count, savePath,
                new SaveProgressInfo(saveForm, background: true), cts.Token)).ContinueWith(task =>
        {
            Dispatcher.Invoke(() =>
            {
                if (task.IsFaulted)
                    saveError = task.Exception?.GetBaseException();
                else if (!task.IsCanceled)
                    savedPaths = task.Result;
                saveForm.CloseWithSuccess();
            });
        });

        saveForm.ShowDialog();
        exportMessages.Dispose();

        // Cancel, error and success are handled in that order, exactly as in the export path.
        if (cts.Token.IsCancellationRequested)
        {
            if (savedPaths != null)
            {
                foreach (var p in savedPaths)
                    try { File.Delete(p); } catch { }
            }
            return;
        }
        if (saveError != null)
        {
            MessageBox.Show(this, $"{Diag_ExportErrorMessagePrefix}{saveError.Message}", Export_Error,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (savedPaths == null || savedPaths.Length == 0)
            return;

        if (savedPaths.Length == 1)
        {
            MessageDialog.Show(
                this,
                Export_Exported,
                $"{Diag_ExportedBodyPrefix}{Pluralizer.FormatWithCount(totalWritten, Cmn_Message, null)}{Diag_ExportedBodyToSingleFile}{Path.GetFileName(savedPaths[0])}",
                MessageDialogIcon.Success);
        }
        else
        {
            var fileNames = string.Join(Cmn_CommaSep, savedPaths.Select(Path.GetFileName));
            MessageDialog.Show(
                this,
                Export_Exported,
                $"{Diag_ExportedBodyPrefix}{totalWritten:N0}{Diag_ExportedBodyToMultipleFilesPrefix}{savedPaths.Length}{Diag_ExportedBodyToMultipleFilesListOpen}{fileNames}",
                MessageDialogIcon.Success);
        }

        doc.MarkSaved();
        CloseDocumentIfPendingSave(doc);

        var fileSummary = savedPaths.Length == 1
            ? Path.GetFileName(savedPaths[0])
            : $"{savedPaths.Length}{Act_FilesSuffix}";
        App.ActivityTimeline.Record(
            ActivityEventKind.Export,
            Act_EventTitle_ExportCommaDelimitedPrefix + fileSummary,
            Pluralizer.FormatWithCount(totalWritten, Cmn_Message, null),
            doc.DocumentId,
            doc.Title);
    }

    /// <summary>
    /// The progress form, cancellation source and snapshot come from the caller; an explicit
    /// password skips the profile lookup and the prompt.
    /// </summary>
    private async Task SaveToRemoteAsync(
        DocumentViewModel doc,
        DocumentSourceInfo sourceInfo,
        FilterSnapshot snapshot,
        SaveProgressWindow saveForm,
        CancellationTokenSource cts,
        string? resolvedPassword = null)
    {
        long totalWritten = snapshot.Count;

        // Shown without blocking, because this method keeps awaiting on the UI thread while the
        // form is open.
        saveForm.Show();

        // First write messages to a local temp file
        var tempDir = Path.Combine(AppPaths.TempRoot, ExportTempRemoteSubdirectory);
        // CreateDirectory does nothing when the folder exists; the temp file takes the save file
        // name, so uploads keep that name remotely.
        Directory.CreateDirectory(tempDir);
        var tempPath = Path.Combine(tempDir, sourceInfo.SaveFileName);

        var writer = new Hl7FileWriter();
        string[]? savedPaths = null;

        // Write to local temp file (split at the writer's size limit)
        var exportTask = Task.Run(() =>
            // Messages are streamed from the snapshot into the file, which is split at the writer's size limit.
            writer.ExportAsync(snapshot.EnumerateResults(cts.Token), snapshot.Count, tempPath,
                new SaveProgressInfo(saveForm, background: true), cts.Token));

        try
        {
            // Awaiting rethrows the writer's exception here; a cancel closes the form silently,
            // while other failures show an error.
            savedPaths = await exportTask;
        }
        catch (OperationCanceledException)
        {
            saveForm.CloseWithSuccess();
            return;
        }
        catch (Exception ex)
        {
            saveForm.CloseWithSuccess();
            MessageBox.Show(this, $"{Diag_RemoteExportErrorMessagePrefix}{ex.Message}", Export_Error,
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        finally
        {
            // The snapshot is released once local writing ends, whether it succeeded or not.
            snapshot.Dispose();
        }

        if (savedPaths == null || savedPaths.Length == 0)
        {
            saveForm.CloseWithSuccess();
            return;
        }

        saveForm.UpdateStatus(RemoteSave_StatusConnecting);

        // Resolve password: use explicitly provided, profile password, or prompt
        string? password = resolvedPassword;
        // The saved profile also gives the trusted host key or certificate for the upload.
        var store = await new ConnectionProfileService().LoadAsync();
        // A profile matches on host and username case-insensitively and on the exact port;
        // Find returns the first match or null.
        var savedProfile = store.Profiles.Find(p =>
            string.Equals(p.Host, sourceInfo.RemoteHost, StringComparison.OrdinalIgnoreCase) &&
            p.Port == sourceInfo.RemotePort &&
            string.Equals(p.Username, sourceInfo.RemoteUsername, StringComparison.OrdinalIgnoreCase));
        if (string.IsNullOrEmpty(password))
        {
            var profile = savedProfile;
            // A stored password is used only when the profile remembers it and holds a non-empty
            // encrypted value.
            if (profile != null && profile.RememberPassword && !string.IsNullOrEmpty(profile.EncryptedPassword))
                password = ConnectionProfileService.DecryptPassword(profile.EncryptedPassword);
        }

        if (string.IsNullOrEmpty(password))
        {
            var prompt = new PasswordPromptWindow(sourceInfo.RemoteHost ?? string.Empty, sourceInfo.RemotePort,
                sourceInfo.RemoteUsername ?? string.Empty)
            {
                Owner = this
            };
            // The progress form is hidden so the modal prompt is not covered, then shown again
            // whatever the answer.
            saveForm.Hide();
            var passOk = prompt.ShowDialog();
            saveForm.Show();
            // Declining the prompt happens outside the try block below, so the temp files must be
            // deleted here.
            if (passOk != true)
            {
                saveForm.CloseWithSuccess();
                foreach (var p in savedPaths)
                    try { File.Delete(p); } catch { }
                return;
            }
            password = prompt.Password;
        }

        IRemoteFileService? remote = null;
        try
        {
            // Build a profile from the source info for the upload service
            var profile = new RemoteConnectionProfile
            {
                Host = sourceInfo.RemoteHost ?? string.Empty,
                Port = sourceInfo.RemotePort,
                Protocol = sourceInfo.RemoteProtocol ?? RemoteProtocol.SFTP,
                Username = sourceInfo.RemoteUsername ?? string.Empty,
                FtpEncryption = sourceInfo.RemoteFtpEncryption,
                TrustServerCertificate = savedProfile?.TrustServerCertificate ?? false,
                TrustedCertificateThumbprint = savedProfile?.TrustedCertificateThumbprint
            };

            remote = RemoteFileServiceFactory.Create(profile.Protocol);
            // The form's cancellation token is passed to connect and upload calls, so Cancel
            // aborts them with OperationCanceledException.
            await remote.ConnectAsync(profile, password ?? string.Empty, cts.Token);

            saveForm.UpdateStatus(RemoteSave_StatusUploading);

            // Files are uploaded one after another over the same connection.
            for (var i = 0; i < savedPaths.Length; i++)
            {
                var localPath = savedPaths[i];
                var fileName = Path.GetFileName(localPath);
                // Trailing slashes are trimmed from the directory before the separator and file
                // name are added, so "/in/" and "/in" give the same path.
                var remotePath = $"{sourceInfo.Directory.TrimEnd('/')}{Sep_Slash}{fileName}";
                if (remotePath.Contains('\\'))
                    remotePath = remotePath.Replace('\\', '/');
                var progress = new Progress<RemoteUploadProgress>(p =>
                {
                    // Each file's byte progress is scaled to the message total: with 2,000
                    // messages and 500 of 1,000 bytes sent, 1,000 is shown, and with several files
                    // the value starts over for each one.
                    var scaledMessageCount = p.TotalBytes > 0 ? (long)(totalWritten * ((double)p.BytesTransferred / p.TotalBytes)) : 0;
                    saveForm.UpdateProgress((int)scaledMessageCount, (int)totalWritten, savedPaths.Length, localPath);
                });
                await remote.UploadFileAsync(localPath, remotePath, progress, cts.Token);
            }

            // Disconnecting happens only on success; failures rely on Dispose in the finally
            // block.
            await remote.DisconnectAsync();

            saveForm.SetComplete((int)totalWritten, savedPaths.Length);
            saveForm.CloseWithSuccess();

            if (savedPaths.Length == 1)
            {
                MessageDialog.Show(
                    this,
                    Export_Exported,
                    $"{Diag_ExportedBodyPrefix}{Pluralizer.FormatWithCount(totalWritten, Cmn_Message, null)}{Diag_RemoteExportedToRemotePrefix}{sourceInfo.RemoteHost}{Sep_HostDirectory}{sourceInfo.Directory}{Sep_Slash}{sourceInfo.SaveFileName}",
                    MessageDialogIcon.Success);

                // After a single-file upload, the document keeps its remote source info and takes
                // the save file name as its title.
                doc.Title = sourceInfo.SaveFileName;
                doc.SourceInfo = sourceInfo;
            }
            else
            {
                var fileNames = string.Join(Cmn_CommaSep, savedPaths.Select(Path.GetFileName));
                MessageDialog.Show(
                    this,
                    Export_Exported,
                    $"{Diag_ExportedBodyPrefix}{totalWritten:N0}{Diag_ExportedBodyToMultipleFilesPrefix}{savedPaths.Length}{Diag_ExportedBodyToRemoteFilesListOpen}{fileNames}",
                    MessageDialogIcon.Success);
            }

            doc.MarkSaved();
            CloseDocumentIfPendingSave(doc);

            App.ActivityTimeline.Record(
                ActivityEventKind.Export,
                Diag_ActivityEventTitle_ExportFilteredRemote,
                Pluralizer.FormatWithCount(totalWritten, Cmn_Message, null) + Diag_MessagesTo + sourceInfo.SaveFileName,
                doc.DocumentId,
                doc.Title);
        }
        catch (OperationCanceledException)
        {
            saveForm.CloseWithSuccess();
        }
        catch (Exception ex)
        {
            saveForm.CloseWithSuccess();
            MessageBox.Show(this, $"{Diag_UploadFailedPrefix}{ex.Message}", Diag_RemoteSaveFailed,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The connection is disposed and every temp file deleted whether the upload succeeded,
            // failed or was cancelled.
            remote?.Dispose();
            foreach (var p in savedPaths)
                try { File.Delete(p); } catch { }
        }
    }

    #endregion
}
