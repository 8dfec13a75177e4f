/*
 * Holds one plan's identity, status, UTC timestamps and its selected trigger events, plus a
 * separately stored summary string.
 */
namespace WelviRo;

/// <summary>
/// Represents an HL7 interface plan — a named integration project between two systems.
/// </summary>
public sealed class InterfacePlan
{
    /// <summary>
    /// Each new instance gets a fresh GUID string unless a caller or the deserializer assigns one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public string Description { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Both timestamps start at construction time, and nothing here changes UpdatedAt when the plan
    /// is edited.
    /// </summary>
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public PlanStatus Status { get; set; }

    /// <summary>Trigger events selected for this plan.</summary>
    public List<PlanEventType> EventTypes { get; set; } = new();

    /// <summary>
    /// Comma-separated list of trigger events, e.g. "ADT^A04, ADT^A08, ORM^O01".
    /// </summary>
    public string EventTypeSummary { get; set; }
}
