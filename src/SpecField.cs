/*
 * Describes one field that the other system's specification expects for a trigger event, giving
 * its position as segment, field, component and sub-component indexes, a text path, its type,
 * length, optionality, repetition and allowed values. Clone produces a copy that can be edited
 * independently and then discarded or kept, with UserEdited and SortOrder carried along.
 */
namespace WelviRo;

/// <summary>
/// A single expected field in the other system's interface specification.
/// Grouped by trigger event.
/// </summary>
public sealed class SpecField
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string PlanId { get; set; } = "";

    /// <summary>The trigger event this field belongs to (e.g. "ADT^A04").</summary>
    public string EventTypeId { get; set; }

    public string Segment { get; set; } = "";          // e.g. "PID"
    public int FieldIndex { get; set; }                 // e.g. 3 → PID-3
    public int ComponentIndex { get; set; }             // 0 = no component, e.g. 1
    public int SubComponentIndex { get; set; }          // 0 = no sub-component
    /// <summary>
    /// The path is stored alongside the indexes and is not rebuilt from them here, so a change to
    /// one must be mirrored in the other by the caller.
    /// </summary>
    public string FieldPath { get; set; } = "";        // e.g. "PID-3.1"
    public string FieldName { get; set; }
    public string DataType { get; set; }
    public int? MaxLength { get; set; }
    /// <summary>
    /// New fields start as Optional unless another value is assigned.
    /// </summary>
    public FieldOptionality Optionality { get; set; } = FieldOptionality.Optional;
    public bool IsRepeating { get; set; }
    /// <summary>
    /// Null means no list was given, which differs from an empty list, and Clone keeps that
    /// difference.
    /// </summary>
    public List<string>? AcceptableValues { get; set; }
    public string? ValueTable { get; set; }
    public string? Notes { get; set; }

    /// <summary>Which HL7 message types this field appears in for this trigger event.</summary>
    public List<string>? MessageTypes { get; set; }

    public bool UserEdited { get; set; }
    public int SortOrder { get; set; }

    /// <summary>The spec document the field was extracted from.</summary>
    public string? SpecDocumentId { get; set; }

    /// <summary>The event type named beside the field in the spec (e.g. "ADT^A04"), if any.</summary>
    public string? EventType { get; set; }

    /// <summary>The repetition the field names (e.g. 2 for PID-3(2)); 0 when none is named.</summary>
    public int RepetitionIndex { get; set; }

    /// <summary>
    /// Copies every property, including Id, so the clone keeps the same identity; the two nullable
    /// lists get new List instances, so adding or removing items on the copy leaves the original
    /// untouched, while strings are shared because they are immutable.
    /// </summary>
    public SpecField Clone()
    {
        return new SpecField
        {
            Id = Id,
            PlanId = PlanId,
            EventTypeId = EventTypeId,
            Segment = Segment,
            FieldIndex = FieldIndex,
            ComponentIndex = ComponentIndex,
            SubComponentIndex = SubComponentIndex,
            FieldPath = FieldPath,
            FieldName = FieldName,
            DataType = DataType,
            MaxLength = MaxLength,
            Optionality = Optionality,
            IsRepeating = IsRepeating,
            AcceptableValues = AcceptableValues != null ? new List<string>(AcceptableValues) : null,
            ValueTable = ValueTable,
            Notes = Notes,
            MessageTypes = MessageTypes != null ? new List<string>(MessageTypes) : null,
            UserEdited = UserEdited,
            SortOrder = SortOrder
        };
    }
}
