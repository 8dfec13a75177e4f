using System.Diagnostics;

namespace WelviRo;

/// <summary>
/// The state, position and running time of a structure scan, updated from its progress ticks.
/// </summary>
public sealed class LoadingMetrics
{
    public const string MetricRunning = "Running";
    public const string MetricScanning = "Scanning";

    private readonly Stopwatch _clock = new();
    private string? _state;
    private long _current;
    private long _total;

    public void Start()
    {
        _state = null;
        _current = 0;
        _total = 0;
        _clock.Restart();
    }

    public void Report(string state, long current, long total)
    {
        _state = state;
        _current = current;
        _total = total;
    }

    public void Stop() => _clock.Stop();
}
