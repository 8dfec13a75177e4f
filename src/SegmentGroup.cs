namespace WelviRo;

/// <summary>
/// Represents a group of segments that consistently appear together.
/// For example, OBR followed by its OBX segments.
/// </summary>
public class SegmentGroup
{
    /// <summary>
    /// Must be assigned by whoever creates the group. The group's flags are copied from this
    /// parent.
    /// </summary>
    public SegmentStatistics Parent { get; set; } = null!;
    public List<SegmentStatistics> Children { get; set; } = new();
    public bool IsOptional { get; set; }
    public bool IsRepeating { get; set; }
}
