/*
 * One display row of a parsed message, classified by the dashes and dots in its Field text.
 */
namespace WelviRo;

public sealed record Hl7TableRow(
    string Segment,
    string Field,
    string FieldName,
    string DataType,
    string Value,
    int FieldRepetitionIndex = 0,
    bool HasEmbeddedPdf = false,
    string? Base64PdfData = null,
    EmbeddedContentType EmbeddedContentType = EmbeddedContentType.None,
    string? EmbeddedContentSubtype = null,
    bool IsEncodingInfo = false,
    bool IsEncodingHeader = false,
    bool IsEncodingExpanded = false)
{
    /// <summary>
    /// No dash means a segment header, such as "MSH", unless the row is flagged as encoding info.
    /// </summary>
    public bool IsSegmentHeader => !IsEncodingInfo && !Field.Contains('-');
    /// <summary>
    /// Needs a dash, no dot and an empty Value, e.g. "PID-5"; "PID-5.1" counts as a component
    /// instead.
    /// </summary>
    public bool IsFieldHeader => Field.Contains('-') && !Field.Contains('.') && string.IsNullOrEmpty(Value);
    public bool IsComponent => Field.Contains('.');
    public bool HasEmbeddedContent => EmbeddedContentType != EmbeddedContentType.None;
    public string EmbeddedContentLabel => EmbeddedContentType switch
    {
        EmbeddedContentType.Pdf => "PDF",
        EmbeddedContentType.Rtf => "RTF",
        _ => string.Empty
    };
}
