/*
 * Derives a column's header, segment name and field number from its path text on every read,
 * splitting at the first dash. Nothing is cached, so a with-copy that changes FieldPath updates
 * all three.
 */
namespace WelviRo
{
    /// <summary>
    /// Definition of a user-defined column extracted from the segment/field of the message.
    /// </summary>
    public record CustomFieldColumn(string FieldPath, string FieldName)
    {
        /// <summary>
        /// The path or segment/field identifier for this field, e.g. "OBR-16".
        /// </summary>
        public string FieldPath { get; init; } = FieldPath;

        /// <summary>
        /// The display name of the field.
        /// </summary>
        public string FieldName { get; init; } = FieldName;

        /// <summary>
        /// The column header, formed from FieldPath and, when present, FieldName.
        /// </summary>
        public string Header
        {
            get
            {
                return string.IsNullOrEmpty(FieldName) ? FieldPath : $"{FieldPath}, {FieldName}";
            }
        }

        /// <summary>
        /// The first segment, e.g. "OBR".
        /// </summary>
        public string Segment
        {
            get
            {
                var i = FieldPath.IndexOf('-');
                // A path with no dash, or with a dash at position 0, returns the whole path: "PID"
                // gives "PID" and "-5" gives "-5".
                return i > 0 ? FieldPath[..i] : FieldPath;
            }
        }

        /// <summary>
        /// The field number after the dash, e.g. 16 for "OBR-16"; 0 when it cannot be read.
        /// </summary>
        public int FieldIndex
        {
            get
            {
                var i = FieldPath.IndexOf('-');
                // Parses everything after the first dash as one integer, so "OBX-5.1", "PID-3-1"
                // and "OBR" all give 0.
                return (i > 0 && int.TryParse(FieldPath.AsSpan(i + 1), out var n)) ? n : 0;
            }
        }
    }
}
