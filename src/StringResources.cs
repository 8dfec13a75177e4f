/*
 * Texts and tokens of the message view's tree and table commands: segment names, field path and
 * filter tokens, and the copy messages.
 */
namespace WelviRo;

/// <summary>
/// Every member is a const, so its value is copied into each compiled use site.
/// </summary>
public static class StringResources
{
    public const string Segment_MSH = "MSH";
    public const string Segment_PID = "PID";
    public const string Segment_OBR = "OBR";
    public const string Segment_OBX = "OBX";
    public const string Segment_NTE = "NTE";
    /// <summary>
    /// The dot joins a segment name and a field number into a path such as NTE.3.
    /// </summary>
    public const string FieldPath_Dot = ".";
    public const string FieldPath_Search_NTE_Value_AllReps = "NTE.3";
    /// <summary>
    /// Both labels begin with a space so they can follow a name directly.
    /// </summary>
    public const string Label_NTE_Note_Both_Schema_PruneLabel = " (both)";
    public const string Label_NTE_Note_Repeated_In_PruneLabel = " (repeated)";
    public const string HL7_MSH_Field_Name = "Field Separator";
    public const string HL7_MSH_Encoding_Name = "Encoding Characters";
    public const string SqlQuote = "'";
    public const string FilterText_AppendPattern = " AND ";
    public const string Sentinel_NullString = "NULL";
    /// <summary>
    /// The escape names one code point outside the basic plane, so the string holds two UTF-16
    /// chars.
    /// </summary>
    public const string Icon_SearchChar = "\U0001F50D";
    public const string Status_DV_ValueCopied = "Value copied to clipboard";
    public const string Message_DV_ErrorCopyingValue = "Error copying value: ";
    public const string Title_DV_ErrorCopyingToClipboard = "Error copying to clipboard";
}
