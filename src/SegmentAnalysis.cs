namespace WelviRo;

/// <summary>
/// Tracks occurrence data for a single segment type across all messages.
/// </summary>
public class SegmentAnalysis
{
    public string SegmentName { get; }
    /// <summary>
    /// Reads int.MaxValue until the first AddOccurrence call.
    /// </summary>
    public int MinCount { get; private set; } = int.MaxValue;
    public int MaxCount { get; private set; }
    public int MessagesWithSegment { get; private set; }

    public SegmentAnalysis(string segmentName)
    {
        SegmentName = segmentName;
    }

    /// <summary>
    /// Each call stands for one message; a count of 0 records absence from it.
    /// </summary>
    public void AddOccurrence(int count)
    {
        if (count < MinCount) MinCount = count;
        if (count > MaxCount) MaxCount = count;
        if (count > 0) MessagesWithSegment++;
    }
}
