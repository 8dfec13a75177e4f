namespace WelviRo;

/// <summary>
/// A flattened row used by the Results grid. Matches the columns of the
/// original HL7v2 javadoc: Segment, Field, Field Name, Data Type, Value.
/// Each row represents one visible thing in Results — a segment header,
/// a field-with-value, a field header (multi-component), or a component
/// underneath its parent field.
///
/// The <see cref="FieldRepetitionIndex"/> field (1-based) identifies which
/// repeat of the field this row belongs to when the field contains
/// repeating components — e.g. PV2-47 repetition 1 (PV2.47.1), repetition 2
/// (PV2.47.2), etc. Rows for non-repeating fields use
/// <see cref="FieldRepetitionIndex"/> = 0.
/// </summary>
public sealed record Hl7TableRow(
    string Segment,
    string Field,
    string FieldName,
    string DataType,
    string Value,
    int FieldRepetitionIndex = 0,
    bool HasEmbeddedPdf = false,
    string? Base64PdfData = null)
{
    /// <summary>
    /// Only a Field with no hyphen counts as a segment header. All three flags rest on the
    /// punctuation in Field.
    /// </summary>
    public bool IsSegmentHeader => !Field.Contains('-');
    /// <summary>
    /// A hyphenated Field without a dot and with an empty Value is a field header. A field row that
    /// carries a value matches none of the flags.
    /// </summary>
    public bool IsFieldHeader => Field.Contains('-') && !Field.Contains('.') && string.IsNullOrEmpty(Value);
    public bool IsComponent => Field.Contains('.');
}
