/*
 * Holds one node of a parsed message tree for display, with its text, its value and its field,
 * component, subcomponent and repetition position, and nests into a tree through the Children
 * collection. Only Value raises PropertyChanged, so value edits reach bound views while the other
 * properties are read when a view binds. Embedded-content state lives in the single
 * EmbeddedContentType property, from which the PDF flag, the any-content flag and the short label
 * are derived. The data type code and the encoding-character breakdown are stored as assigned, and
 * a readable data type name is built from the code on demand.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WelviRo;

/// <summary>
/// Represents a node in the parsed message tree view
/// </summary>
public sealed class ParsedNode : INotifyPropertyChanged
{
    /// <summary>
    /// Backing fields start empty rather than null, so a fresh node shows blank text.
    /// </summary>
    private string _display = string.Empty;
    private string _value = string.Empty;
    private string _segment = string.Empty;
    /// <summary>
    /// Created once and never replaced, so bound views keep following the same collection; callers
    /// add and remove nodes on it instead of assigning a new one.
    /// </summary>
    private readonly ObservableCollection<ParsedNode> _children = [];

    /// <summary>
    /// Raised only from the Value setter.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Display text for this node (formatted)
    /// </summary>
    public string Display
    {
        get => _display;
        // No change notification here, so a view bound to Display keeps the text it read when it
        // bound.
        set => _display = value;
    }

    /// <summary>
    /// Type of node: "Segment", "Field", "Component", "Repetition"
    /// </summary>
    public string Segment
    {
        get => _segment;
        set => _segment = value;
    }

    /// <summary>
    /// Field index within the segment (1-based)
    /// </summary>
    public int FieldIndex { get; set; }

    /// <summary>
    /// Component index within the field (1-based)
    /// </summary>
    public int ComponentIndex { get; set; }

    /// <summary>
    /// Subcomponent index within the component (1-based)
    /// </summary>
    public int SubComponentIndex { get; set; }

    /// <summary>
    /// Repetition index for repeated fields (1-based)
    /// </summary>
    public int RepetitionIndex { get; set; }

    /// <summary>
    /// The value at this node
    /// </summary>
    public string Value
    {
        get => _value;
        set
        {
            // Assigning the same text again is skipped, so no needless refresh event fires.
            if (_value != value)
            {
                _value = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }
    }

    /// <summary>
    /// Child nodes
    /// </summary>
    public ObservableCollection<ParsedNode> Children => _children;

    /// <summary>
    /// Whether this node has children
    /// </summary>
    public bool HasChildren => _children.Count > 0;

    /// <summary>
    /// Type of embedded content detected in this node.
    /// </summary>
    public EmbeddedContentType EmbeddedContentType { get; set; }

    /// <summary>
    /// Optional subtype for embedded content (e.g., "TX", "HTML", "TXT" for OTX).
    /// </summary>
    public string? EmbeddedContentSubtype { get; set; }

    /// <summary>
    /// Whether this node contains an embedded PDF document
    /// </summary>
    public bool HasEmbeddedPdf
    {
        get => EmbeddedContentType == EmbeddedContentType.Pdf;
        set
        {
            // Setting true marks PDF only when no content type is set yet, and setting false
            // clears only a PDF mark; with Rtf set, assigning true leaves Rtf in place and the
            // getter still returns false.
            if (value && EmbeddedContentType == EmbeddedContentType.None)
                EmbeddedContentType = EmbeddedContentType.Pdf;
            else if (!value && EmbeddedContentType == EmbeddedContentType.Pdf)
                EmbeddedContentType = EmbeddedContentType.None;
        }
    }

    /// <summary>
    /// Whether this node contains embedded content of any type
    /// </summary>
    public bool HasEmbeddedContent => EmbeddedContentType != EmbeddedContentType.None;

    /// <summary>
    /// Display label for embedded content
    /// </summary>
    public string EmbeddedContentLabel
    {
        get
        {
            // Types other than Pdf and Rtf, None included, give an empty label.
            return EmbeddedContentType switch
            {
                EmbeddedContentType.Pdf => "[PDF]",
                EmbeddedContentType.Rtf => "[RTF]",
                _ => ""
            };
        }
    }

    /// <summary>
    /// The extracted Base64-encoded PDF data (if embedded PDF detected)
    /// </summary>
    public string? Base64PdfData { get; set; }

    /// <summary>
    /// The HL7 data type code (ST, CE, ID, XPN, etc.)
    /// </summary>
    public string? DataType { get; set; }

    /// <summary>
    /// Whether this node is encoding characters from MSH-2
    /// </summary>
    public bool IsEncodingCharacters { get; set; }

    /// <summary>
    /// Whether this node is encoding info from MSH-18 (character set and such)
    /// </summary>
    public bool IsEncodingInfo { get; set; }

    /// <summary>
    /// Encoding characters breakdown for MSH-2 nodes (populated by the parser)
    /// </summary>
    public IReadOnlyList<EncodingCharacterInfo>? EncodingCharacters { get; set; }

    /// <summary>
    /// Display name for the data type (e.g. "ST - String Data")
    /// </summary>
    public string? DataTypeDescription => !string.IsNullOrEmpty(DataType) ? $"{DataType} - {Hl7FieldNames.GetDataTypeDescription(DataType)}" : null;
}
