using System.Collections.Generic;

namespace WelviRo;

/// <summary>
/// Asks for one side's structure to be read for Structure mode.
/// </summary>
public sealed class StructureSideRequest
{
    /// <summary>The session being read.</summary>
    public required DocumentViewModel Document { get; init; }

    /// <summary>Which side's messages to read.</summary>
    public StructureSideChoice Choice { get; init; }

    /// <summary>
    /// The selected refs to read - empty when none were chosen.
    /// </summary>
    public IReadOnlyList<MessageRef> Selected { get; init; } = [];
}

/// <summary>One side read for Structure mode.</summary>
public sealed class StructureSideResult
{
    /// <summary>The shapes found on that side.</summary>
    public required StructureProfile Profile { get; init; }

    /// <summary>The example value each field carries, for the details pane.</summary>
    public required ExampleValues Examples { get; init; }

    /// <summary>Messages requested.</summary>
    public int Requested { get; init; }

    /// <summary>Messages actually read and grouped.</summary>
    public int Read { get; init; }

    /// <summary>
    /// Whether the whole list was read, as opposed to a selection
    /// within it.
    /// </summary>
    public bool WholeList { get; init; }
}

/// <summary>
/// Both sides read for Structure mode.
/// </summary>
/// <param name="Source">The read of the source side.</param>
/// <param name="CompareTo">The read of the side compared to it.</param>
public sealed record StructureReadResult(
    StructureSideResult Source, StructureSideResult CompareTo);

/// <summary>
/// Where a structure read has got to, reported while it runs - one side of it.
/// </summary>
/// <param name="CompareToSide">Whether the report is the compared side's.</param>
/// <param name="Stage">The phase the read is in.</param>
/// <param name="Done">The units done so far.</param>
/// <param name="Total">The units the read will reach - the same units.</param>
/// <param name="IndexPercent">The whole index's percentage.</param>
public readonly record struct StructureReadProgress(
    bool CompareToSide, StructureReadStage Stage, long Done, long Total, double IndexPercent);

/// <summary>
/// One side's Structure read refused, carrying which side and why.
/// </summary>
public sealed class StructureSideRefusedException(
    bool compareToSide, StructureSideProblem problem) : Exception
{
    /// <summary>Whether it was the compared side whose read failed.</summary>
    public bool CompareToSide { get; } = compareToSide;

    /// <summary>The side's recorded reason.</summary>
    public StructureSideProblem Problem { get; } = problem;
}
