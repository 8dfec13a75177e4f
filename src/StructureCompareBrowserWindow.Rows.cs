/*
 * Turns comparison results into objects the structure view binds to. Each diff row becomes a
 * StructureRowView whose marker, indent and cell texts are fixed in its constructor. A selected
 * row is described by a StructureRowDetail with one StructureSideDetail per side. Message parts
 * and example views raise PropertyChanged so bindings follow stale links, the shown message, notes
 * and scroll requests. Example lines are split into kind and highlight runs only when their Head
 * or Rest is first read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// One row as the Structure view shows it: the diff row it came from and the text the cells show.
/// </summary>
public sealed class StructureRowView
{
    // Width of one indent level, in device-independent pixels.
    internal const double IndentUnit = 16.0;

    /// <summary>
    /// Position given by the caller, exposed unchanged as Index.
    /// </summary>
    private readonly int orderIndex;
    private readonly StructureDiffRow row;
    private readonly StructureRowView? parent;
    private readonly bool hasOwnDifference;

    // True when this row's own cells differ and the row counts as a difference.
    private readonly bool isDifference;

    /// <summary>
    /// Every value is fixed here and nothing changes later; Depth comes from the row itself, not
    /// from the parent.
    /// </summary>
    internal StructureRowView(int index, StructureDiffRow row, StructureRowView? parent, StructureRowDetail detail,
        string location, string name, string typeText, string sourceText, string compareToText, string differenceText)
    {
        this.orderIndex = index;
        this.row = row;
        this.parent = parent;
        Detail = detail;
        Depth = row.Depth;
        Location = location;
        Name = name;
        TypeText = typeText;
        SourceText = sourceText;
        CompareToText = compareToText;
        DifferenceText = differenceText;
        // Segments and the unrecognised lines section are group headings.
        IsSegment = row.Level == RowLevel.Segment || row.Level == RowLevel.UnrecognisedLines;
        hasOwnDifference = row.HasOwnDifference;
        // Both flags must hold, so a row whose own cells differ but that does not count as a
        // difference still gets the Differs marker while IsDifference stays false.
        isDifference = row.HasOwnDifference && row.CountsAsDifference;
        MarkerKind = ClassifyRow(row);
    }

    /// <summary>What kind of difference this row is: changed, added, removed, a note, or none at all.</summary>
    internal static StructureMarkerKind ClassifyRow(StructureDiffRow d)
    {
        // OnlyInSource is tested first, so a row flagged both ways is classed as only in source.
        // Notes matter only when the row has no own difference; a row that differs and has notes
        // is classed as Differs.
        DifferenceKinds k = d.Differences;
        if (k.HasFlag(DifferenceKinds.OnlyInSource)) return StructureMarkerKind.OnlyInSource;
        if (k.HasFlag(DifferenceKinds.OnlyInCompareTo)) return StructureMarkerKind.OnlyInCompareTo;
        if (!d.HasOwnDifference)
        {
            // Comparing with true treats a missing side as having no notes.
            return (d.Source?.Notes.Any == true || d.CompareTo?.Notes.Any == true)
                ? StructureMarkerKind.Note
                : StructureMarkerKind.None;
        }
        return StructureMarkerKind.Differs;
    }

    /// <summary>
    /// None, and any value not listed, gives an empty string, so the row shows no marker.
    /// </summary>
    internal static string MarkerText(StructureMarkerKind k) => k switch
    {
        StructureMarkerKind.Differs => "≠",
        StructureMarkerKind.OnlyInSource => "−",
        StructureMarkerKind.OnlyInCompareTo => "+",
        StructureMarkerKind.Note => "●",
        _ => ""
    };

    internal int Index => orderIndex;
    internal StructureDiffRow Row => row;
    internal StructureRowView? Parent => parent;
    internal bool HasOwnDifference => hasOwnDifference;
    internal bool IsDifference => isDifference;

    public StructureRowDetail Detail { get; }
    public int Depth { get; }
    /// <summary>
    /// For example, depth 2 gives 2 × 16 = 32 pixels.
    /// </summary>
    public double IndentWidth => Depth * IndentUnit;
    public bool IsSegment { get; }

    /// <summary>How this row differs, if it does.</summary>
    public StructureMarkerKind MarkerKind { get; }
    public string Marker => MarkerText(MarkerKind);

    /// <summary>What the marker means, for a tooltip.</summary>
    public string MarkerToolTip => MarkerKind switch
    {
        StructureMarkerKind.Differs => Strings.Compare_MarkerDiffers,
        StructureMarkerKind.OnlyInSource => Strings.Compare_MarkerOnlyInSource,
        StructureMarkerKind.OnlyInCompareTo => Strings.Compare_MarkerOnlyInCompareTo,
        StructureMarkerKind.Note => Strings.Compare_MarkerNote,
        _ => ""
    };

    public string Location { get; }
    public string Name { get; }
    public string TypeText { get; }
    public string SourceText { get; }
    public string CompareToText { get; }
    public string DifferenceText { get; }
}

/// <summary>What the detail panel shows when a row is selected.</summary>
public sealed class StructureRowDetail
{
    public string Title { get; init; } = "";
    public string Difference { get; init; } = "";
    public bool Differs { get; init; }
    /// <summary>
    /// Both sides default to empty instances, so bindings on the detail never meet a null side.
    /// </summary>
    public StructureSideDetail Source { get; init; } = new();
    public StructureSideDetail CompareTo { get; init; } = new();
    public bool ShowValues { get; init; }
    public bool ShowRepeats { get; init; }
    public bool ShowNotes { get; init; }
    public bool ShowExample { get; init; }
}

/// <summary>One side (tab) of the selected row.</summary>
public sealed class StructureSideDetail
{
    public string Caption { get; init; } = "";
    public string Definition { get; init; } = "";
    public string Found { get; init; } = "";
    public string Values { get; init; } = "";
    public string Repeats { get; init; } = "";
    public IReadOnlyList<StructureMessagePart> Messages { get; init; } = Array.Empty<StructureMessagePart>();

    /// <summary>The example text for this side.</summary>
    public string Example { get; init; } = "";
    public string Notes { get; init; } = "";
}

/// <summary>
/// One message of a side, shown as text or as a link that switches the side to it.
/// </summary>
/// <remarks>
/// Raises <see cref="INotifyPropertyChanged"/> when <see cref="IsShown"/> changes, and for
/// <see cref="IsLink"/> and <see cref="ToolTip"/> when the message is marked stale.
/// </remarks>
public sealed class StructureMessagePart : INotifyPropertyChanged
{
    /// <summary>The tooltip of a link whose tab's messages have changed since this comparison.</summary>
    internal const string ChangedNotice = "This tab's messages have changed since this comparison";

    /// <summary>
    /// Kept apart from IsLink so that marking stale can hide the link while the given value stays
    /// stored for ToolTip.
    /// </summary>
    private readonly bool isLink;
    private bool isStale;
    private bool isShown;
    private readonly string toolTip = "";

    /// <summary>Marks this message as changed since the comparison: it stops being a link and its tooltip
    /// says why. Does nothing when already marked.</summary>
    internal void MarkStale()
    {
        // Repeated calls return here, so notifications are raised only once.
        if (isStale) return;
        isStale = true;
        // Both of these depend on the stale flag.
        OnPropertyChanged(nameof(IsLink));
        OnPropertyChanged(nameof(ToolTip));
    }

    public string Text { get; init; } = "";

    /// <summary>Whether this message is a link that switches the side to it; false once marked stale.</summary>
    public bool IsLink { get => isLink && !isStale; init => isLink = value; }

    public bool IsState { get; init; }

    /// <summary>Whether this is the message the side currently shows.</summary>
    public bool IsShown { get => isShown; internal set { if (isShown == value) return; isShown = value; OnPropertyChanged(); } }

    /// <summary>The change notice for a stale link; otherwise the given tooltip, or null when there is none.</summary>
    public string? ToolTip { get => isLink && isStale ? ChangedNotice : toolTip.Length > 0 ? toolTip : null; init => toolTip = value ?? ""; }

    /// <summary>The message this part refers to, if any.</summary>
    internal MessageRef? Message { get; init; }

    /// <summary>Which side of the comparison this message is of.</summary>
    internal bool CompareToSide { get; init; }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property, so the IsShown setter raises "IsShown".
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One run of example text of a single kind.</summary>
public sealed class StructureExampleRun
{
    public string Text { get; init; } = "";
    public StructureExampleRunKind Kind { get; init; }

    /// <summary>Whether this run lies within a highlighted span of its line.</summary>
    public bool IsHighlight { get; init; }
}

/// <summary>One line of example text, split into runs for display.</summary>
public sealed class StructureExampleLine
{
    private readonly MessageRows.MessageLine line;
    private readonly char fieldSeparator;
    /// <summary>
    /// Filled on first read and then reused; the line and separator never change after
    /// construction.
    /// </summary>
    private IReadOnlyList<StructureExampleRun>? head;
    private IReadOnlyList<StructureExampleRun>? rest;

    internal StructureExampleLine(MessageRows.MessageLine line, char fieldSeparator)
    {
        this.line = line;
        this.fieldSeparator = fieldSeparator;
    }

    internal bool HasHighlight => line.Spans.Count > 0;

    /// <summary>The length of the head: the segment name and the character after it for a segment line,
    /// zero otherwise.</summary>
    private int HeadLength => line.IsSegment ? Math.Min(4, line.Text.Length) : 0;

    public IReadOnlyList<StructureExampleRun> Head => head ??= Runs(0, HeadLength);
    public IReadOnlyList<StructureExampleRun> Rest => rest ??= Runs(HeadLength, line.Text.Length - HeadLength);

    /// <summary>Splits a stretch of the line into runs of characters sharing a kind and a highlight.</summary>
    private IReadOnlyList<StructureExampleRun> Runs(int start, int length)
    {
        string text = line.Text;
        bool header = line.IsSegment && HeaderSegmentNames.Contains(text[..3]);
        // Neighbouring characters share a run when their kind and highlight agree.
        bool Same(int a, int b) => KindAt(a, header) == KindAt(b, header) && IsHighlighted(a) == IsHighlighted(b);

        var runs = new List<StructureExampleRun>();
        int end = start + length;
        int runStart = start;
        // The loop runs up to end inclusive so the last run is always closed. For "PID|1|X", Head
        // (0,4) gives "PID" as SegmentName and "|" as FieldSeparator, and Rest (4,3) gives "1",
        // "|", "X". A zero length skips the loop and returns an empty list.
        for (int i = start + 1; i <= end; i++)
        {
            if (i < end && Same(i - 1, i)) continue;
            runs.Add(new StructureExampleRun
            {
                Text = text.Substring(runStart, i - runStart),
                Kind = KindAt(runStart, header),
                IsHighlight = IsHighlighted(runStart),
            });
            // The next run begins at the first character that differs from the one before it.
            runStart = i;
        }
        return runs;
    }

    /// <summary>
    /// Lines whose first three characters match one of these names get HeaderSegmentName runs; the
    /// match is ordinal, so case counts.
    /// </summary>
    private static readonly HashSet<string> HeaderSegmentNames = new(StringComparer.Ordinal)
    {
        "MSH", "FHS", "BHS", "BTS",
    };

    private StructureExampleRunKind KindAt(int index, bool header)
    {
        // A non-segment line is all Text, even where it contains the separator character. On a
        // segment line, positions from 3 onward are FieldSeparator when they equal the separator
        // and Text otherwise.
        if (!line.IsSegment || index >= 3) return !line.IsSegment || line.Text[index] != fieldSeparator
            ? StructureExampleRunKind.Text : StructureExampleRunKind.FieldSeparator;
        // Only the first three characters of a segment line reach here.
        return header ? StructureExampleRunKind.HeaderSegmentName : StructureExampleRunKind.SegmentName;
    }

    private bool IsHighlighted(int index)
    {
        // Spans are half-open: a span at Start 4 with Length 2 covers indexes 4 and 5. Overlapping
        // spans are fine, since any match returns true.
        foreach (var span in line.Spans)
            if (index >= span.Start && index < span.Start + span.Length) return true;
        return false;
    }
}

/// <summary>The example of one message of one side, as the structure view shows it.</summary>
public sealed class StructureExampleView : INotifyPropertyChanged
{
    private readonly MessageRef message;
    private readonly bool compareToSide;
    private string? raw;
    private int version;
    private IReadOnlyList<StructureExampleLine> lines = Array.Empty<StructureExampleLine>();
    private string note = "";
    private int scrollToLine = -1;

    internal StructureExampleView(MessageRef message, bool compareToSide)
    {
        this.message = message;
        this.compareToSide = compareToSide;
    }

    /// <summary>The message this example is of.</summary>
    internal MessageRef? Message => message;
    /// <summary>Which side of the comparison the message is of.</summary>
    internal bool CompareToSide => compareToSide;

    /// <summary>
    /// Raw and Version are plain storage set by the caller; changing them raises no notification.
    /// </summary>
    internal string? Raw { get => raw; set => raw = value; }
    internal int Version { get => version; set => version = value; }

    /// <summary>
    /// Worked out on every read, and no notification is raised for it.
    /// </summary>
    public string Title => Strings.Compare_LoadedExampleTitle + StructureCompareWording.MessageNumber(message);
    public IReadOnlyList<StructureExampleLine> Lines
    {
        get => lines;
        // Null becomes an empty list. The setter always raises, even when the same list is
        // assigned again.
        internal set { lines = value ?? Array.Empty<StructureExampleLine>(); OnPropertyChanged(); }
    }
    /// <summary>A note shown with the example; empty for none. Changing it also raises
    /// <c>PropertyChanged</c> for <c>HasNote</c>.</summary>
    public string Note
    {
        get => note;
        // Null is stored as empty, and an unchanged value returns early. HasNote is raised as well
        // because it is derived from note.
        internal set { value ??= ""; if (note == value) return; note = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasNote)); }
    }
    public bool HasNote => note.Length > 0;
    /// <summary>The line to bring into view, or -1 for none. Requesting the line already requested first resets
    /// it to -1, so that the request is raised again.</summary>
    public int ScrollToLine
    {
        get => scrollToLine;
        internal set
        {
            // Re-requesting the same line, for example 7 when 7 is already set, first raises with
            // -1 and then with 7, so listeners see a change. Setting -1 when it is already -1
            // still raises once, because the setter never returns early.
            if (value >= 0 && value == scrollToLine) { scrollToLine = -1; OnPropertyChanged(); }
            scrollToLine = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
