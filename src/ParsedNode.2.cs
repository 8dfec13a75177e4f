using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WelviRo;

/// <summary>
/// Represents a segment/field/component/subcomponent node in the parsed message tree.
/// Used by the Message Details tree and the JSON tab.
///
/// Implements <see cref="INotifyPropertyChanged"/> so the tree can update
/// node values in place without re-allocating nodes on every clipboard
/// poll.
/// </summary>
public sealed class ParsedNode : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// This starts null despite the non-nullable type, so Value reads null until it is first
    /// assigned. The string properties, by contrast, default to empty.
    /// </summary>
    private string _value = null!;

    /// <summary>Node label — segment name, field name, or "field[n]" for repeats.</summary>
    public string Display { get; set; } = "";

    /// <summary>Segment identifier, e.g. "MSH", "PID", "PV1".</summary>
    public string Segment { get; set; } = "";

    /// <summary>1-based field index within the segment (0 for segment name row itself).</summary>
    public int FieldIndex { get; set; }

    /// <summary>1-based component index within the field (0 for field-level rows).</summary>
    public int ComponentIndex { get; set; }

    /// <summary>1-based sub-component index within the component (0 when not relevant).</summary>
    public int SubComponentIndex { get; set; }

    /// <summary>1-based repetition index for repeating fields (0 for non-repeating fields).</summary>
    public int RepetitionIndex { get; set; }

    /// <summary>The literal node value (the value of the field / component at this level).</summary>
    public string Value
    {
        get => _value;
        set
        {
            // String inequality compares content, so assigning an equal string from a fresh parse
            // raises no notification and leaves bound controls untouched.
            if (_value != value)
            {
                // The new string is stored before the event is raised so that handlers reading
                // Value see it.
                _value = value;
                // Only Value notifies. Changes to the other properties after binding do not
                // refresh the tree.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }
    }

    /// <summary>True if this node has child nodes.</summary>
    public bool HasChildren => Children.Count > 0;

    /// <summary>True if this node represents an embedded PDF in OBX-5.</summary>
    public bool HasEmbeddedPdf { get; set; }

    /// <summary>Raw Base64 data that can be saved as a PDF.</summary>
    public string? Base64PdfData { get; set; }

    /// <summary>The HL7 data type for this field (e.g. "XPN", "TS"). Only set on field-level nodes.</summary>
    public string? DataType { get; set; }

    /// <summary>
    /// Returns "TYPE - English description" for display (e.g. "XPN - Extended Person Name").
    /// Returns null if the node has no data type.
    /// </summary>
    public string? DataTypeDescription =>
        string.IsNullOrEmpty(DataType)
            ? null
            : $"{DataType} - {Hl7FieldNames.GetDataTypeDescription(DataType)}";

    /// <summary>Child nodes (components / subcomponents).</summary>
    public ObservableCollection<ParsedNode> Children { get; } = [];
}
