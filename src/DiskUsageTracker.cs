namespace WelviRo;

/// <summary>
/// Static, so every file read and database write reports into one shared, process-wide total;
/// the status bar samples it once per tick.
/// </summary>
public static class DiskUsageTracker
{
    private static long _totalBytes;
    private static readonly ByteRateMeter _meter = new();
    private static readonly object _gate = new();

    /// <summary>Call this when bytes are read from disk.</summary>
    public static void ReportBytesRead(long bytes) => Interlocked.Add(ref _totalBytes, bytes);

    /// <summary>Call this when bytes are written to disk.</summary>
    public static void ReportBytesWritten(long bytes) => Interlocked.Add(ref _totalBytes, bytes);

    /// <summary>Bytes read and written per second since the last call.</summary>
    public static double GetBytesPerSecond()
    {
        lock (_gate) return _meter.Sample(Interlocked.Read(ref _totalBytes), DateTime.UtcNow);
    }
}
