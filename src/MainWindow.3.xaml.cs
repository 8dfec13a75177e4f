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

    private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
    {
        await CheckForUpdatesAsync(silent: false);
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
                // is reassigned so that the rest of the save reads from the filtered document.
                var results = await doc.CreateHl7FieldFilterViewAsync(
                    doc.GetSelectionRows().Select(row => row.Ref).ToList(),
                    saveOptions.FilterFieldPath);

                await _vm.OpenDocumentAsync(
                    results.Document,
                    activateDocument: false,
                    startSaveTracking: false);
                await _vm.SwitchToDocumentAsync(results.Document);
                doc = results.Document;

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

                        // The rows merged in column 1 are counted with the unrounded width 8.8,
                        // plus one row per line, and lines shorter than 8.8 count as 9 characters.
                        // Example: lines of 20 and 5 characters give ceil(20/8.8)+1 = 4 and
                        // ceil(9/8.8)+1 = 3, so 7 rows.
                        int mergeRows = 0;
                        var charCounts = new List<int>();
                        using var msgReader = new StringReader(cleaned);
                        string msgLine;
                        while ((msgLine = msgReader.ReadLine()) != null)
                        {
                            if (string.IsNullOrWhiteSpace(msgLine)) continue;
                            charCounts.Add(msgLine.Length);
                            int len = msgLine.Length;
                            if (len < metaWidth) len = (int)metaWidth + 1;
                            mergeRows += (int)Math.Ceiling(len / metaWidth) + 1;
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
                    // The chosen path is used while no non-empty file exists there. Once one does,
                    // the part is named with " Part N" from the current counter.
                    fileExists = System.IO.File.Exists(localPath) && !new FileInfo(localPath).Length.Equals(0);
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

            // A group holding only one file is shown as a plain entry and opened through
            // RecentFile_Click.
            var isMultiFileSet = entry.GroupFiles != null && entry.GroupFiles.Count > 1;
            if (isMultiFileSet)
            {
                var sizeGroup = new MenuItem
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
                sizeGroup.Items.Add(openAllItem);
                sizeGroup.Items.Add(new Separator());

                foreach (var part in entry.GroupFiles!)
                {
                    var partItem = new MenuItem
                    {
                        Header = System.IO.Path.GetFileName(part),
                        ToolTip = part,
                        Tag = part,
                    };
                    partItem.Click += RecentFileSetMember_Click;
                    sizeGroup.Items.Add(partItem);
                }

                RecentFilesMenuItem.Items.Add(sizeGroup);
            }
            else
            {
                var item = new MenuItem
                {
                    Header = entry.DisplayName,
                    ToolTip = entry.Path,
                    Tag = entry
                };

                item.Click += RecentFile_Click;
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

            clearItem.Click += ClearRecentFiles_Click;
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

    private void ClearRecentFiles_Click(object sender, RoutedEventArgs e)
    {
        _recentFilesService.Clear();
        UpdateRecentFilesMenuVisibility();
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

            clearItem.Click += ClearRecentFolders_Click;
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

    private void ClearRecentFolders_Click(object sender, RoutedEventArgs e)
    {
        _recentFoldersService.Clear();
        UpdateRecentFoldersMenuVisibility();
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
