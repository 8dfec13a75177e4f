/*
 * Holds per-segment display values for one message type, with derived strings for the occurrence
 * range, the percentage and a notation symbol matching the grammar's brackets.
 */
namespace WelviRo;

/// <summary>
/// Statistics for a single segment type within a message type.
/// </summary>
public class SegmentStatistics
{
    public string SegmentName { get; set; } = "";
    /// <summary>
    /// Equal bounds show a single number such as "1"; otherwise a range such as "0-3".
    /// </summary>
    public string OccurrenceRange => MinOccurrences == MaxOccurrences
        ? $"{MinOccurrences}"
        : $"{MinOccurrences}-{MaxOccurrences}";
    public int MinOccurrences { get; set; }
    public int MaxOccurrences { get; set; }
    public int MessagesWithSegment { get; set; }
    public int TotalMessages { get; set; }
    public double Percentage { get; set; }
    public string PercentageDisplay => $"{Percentage:F1}%";
    public bool IsOptional { get; set; }
    public bool IsRepeating { get; set; }
    public int TypicalOrder { get; set; }
    public string NotationSymbol
    {
        get
        {
            if (IsOptional && IsRepeating) return "[{ }]";
            if (IsOptional) return "[ ]";
            if (IsRepeating) return "{ }";
            return "(req)";
        }
    }
}
