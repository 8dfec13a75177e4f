/*
 * Process-wide tally of network traffic: callers report received and sent byte counts, which are
 * added atomically to running totals. A periodic poller calls GetBytesPerSecond, which turns the
 * growth since its previous call into a rate. That rate is averaged with the other nonzero entries
 * of a three-slot ring buffer, and it drops to zero after three seconds with no report. Reset
 * clears the totals, the buffer and the timing state.
 */
namespace WelviRo;

public static class NetworkUsageTracker
{
    private static long _totalBytesReceived;
    private static long _totalBytesSent;
    private static long _lastBytesReceived;
    private static long _lastBytesSent;
    private static DateTime _lastCheck = DateTime.UtcNow;

    private const int SampleCount = 3;
    private static readonly double[] _recentSamples = new double[SampleCount];
    private static int _sampleIndex;

    private static DateTime _lastActivity = DateTime.MinValue;

    /// <summary>
    /// Call this when bytes are received from the network.
    /// </summary>
    public static void ReportBytesReceived(long bytes)
    {
        Interlocked.Add(ref _totalBytesReceived, bytes);
        // Read by the idle test in GetBytesPerSecond.
        _lastActivity = DateTime.UtcNow;
    }

    /// <summary>
    /// Call this when bytes are sent over the network.
    /// </summary>
    public static void ReportBytesSent(long bytes)
    {
        Interlocked.Add(ref _totalBytesSent, bytes);
        _lastActivity = DateTime.UtcNow;
    }

    /// <summary>
    /// Returns the smoothed total bytes per second since last call. Call once per tick.
    /// </summary>
    public static double GetBytesPerSecond()
    {
        DateTime now = DateTime.UtcNow;
        double elapsed = (now - _lastCheck).TotalSeconds;
        // Calls less than 100 ms apart leave the baselines untouched, so their bytes fall into the
        // next real sample instead of giving a huge rate over a tiny interval.
        if (elapsed < 0.1) return GetSmoothedAverage();

        long currentRx = Interlocked.Read(ref _totalBytesReceived);
        long currentTx = Interlocked.Read(ref _totalBytesSent);

        long deltaRx = currentRx - _lastBytesReceived;
        long deltaTx = currentTx - _lastBytesSent;

        _lastBytesReceived = currentRx;
        _lastBytesSent = currentTx;
        _lastCheck = now;

        // Example: 150,000 bytes received plus 50,000 sent over 0.5 s gives 400,000 bytes per
        // second.
        double instantaneousRate = (deltaRx + deltaTx) / elapsed;

        // The baselines are already advanced here, so traffic from an idle interval never
        // reappears in a later sample.
        bool idle = (now - _lastActivity).TotalSeconds > 3;
        if (idle)
        {
            // Push zeros into the buffer and return 0
            for (int i = 0; i < SampleCount; i++) _recentSamples[i] = 0;
            return 0;
        }

        _recentSamples[_sampleIndex] = instantaneousRate;
        // The index cycles 0, 1, 2, 0, so each new sample overwrites the oldest.
        _sampleIndex = (_sampleIndex + 1) % SampleCount;

        return GetSmoothedAverage();
    }

    private static double GetSmoothedAverage()
    {
        double sum = 0;
        int count = 0;
        for (int i = 0; i < SampleCount; i++)
        {
            // Zero slots are skipped, so right after an idle reset one sample of 400,000 averages
            // to 400,000 instead of a third of it.
            if (_recentSamples[i] > 0)
            {
                sum += _recentSamples[i];
                count++;
            }
        }
        return count > 0 ? sum / count : 0;
    }

    public static long TotalBytesReceived => Interlocked.Read(ref _totalBytesReceived);
    public static long TotalBytesSent => Interlocked.Read(ref _totalBytesSent);

    public static void Reset()
    {
        Interlocked.Exchange(ref _totalBytesReceived, 0);
        Interlocked.Exchange(ref _totalBytesSent, 0);
        _lastBytesReceived = 0;
        _lastBytesSent = 0;
        _lastCheck = DateTime.UtcNow;
        // MinValue makes the next rate query report idle until a new report arrives.
        _lastActivity = DateTime.MinValue;
        _sampleIndex = 0;
        for (int i = 0; i < SampleCount; i++) _recentSamples[i] = 0;
    }
}
