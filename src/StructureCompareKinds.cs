namespace WelviRo;

// The kinds the structure comparison sorts its rows, differences and markers into.

/// <summary>Every way two positions can differ; a row or-s together all that apply.</summary>
[Flags]
public enum DifferenceKinds
{
    None = 0,
    OnlyInSource = 1,
    OnlyInCompareTo = 2,
    Presence = 4,
    States = 8,
    Repetitions = 16,
    DataType = 32,
    Format = 64,
    Order = 128,
    Placement = 256,
    UnrecognisedLines = 512
}

/// <summary>The level of a compared row, from segment down to sub-component.</summary>
public enum RowLevel
{
    Type,
    Segment,
    UnrecognisedLines,
    Variant,
    Field,
    Component,
    SubComponent
}

/// <summary>Whether a position held data, an explicit null (""), or nothing.</summary>
public enum PositionState
{
    None,
    Populated,
    Null,
    NoData
}

/// <summary>Where a segment was seen relative to another one.</summary>
public enum OrderSeen
{
    None,
    Before,
    After
}

/// <summary>Which sides a message type was found on.</summary>
public enum TypeSides
{
    Both,
    SourceOnly,
    CompareToOnly
}

/// <summary>The marker a browser row shows.</summary>
public enum StructureMarkerKind
{
    None,
    OnlyInSource,
    OnlyInCompareTo,
    Differs,
    Note
}

/// <summary>
/// What part of a side's tab is read: the selected messages (the default, under either name) or
/// its whole list.
/// </summary>
public enum StructureSideChoice
{
    Selection = 0,
    Selected = Selection,
    WholeList = 1
}

/// <summary>Why a side can't be read.</summary>
public enum StructureSideProblem
{
    Closed,
    SameTab,
    Busy,
    NoData,
    NothingShown,
    NothingSelected,
    SearchIndexUnavailable
}

/// <summary>The stage a side's read is in, for the progress text.</summary>
public enum StructureReadStage
{
    WaitingForSearchIndex,
    PausingIndexBuilds,
    Listing,
    Reading
}

/// <summary>What changed in a compared tab since it was read.</summary>
public enum StructureTabChange
{
    None,
    List,
    Selection,
    Messages
}

/// <summary>What narrowed the list a tab shows.</summary>
public enum ShownListKind
{
    Everything,
    Filter,
    Search
}

/// <summary>The kind of a run of text in an example message.</summary>
public enum StructureExampleRunKind
{
    Text,
    SegmentName,
    HeaderSegmentName,
    FieldSeparator
}

/// <summary>The side choices an export names.</summary>
public static class ExportChoice
{
    public const StructureSideChoice Selected = StructureSideChoice.Selected;
}
