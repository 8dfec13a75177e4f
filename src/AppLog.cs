namespace WelviRo;

/// <summary>
/// Writes a log line tagged with the area it comes from.
/// </summary>
public static class AppLog
{
    public static void Write(string area, string message) => AppLogger.Info("[" + area + "] " + message);
}
