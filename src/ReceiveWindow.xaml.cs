/*
 * Runs a single-client MLLP receiver over TCP. Each framed message goes into a new SQLite session
 * database, optionally answered with an ACK or NACK, and refused while the database's drive is low
 * on space. StartListeningAsync creates the database and listener, then AcceptClientsAsync on a
 * pool thread serves one client at a time through HandleClientAsync and ReadMllpMessageAsync. A
 * one-second dispatcher timer refreshes throughput, the count and a cached disk status that the
 * receive loop reads. Stopping runs the repository's index rebuild and offers Import, which hands
 * the path to the caller through the Result properties. Any other close asks before discarding,
 * waits for background work, and Cleanup deletes the database files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ApiPayloads;

namespace WelviRo;

public partial class ReceiveWindow : Window
{
    /// <summary>
    /// Three levels derived from the drive's free-space ratio; the live level is stored as an int
    /// in _cachedDiskStatus so the receive loop can read it without touching the drive.
    /// </summary>
    private enum DiskSpaceStatus { Ok, Warning, Critical }

    /// <summary>
    /// A free ratio under 0.30 is Warning and under 0.10 is Critical; for a 500 GB drive, 100 GB
    /// free gives 0.20 (Warning) and 40 GB free gives 0.08 (Critical).
    /// </summary>
    private const double DISK_SPACE_WARNING_THRESHOLD = 0.30;
    private const double DISK_SPACE_CRITICAL_THRESHOLD = 0.10;
    private const byte MLLP_START = 0x0B;
    private const byte MLLP_END_1 = 0x1C;
    private TcpListener? _listener;
    /// <summary>
    /// Guards _activeClient, which the accept loop, StopListeningAsync, Cleanup and OnClosing each
    /// read and clear from different threads.
    /// </summary>
    private readonly object _clientLock = new();
    private CancellationTokenSource? _cts;
    private SqliteRepository? _repo;
    private string? _databasePath;
    /// <summary>
    /// These three counters are incremented on the background receive thread with Interlocked and
    /// read on the UI thread with Volatile.Read.
    /// </summary>
    private int _messageCount;
    private int _rejectedCount;
    private int _acksSent;
    private bool _isListening;
    /// <summary>
    /// Copied from the checkboxes when listening starts, so the background loop never reads WPF
    /// controls; the checkboxes stay disabled while listening, so the copies cannot go stale.
    /// </summary>
    private bool _ignoreLowDiskSpace;
    private bool _sendAckResponses;
    /// <summary>
    /// Null means the single client slot is free.
    /// </summary>
    private TcpClient? _activeClient;
    private int _listeningPort;

    private Task? _acceptLoopTask;
    /// <summary>
    /// Holds a DiskSpaceStatus cast to int; written once per second by SpeedTimer_Tick on the UI
    /// thread and read for every message by HandleClientAsync.
    /// </summary>
    private volatile int _cachedDiskStatus;
    private readonly ByteRateMeter _rateMeter = new();
    private DispatcherTimer? _speedTimer;
    private bool _isIndexing;
    private Task? _indexingTask;
    private CancellationTokenSource? _indexingCts;
    /// <summary>
    /// Set once the user agrees to discard, so the deferred Close calls made by the close helpers
    /// do not ask a second time.
    /// </summary>
    private bool _confirmedDiscard;
    /// <summary>
    /// True while StartListeningAsync is awaited; OnClosing then defers the close by setting
    /// _closeAfterStart, which Start_Click honours afterwards.
    /// </summary>
    private bool _starting;
    private bool _closeAfterStart;

    /// <summary>
    /// Set only by Import_Click, just before DialogResult becomes true.
    /// </summary>
    public string? ResultDatabasePath { get; private set; }
    public int ResultMessageCount { get; private set; }
    public int ResultPort { get; private set; }
    public ReceiveWindow()
    {
        InitializeComponent();
        WindowHelper.ApplyChrome(this);
        Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
        UpdateInitialDiskSpaceIndicator();
        // MinHeight only ever grows, so once the window has been 520 pixels tall it cannot be
        // shrunk below 520 again, even after sections collapse.
        SizeChanged += (s, e) =>
        {
            if (e.NewSize.Height > MinHeight)
                MinHeight = e.NewSize.Height;
        };
    }

    /// <summary>
    /// Pre-start gauge for the sessions directory's drive, since no database exists yet; it sets
    /// the bar, label and inline warnings but not the banners that UpdateDiskSpaceIndicator also
    /// drives.
    /// </summary>
    private void UpdateInitialDiskSpaceIndicator()
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(AppPaths.SessionsDirectory);
            if (string.IsNullOrEmpty(root))
                return;

            var drive = new DriveInfo(root);
            // Ratio of available to total bytes; 50 GB free of 200 GB gives 0.25, shown as "25%
            // free" with the warning colour.
            var freeRatio = (double)drive.AvailableFreeSpace / drive.TotalSize;
            var percentFree = freeRatio * 100.0;

            InitialDiskSpaceBar.Value = percentFree;
            // TrimEnd drops the trailing separator, so a root of "C:\" is shown as "C:".
            InitialDiskSpaceLabel.Text = $"{percentFree:F0}% free • {FormatBytes(drive.AvailableFreeSpace)} available on {root.TrimEnd('\\')}";

            if (freeRatio < DISK_SPACE_CRITICAL_THRESHOLD)
            {
                InitialDiskSpaceBar.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                InitialCriticalDiskWarning.Visibility = Visibility.Visible;
            }
            else if (freeRatio < DISK_SPACE_WARNING_THRESHOLD)
            {
                InitialDiskSpaceBar.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                InitialLowDiskWarning.Visibility = Visibility.Visible;
                InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
            }
            else
            {
                InitialDiskSpaceBar.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            // DriveInfo can throw for a missing or unready drive; only the label changes and the
            // bar keeps its previous value.
            InitialDiskSpaceLabel.Text = "Unable to check disk space";
        }
    }

    /// <summary>
    /// Async void handler; _starting blocks a second click from starting another listener while the
    /// first start is still awaiting database setup.
    /// </summary>
    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        if (_starting) return;
        _starting = true;
        try
        {
            await StartListeningAsync();
        }
        finally
        {
            _starting = false;
        }

        // A close requested during start-up is replayed here after _starting is cleared, so
        // OnClosing runs its normal discard and teardown path.
        if (_closeAfterStart)
        {
            _closeAfterStart = false;
            Close();
        }
    }

    private async Task StartListeningAsync()
    {
        // Accepts 1 to 65535; 0 is refused even though TcpListener would treat it as a request for
        // any free port.
        if (!int.TryParse(PortTextBox.Text, out int port) || port < 1 || port > 65535)
        {
            MessageBox.Show(this, "Please enter a valid port number (1-65535).", "Invalid Port", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Re-check disk space at start time
        var diskStatus = CheckInitialDiskSpace();
        // Critical always blocks; Warning blocks only while "Ignore low disk space" is unchecked.
        if (diskStatus == DiskSpaceStatus.Critical)
        {
            MessageBox.Show(this, "Disk space is critically low. Cannot start receiving.", "Critical Disk Space", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (diskStatus == DiskSpaceStatus.Warning && IgnoreLowDiskSpaceCheckBox.IsChecked != true)
        {
            MessageBox.Show(this, "Disk space is low. Enable 'Ignore low disk space' to continue.", "Low Disk Space", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Create SQLite database for receiving in the sessions directory
            _databasePath = System.IO.Path.Combine(AppPaths.SessionsDirectory, $"WelviRo_Receive_{DateTime.Now:yyyyMMdd_HHmmss}.sqlite");
            // The file name carries the local time to the second, so each session gets its own
            // file under AppPaths.SessionsDirectory.
            var repo = new SqliteRepository(_databasePath);
            _repo = repo;
            // Initialisation runs on the thread pool to keep the UI responsive; the await resumes
            // on the UI thread, so the control updates below are safe to make directly.
            await Task.Run(() => repo.InitializeAsync(CancellationToken.None));

            // IPAddress.Any accepts connections on every local interface; Start throws
            // SocketException with AddressAlreadyInUse when the port is taken, handled by the
            // first catch.
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            _cts = new CancellationTokenSource();

            // Session state is set only after the listener has started, so a failed start leaves
            // _isListening false.
            _isListening = true;
            _messageCount = 0;
            _rejectedCount = 0;
            _acksSent = 0;
            _listeningPort = port;
            _ignoreLowDiskSpace = IgnoreLowDiskSpaceCheckBox.IsChecked == true;
            _sendAckResponses = SendAckCheckBox.IsChecked == true;

            StartButton.Visibility = Visibility.Collapsed;
            StopButton.Visibility = Visibility.Visible;
            PortTextBox.IsEnabled = false;
            SendAckCheckBox.IsEnabled = false;
            IgnoreLowDiskSpaceCheckBox.IsEnabled = false;
            StatusSection.Visibility = Visibility.Visible;
            StatusLabel.Text = $"Listening on port {port}...";

            StartSpeedReadout();
            UpdateDiskSpaceIndicator();
            // Seeds the cached status before the loop starts, so the first message is checked
            // against the real drive state rather than the default Ok.
            _cachedDiskStatus = (int)CheckDiskSpace();
            // The loop runs on the thread pool; every UI change it makes goes through
            // Dispatcher.BeginInvoke.
            _acceptLoopTask = Task.Run(() => AcceptClientsAsync(_cts.Token));
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            MessageBox.Show(this, $"Port {port} is already in use. Please choose a different port.", "Port In Use", MessageBoxButton.OK, MessageBoxImage.Error);
            // Cleanup stops anything already started, disposes the repository, deletes the new
            // database files and restores the start controls.
            Cleanup();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Failed to start listener: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Cleanup();
        }
    }

    /// <summary>
    /// Because HandleClientAsync is awaited before the next accept, further connections wait in the
    /// listener's backlog until the current client finishes.
    /// </summary>
    private async Task AcceptClientsAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && _listener is not null)
            {
                // Cancelling the token or stopping the listener ends this await with an exception,
                // which the catches below treat as shutdown.
                var client = await _listener.AcceptTcpClientAsync(ct);

                var acceptedAsActive = false;
                lock (_clientLock)
                {
                    if (_activeClient is null)
                    {
                        _activeClient = client;
                        acceptedAsActive = true;
                    }
                }

                if (!acceptedAsActive)
                {
                    // Only one client is served at a time; any other connection is closed.
                    try { client.Close(); } catch { }
                    continue;
                }

                // RemoteEndPoint is not always an IPEndPoint; "Unknown" is shown in that case.
                var remoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
                var clientIp = remoteEndPoint?.Address.ToString() ?? "Unknown";

                Dispatcher.BeginInvoke(() =>
                {
                    StatusLabel.Text = $"Listening on port {_listeningPort} • Connected to {clientIp}";
                    StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                });

                await HandleClientAsync(client, ct);

                // The slot is freed whatever way HandleClientAsync ended, ready for the next
                // accepted client.
                lock (_clientLock)
                {
                    _activeClient = null;
                }

                Dispatcher.BeginInvoke(() =>
                {
                    // Checks _isListening so a late callback does not overwrite the "Stopped" text
                    // set by StopListeningAsync.
                    if (_isListening)
                    {
                        StatusLabel.Text = $"Listening on port {_listeningPort}...";
                        StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                    }
                });
            }
        }
        catch (OperationCanceledException)
        {
            // normal shutdown
        }
        catch (ObjectDisposedException)
        {
            // listener/cts disposed during shutdown
        }
        catch (Exception ex)
        {
            // Any other error ends the loop for good; the listener is not restarted, and the
            // status turns red.
            Dispatcher.BeginInvoke(() =>
            {
                StatusLabel.Text = $"Listener error: {ex.Message}";
                StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            });
        }
    }

    /// <summary>
    /// For each frame: read it, check the cached disk status, store it, then optionally answer. The
    /// client is closed in the finally block however the loop ends.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        try
        {
            // Disables Nagle's algorithm so the small ACK frames are sent at once instead of being
            // held back for coalescing.
            client.NoDelay = true;
            using var stream = client.GetStream();

            // Millisecond values: 300 seconds for reads and 30 seconds for writes on synchronous
            // stream operations.
            stream.ReadTimeout = 300_000;
            stream.WriteTimeout = 30_000;

            // One reader per client: frames that arrive together wait in it for the next read.
            var reader = new MllpConnection(stream);
            while (!ct.IsCancellationRequested && client.Connected)
            {
                var message = await ReadMllpMessageAsync(reader, ct);
                // Null means the stream ended or a read failed; the session then ends and the slot
                // is freed.
                if (message is null)
                    break;

                // Uses the disk status cached by SpeedTimer_Tick instead of checking the drive per message.
                var status = (DiskSpaceStatus)_cachedDiskStatus;
                // With Warning and the ignore flag set, the message is stored; with Critical it is
                // always rejected.
                if (status == DiskSpaceStatus.Critical || (status == DiskSpaceStatus.Warning && !_ignoreLowDiskSpace))
                {
                    // Interlocked.Increment returns the new total, captured so the label shows the
                    // count as of this rejection.
                    var rejected = Interlocked.Increment(ref _rejectedCount);
                    Dispatcher.BeginInvoke(() =>
                    {
                        RejectedLabel.Text = $"{rejected} {(rejected == 1 ? "message" : "messages")} rejected (low disk space)";
                        RejectedLabel.Visibility = Visibility.Visible;
                    });

                    if (_sendAckResponses)
                    {
                        // Rejected messages still get a status reply when ACKs are on, and the
                        // connection stays open for the next frame.
                        var nack = AckBuilder.CreateAckWithStatus(message, "Receiver out of disk space; message rejected");
                        await MllpTransport.WriteFramedAsync(stream, nack, ct);
                    }
                    continue;
                }

                try
                {
                    // The count rises only after the insert succeeds, so failed saves are never
                    // counted as received.
                    _ = await _repo!.InsertSingleMessageAsync(message, "Receive Window", ct);
                    Interlocked.Increment(ref _messageCount);

                    if (_sendAckResponses)
                    {
                        try
                        {
                            var ack = AckBuilder.CreateAck(message);
                            await MllpTransport.WriteFramedAsync(stream, ack, ct);
                            Interlocked.Increment(ref _acksSent);
                        }
                        catch (Exception ex)
                        {
                            // An ACK failure after a successful save is only reported; the message
                            // stays stored and counted.
                            Dispatcher.BeginInvoke(() => StatusLabel.Text = $"ACK error: {ex.Message}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation is not reported as a save error, but a NACK is still attempted.
                    if (ex is not OperationCanceledException)
                        Dispatcher.BeginInvoke(() => StatusLabel.Text = $"Save error: {ex.Message}");
                    if (_sendAckResponses)
                    {
                        try
                        {
                            // The NACK carries the exception text; any failure writing it is
                            // ignored.
                            var nack = AckBuilder.CreateAckWithStatus(message, $"Receiver error: {ex.Message}");
                            await MllpTransport.WriteFramedAsync(stream, nack, ct);
                        }
                        catch { }
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // client stopped
        }
        catch (System.IO.IOException)
        {
            // client disconnected
        }
        catch (Exception)
        {
            // connection error
        }
        finally
        {
            // StopListeningAsync or OnClosing may already have closed this client, so the close is
            // wrapped in a try.
            try { client.Close(); } catch { }
        }
    }

    // Returns the client's next complete MLLP frame, or null when the stream ends. The caller
    // loops for further messages.
    private static async Task<string?> ReadMllpMessageAsync(MllpConnection reader, CancellationToken ct)
    {
        try
        {
            // The stream's 300-second ReadTimeout does not reach async reads, so the same limit is
            // given here; a silent client then times out and frees the single client slot.
            return (await reader.A(300, MllpReadMode.Acknowledgement, ct)).Text;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>
    /// Async void wrapper so the button can await the stop sequence.
    /// </summary>
    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        await StopListeningAsync();
    }

    /// <summary>
    /// Order matters: _isListening is cleared first so queued accept-loop callbacks do not restore
    /// "Listening". Then cancel, stop the listener and close the client to unblock pending reads,
    /// and wait for the loop.
    /// </summary>
    private async Task StopListeningAsync()
    {
        _isListening = false;
        StopSpeedReadout();

        _cts?.Cancel();

        try { _listener?.Stop(); } catch { }

        lock (_clientLock)
        {
            if (_activeClient is not null)
            {
                try { _activeClient.Close(); } catch { }
                _activeClient = null;
            }
        }

        if (_acceptLoopTask is not null)
        {
            // WaitAsync throws TimeoutException after 5 seconds; it is swallowed and the task
            // reference dropped even if the loop has not ended.
            try { await _acceptLoopTask.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
            _acceptLoopTask = null;
        }

        StopButton.Visibility = Visibility.Collapsed;
        StatusLabel.Text = "Stopped";
        StatusIndicator.Fill = new SolidColorBrush(Color.FromRgb(158, 158, 158));

        // Snapshot the count once so the label and the summary show the same number.
        var finalCount = Volatile.Read(ref _messageCount);
        MessageCountLabel.Text = $"{finalCount:N0}";

        // Only a session that received messages gets the indexing step and the Import button.
        if (finalCount > 0 && _repo is not null)
        {
            // The Progress is created on the UI thread, so its callback is posted there; 250 of
            // 1,000 imported gives a bar value of 25.
            var progress = new System.Progress<ImportProgress>(p => Dispatcher.Invoke(() =>
            {
                // Skips the update while the estimate is zero, avoiding a division by zero.
                if (p.TotalMessagesEstimated > 0)
                {
                    var pct = (double)p.MessagesImported / p.TotalMessagesEstimated * 100;
                    IndexingProgress.Value = pct;
                    IndexingLabel.Text = $"Importing messages... {p.MessagesImported:N0} / {p.TotalMessagesEstimated:N0}";
                }
            }));

            IndexingSection.Visibility = Visibility.Visible;
            _isIndexing = true;
            _indexingCts = new CancellationTokenSource();

            try
            {
                // The repository and token are copied into locals before Task.Run, so the
                // background lambda uses these values even if the fields change later.
                var repo = _repo;
                var ct = _indexingCts.Token;
                // Stored in _indexingTask so OnClosing can wait on it through
                // CloseAfterIndexingStopsAsync.
                _indexingTask = Task.Run(async () => await repo.RebuildFtsIndexForReceivedAsync(progress, ct));
                await _indexingTask;
            }
            catch (OperationCanceledException)
            {
                // Window closed mid-import.
                return;
            }
            catch (Exception ex)
            {
                // Other indexing failures only warn; the status summary and Import button still
                // follow.
                MessageBox.Show(this, $"Indexing error: {ex.Message}", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isIndexing = false;
            }

            IndexingSection.Visibility = Visibility.Collapsed;

            // The ACK count is appended only when ACK responses were enabled for this session.
            var ackSummary = _sendAckResponses ? " (" + Pluralizer.FormatWithCount(Volatile.Read(ref _acksSent), "ACK", null) + " sent)" : "";
            StatusLabel.Text = "Import complete — " + Pluralizer.FormatWithCount(finalCount, "message", null) + ackSummary + " ready";
            ImportButton.Visibility = Visibility.Visible;
        }
        else
        {
            StatusLabel.Text = "Stopped — no messages received";
        }

        // With _isListening now false, this button closes the window through Cancel_Click.
        CancelButton.Content = "Close";
    }

    /// <summary>
    /// Does nothing unless messages were received and a database path is still held.
    /// </summary>
    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // Read the volatile count once so the success branch and the assignment to
        // ResultMessageCount can't see different values across the cross-thread increments.
        var snapshotCount = Volatile.Read(ref _messageCount);
        if (snapshotCount > 0 && !string.IsNullOrEmpty(_databasePath))
        {
            ResultDatabasePath = _databasePath;
            ResultMessageCount = snapshotCount;
            ResultPort = _listeningPort;
            // The path now belongs to the caller through ResultDatabasePath; with DialogResult
            // true, OnClosed keeps the files instead of running Cleanup.
            _databasePath = null;
            DialogResult = true;
            Close();
        }
    }

    // While listening, Cancel stops the receiver instead of closing the window.
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_isListening)
        {
            // Not awaited; the window stays open afterwards to show the stop summary.
            _ = StopListeningAsync();
        }
        else
        {
            DialogResult = false;
            Close();
        }
    }

    private void StartSpeedReadout()
    {
        // The baseline is the combined sent and received byte totals now, so the first one-second
        // sample measures only traffic from this point.
        _rateMeter.Reset(NetworkUsageTracker.TotalBytesSent + NetworkUsageTracker.TotalBytesReceived, DateTime.UtcNow);
        SpeedLabel.Text = "--";
        // The timer is created once and reused across restarts, so the Tick handler is attached
        // only once.
        if (_speedTimer is null)
        {
            _speedTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _speedTimer.Tick += SpeedTimer_Tick;
        }
        _speedTimer.Start();
    }

    /// <summary>
    /// Runs on the UI thread every second while listening, refreshing speed, count and disk state
    /// together.
    /// </summary>
    private void SpeedTimer_Tick(object? sender, EventArgs e)
    {
        var current = NetworkUsageTracker.TotalBytesSent + NetworkUsageTracker.TotalBytesReceived;
        var bytesPerSecond = _rateMeter.Sample(current, DateTime.UtcNow);
        SpeedLabel.Text = ByteRateMeter.Format(bytesPerSecond);
        MessageCountLabel.Text = Volatile.Read(ref _messageCount).ToString("N0");

        // Sample disk space once per second instead of per message.
        _cachedDiskStatus = (int)CheckDiskSpace();
        // Keeps the gauge and banners in step with the status just cached for the receive loop.
        UpdateDiskSpaceIndicator();
    }

    private void StopSpeedReadout()
    {
        _speedTimer?.Stop();
        SpeedLabel.Text = "--";
    }

    /// <summary>
    /// Uses the sessions directory because the database does not exist yet; any failure returns Ok,
    /// so a failed check never blocks a start.
    /// </summary>
    private DiskSpaceStatus CheckInitialDiskSpace()
    {
        try
        {
            var root = System.IO.Path.GetPathRoot(AppPaths.SessionsDirectory);
            if (string.IsNullOrEmpty(root))
                return DiskSpaceStatus.Ok;

            var drive = new DriveInfo(root);
            var freeRatio = (double)drive.AvailableFreeSpace / drive.TotalSize;

            if (freeRatio < DISK_SPACE_CRITICAL_THRESHOLD)
                return DiskSpaceStatus.Critical;
            if (freeRatio < DISK_SPACE_WARNING_THRESHOLD)
                return DiskSpaceStatus.Warning;

            return DiskSpaceStatus.Ok;
        }
        catch
        {
            return DiskSpaceStatus.Ok;
        }
    }

    /// <summary>
    /// Same thresholds as the initial check, on the database file's drive; Ok when no database is
    /// open or the check fails.
    /// </summary>
    private DiskSpaceStatus CheckDiskSpace()
    {
        if (_databasePath is null)
            return DiskSpaceStatus.Ok;

        try
        {
            var root = System.IO.Path.GetPathRoot(_databasePath);
            if (string.IsNullOrEmpty(root))
                return DiskSpaceStatus.Ok;

            var drive = new DriveInfo(root);
            var freeRatio = (double)drive.AvailableFreeSpace / drive.TotalSize;

            if (freeRatio < DISK_SPACE_CRITICAL_THRESHOLD)
                return DiskSpaceStatus.Critical;
            if (freeRatio < DISK_SPACE_WARNING_THRESHOLD)
                return DiskSpaceStatus.Warning;

            return DiskSpaceStatus.Ok;
        }
        catch
        {
            return DiskSpaceStatus.Ok;
        }
    }

    /// <summary>
    /// Live version of the initial gauge that also switches the banners; the warning banner stays
    /// hidden while the ignore flag is set.
    /// </summary>
    private void UpdateDiskSpaceIndicator()
    {
        if (_databasePath is null)
            return;

        try
        {
            var root = System.IO.Path.GetPathRoot(_databasePath);
            if (string.IsNullOrEmpty(root))
                return;

            var drive = new DriveInfo(root);
            var freeRatio = (double)drive.AvailableFreeSpace / drive.TotalSize;
            var percentFree = freeRatio * 100.0;

            InitialDiskSpaceBar.Value = percentFree;
            InitialDiskSpaceLabel.Text = $"{percentFree:F0}% free • {FormatBytes(drive.AvailableFreeSpace)} available on {root.TrimEnd('\\')}";

            // Update color based on threshold
            if (freeRatio < DISK_SPACE_CRITICAL_THRESHOLD)
            {
                InitialDiskSpaceBar.Foreground = new SolidColorBrush(Color.FromRgb(244, 67, 54)); // Red
                InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                InitialCriticalDiskWarning.Visibility = Visibility.Visible;
                WarningBanner.Visibility = Visibility.Collapsed;
                ErrorBanner.Visibility = Visibility.Visible;
            }
            else if (freeRatio < DISK_SPACE_WARNING_THRESHOLD)
            {
                InitialDiskSpaceBar.Foreground = new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange
                InitialLowDiskWarning.Visibility = Visibility.Visible;
                InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
                ErrorBanner.Visibility = Visibility.Collapsed;

                // The ignore flag only hides the banner here; whether messages are stored is
                // decided in HandleClientAsync.
                if (_ignoreLowDiskSpace)
                {
                    WarningBanner.Visibility = Visibility.Collapsed;
                }
                else
                {
                    WarningBanner.Visibility = Visibility.Visible;
                    WarningText.Text = "Low disk space - uncheck 'Ignore low disk space' to stop receiving";
                }
            }
            else
            {
                InitialDiskSpaceBar.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
                InitialLowDiskWarning.Visibility = Visibility.Collapsed;
                InitialCriticalDiskWarning.Visibility = Visibility.Collapsed;
                WarningBanner.Visibility = Visibility.Collapsed;
                ErrorBanner.Visibility = Visibility.Collapsed;
            }
        }
        catch
        {
            InitialDiskSpaceLabel.Text = "Unable to check disk space";
        }
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or TB is reached; 1,572,864 becomes 1536 KB, then 1.5,
    /// shown as "1.5 MB". Larger values stay in TB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        int order = 0;
        double size = bytes;
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }

    /// <summary>
    /// Reverses a session: stops listening, closes the client, disposes the repository, deletes the
    /// database and its SQLite -wal and -shm sidecars, and restores the start controls.
    /// </summary>
    private void Cleanup()
    {
        StopSpeedReadout();
        _cts?.Cancel();

        try { _listener?.Stop(); } catch { }

        lock (_clientLock)
        {
            if (_activeClient is not null)
            {
                try { _activeClient.Close(); } catch { }
                _activeClient = null;
            }
        }

        _repo?.Dispose();

        if (!string.IsNullOrEmpty(_databasePath))
        {
            try
            {
                // Pooled connections are cleared first so they release their file handles;
                // otherwise the deletes below could fail and be silently skipped.
                SqliteRepository.ClearConnectionPool(_databasePath);
                if (File.Exists(_databasePath))
                    File.Delete(_databasePath);
                if (File.Exists(_databasePath + "-wal"))
                    File.Delete(_databasePath + "-wal");
                if (File.Exists(_databasePath + "-shm"))
                    File.Delete(_databasePath + "-shm");
            }
            catch { }
        }

        StartButton.Visibility = Visibility.Visible;
        StopButton.Visibility = Visibility.Collapsed;
        ImportButton.Visibility = Visibility.Collapsed;
        StatusSection.Visibility = Visibility.Collapsed;
        IndexingSection.Visibility = Visibility.Collapsed;
        PortTextBox.IsEnabled = true;
        SendAckCheckBox.IsEnabled = true;
        IgnoreLowDiskSpaceCheckBox.IsEnabled = true;
        CancelButton.Content = "Cancel";
    }

    /// <summary>
    /// The order of checks: defer during start-up, skip everything for an import, confirm a
    /// discard, then hold the close until indexing or the receive loop has stopped.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // While start-up is still awaiting, defer the close until Start_Click finishes.
        if (_starting)
        {
            e.Cancel = true;
            _closeAfterStart = true;
            return;
        }
        // When DialogResult is true the caller keeps the receive database, so nothing is discarded.
        else if (DialogResult != true)
        {
            // Ask once before discarding a session that already holds received messages.
            var pendingCount = Volatile.Read(ref _messageCount);
            if (!_confirmedDiscard && pendingCount > 0 && !string.IsNullOrEmpty(_databasePath))
            {
                var plural = Pluralizer.FormatWithCount(pendingCount, "message", null);
                var noun = pendingCount == 1 ? "it" : "them";
                var suffix = pendingCount == 1 ? " It will be deleted if you close." : " They will be deleted if you close.";
                var choice = MessageBox.Show(
                    this,
                    $"You've received {plural}. Closing now will discard {noun}.\n\nClose anyway?" + suffix,
                    "Discard received messages?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (choice != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                _confirmedDiscard = true;
            }

            // Don't dispose the SQLite connection while indexing is running: cancel, drain, then close.
            if (_isIndexing)
            {
                // Cancels this close and signals indexing to stop; the helper calls Close again
                // afterwards, which re-enters here with _isIndexing false and _confirmedDiscard
                // set, so there is no second prompt.
                e.Cancel = true;
                _indexingCts?.Cancel();
                _ = CloseAfterIndexingStopsAsync();
                return;
            }
            else if (_acceptLoopTask is not null && !_acceptLoopTask.IsCompleted)
            {
                // Tear down the accept loop and wait for it asynchronously so the repository
                // is not disposed during an in-flight write and the UI thread is not blocked.
                e.Cancel = true;
                // Same teardown as StopListeningAsync, without the indexing step or the summary
                // text.
                _isListening = false;
                StopSpeedReadout();
                _cts?.Cancel();
                try { _listener?.Stop(); } catch { }
                lock (_clientLock)
                {
                    if (_activeClient is not null)
                    {
                        try { _activeClient.Close(); } catch { }
                        _activeClient = null;
                    }
                }
                // Once the loop has ended the helper clears _acceptLoopTask and calls Close, which
                // then falls through to base.OnClosing.
                _ = CloseAfterReceiveLoopStopsAsync();
                return;
            }
        }

        base.OnClosing(e);
    }

    /// <summary>
    /// _isIndexing is cleared before Close, so the re-entered OnClosing does not route back here.
    /// </summary>
    private async Task CloseAfterIndexingStopsAsync()
    {
        try
        {
            if (_indexingTask is not null)
                await _indexingTask;
        }
        catch
        {
            // Cancellation/indexing failures are non-fatal — Cleanup deletes the temp DB and
            // closes the receiver either way.
        }

        _isIndexing = false;
        Close();
    }

    private async Task CloseAfterReceiveLoopStopsAsync()
    {
        try
        {
            // Waits at most 5 seconds; on timeout the window still closes, so it cannot hang on a
            // stuck client.
            if (_acceptLoopTask is not null)
                await _acceptLoopTask.WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch
        {
            // Client teardown is best-effort and non-fatal.
        }

        _acceptLoopTask = null;
        Close();
    }

    /// <summary>
    /// For every close other than Import, Cleanup deletes the session's files; after Import the
    /// files are kept and only the repository is disposed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        // Only run full cleanup when the user did NOT request an import. DialogResult==true is
        // the success path; the caller still needs the receive database.
        if (DialogResult != true)
        {
            Cleanup();
        }
        else
        {
            _repo?.Dispose();
        }
        // The indexing token source is disposed on both paths, after any indexing wait has
        // finished.
        _indexingCts?.Dispose();

        base.OnClosed(e);
    }
}
