/*
 * Links one example message to a plan, a trigger event and the document it came from, using string
 * identifiers rather than object references.
 */
namespace WelviRo;

/// <summary>
/// An example HL7 message associated with a plan.
/// Each one is tied to a specific trigger event type.
/// </summary>
public sealed class SpecExampleMessage
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string PlanId { get; set; } = "";

    /// <summary>Which PlanEventType this example belongs to (e.g. "ADT^A01").</summary>
    public string EventTypeId { get; set; }

    /// <summary>The raw HL7 message text (CR-delimited).</summary>
    public string RawMessage { get; set; } = "";

    /// <summary>Where this example came from — e.g. "ADT A04 Message Type/Trigger event example"</summary>
    public string Description { get; set; }

    /// <summary>Which SpecDocument this example was extracted from.</summary>
    public string SourceDocumentId { get; set; }

    // The names the planner database stores these under.
    public string SpecDocumentId { get => SourceDocumentId; set => SourceDocumentId = value; }
    public string EventType { get => EventTypeId; set => EventTypeId = value; }
    public string MessageText { get => RawMessage; set => RawMessage = value; }

    public MessageCategory Category { get; set; }
    public List<string> SegmentIdsPresent { get; set; } = new();
    public int SortOrder { get; set; }
}
