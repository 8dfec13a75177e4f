/*
 * Stores caller-supplied counts and sort keys for one report row and turns them into display text.
 * Nothing here computes or checks the statistics. The display properties read the stored values
 * each time they are used. A positive ComponentIndex switches the path and name text to their
 * prefixed form.
 */
using System;

namespace WelviRo
{
    /// <summary>
    /// Simple data class for field statistics
    /// </summary>
    public class FieldStatistics
    {
        /// <summary>
        /// Each string property starts with the StringTable.al() value, which is the same text
        /// MaxLengthDisplay shows when no length is set.
        /// </summary>
        public string FieldPath { get; set; } = StringTable.al();  // e.g., "MSH.9"
        public string FieldName { get; set; } = StringTable.al();  // e.g., "Message Type"
        public string DataType { get; set; } = StringTable.al();   // e.g., "ST", "CE", "TS"
        public int MessagesWithField { get; set; }             // Count of messages that have this field
        public int TotalMessages { get; set; }                 // Total messages in the report
        /// <summary>
        /// Callers must set Percentage to match the two counts, for example 3 of 4 messages gives
        /// 75, which PercentageDisplay shows as 75.0 followed by the StringTable.fv() text.
        /// </summary>
        public double Percentage { get; set; }                 // Calculated percentage
        public bool IsOptional { get; set; }                   // Whether field is optional per HL7 spec
        public int? MaxLength { get; set; }                    // Maximum data length per HL7 spec
        public string SegmentName { get; set; } = StringTable.al();   // Segment name (e.g., "MSH", "PID", "OBX")
        public int SegmentOrder { get; set; }                  // Segment order for sorting (1 = first segment like MSH)
        public int FieldIndex { get; set; }                    // Field index for sorting (0 for components)
        /// <summary>
        /// Any value above zero makes the row a component, while zero or a negative value leaves it
        /// a field.
        /// </summary>
        public int ComponentIndex { get; set; }                // Component index for sorting (0 for fields)

        // Display properties
        public string PercentageDisplay => $"{Percentage:F1}{StringTable.fv()}";
        /// <summary>
        /// When MaxLength has a value, it is formatted with the StringTable.Fj() format string.
        /// </summary>
        public string MaxLengthDisplay => MaxLength.HasValue ? MaxLength.Value.ToString(StringTable.Fj()) : StringTable.al();

        // Computed properties to distinguish fields from components
        /// <summary>
        /// True if this field is a component (e.g., PID.5.2 is a component of PID.5)
        /// </summary>
        public bool IsComponent => ComponentIndex > 0;

        /// <summary>
        /// Display-friendly field path with visual indicator for components
        /// </summary>
        public string DisplayFieldPath => IsComponent ? StringTable.aQF() + FieldPath : FieldPath;

        /// <summary>
        /// Display-friendly field name with visual indicator for components
        /// </summary>
        public string DisplayFieldName => IsComponent ? StringTable.aQF() + FieldName : FieldName;
    }
}
