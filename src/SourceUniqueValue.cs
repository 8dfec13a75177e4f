/*
 * Holds one distinct value seen at a field path for a plan's trigger event, with how many times it
 * occurred and the component separator recorded with it.
 */
namespace WelviRo;

/// <summary>
/// Tracks unique values seen in a field across all imported messages for this plan.
/// </summary>
public sealed class SourceUniqueValue
{
    public string PlanId { get; set; } = "";
    /// <summary>
    /// EventTypeId has no default and is null until set, whereas PlanId, FieldPath and Value start
    /// as empty strings.
    /// </summary>
    public string EventTypeId { get; set; }
    public string FieldPath { get; set; } = "";     // e.g. "PID-3.1"
    public string Value { get; set; } = "";
    public int OccurrenceCount { get; set; }

    /// <summary>The actual component separator character used in the source file (e.g. '^').</summary>
    public char? ComponentSeparator { get; set; }

    public string Id { get; set; } = Guid.NewGuid().ToString();
    public InterfaceDirection Direction { get; set; }
    public string? SourceFileId { get; set; }
    public string SourceFileName { get; set; } = "";
    public string SegmentId { get; set; } = "";
    public int? FieldNumber { get; set; }
    public int? ComponentNumber { get; set; }
    public int? SubComponentNumber { get; set; }

    // The name the planner database stores the count under.
    public int Occurrences { get => OccurrenceCount; set => OccurrenceCount = value; }
}
