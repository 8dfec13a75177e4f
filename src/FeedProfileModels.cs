/*
 * Stores the latest feed profile snapshot behind a lock, tagged by a generation counter. A caller
 * reads Generation before computing a profile and passes it to TrySave, so results begun before an
 * Invalidate are dropped.
 */
namespace WelviRo;

public sealed record FeedProfileSnapshot(
    long TotalMessages,
    string Span,
    string Files,
    IReadOnlyList<ProfileRow> MessageTypes,
    IReadOnlyList<ProfileRow> SendingFacilities,
    IReadOnlyList<SegmentStatRow> Segments,
    IReadOnlyList<HourBucket> Hours,
    string GapSummary);

public sealed class FeedProfileCache
{
    private readonly object _lock = new();
    private int _generation;
    private FeedProfileSnapshot? _current;

    public FeedProfileSnapshot? Current
    {
        get
        {
            lock (_lock)
                return _current;
        }
    }

    public int Generation
    {
        get
        {
            lock (_lock)
                return _generation;
        }
    }

    /// <summary>
    /// Saves only when no Invalidate ran since the caller read the generation: if a caller read 3
    /// and Invalidate then raised it to 4, TrySave(3, ...) returns false.
    /// </summary>
    public bool TrySave(int generation, FeedProfileSnapshot snapshot)
    {
        lock (_lock)
        {
            if (generation != _generation)
                return false;
            _current = snapshot;
            return true;
        }
    }

    public void Invalidate()
    {
        lock (_lock)
        {
            _generation++;
            _current = null;
        }
    }
}

public sealed record HourBucket(
    string Key,
    string Label,
    long Count,
    double Share,
    bool IsGap);
