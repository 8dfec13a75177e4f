/*
 * Detects a frozen UI thread by posting a heartbeat to the WPF dispatcher and timing how long it
 * waits to run. Start launches a background monitor thread whose Run loop calls Sample every
 * SampleInterval. Sample discards delays in its own sampling, then CheckHeartbeat opens an episode
 * and files reports through FileReport at the two thresholds and again when the heartbeat finally
 * runs. The heartbeat timestamp is written by the UI thread and read by the monitor, while the
 * other interval and episode fields are touched only by the monitor. FileReport fills a report,
 * optionally captures stacks, then logs it, submits it and raises Reported, all on the monitor
 * thread.
 */
using WelviRo;

namespace App.Diagnostics;

/// <summary>
/// Unresponsive-UI watchdog. A monitor thread samples every half second and posts a heartbeat
/// to the UI dispatcher. When the heartbeat has not run for <see cref="Threshold"/>, the thread
/// stacks are captured and a report is filed; a second report follows once the UI thread is
/// still busy after <see cref="StillThreshold"/>, and a follow-up without stacks is filed when
/// the UI thread recovers. One episode yields at most these reports.
/// </summary>
internal sealed class HangDetector
{
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly System.Func<WelviRo.DiagnosticState> _stateProvider;
    private readonly System.Action<WelviRo.DiagnosticReport> _submit;
    /// <summary>
    /// Both the stack capture and the clock can be passed to the constructor; the defaults are
    /// StackCapture.CaptureStacks and Environment.TickCount64.
    /// </summary>
    private readonly System.Func<int, string> _captureStacks;
    private readonly System.Func<long> _nowMs;
    private readonly System.TimeSpan _stillThreshold;
    private readonly System.TimeSpan _threshold;
    private System.Threading.Thread? _thread;
    /// <summary>
    /// Set by Stop from any thread and read by the monitor loop, hence volatile.
    /// </summary>
    private volatile bool _stopRequested;
    /// <summary>
    /// Non-null while a reported episode is open; the recovery report still uses it before it is
    /// cleared.
    /// </summary>
    private string? _episodeId;
    /// <summary>
    /// Keeps the still-busy report to at most one per episode.
    /// </summary>
    private bool _stillReported;
    internal static readonly System.TimeSpan DefaultThreshold = System.TimeSpan.FromSeconds(10);
    internal static readonly System.TimeSpan DefaultStillThreshold = System.TimeSpan.FromSeconds(60);
    private static readonly System.TimeSpan SampleInterval = System.TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// A wait between samples longer than this is treated as a delay of the monitor itself, not as
    /// the UI being busy.
    /// </summary>
    private static readonly System.TimeSpan MaxSampleGap = System.TimeSpan.FromSeconds(5);
    internal System.TimeSpan Threshold { get => _threshold; }
    internal System.TimeSpan StillThreshold { get => _stillThreshold; }
    // Timestamps on the monitor's clock; -1 means not set.
    // _busySince marks when the current UI-thread interval began, _heartbeatAt when the posted
    // heartbeat ran, and _lastSampleAt when the monitor last sampled.
    private long _busySince = -1L;
    private long _heartbeatAt = -1L;
    private long _lastSampleAt = -1L;
    internal HangDetector(System.Windows.Threading.Dispatcher dispatcher, System.Func<WelviRo.DiagnosticState> state,
        System.Action<WelviRo.DiagnosticReport> submit,
        System.Func<int, string>? captureStacks = null, System.TimeSpan? threshold = null,
        System.TimeSpan? stillThreshold = null, System.Func<long>? nowMs = null)
    {
        this._dispatcher = dispatcher;
        this._stateProvider = state;
        this._submit = submit;
        this._captureStacks = captureStacks ?? StackCapture.CaptureStacks;
        this._threshold = threshold ?? DefaultThreshold;
        this._stillThreshold = stillThreshold ?? DefaultStillThreshold;
        this._nowMs = nowMs ?? (static () => Environment.TickCount64);
    }

    internal event System.Action<WelviRo.DiagnosticReport>? Reported;

    public void Start()
    {
        // A second Start is ignored, also after Stop, because _thread is never cleared.
        if (_thread != null)
        {
            return;
        }

        // A background thread does not keep the process alive; above-normal priority favours it
        // over normal-priority work when the app is under load.
        _thread = new System.Threading.Thread(this.Run) { IsBackground = true, Name = Resources2.UiStrings.aJn(), Priority = System.Threading.ThreadPriority.AboveNormal };
        _thread.Start();
    }

    public void Stop()
    {
        // Returns at once; the loop sees the flag after its current sleep, within about half a
        // second.
        _stopRequested = true;
    }

    private void Run()
    {
        // The UI thread's id is passed to every capture, so its stack is listed first.
        var diagnosticThreadId = _dispatcher.Thread.ManagedThreadId;

        // Every iteration runs under one guard: an unexpected exception must never silently
        // end detection for the rest of the session.
        while (!_stopRequested)
        {
            try
            {
                Thread.Sleep(SampleInterval);
                if (_stopRequested || _dispatcher.HasShutdownStarted)
                {
                    break;
                }

                this.Sample(_nowMs(), diagnosticThreadId);
            }
            catch (Exception ex)
            {
                // Log, back off, then keep sampling.
                try
                {
                    AppLogger.Info(Resources2.UiStrings.aJO() + ex.GetType().Name);
                }
                catch
                {
                }

                try
                {
                    Thread.Sleep(5000); // back off briefly after a crash
                }
                catch
                {
                }
            }
        }
    }

