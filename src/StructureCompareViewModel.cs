/*
 * Drives the structure comparison window: the two sides (a source tab and one of the other open
 * tabs, each read as its selection or its whole list), the run that reads both sides through
 * StructureSideReader and compares them with StructureComparer, the table rows and detail of one
 * message type, the examples of single messages, and the exports. Every text comes from
 * StructureCompareWording; the exports hand on to StructureCompareExport and
 * StructureComparePdfReport.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using ApiPayloads;
using App.Diagnostics;

namespace WelviRo;

/// <summary>The state of one structure comparison window.</summary>
public sealed class StructureCompareViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// The tab the comparison is read against. It is null only when there are no other tabs, and
    /// then CanCompare stays false.
    /// </summary>
    private StructureCompareTab? _compareToTab;
    private bool _sourceWholeList;
    private bool _compareToWholeList;
    private bool _isRunning;
    private string _statusText = "";
    private StructureCompareReport? _report;
    private DateTime _comparedAt;
    private TypeComparison? _selectedType;
    private bool _differencesOnly = true;
    private IReadOnlyList<StructureRowView> _tableRows = Array.Empty<StructureRowView>();
    private StructureRowView? _selectedTableRow;
    private StructureExampleView? _sourceExample;
    private StructureExampleView? _compareToExample;
    /// <summary>
    /// Set for the length of one CompareAsync run and cleared in its finally block, so Cancel
    /// between runs does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <param name="source">The tab the comparison starts from.</param>
    /// <param name="others">The other open tabs, any of which can be compared to it.</param>
    /// <param name="kept">A kept session of the same source, whose choices are taken over.</param>
    internal StructureCompareViewModel(StructureCompareTab source, IReadOnlyList<StructureCompareTab> others, StructureCompareSession? kept = null)
    {
        // A null source is refused at once, while a null list of other tabs is treated as no other
        // tabs.
        SourceTab = source ?? throw new ArgumentNullException(nameof(source));
        CompareToTabs = others ?? Array.Empty<StructureCompareTab>();
        // A side with nothing selected can only be read as its whole list.
        _sourceWholeList = source.Selected.Count == 0;
        // By default the first other tab is compared to; a kept session may override this below.
        _compareToTab = CompareToTabs.FirstOrDefault();
        // The kept choices are taken over only when the kept session started from the same source
        // document, matched by reference.
        if (kept != null && ReferenceEquals(kept.SourceTab.Document, source.Document))
        {
            // The kept compare-to tab is looked up among the current tabs by its document; if that
            // tab is no longer open, the first tab chosen above stays.
            _compareToTab = CompareToTabs.FirstOrDefault(t => ReferenceEquals(t.Document, kept.CompareToTab.Document)) ?? _compareToTab;
            // Or-ed in, so a source with nothing selected stays on its whole list even when the
            // kept session read its selection.
            _sourceWholeList |= kept.SourceChoice == StructureSideChoice.WholeList;
            _compareToWholeList = kept.CompareToChoice == StructureSideChoice.WholeList;
            _differencesOnly = kept.DifferencesOnly;
        }
        // Applied after the kept choice, so a compare-to tab with nothing selected, or no tab at
        // all, is always read as its whole list.
        _compareToWholeList |= _compareToTab?.Selected.Count is null or 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Raised when the user asks to see an example's message in its own tab.</summary>
    public event EventHandler<StructureExampleView>? GoToRequested;

    public StructureCompareTab SourceTab { get; }
    public IReadOnlyList<StructureCompareTab> CompareToTabs { get; }

    public StructureCompareTab? CompareToTab
    {
        get => _compareToTab;
        set
        {
            // Picking another tab resets its choice: whole list when the new tab has no selection
            // or is null, otherwise its selection. A kept whole-list choice is therefore not
            // carried to a different tab.
            if (!Set(ref _compareToTab, value)) return;
            CompareToWholeList = value?.Selected.Count is null or 0;
            OnPropertyChanged(nameof(CanCompare));
        }
    }

    public bool SourceWholeList { get => _sourceWholeList; set => Set(ref _sourceWholeList, value); }
    public bool CompareToWholeList { get => _compareToWholeList; set => Set(ref _compareToWholeList, value); }
    /// <summary>
    /// The two booleans are the stored state; these map them onto the request enum, with Selected
    /// whenever the flag is false.
    /// </summary>
    private StructureSideChoice SourceChoice => _sourceWholeList ? StructureSideChoice.WholeList : StructureSideChoice.Selected;
    private StructureSideChoice CompareToChoice => _compareToWholeList ? StructureSideChoice.WholeList : StructureSideChoice.Selected;

    public bool IsRunning
    {
        get => _isRunning;
        private set
        {
            // CanCompare and CanExport both depend on the running flag, so they are re-announced
            // only when it actually flips.
            if (!Set(ref _isRunning, value)) return;
            OnPropertyChanged(nameof(CanCompare));
            OnPropertyChanged(nameof(CanExport));
        }
    }

    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    public bool CanCompare => !_isRunning && _compareToTab != null;
    public bool HasResult => _report != null;
    public bool CanExport => HasResult && !_isRunning;

    /// <summary>The last comparison, or null before the first run.</summary>
    public StructureCompareReport? Report => _report;

    /// <summary>The line on both sides' messages, types and versions, with the events in common.</summary>
    public string SummaryText => _report == null ? ""
        : StructureCompareWording.SourceSide + ": " + StructureCompareWording.SideFactsLine(_report, false) + Environment.NewLine
          + StructureCompareWording.CompareToSide + ": " + StructureCompareWording.SideFactsLine(_report, true) + Environment.NewLine
          + StructureCompareWording.EventsLine(_report);

    /// <summary>
    /// Empty before the first run, so bindings and SelectedTypeIndex never see null.
    /// </summary>
    public IReadOnlyList<TypeComparison> Types => _report?.Types ?? (IReadOnlyList<TypeComparison>)Array.Empty<TypeComparison>();

    /// <summary>Each type's heading, in the order of <see cref="Types"/>.</summary>
    public IReadOnlyList<string> TypeHeadings => Types.Select(StructureCompareWording.TypeHeading).ToList();

    public int SelectedTypeIndex
    {
        // Returns -1 when no type is selected. Otherwise it searches the current list, so the
        // index follows the report's order.
        get => _selectedType == null ? -1 : Types.ToList().IndexOf(_selectedType);
        // Any index outside the list, such as -1 from a list control losing its selection, clears
        // the selected type.
        set => SelectedType = value >= 0 && value < Types.Count ? Types[value] : null;
    }

    public TypeComparison? SelectedType
    {
        get => _selectedType;
        set
        {
            // A new type re-announces its index and summary and rebuilds the table. The rebuild
            // also clears the selected row.
            if (!Set(ref _selectedType, value)) return;
            OnPropertyChanged(nameof(SelectedTypeIndex));
            OnPropertyChanged(nameof(TypeSummary));
            BuildRows();
        }
    }

    /// <summary>The selected type's summary, envelope and segment order on each side.</summary>
    public string TypeSummary => _selectedType == null ? ""
        : string.Join(Environment.NewLine, new[] { StructureCompareWording.Summary(_selectedType) }
            .Concat(StructureCompareExport.TypeSummaryLines(_selectedType))
            .Concat(StructureCompareWording.EnvelopeLines(_selectedType))
            .Append(StructureCompareWording.SourceSide + ": " + StructureCompareWording.Notation(_selectedType, true))
            .Append(StructureCompareWording.CompareToSide + ": " + StructureCompareWording.Notation(_selectedType, false)));

    public bool DifferencesOnly
    {
        get => _differencesOnly;
        set
        {
            // Switching between all rows and differing rows only rebuilds the table when the flag
            // really changes; the rebuild drops the row selection.
            if (Set(ref _differencesOnly, value))
                BuildRows();
        }
    }

    public IReadOnlyList<StructureRowView> TableRows { get => _tableRows; private set => Set(ref _tableRows, value); }

    public StructureRowView? SelectedTableRow
    {
        get => _selectedTableRow;
        set
        {
            // The detail and both example panes follow the row, so they are refreshed only on a
            // real change.
            if (!Set(ref _selectedTableRow, value)) return;
            OnPropertyChanged(nameof(SelectedDetail));
            // An example belongs to the row it was opened from.
            HideExample(false);
            HideExample(true);
        }
    }

    public StructureRowDetail? SelectedDetail => _selectedTableRow?.Detail;

    public StructureExampleView? SourceExample
    {
        get => _sourceExample;
        // HasExample is derived from both example fields, so each setter re-announces it when its
        // own field changes.
        private set { if (Set(ref _sourceExample, value)) OnPropertyChanged(nameof(HasExample)); }
    }

    public StructureExampleView? CompareToExample
    {
        get => _compareToExample;
        private set { if (Set(ref _compareToExample, value)) OnPropertyChanged(nameof(HasExample)); }
    }

    public bool HasExample => _sourceExample != null || _compareToExample != null;

    /// <summary>
    /// The session kept by the main window, so that reopening the comparison starts from the same
    /// sides and choices; null before the first run.
    /// </summary>
    internal StructureCompareSession? Session { get; private set; }

    /// <summary>Reads both sides and compares them. A refusal or failure ends in the status text.</summary>
    public async Task CompareAsync()
    {
        // Guards against a second run while one is in progress or when there is nothing to compare
        // to.
        if (!CanCompare) return;
        // Captured once, so the request and the kept session name the same tab even if the tab
        // selection changes during the awaits below.
        var compareTo = _compareToTab!;
        _cts = new CancellationTokenSource();
        IsRunning = true;
        StatusText = "";
        // The progress text is the side label, the stage, and the done and total counts in N0 form
        // when a total is known. For example, Done 1200 and Total 5000 give "1,200 / 5,000" in an
        // English culture; with a total of 0 only the stage is shown.
        var progress = new Progress<StructureReadProgress>(p => StatusText =
            (p.CompareToSide ? StructureCompareWording.CompareToSide : StructureCompareWording.SourceSide) + ": " + p.Stage
            + (p.Total > 0 ? " " + p.Done.ToString("N0") + " / " + p.Total.ToString("N0") : ""));
        try
        {
            var read = await StructureSideReader.ReadAsync(
                new StructureSideRequest { Document = SourceTab.Document, Choice = SourceChoice, Selected = SourceTab.Selected },
                new StructureSideRequest { Document = compareTo.Document, Choice = CompareToChoice, Selected = compareTo.Selected },
                progress, _cts.Token);
            // The comparer is told that whole lists were read only when both sides were read that
            // way; one selection on either side makes this false.
            bool wholeLists = read.Source.WholeList && read.CompareTo.WholeList;
            // The comparison runs on the thread pool. The token only keeps it from starting if
            // cancellation has already been requested.
            var report = await Task.Run(() => StructureComparer.Compare(read.Source.Profile, read.CompareTo.Profile, wholeLists), _cts.Token);
            // Local time of the finished comparison; ExportFileName and the export request both
            // use it.
            _comparedAt = DateTime.Now;
            // The report is stored before the notifications below, so every bound property reads
            // the new result.
            _report = report;
            // Kept by the main window so the next opening reuses these sides and choices.
            Session = new StructureCompareSession
            {
                SourceTab = SourceTab,
                SourceChoice = SourceChoice,
                CompareToTab = compareTo,
                CompareToChoice = CompareToChoice,
                Outcome = new StructureOutcome(),
                DifferencesOnly = _differencesOnly,
            };
            OnPropertyChanged(nameof(Report));
            OnPropertyChanged(nameof(HasResult));
            OnPropertyChanged(nameof(CanExport));
            OnPropertyChanged(nameof(SummaryText));
            OnPropertyChanged(nameof(Types));
            OnPropertyChanged(nameof(TypeHeadings));
            // Opens on the first type found on both sides, since only those have a table. If none
            // is shared it falls back to the first type, or null when the report has no types.
            // Setting it builds the rows.
            SelectedType = report.Types.FirstOrDefault(t => t.Sides == TypeSides.Both) ?? report.Types.FirstOrDefault();
            StatusText = StructureCompareWording.EventsLine(report);
        }
        catch (StructureSideRefusedException ex)
        {
            // A side that can't be read reports which side it was and the problem's enum name; the
            // previous report stays.
            StatusText = (ex.CompareToSide ? StructureCompareWording.CompareToSide : StructureCompareWording.SourceSide) + ": " + ex.Problem;
        }
        catch (OperationCanceledException)
        {
            // A cancelled run clears the progress text and leaves any earlier result as it was.
            StatusText = "";
        }
        finally
        {
            _cts.Dispose();
            _cts = null;
            // Cleared last, after the source has been disposed and nulled, so CanCompare only
            // turns true again once Cancel can no longer reach a disposed source.
            IsRunning = false;
        }
    }

    public void Cancel() => _cts?.Cancel();

    /// <summary>Selects the next (+1) or previous (-1) row that differs, from the selected row.</summary>
    public void GoToDifference(int direction)
    {
        var rows = _tableRows;
        // With no selected row the search starts just outside the list. For example, with 10 rows
        // and direction -1 it starts at 10, so row 9 is checked first. If no further row differs,
        // the selection stays where it was.
        int i = _selectedTableRow?.Index ?? (direction > 0 ? -1 : rows.Count);
        for (i += direction; i >= 0 && i < rows.Count; i += direction)
            if (rows[i].IsDifference)
            {
                SelectedTableRow = rows[i];
                return;
            }
    }

    /// <summary>Loads the message of a link and shows it as its side's example, the selected row's position marked.</summary>
    public async Task ShowExampleAsync(StructureMessagePart part)
    {
        // Both a message link and a selected row are needed, because the row gives the position to
        // mark.
        if (part.Message is not { } message || _selectedTableRow is not { } row) return;
        var tab = part.CompareToSide ? _compareToTab : SourceTab;
        if (tab == null) return;
        // The view is shown before the text is loaded, so the pane opens at once and is filled in
        // when the load finishes.
        var view = new StructureExampleView(message, part.CompareToSide);
        if (part.CompareToSide) CompareToExample = view; else SourceExample = view;
        string? raw = null;
        // Only one id is asked for; the last text streamed is kept.
        await foreach (var (_, text) in tab.Document.Repository.StreamRawMessagesByIdsAsync(new List<long> { message.MessageId }))
            raw = text;
        // No text means the message can no longer be found in its tab's repository, so the view
        // shows the changed notice instead of lines.
        if (raw == null)
        {
            view.Note = StructureMessagePart.ChangedNotice;
            return;
        }
        // Each side has its own path for the same row, so the side's path is the one marked in its
        // message.
        var path = part.CompareToSide ? row.Row.CompareToPath : row.Row.SourcePath;
        // Parsing runs on the thread pool. It returns the lines, the field separator used to split
        // them, and the first line to scroll to.
        var parsed = await Task.Run(() => MessageRows.ParseRows(raw, path, row.Row.Level));
        view.Raw = raw;
        view.Lines = parsed.Lines.Select(l => new StructureExampleLine(l, parsed.FieldSeparator)).ToList();
        view.ScrollToLine = parsed.FirstLine;
        // Marks only the link of this message as shown in that side's detail and clears the mark
        // on the others.
        foreach (var shown in (part.CompareToSide ? row.Detail.CompareTo : row.Detail.Source).Messages)
            shown.IsShown = shown.Message == message;
    }

    public void RequestGoTo(StructureExampleView view) => GoToRequested?.Invoke(this, view);

    public void HideExample(bool compareToSide)
    {
        if (compareToSide) CompareToExample = null; else SourceExample = null;
    }

    /// <summary>A file name for an export: the two tabs and the time of the comparison.</summary>
    public string ExportFileName(string extension)
    {
        // Both tab titles, with the compare-to title empty when there is no tab, and the
        // comparison time to the minute in invariant culture.
        string name = "Structure " + SourceTab.Document.Title + " - " + (_compareToTab?.Document.Title ?? "")
                      + " " + _comparedAt.ToString("yyyy-MM-dd HHmm", System.Globalization.CultureInfo.InvariantCulture);
        // Characters not allowed in a file name, such as a slash in a title, become underscores.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name + extension;
    }

    /// <summary>Writes the comparison; returns null when written, else the failure text.</summary>
    public async Task<string?> ExportToFileAsync(string path, StructureExportFormat format)
    {
        // With no report or no compare-to tab there is nothing to write, and null comes back just
        // as it does after a write.
        if (ExportRequest() is not { } request) return null;
        try
        {
            // Plain text is laid out by the export class; any other format is the whole request
            // serialised as JSON with the options below.
            string text = await Task.Run(() => format == StructureExportFormat.PlainText
                ? StructureCompareExport.Text(request)
                : JsonSerializer.Serialize(request, JsonOptions));
            await Task.Run(() => StructureCompareExport.WriteText(path, text));
            return null;
        }
        catch (Exception ex)
        {
            // Any failure while building or writing is logged and its message handed back for the
            // window to show.
            AppLogger.Error("StructureCompareViewModel.ExportToFileAsync failed", ex);
            return ex.Message;
        }
    }

    /// <summary>The comparison as PDF bytes, or null bytes with the failure text.</summary>
    public async Task<(byte[]? Bytes, string? Error)> ExportPdfAsync()
    {
        // Returns no bytes and no error when there is nothing to export, so the caller can tell
        // that apart from a failure.
        if (ExportRequest() is not { } request) return (null, null);
        try
        {
            return (await Task.Run(() => StructureComparePdfReport.Generate(request)), null);
        }
        catch (Exception ex)
        {
            AppLogger.Error("StructureCompareViewModel.ExportPdfAsync failed", ex);
            return (null, ex.Message);
        }
    }

    /// <summary>
    /// Indented JSON with enums written as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Built from the stored report and the current tabs, choices and differences-only flag. It is
    /// null when either the report or the compare-to tab is missing.
    /// </summary>
    private StructureCompareExportRequest? ExportRequest() => _report == null || _compareToTab == null ? null : new StructureCompareExportRequest
    {
        Report = _report,
        Source = StructureExportSide.FromCompareTab(SourceTab, SourceChoice),
        CompareTo = StructureExportSide.FromCompareTab(_compareToTab, CompareToChoice),
        DifferencesOnly = _differencesOnly,
        ComparedAt = _comparedAt,
    };

    /// <summary>The table of the selected type: one view per row, each under the last shallower row.</summary>
    private void BuildRows()
    {
        // Cleared first so that no row from the previous table stays selected; this also hides
        // both examples.
        SelectedTableRow = null;
        var type = _selectedType;
        // A type found on only one side has nothing to compare row by row, so its table is empty.
        if (type == null || type.Sides != TypeSides.Both)
        {
            TableRows = Array.Empty<StructureRowView>();
            return;
        }
        var views = new List<StructureRowView>();
        var open = new Stack<StructureRowView>();
        // The stack holds the chain of open ancestors. Popping every entry at the row's depth or
        // deeper leaves its parent on top. For example, depths 0, 1, 2, 1 give the fourth row the
        // first row as its parent.
        foreach (var row in StructureCompareExport.SelectDifferenceRows(type, _differencesOnly))
        {
            while (open.Count > 0 && open.Peek().Depth >= row.Depth)
                open.Pop();
            string location = StructureCompareWording.Location(row);
            string name = StructureCompareWording.Name(row, StructureCompareExport.RelevantReadAs(type, row));
            string difference = StructureCompareWording.DifferenceText(row, type);
            // The detail pane's contents. Each Show flag hides a section that would be empty on
            // both sides, and the example only shows when at least one side has a cell.
            var detail = new StructureRowDetail
            {
                Title = (location + " " + name).Trim(),
                Difference = difference,
                Differs = row.HasOwnDifference,
                Source = SideDetail(row, type, compareTo: false),
                CompareTo = SideDetail(row, type, compareTo: true),
                ShowValues = StructureCompareWording.Values(row.Source).Length > 0 || StructureCompareWording.Values(row.CompareTo).Length > 0,
                ShowRepeats = StructureCompareWording.AnyRepeat(row, row.Source) || StructureCompareWording.AnyRepeat(row, row.CompareTo),
                ShowNotes = row.Source?.Notes.Any == true || row.CompareTo?.Notes.Any == true,
                ShowExample = row.Source != null || row.CompareTo != null,
            };
            // The index is the row's position in TableRows, which GoToDifference relies on to step
            // from the selected row.
            var view = new StructureRowView(views.Count, row, open.Count > 0 ? open.Peek() : null, detail, location, name,
                StructureCompareWording.TypeText(row), StructureCompareWording.StateText(row, row.Source),
                StructureCompareWording.StateText(row, row.CompareTo), difference);
            views.Add(view);
            // Pushed so that deeper rows that follow find it as their parent.
            open.Push(view);
        }
        TableRows = views;
    }

    /// <summary>
    /// One side's part of the detail pane, built from that side's cell of the row.
    /// </summary>
    private static StructureSideDetail SideDetail(StructureDiffRow row, TypeComparison type, bool compareTo)
    {
        var cell = compareTo ? row.CompareTo : row.Source;
        // A side without a cell at this position gets only its caption.
        if (cell == null)
            return new StructureSideDetail { Caption = compareTo ? StructureCompareWording.CompareToSide : StructureCompareWording.SourceSide };
        var parts = new List<StructureMessagePart>();
        // Each group becomes a state label, then one "#number" link per message, then its trailing
        // text when the group has more than it lists.
        foreach (var group in StructureCompareWording.MessageGroups(row, cell))
        {
            parts.Add(new StructureMessagePart { Text = group.State, IsState = true, CompareToSide = compareTo });
            foreach (var message in group.Messages)
                parts.Add(new StructureMessagePart
                {
                    Text = "#" + StructureCompareWording.MessageNumber(message),
                    IsLink = true,
                    Message = message,
                    CompareToSide = compareTo,
                });
            if (!string.IsNullOrEmpty(group.More))
                parts.Add(new StructureMessagePart { Text = group.More, CompareToSide = compareTo });
        }
        // Definition takes true for the source side. The notes are worded with that side's read-as
        // setting.
        return new StructureSideDetail
        {
            Caption = compareTo ? StructureCompareWording.CompareToSide : StructureCompareWording.SourceSide,
            Definition = StructureCompareWording.Definition(row, type, !compareTo),
            Found = StructureCompareWording.Found(row, cell),
            Values = StructureCompareWording.Values(cell),
            Repeats = StructureCompareWording.RepeatsText(row, cell),
            Messages = parts,
            Notes = StructureCompareWording.NotesText(cell, compareTo ? type.CompareToReadAs : type.SourceReadAs),
        };
    }

    /// <summary>
    /// Returns false and raises nothing when the value is unchanged, so callers can skip their
    /// dependent notifications and rebuilds.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
