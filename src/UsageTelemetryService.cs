/*
 * Keeps a session's start, heartbeat and end events in a list that is mirrored to a JSON file, and
 * uploads it in batches to an HTTP endpoint. StartSession sets a session id, records the start row
 * and starts a timer whose Beat records a heartbeat; EndSession stops the timer, records the end
 * row and waits briefly for a last upload. Every write to the list happens under _queueLock and is
 * followed by a full rewrite of the file. FlushAsync lets only one upload run at a time, and it
 * removes rows only after the server accepts them. The enable gate and the identity source are
 * callbacks that are checked again on every call.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviRo;

/// <summary>
/// Fire-and-forget app session telemetry. Session start/end and each heartbeat
/// are recorded as rows in a disk-backed queue and sent in batched requests
/// (one row per event, up to 100 rows per request). Rows are dropped from the
/// queue only after the server returns a 2xx response; at most the last 1000
/// queued rows are kept.
/// </summary>
public sealed class UsageTelemetryService
{
    /// <summary>
    /// Default upload target for the public constructor; the internal constructor can take any URL
    /// instead.
    /// </summary>
    private const string Endpoint = "https://usage-service.example/api/app-usage.php";
    /// <summary>
    /// Despite its name, this 10-second value only serves as the per-request timeout for flushes
    /// that StartSession, Beat and FlushNowAsync start; the timer period comes from
    /// _heartbeatInterval.
    /// </summary>
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ShutdownFlushTimeout = TimeSpan.FromSeconds(2);
    private const int MaxStoredEvents = 1000;
    private const int MaxSendRequestRows = 100;
    /// <summary>
    /// Caps one FlushAsync call at 20 requests, so at most 20 × 100 = 2000 rows are sent per call
    /// before the gate is released.
    /// </summary>
    private const int MaxIterationsBeforeYieldingTurn = 20;

    /// <summary>
    /// Values read fresh from _identity for each event and each request: the key and machine id may
    /// be null, and the version goes into every row and a header.
    /// </summary>
    internal readonly record struct TelemetryIdentity(
        string? LicenseKey,
        string? MachineId,
        string AppVersion);

    private readonly HttpClient _httpClient;
    private readonly object _queueLock = new();
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// Oldest row first: trimming removes from index 0, and flushes send and remove from index 0.
    /// </summary>
    private readonly List<UsageEvent> _queued = [];
    private readonly string _queueFilePath;
    private readonly Func<TelemetryIdentity> _identity;
    private readonly Func<bool> _isEnabled;
    private readonly string _endpointUrl;
    private readonly TimeSpan _heartbeatInterval;
    /// <summary>
    /// Stays null until StartSession gets past the enable gate, and Beat and EndSession do nothing
    /// while it is null.
    /// </summary>
    private string? _sessionId;
    private Timer? _timer;

    private static readonly JsonSerializerOptions QueueJsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Exposed for tests: the session id of the active session, if any.</summary>
    internal string? SessionId => _sessionId;

    /// <summary>
    /// Default heartbeat is five minutes, and the queue file lives under the local app-data root.
    /// </summary>
    public UsageTelemetryService()
        : this(
            handler: null,
            queueFilePath: Path.Combine(AppPaths.LocalAppDataRoot, "usage-queue.json"),
            identity: CreateIdentity,
            isEnabled: IsTelemetryEnabled,
            endpointUrl: UpdateServiceConfig.ResolveAddress(Endpoint),
            heartbeatInterval: TimeSpan.FromMinutes(5))
    {
    }

    /// <summary>
    /// Constructor seam for tests: lets the telemetry HTTP transport, disk
    /// packet path, identity source, enable gate, endpoint URL and heartbeat
    /// cadence be replaced so the offline/retry and gating behaviours can be
    /// exercised deterministically.
    /// </summary>
    internal UsageTelemetryService(
        HttpMessageHandler? handler,
        string queueFilePath,
        Func<TelemetryIdentity> identity,
        Func<bool> isEnabled,
        string endpointUrl,
        TimeSpan heartbeatInterval)
    {
        // With disposeHandler false, a handler passed in stays owned by the caller; the 30-second
        // client timeout is an outer cap on top of each request's own token timeout.
        _httpClient = handler is null
            ? new HttpClient { Timeout = RequestTimeout }
            : new HttpClient(handler, disposeHandler: false) { Timeout = RequestTimeout };
        _queueFilePath = queueFilePath;
        _identity = identity;
        _isEnabled = isEnabled;
        _endpointUrl = endpointUrl;
        _heartbeatInterval = heartbeatInterval;

        // Survive a crash or power loss by loading any events still queued
        // on disk; they get retried on the next successful flush.
        LoadQueue();
    }

    public void StartSession()
    {
        try
        {
            if (!ShouldSend()) return;
            _sessionId = Guid.NewGuid().ToString();
            Record("session_start");
            // The start row is sent right away instead of waiting for the first beat; the task is
            // discarded because FlushAsync logs its own failures.
            _ = FlushAsync(HeartbeatInterval);
            // Due time and period are both _heartbeatInterval, so the first heartbeat comes one
            // full interval after start; the static lambda passes this as state rather than
            // capturing it.
            _timer = new Timer(
                static state => ((UsageTelemetryService)state!).Beat(null),
                this,
                _heartbeatInterval,
                _heartbeatInterval);
        }
        catch (Exception ex)
        {
            AppLogger.Info(DiagnosticsText.UsageBeginExceptionPrefix + AppLogger.Describe(ex));
        }
    }

    public void EndSession()
    {
        try
        {
            // Best-effort shutdown flush (capped) so a clean exit doesn't
            // strand the last session rows in the queue. The timer stops
            // before session_end is recorded so a late Beat cannot append
            // after it.
            try { _timer?.Dispose(); } catch { }
            // Clearing the field means a second EndSession call finds no timer to dispose.
            _timer = null;

            if (!ShouldSend() || _sessionId is null) return;
            Record("session_end");
            try
            {
                // Wait gives up after 2 seconds even if the flush is still queued behind another
                // one on _flushGate; the flush then goes on in the background, and the rows stay
                // on disk if the process exits first.
                Task.Run(() => FlushAsync(ShutdownFlushTimeout)).Wait(ShutdownFlushTimeout);
            }
            catch
            {
                // Swallow — telemetry must never break app shutdown.
            }
        }
        catch (Exception ex)
        {
            AppLogger.Info(DiagnosticsText.UsageEndExceptionPrefix + AppLogger.Describe(ex));
        }
    }

    private void Beat(object? state)
    {
        try
        {
            if (!ShouldSend() || _sessionId is null) return;
            // The heartbeat row is written to disk before any upload is tried, so a failed or
            // skipped flush still leaves it for the next attempt.
            Record("heartbeat");
            // FlushAsync is itself serialized via _flushGate to avoid overlapping
            // timer flushes; failure leaves the packet queued for the next cycle.
            _ = FlushAsync(HeartbeatInterval);
        }
        catch (Exception ex)
        {
            AppLogger.Info(DiagnosticsText.UsageHeartbeatExceptionPrefix + AppLogger.Describe(ex));
        }
    }

    /// <summary>
    /// Evaluates the enable gate on every event and every flush attempt, so an
    /// already-running session stops emitting events and flushing as soon as
    /// telemetry is turned off, and resumes once it is allowed again.
    /// Never throws.
    /// </summary>
    private bool ShouldSend()
    {
        try
        {
            return _isEnabled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// When the identity callback throws, the row still gets the unknown-value version rather than
    /// being dropped.
    /// </summary>
    private void Record(string type)
    {
        string appVersion;
        try
        {
            appVersion = _identity().AppVersion;
        }
        catch
        {
            appVersion = DiagnosticsText.UsageUnknownValue;
        }

        var ev = new UsageEvent
        {
            SessionId = _sessionId ?? DiagnosticsText.UsageUnknownValue,
            Type = type,
            Ts = DateTime.UtcNow.ToString(DiagnosticsText.UsageTimestampFormat, CultureInfo.InvariantCulture),
            AppVersion = appVersion
        };

        lock (_queueLock)
        {
            // Adding to a full queue drops the oldest row: with 1000 rows queued, adding one
            // removes index 0 and leaves 1000.
            _queued.Add(ev);
            while (_queued.Count > MaxStoredEvents) _queued.RemoveAt(0);
            // Persisting while holding the lock keeps the file in step with the list.
            PersistQueue();
        }
    }

    /// <summary>
    /// Flushes queued events (best-effort; silent on failure). Concurrent
    /// flushes are serialized through _flushGate. Up to 20 requests per call,
    /// each with at most 100 rows; every 2xx-acked batch is removed from memory
    /// and disk immediately, and a failed request leaves its rows queued for
    /// the next call and ends the drain.
    /// </summary>
    private async Task FlushAsync(TimeSpan timeout)
    {
        try
        {
            // The gate wait has no timeout, so a flush started while another one runs waits until
            // that one finishes.
            await _flushGate.WaitAsync().ConfigureAwait(false);
            try
            {
                for (var i = 0; i < MaxIterationsBeforeYieldingTurn; i++)
                {
                    List<UsageEvent> batch;
                    lock (_queueLock)
                    {
                        // An empty queue ends the drain early; for example, 250 rows go out as
                        // 100, 100 and 50, and the fourth pass returns here.
                        if (_queued.Count == 0) return;
                        // GetRange copies the rows, so the request works on a snapshot while
                        // Record keeps appending.
                        batch = _queued.GetRange(0, Math.Min(MaxSendRequestRows, _queued.Count));
                    }

                    // The first failed batch ends the call, leaving it and every later row queued.
                    if (!await SendBatchAsync(batch, timeout).ConfigureAwait(false)) return;

                    lock (_queueLock)
                    {
                        // Remove only THIS successful batch; rows appended while
                        // the request was running keep their original timestamps.
                        var removeCount = Math.Min(batch.Count, _queued.Count);
                        _queued.RemoveRange(0, removeCount);
                        PersistQueue();
                    }
                }
            }
            finally
            {
                // Released in finally so that a throw inside the loop cannot leave the gate held
                // and block every later flush.
                _flushGate.Release();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Info(DiagnosticsText.UsageFlushExceptionPrefix + AppLogger.Describe(ex));
        }
    }

    /// <summary>
    /// Uses the same 10-second per-request timeout as the timer-driven flushes.
    /// </summary>
    internal Task FlushNowAsync() => FlushAsync(HeartbeatInterval);

    internal IReadOnlyList<UsageEvent> GetPendingEvents()
    {
        lock (_queueLock)
        {
            // Returns a copy, so callers can enumerate it while the queue keeps changing.
            return _queued.ToList();
        }
    }

    private void LoadQueue()
    {
        try
        {
            if (!File.Exists(_queueFilePath))
            {
                return;
            }

            // A file holding JSON null gives a null list and leaves the queue empty.
            var loaded = JsonSerializer.Deserialize<List<UsageEvent>>(File.ReadAllText(_queueFilePath), QueueJsonOptions);
            if (loaded is null)
            {
                return;
            }

            lock (_queueLock)
            {
                _queued.Clear();
                _queued.AddRange(loaded);
                while (_queued.Count > MaxStoredEvents) _queued.RemoveAt(0);
            }
        }
        catch
        {
            // Any read/parse failure (corrupt JSON, IO error) just means
            // start with an empty queue.
        }
    }

    private void PersistQueue()
    {
        try
        {
            // Called from Record (lock held) and FlushAsync (lock held) —
            // serialize the in-memory queue exactly as-is so a flush actually
            // clears it on disk.
            var json = JsonSerializer.Serialize(_queued, QueueJsonOptions);
            // The whole list is written on every change, so an empty list gives a file that holds
            // an empty array rather than deleting the file.
            AtomicFile.WriteAllText(_queueFilePath, json);
        }
        catch
        {
            // Persisting is best-effort; losing the queue file just means
            // those pending events may not be retried after a restart.
        }
    }

    private static string GetAppVersion()
    {
        return Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? DiagnosticsText.UsageUnknownValue;
    }

    /// <summary>
    /// The license key is only reported for registered licenses; the machine
    /// id falls back to the locally computed one when the license has none.
    /// </summary>
    internal static TelemetryIdentity CreateIdentity()
    {
        var appVersion = GetAppVersion();
        try
        {
            var info = App.LicenseService.GetLicense();
            // Any license type other than Registered sends no key, and SendBatchAsync then leaves
            // out the license header.
            var key = info.Type == LicenseType.Registered ? info.RegistrationNumber : null;
            var machineId = string.IsNullOrWhiteSpace(info.MachineId) ? LicenseService.GetMachineId() : info.MachineId;
            return new TelemetryIdentity(key, machineId, appVersion);
        }
        catch
        {
            // When reading the license fails, the locally computed machine id is still sent, and
            // if that also fails only the version remains.
            try { return new TelemetryIdentity(null, LicenseService.GetMachineId(), appVersion); }
            catch { return new TelemetryIdentity(null, null, appVersion); }
        }
    }

    /// <summary>
    /// Default isEnabled gate: telemetry is disabled when the data-root
    /// override is in effect (tests) or when settings.json
    /// <c>usageTelemetryEnabled</c> is false.
    /// </summary>
    internal static bool IsTelemetryEnabled()
    {
        // The override check comes before the settings read, so the settings are never loaded
        // while it is set.
        if (AppPaths.DataRootOverride is not null)
        {
            return false;
        }

        try
        {
            return App.SettingsService.Load().UsageTelemetryEnabled;
        }
        catch
        {
            // Telemetry stays on when the settings cannot be read.
            return true;
        }
    }

    private async Task<bool> SendBatchAsync(List<UsageEvent> batch, TimeSpan timeout)
    {
        try
        {
            // Identity is read for each batch, so a license registered during the session takes
            // effect on the next request.
            var identity = _identity();
            var batchPayload = new UploadPayload
            {
                MachineId = identity.MachineId,
                Events = batch
            };
            // WhenWritingNull leaves machine_id out of the body when no id could be found.
            var json = JsonSerializer.Serialize(batchPayload, QueueJsonOptions);

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpointUrl);
            request.Content = new StringContent(json, Encoding.UTF8, DiagnosticsText.UsageJsonMediaType);
            if (!string.IsNullOrWhiteSpace(identity.LicenseKey))
            {
                request.Headers.TryAddWithoutValidation(DiagnosticsText.UsageLicenseKeyHeader, identity.LicenseKey);
            }
            if (!string.IsNullOrWhiteSpace(identity.AppVersion))
            {
                request.Headers.TryAddWithoutValidation(DiagnosticsText.UsageAppVersionHeader, identity.AppVersion);
            }

            using var cts = new CancellationTokenSource(timeout);
            using var response = await _httpClient.SendAsync(request, cts.Token).ConfigureAwait(false);
            // Only statuses 200 to 299 count as accepted; a redirect or error status leaves the
            // batch queued.
            return (int)response.StatusCode is >= 200 and < 300;
        }
        catch
        {
            // Timeouts, network errors and identity exceptions all become false, which ends the
            // drain and keeps the rows queued.
            return false;
        }
    }

    /// <summary>
    /// Wire shape of the batched POST body.
    /// </summary>
    private sealed class UploadPayload
    {
        [JsonPropertyName("machine_id")]
        public string? MachineId { get; set; }

        [JsonPropertyName("events")]
        public List<UsageEvent> Events { get; set; } = [];
    }

    /// <summary>
    /// The same shape is used for the queue file on disk and for each entry of the upload's events
    /// array, so renaming a JSON property affects both.
    /// </summary>
    internal sealed class UsageEvent
    {
        [JsonPropertyName("session_id")]
        public string SessionId { get; set; } = DiagnosticsText.UsageUnknownValue;

        [JsonPropertyName("type")]
        public string Type { get; set; } = DiagnosticsText.UsageUnknownValue;

        [JsonPropertyName("ts")]
        public string Ts { get; set; } = DiagnosticsText.UsageUnknownValue;

        [JsonPropertyName("app_version")]
        public string? AppVersion { get; set; }
    }
}