    internal void Sample(long now, int diagnosticThreadId)
    {
        // When sampling itself was delayed, restart an unreported busy interval instead of
        // counting the gap as UI-thread work.
        if (_lastSampleAt >= 0 && (now - _lastSampleAt) > MaxSampleGap.TotalMilliseconds && _episodeId is null && _busySince >= 0)
        {
            // Example: last sample at 1,000 ms and this one at 7,000 ms; the 6,000 ms gap exceeds
            // MaxSampleGap, so an unreported interval restarts at 7,000 instead of counting the
            // gap. Once an episode is open the reset is skipped, so a long stack capture blocking
            // this thread does not restart it.
            _busySince = now;
        }

        _lastSampleAt = now;
        this.CheckHeartbeat(now, diagnosticThreadId);
    }

    private void CheckHeartbeat(long now, int diagnosticThreadId)
    {
        // The busy marker records when a UI-thread interval began; it is released back to -1
        // when the heartbeat posted for that interval has run.
        if (_busySince < 0)
        {
            // Not presently marked: record the new busy marker and post the heartbeat that
            // ends it.
            System.Threading.Interlocked.Exchange(ref _heartbeatAt, -1);
            _busySince = now;
            // The heartbeat runs on the UI thread once it is free. With a responsive UI the next
            // sample sees its time and clears the marker, so a heartbeat is posted every second
            // sample, about once a second.
            _dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, (Action)(() => System.Threading.Interlocked.Exchange(ref _heartbeatAt, _nowMs())));
            return;
        }

        // Interlocked.Read because the value is written from the UI thread.
        var heartbeatProcessingStarted = System.Threading.Interlocked.Read(ref _heartbeatAt);
        if (heartbeatProcessingStarted >= 0)
        {
            // On recovery the frozen time runs from the busy marker to when the heartbeat ran,
            // clamped at zero; marked at 0 ms and run at 75,000 ms gives 75,000.
            if (_episodeId != null)
            {
                // A report was already filed for this episode; its follow-up carries no stacks.
                this.FileReport(Resources2.UiStrings.aJo(), System.Math.Max(0L, heartbeatProcessingStarted - _busySince), diagnosticThreadId, false);
            }

            // Cleared only after the recovery report, so that report still carries the episode id.
            _episodeId = null;
            _stillReported = false;
            _busySince = -1;
            return;
        }

        var busyForMs = now - _busySince;
        if (_episodeId == null)
        {
            // With the 10 s default, a heartbeat still pending at a sample 10,000 ms after the
            // marker opens an episode. The id is set before FileReport so the first report, with
            // stacks, carries it.
            if (busyForMs >= Threshold.TotalMilliseconds)
            {
                _episodeId = Guid.NewGuid().ToString();
                this.FileReport(Resources2.UiStrings.aJP(), busyForMs, diagnosticThreadId, true);
            }
        }
        else if (!_stillReported)
        {
            // One further report with stacks at the still threshold (60 s by default); later
            // samples file nothing until recovery.
            if (busyForMs >= StillThreshold.TotalMilliseconds)
            {
                _stillReported = true;
                this.FileReport(Resources2.UiStrings.aJp(), busyForMs, diagnosticThreadId, true);
            }
        }
    }

    private void FileReport(string label, long frozenMs, int diagnosticThreadId, bool captureStacks)
    {
        var report = WelviRo.DiagnosticReportService.CreateReport(label, _episodeId);
        report.FrozenMs = frozenMs;

        try
        {
            report.State = this._stateProvider();
        }
        catch
        {
            // App state is supplementary diagnostics; a provider failure must not abort
            // capture of the thread stacks.
        }

        long captureMs = 0;
        if (captureStacks)
        {
            var captureStartedAt = this._nowMs();
            report.Stacks = this._captureStacks(diagnosticThreadId);
            captureMs = System.Math.Max(0, this._nowMs() - captureStartedAt);
            // Ensures the capture duration is recorded even when the state provider failed or
            // returned nothing.
            report.State ??= new WelviRo.DiagnosticState();
            report.State.CaptureMs = captureMs;
        }

        var frozenSeconds = frozenMs / 1000.0;
        var operationLabel = report.State?.Operation ?? Resources2.UiStrings.aJQ();
        try
        {
            // The label alone selects the log format: the recovery report is logged without
            // stacks, the others with the capture time and stacks.
            if (label == Resources2.UiStrings.aJo())
            {
                // Recovery follow-up: no stacks to log.
                AppLogger.Warn(Resources2.UiStrings.aJq() + frozenSeconds.ToString(Resources2.UiStrings.Fj()) + Resources2.UiStrings.aJR() + operationLabel + Resources2.UiStrings.aFq());
            }
            else
            {
                AppLogger.Warn(Resources2.UiStrings.aJr() + frozenSeconds.ToString(Resources2.UiStrings.Fj()) +
                               Resources2.UiStrings.aJR() + operationLabel + Resources2.UiStrings.aJS() + Resources2.UiStrings.aJs() + label + Resources2.UiStrings.aJT() + captureMs + Resources2.UiStrings.aJt() + report.Stacks);
            }
        }
        catch
        {
        }

        // Logging, submission and the Reported event are each guarded, so one failing never skips
        // the rest. Subscribers run on the monitor thread, after submission.
        try
        {
            this._submit(report);
        }
        catch
        {
        }

        try
        {
            this.Reported?.Invoke(report);
        }
        catch
        {
        }
    }

}
