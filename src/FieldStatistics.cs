namespace WelviRo;

/// <summary>
/// Statistics for a single field or component (e.g., OBX-5.2) within a message type.
/// </summary>
public class FieldStatistics
{
    public string FieldPath { get; set; } = "";  // e.g., "OBX-5" or "OBX-5.2"
    public string FieldName { get; set; } = "";  // e.g., "Name of Coding System"
    public string DataType { get; set; } = "";   // e.g., "NM", "CE"
    public int MessagesWithField { get; set; }
    public int TotalMessages { get; set; }
    public double Percentage { get; set; }
    public string PercentageDisplay => $"{Percentage:F1}%";
    public bool IsOptional { get; set; }
    public int? MaxLength { get; set; }
    /// <summary>
    /// "N0" uses the current culture's group separator, so 1234 shows as "1,234" under en-US.
    /// </summary>
    public string MaxLengthDisplay => MaxLength?.ToString("N0") ?? "";

    // Sorting support
    public string SegmentName { get; set; } = "";
    /// <summary>
    /// Uses the same scale as SegmentStatistics.TypicalOrder, with 99900 when the segment is
    /// unknown.
    /// </summary>
    public int SegmentOrder { get; set; }
    public int FieldIndex { get; set; }
    /// <summary>
    /// 0 means the row is a whole field rather than a component.
    /// </summary>
    public int ComponentIndex { get; set; }

    // Indentation support for components
    public bool IsComponent => ComponentIndex > 0;
    /// <summary>
    /// The four-space prefix indents components only visually, relying on the sort to place them
    /// directly under their parent field.
    /// </summary>
    public string DisplayFieldPath => IsComponent ? "    " + FieldPath : FieldPath;
    public string DisplayFieldName => IsComponent ? "    " + FieldName : FieldName;
}
