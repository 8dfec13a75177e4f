namespace WelviRo;

/// <summary>
/// Counts the bytes the program reads from and writes to disk, for the disk-speed display.
/// </summary>
public static class DiskUsageTracker
{
    private static long _totalBytes;
    private static long _lastTotal;
    private static DateTime _lastCheck = DateTime.UtcNow;
    private static readonly object _gate = new();

    public static void ReportBytesRead(long bytes) => Interlocked.Add(ref _totalBytes, bytes);

    public static void ReportBytesWritten(long bytes) => Interlocked.Add(ref _totalBytes, bytes);

    /// <summary>Bytes per second since the previous call.</summary>
    public static double GetBytesPerSecond()
    {
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            long total = Interlocked.Read(ref _totalBytes);
            double seconds = (now - _lastCheck).TotalSeconds;
            double rate = seconds > 0 ? (total - _lastTotal) / seconds : 0;
            _lastTotal = total;
            _lastCheck = now;
            return rate;
        }
    }
}
