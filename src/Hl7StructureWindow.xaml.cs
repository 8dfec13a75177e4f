/*
 * Shows the inferred HL7 structure held by the view model and lets the user act on it. On load it
 * either awaits an owner-supplied analysis callback or runs the view model's own cancellable
 * analysis with progress, then closes itself if analysis is cancelled, fails or finds no message
 * types. The grid context menus put a field path or segment name into SelectedFieldFilter and
 * close with DialogResult true, so the caller can filter messages by it. The PDF, save and compare
 * buttons each capture a fresh definition from the document. While one runs, a busy flag and a
 * disposable scope disable all three buttons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using ApiPayloads;

namespace WelviRo;

public partial class Hl7StructureWindow : Window
{
    private readonly Hl7StructureViewModel _vm;
    /// <summary>
    /// When set, the window does no analysis of its own and does not set the loading or progress
    /// state; the owner's callback is expected to fill the view model.
    /// </summary>
    private readonly Func<CancellationToken, Task>? _ensureAnalysed;
    private readonly DocumentViewModel? _document;
    /// <summary>
    /// Created on each load; both the Cancel button and Closing cancel it, so closing the window
    /// also stops any analysis still running.
    /// </summary>
    private CancellationTokenSource? _analysisCts;
    /// <summary>
    /// Set only when the analysis ends with OperationCanceledException, so that Closing reports
    /// DialogResult false.
    /// </summary>
    private bool _userCancelled;
    /// <summary>
    /// Guard against overlapping definition actions; BeginBusy sets it and EndBusy clears it.
    /// </summary>
    private bool _busy;
    private readonly FeedDefinitionService _definitions = new();

    /// <summary>
    /// Stays null unless a context-menu action closes the window with DialogResult true; it then
    /// holds either a field path or a bare segment name.
    /// </summary>
    public string? SelectedFieldFilter { get; private set; }

    public Hl7StructureWindow(Hl7StructureViewModel viewModel,
                              Func<CancellationToken, Task>? ensureAnalysed = null,
                              DocumentViewModel? document = null)
    {
        InitializeComponent();
        WindowHelper.Initialize(this);

        _vm = viewModel;
        _ensureAnalysed = ensureAnalysed;
        _document = document;
        DataContext = _vm;

        // Definitions are a document-level tool; without a document the
        // buttons have nothing to act on, so keep them out of the way.
        if (_document is null)
        {
            ExportPdfButton.Visibility = Visibility.Collapsed;
            SaveDefinitionButton.Visibility = Visibility.Collapsed;
            CompareDefinitionButton.Visibility = Visibility.Collapsed;
        }

        Loaded += Window_Loaded;
        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
        Closing += Hl7StructureWindow_Closing;
    }

    /// <summary>
    /// Async void event handler, so every failure is caught here; nothing may escape to the
    /// dispatcher.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        _analysisCts = new CancellationTokenSource();

        try
        {
            // If the owner provided a callback to ensure analysis has run, await it.
            // Otherwise fall back to showing loading state and performing our own analysis.
            if (_ensureAnalysed is not null)
            {
                await _ensureAnalysed(_analysisCts.Token);
                // owner will have already analysed/populated when awaited
            }
            else
            {
                _vm.IsLoading = true;
                _vm.IsProgressIndeterminate = true;
                _vm.ProgressValue = 0;
                _vm.StatusText = Loc.Instant.Hl7AnalyzingStructure;

                // Progress created on the UI thread reports through its synchronization context,
                // so ApplyProgress runs on the UI thread and can touch bound properties.
                var progress = new Progress<AnalyzeProgress>(_vm.ApplyProgress);
                await _vm.AnalyzeAsync(progress, _analysisCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Reached whether the token was cancelled by the Cancel button or by Closing.
            _userCancelled = true;
            Close();
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                $"{Loc.Instant.Hl7StructureAnalysisFailed}{ex.Message}",
                Loc.Instant.Hl7StructureTitle,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }

        // Only reached after analysis succeeded; with zero message types there is nothing to show,
        // so the user is told and the window closes.
        if (_vm.MessageTypes.Count == 0)
        {
            MessageBox.Show(this, Loc.Instant.Hl7StructureNoMessageType,
                           Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        }
    }

    private void CancelAnalysis_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling only signals the token; the window closes once the awaited analysis observes
        // it and throws. Disabling the button stops repeated clicks in the meantime.
        _analysisCts?.Cancel();
        CancelAnalysisButton.IsEnabled = false;
        _vm.StatusText = Loc.Instant.Hl7CancellingAnalysis;
    }

    private void Hl7StructureWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _analysisCts?.Cancel();
        // ShowMessages_Click and ShowMessagesWithSegment_Click set DialogResult true before Close,
        // and because _userCancelled is false on those paths, this handler leaves their result in
        // place.
        if (_userCancelled)
            DialogResult = false;
    }

    private void CopyGrammar_Click(object sender, RoutedEventArgs e)
    {
        // A null or empty grammar gives an information message rather than putting an empty
        // clipboard entry.
        if (string.IsNullOrEmpty(_vm.GrammarNotation))
        {
            MessageBox.Show(this, Loc.Instant.Hl7NoGrammarToCopy, Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Clipboard access can throw when another process holds the clipboard, so the copy
            // stays inside the try.
            Clipboard.SetText(_vm.GrammarNotation);
            MessageBox.Show(this, Loc.Instant.Hl7GrammarCopied, Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"{Loc.Instant.Hl7FailedToCopyPrefix}{ex.Message}", Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // --- Definition buttons ----------------------------------------------

    /// <summary>Runs the capture pipeline, surfacing errors. Null on failure or without a document.</summary>
    private async Task<FeedDefinition?> CaptureAsync(string name, string description)
    {
        // Returns null both without a document and after an error has already been shown, so
        // callers just return.
        if (_document is null) return null;
        try
        {
            return await FeedDefinitionCapture.CaptureAsync(_document, name, description);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"{Loc.Instant.Hl7FailedToCapturePrefix}{ex.Message}",
                Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    private async void ExportPdf_Click(object sender, RoutedEventArgs e)
    {
        // BeginBusy sets the flag before the first await, so a second click during capture or
        // generation is ignored.
        if (_busy) return;
        // The using scope ends the busy state on every exit path, including the early return
        // below. Because ShowDialog blocks, that exit comes only after the viewer closes.
        using var _ = BeginBusy(Loc.Instant.Hl7CapturingFeedSummary);
        var definition = await CaptureAsync(SuggestedName(), "");
        if (definition is null) return;

        // The report is generated on a worker thread so the window stays responsive.
        byte[] pdfBytes;
        try
        {
            pdfBytes = await Task.Run(() =>
                StructurePdfReportGenerator.GenerateDefinitionReport(definition, reportTitle: null));

            _vm.StatusText = Loc.Instant.Hl7PdfReady;
            // The file name is sanitized by SafeFileName, while the window title uses the raw
            // suggested name.
            new PdfViewerWindow(pdfBytes, SafeFileName($"{SuggestedName()}.pdf"),
                                $"Structure report \u2014 {SuggestedName()}")
            { Owner = this }.ShowDialog();
        }
        catch (Exception ex)
        {
            _vm.StatusText = Loc.Instant.Hl7PdfReportFailed;
            MessageBox.Show(this, $"{Loc.Instant.Hl7FailedToGeneratePdfPrefix}{ex.Message}",
                Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>Busy indicator for long-running operations; disposing the result ends it.</summary>
    private IDisposable BeginBusy(string status)
    {
        _busy = true;
        _vm.StatusText = status;
        // OverrideCursor is application-wide, so EndBusy must always run to restore it; BusyScope
        // guarantees this through using.
        Mouse.OverrideCursor = Cursors.AppStarting;
        ExportPdfButton.IsEnabled = false;
        SaveDefinitionButton.IsEnabled = false;
        CompareDefinitionButton.IsEnabled = false;
        return new BusyScope(this);
    }

    private void EndBusy()
    {
        _busy = false;
        Mouse.OverrideCursor = null;
        ExportPdfButton.IsEnabled = true;
        SaveDefinitionButton.IsEnabled = true;
        CompareDefinitionButton.IsEnabled = true;
    }

    /// <summary>
    /// Ties EndBusy to Dispose so a using declaration undoes BeginBusy however the handler exits.
    /// </summary>
    private sealed class BusyScope : IDisposable
    {
        private readonly Hl7StructureWindow _window;
        public BusyScope(Hl7StructureWindow window) => _window = window;
        public void Dispose() => _window.EndBusy();
    }

    private async void SaveDefinition_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null || _busy) return;

        List<FeedDefinition> existing;
        // A failed load falls back to an empty name list so the save dialog still opens.
        try { existing = await _definitions.LoadAllAsync(); }
        catch { existing = new(); }
        if (_busy) return;

        var dialog = new SaveDefinitionDialog(existing.Select(candidate => candidate.Name), SuggestedName())
        { Owner = this };
        if (dialog.ShowDialog() != true) return;

        // Busy starts only after the dialog is accepted, so dismissing it leaves the buttons
        // untouched.
        using var _ = BeginBusy(Loc.Instant.Hl7DefinitionSaving);

        var definition = await CaptureAsync(dialog.DefinitionName, dialog.Description);
        if (definition is null) return;

        try
        {
            await _definitions.SaveAsync(definition);
            _vm.StatusText = Loc.Instant.Fmt("Hl7DefinitionSaved", definition.Name);
        }
        catch (Exception ex)
        {
            // The message includes the definitions directory so the user can see where saving was
            // attempted.
            MessageBox.Show(this,
                Loc.Instant.Fmt("Hl7FailedToSaveDefinitionAt",
                    ex.Message, _definitions.Directory),
                Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            _vm.StatusText = Loc.Instant.Hl7DefinitionSaveFailed;
        }
    }

    private async void CompareDefinition_Click(object sender, RoutedEventArgs e)
    {
        if (_document is null || _busy) return;

        var picker = new DefinitionPickerDialog(_definitions,
            Loc.Instant.Hl7CompareProfileSelectSource)
        { Owner = this };
        // Both rejection and an accepted dialog with no selection abort before any capture.
        if (picker.ShowDialog() != true || picker.SelectedDefinition is null) return;

        using var _ = BeginBusy(Loc.Instant.Hl7DefinitionComparing);

        // The live document is captured fresh and passed second to Compare, after the saved
        // definition picked above.
        var source = await CaptureAsync(CurrentFeedName(), "");
        if (source is null) return;

        ComparisonReport report;
        try
        {
            // Compare runs synchronously on the UI thread; only its exceptions are caught here.
            report = FeedDefinitionComparer.Compare(picker.SelectedDefinition, source);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"{Loc.Instant.Hl7FailedToCompareDefinitionsPrefix}{ex.Message}",
                Loc.Instant.Hl7StructureTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The busy scope is still active while this dialog is open, so the buttons stay disabled
        // until it closes.
        new DefinitionComparisonWindow(report) { Owner = this }.ShowDialog();
    }

    /// <summary>The default name for a captured definition: the feed's name.</summary>
    private string SuggestedName() => CurrentFeedName();

    /// <summary>The feed's file name, falling back to a generic label.</summary>
    private string CurrentFeedName()
    {
        // For files "a.hl7", "b.hl7", "c.hl7" this gives "a + 2 more"; one file gives "a". No
        // files, or a blank first name, falls back to the localized label.
        if (_document?.LoadedFiles is { } files && files.Count > 0)
        {
            var first = Path.GetFileNameWithoutExtension(files[0]);
            if (!string.IsNullOrWhiteSpace(first))
                return files.Count == 1 ? first : $"{first} + {files.Count - 1} more";
        }

        return Loc.Instant.Hl7CurrentFeed;
    }

    private static string SafeFileName(string name)
    {
        // Each invalid character becomes '-', so "x:y.pdf" gives "x-y.pdf". The result is then cut
        // to at most 150 characters.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '-');
        return name.Length <= 150 ? name : name.Substring(0, 150);
    }

    private void ShowMessages_Click(object sender, RoutedEventArgs e)
    {
        // Uses the grid's current selection, not the row under the mouse; with nothing selected
        // the user is prompted and the window stays open.
        if (FieldDetailsGrid.SelectedItem is not FieldStatistics selected)
        {
            MessageBox.Show(this, Loc.Instant.Hl7SelectFieldToExplore, Loc.Instant.Hl7ExploreMessagesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The caller reads this after ShowDialog returns true.
        SelectedFieldFilter = selected.FieldPath;
        DialogResult = true;
        Close();
    }

    private void SegmentDetailsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Auto-select the first field belonging to the selected segment
        if (SegmentDetailsGrid.SelectedItem is not SegmentStatistics selectedSeg)
            return;

        // A prefix match on segment name plus separator is case-insensitive and keeps, for
        // example, segment "PID" from matching fields of a longer segment name that starts with
        // "PID". The first match in FieldDetails order wins.
        var firstField = _vm.FieldDetails.FirstOrDefault(f =>
            f.FieldPath.StartsWith(selectedSeg.SegmentName + Hl7StructureColumnSettings.FieldPathSeparator,
                                   StringComparison.OrdinalIgnoreCase));

        if (firstField != null)
        {
            FieldDetailsGrid.SelectedItem = firstField;
            FieldDetailsGrid.ScrollIntoView(firstField);
        }
    }

    private void ShowMessagesWithSegment_Click(object sender, RoutedEventArgs e)
    {
        if (SegmentDetailsGrid.SelectedItem is not SegmentStatistics selected)
        {
            MessageBox.Show(this, Loc.Instant.Hl7SelectSegmentToExplore, Loc.Instant.Hl7ExploreMessagesTitle, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The segment name goes into the same property the field action uses, so the caller
        // receives either form.
        SelectedFieldFilter = selected.SegmentName;
        DialogResult = true;
        Close();
    }
}
