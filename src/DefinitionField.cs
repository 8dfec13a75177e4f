/*
 * Describes one field found in a message definition, located by segment, field and component
 * position, with how many messages held it and a stored expectation. The position properties are
 * set independently of one another. Only IsComponent is computed, from ComponentIndex, and it is
 * left out of JSON.
 */
using System.Text.Json.Serialization;

namespace WelviRo;

public sealed class DefinitionField
{
    public string FieldPath { get; set; } = "";
    public string FieldName { get; set; } = "";
    public string DataType { get; set; } = "";
    public long MessagesWithField { get; set; }
    public double PercentPresent { get; set; }
    public bool IsOptional { get; set; }
    public int? MaxLength { get; set; }

    /// <summary>Segment name (e.g. "PID", "OBR", "OBX").</summary>
    public string SegmentName { get; set; } = "";

    /// <summary>Actual occurrence index within the parent segment (e.g. 3 for OBR-3).</summary>
    public int FieldIndex { get; set; }

    /// <summary>Component number within the field (1, 2, 3 ...), or 0 if this is a top-level field.</summary>
    public int ComponentIndex { get; set; }

    /// <summary>
    /// The expectation is written to and read from JSON as its enum member name, not its number, so
    /// renaming a member breaks previously saved data.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DefinitionExpectation Expectation { get; set; }

    /// <summary>True if this is a component of a composite field (e.g. PID-5.1).</summary>
    [JsonIgnore]
    public bool IsComponent => ComponentIndex > 0;
}
