/*
 * Pairs two SideCell figures, one per compared side, inside each StructureDiffRow, and each side
 * carries its own StandardNotes and clickable message samples. Rows are init-only and fixed once
 * built. Only DescendantDifferences and HasChildren can be set afterwards, and only from inside
 * the assembly. Every list property defaults to an empty array, so readers can iterate without
 * null checks. DifferenceCounts, MessageGroup and EnvelopeItem carry the banner totals, the sample
 * groups and the envelope lines.
 */
using System;
using System.Collections.Generic;

namespace WelviRo;

// --- STRUCTURE diff: the model the dialog toggles --------------------------------------------

/// <summary>
/// One row of the Structure differences report. Every count and message sample uses WHOLE-MESSAGE
/// denominators: under hierarchical indentation it is the CHILD rows that carry the totals ("Field
/// Count shows how many messages contained this field"), and in All Occurrences Mode the SEGMENT
/// rows carry them. The report never sums child rows into a parent, so changing that would not
/// add anything this report can honestly say.
/// </summary>
public sealed class StructureDiffRow
{
    public RowLevel Level { get; init; }

    /// <summary>The indentation depth, kept as its own value rather than inferred from Level</summary>
    public int Depth { get; init; }

    /// <summary>Original HL7 address, or the "-" of an admin/unrecognised location</summary>
    public PositionPath SourcePath { get; init; }
    /// <summary>
    /// The compare-to address is held apart from SourcePath, so the two sides of one row can sit at
    /// different positions.
    /// </summary>
    public PositionPath CompareToPath { get; init; }

    public SegmentKey SourceSegment { get; init; }
    public SegmentKey CompareToSegment { get; init; }

    public int Field { get; init; }
    public DataTypeCode Variant { get; init; }
    public int Component { get; init; }
    public int SubComponent { get; init; }

    /// <summary>
    /// These have no initializer, unlike the list properties, so a row built without one of its
    /// sides leaves that side null.
    /// </summary>
    public SideCell Source { get; init; }
    public SideCell CompareTo { get; init; }

    /// <summary>
    /// HasOwnDifference tests only these flags against None and ignores CountsAsDifference.
    /// </summary>
    public DifferenceKinds Differences { get; init; }
    /// <summary>
    /// This starts true when left unset. It is independent of Differences, so a row can hold
    /// difference flags while this is set false.
    /// </summary>
    public bool CountsAsDifference { get; init; } = true;

    /// <summary>
    /// Like NotCounted, this is an empty array unless the builder supplies entries, never null by
    /// default.
    /// </summary>
    public IReadOnlyList<OrderConflict> OrderConflicts { get; init; } = Array.Empty<OrderConflict>();
    public IReadOnlyList<NotCountedDifference> NotCounted { get; init; } = Array.Empty<NotCountedDifference>();

    /// <summary>The count of changed descendant rows</summary>
    public int DescendantDifferences { get; internal set; }
    /// <summary>Whether this row has children at all (any level)</summary>
    public bool HasChildren { get; internal set; }

    /// <summary>Whether this row itself carries a difference</summary>
    public bool HasOwnDifference => Differences != DifferenceKinds.None;
}

/// <summary>One side's figures for one row.</summary>
public sealed class SideCell
{
    /// <summary>Occurrences of the position across the side's repeat structure.</summary>
    public int Instances { get; init; }
    public int Populated { get; init; }
    /// <summary>
    /// NoData is derived from these by subtraction and clamped at zero. For example, 10 instances
    /// with 7 populated and 2 NULL give 1 empty instance. A side reporting 10 instances with 8
    /// populated and 4 NULL yields 0 rather than -2.
    /// </summary>
    public int Null { get; init; }
    /// <summary>Instances holding neither data nor NULL - structurally present but empty</summary>
    public int NoData => Math.Max(0, Instances - Populated - Null);

    public int MessagesWith { get; init; }

    /// <summary>Segment rows only: instances of the segment (repeats counted)</summary>
    public int SegmentInstances { get; init; }
    /// <summary>Segment rows only: per-message occurrence counts</summary>
    public IReadOnlyList<CountOf<int>> CountPerMessage { get; init; } = Array.Empty<CountOf<int>>();
    /// <summary>
    /// The minimum and maximum are kept as a pair, so a spread between them shows that segment
    /// instances ended at different fields.
    /// </summary>
    public int MinLastField { get; init; }
    public int MaxLastField { get; init; }

    /// <summary>Field rows only: repetition counts across instances</summary>
    public IReadOnlyList<CountOf<int>> Repetitions { get; init; } = Array.Empty<CountOf<int>>();
    public IReadOnlyList<CountOf<DataTypeCode>> Types { get; init; } = Array.Empty<CountOf<DataTypeCode>>();
    public IReadOnlyList<CountOf<ValueFormatClass>> Formats { get; init; } = Array.Empty<CountOf<ValueFormatClass>>();
    public int MaxLastChild { get; init; }

    /// <summary>
    /// This is a value-type record, so an unset Notes is all zeros and its Any reads false.
    /// </summary>
    public StandardNotes Notes { get; init; }

    /// <summary>Message samples the viewer shows as links</summary>
    public IReadOnlyList<MessageRef> PopulatedSamples { get; init; } = Array.Empty<MessageRef>();
    public IReadOnlyList<MessageRef> NullSamples { get; init; } = Array.Empty<MessageRef>();
    public IReadOnlyList<MessageRef> NoDataSamples { get; init; } = Array.Empty<MessageRef>();
}

/// <summary>
/// The "Standard says" element - STRUCTURE only, there is no standard for values/lengths. Every
/// count is messages, except Repeats where One Allowed (whole instances beyond what was defined).
/// </summary>
public readonly record struct StandardNotes(int PastLastField, int PastLastComponent,
    int RepeatsWhereOneAllowed, int LongerThanDefined)
{
    /// <summary>
    /// Any is true as soon as one of the four counts is positive. A mix of counts in messages and
    /// in instances does not matter here, because each is only compared with zero.
    /// </summary>
    public bool Any => PastLastField > 0 || PastLastComponent > 0 || RepeatsWhereOneAllowed > 0 || LongerThanDefined > 0;
}

/// <summary>The file-wide difference counts the [Differences] banner shows: one count per LEVEL
/// ROW (segment instance pair / field pair / component pair / subcomponent pair), NOT per
/// occurrence.</summary>
public sealed class DifferenceCounts
{
    public int Segments { get; init; }
    public int Fields { get; init; }
    public int Components { get; init; }
    public int SubComponents { get; init; }
    public int SourceNotes { get; init; }
    public int CompareToNotes { get; init; }
    /// <summary>
    /// Total adds only the four level counts. SourceNotes and CompareToNotes stay outside it, so 2
    /// segments, 5 fields, 3 components and 0 subcomponents give 10 whatever the note counts are.
    /// </summary>
    public int Total => Segments + Fields + Components + SubComponents;
}

/// <summary>
/// A viewer's message-sample group: a state and its messages, with an optional note on the
/// messages not listed.
/// </summary>
public readonly record struct MessageGroup(
    string State,
    IReadOnlyList<MessageRef> Messages,
    string? More);

/// <summary>One line of a Structure differences envelope</summary>
public readonly record struct EnvelopeItem(string Location, string Name,
    string Source, string CompareTo, string Sentence);
