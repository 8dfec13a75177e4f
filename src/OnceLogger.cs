using System.Collections.Concurrent;

namespace WelviRo;

/// <summary>
/// Logs a warning under a key at most once per dedup window, so a fault hit on every render does
/// not flood the log.
/// </summary>
public static class OnceLogger
{
    public static readonly TimeSpan DedupWindow = TimeSpan.FromMinutes(1);

    private static readonly ConcurrentDictionary<string, DateTime> _lastLogged = new();

    public static void LogOnce(string key, string message)
    {
        var now = DateTime.UtcNow;
        if (_lastLogged.TryGetValue(key, out var last) && now - last < DedupWindow) return;
        _lastLogged[key] = now;
        AppLogger.Warn(message);
    }
}
