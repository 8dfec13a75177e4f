/*
 * Keeps diagnostic reports in a capped list that is mirrored to a JSON file and posts them one at
 * a time to the diagnostics endpoint. Submit, SubmitAndWait and FlushQueuedInBackground check the
 * reporting toggle, append to the list under _marshalLock and save it, then start
 * FlushQueuedCoreAsync on the thread pool. Flushes run one at a time behind _flushGate and send
 * the oldest entry first. An entry is removed only after a 2xx reply. CreateReport builds a report
 * from process, assembly, system and disk probes.
 */
namespace WelviRo;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Ships the diagnostic reports this app produces (for example a hung-UI-thread "Freeze" report)
/// to the app-diagnostics endpoint, authenticated with the X-License-Key header.
/// Three properties hold:
///  1. It never throws into the caller. Every path is wrapped.
///  2. It is opt-out. Submit / SubmitAndWait / FlushQueuedInBackground honour the reporting toggle.
///  3. It queues FIRST (on the caller's thread, durable on disk), then delivers on a background
///     task under a gate, so a report survives even if the process exits mid-send.
/// </summary>
public sealed class DiagnosticReportService
{
    /// <summary>
    /// Used whenever isolated mode is off, or when the test variable is empty.
    /// </summary>
    private const string DefaultEndpoint = "https://diagnostics.example/api/app-diagnostics.php";

    // Test-only override of the endpoint: honoured only in isolated mode
    // (AppPaths.DataRootOverride set), so the service POSTs there instead of DefaultEndpoint.
    internal const string TestEndpointVariable = "WELVIRO_DIAG_TEST_ENDPOINT";

    // Upper bound on queued reports; the oldest are dropped first.
    private const int MaxReportLength = 20;

    /// <summary>
    /// At most this many reports are sent per flush. With 20 queued, one flush sends 10 and the
    /// rest wait for the next Submit or FlushQueuedInBackground.
    /// </summary>
    private const int FlushCap = 10;

    /// <summary>
    /// Default per-send timeout for background flushes. SubmitAndWait passes its own bound instead.
    /// </summary>
    private static readonly TimeSpan BeaconTimeout = TimeSpan.FromSeconds(20);

    // WhenWritingNull so empty optional fields are omitted rather than sent as noise.
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _http;

    /// <summary>
    /// Guards _pending and every SaveQueue call. The network send always happens outside it, so
    /// Enqueue never waits on I/O.
    /// </summary>
    private readonly object _marshalLock = new();
    /// <summary>
    /// Lets only one flush run at a time, so two flushes never send the same head entry.
    /// </summary>
    private readonly SemaphoreSlim _flushGate = new(1, 1);
    private readonly List<DiagnosticReport> _pending = new();

    private readonly string _queueFilePath;

    private readonly Func<UsageTelemetryService.TelemetryIdentity> _identity;

    private readonly Func<bool> _isReportingEnabled;

    // Resolved at construction (see ResolveEndpointUrl).
    private readonly string _endpointUrl;

    /// <summary>
    /// In isolated mode, reporting is on only when the test variable is non-blank, so an isolated
    /// run without it neither queues nor sends. Otherwise the user's telemetry setting decides.
    /// </summary>
    public DiagnosticReportService() : this(
        handler: null,
        queueFilePath: Path.Combine(AppPaths.LocalAppDataRoot, "diag_reports.json"),
        identity: UsageTelemetryService.CreateIdentity,
        isEnabled: static () => AppPaths.DataRootOverride != null
            ? !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(TestEndpointVariable))
            : UsageTelemetryService.IsTelemetryEnabled(),
        endpointUrl: ResolveEndpointUrl())
    {
    }

    // Endpoint precedence: the test-only override env var wins ONLY in isolated mode
    // (DataRootOverride non-null); otherwise DefaultEndpoint, moved by the server-base setting.
    private static string ResolveEndpointUrl()
    {
        if (AppPaths.DataRootOverride != null)
        {
            var endpoint = Environment.GetEnvironmentVariable(TestEndpointVariable);
            if (endpoint is { Length: > 0 })
            {
                return endpoint;
            }
        }

        return UpdateServiceConfig.ResolveAddress(DefaultEndpoint);
    }

    internal DiagnosticReportService(
        HttpMessageHandler handler,
        string queueFilePath,
        Func<UsageTelemetryService.TelemetryIdentity> identity,
        Func<bool> isEnabled,
        string endpointUrl)
    {
        // The 60-second client timeout sits above the per-send CancellationTokenSource, so the
        // shorter sendTimeout normally ends a stalled send. With disposeHandler false, the caller
        // keeps ownership of a supplied handler.
        _http = handler is null
            ? new HttpClient { Timeout = TimeSpan.FromSeconds(60) }
            : new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(60) };
        _queueFilePath = queueFilePath;
        _identity = identity;
        _isReportingEnabled = isEnabled;
        _endpointUrl = endpointUrl;
        // Brings a queue left by an earlier run into memory without sending it. Only a later flush
        // delivers it.
        LoadQueue();
    }

    /// <summary>POST body for app-diagnostics.php: machine_id + a one-element reports list.</summary>
    private sealed class ReportPayload
    {
        [JsonPropertyName("machine_id")]
        public string? MachineId { get; set; }

        [JsonPropertyName("reports")]
        public List<DiagnosticReport> Reports { get; set; } = new();
    }

    private bool IsReportingEnabled()
    {
        try
        {
            // A throwing toggle counts as opted out, so a faulty setting never lets reports
            // through.
            return _isReportingEnabled();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Queues then delivers one diagnostic report in the background, honouring the reporting
    /// toggle. Never throws into or blocks the caller: the report is durable before any network wait.
    /// </summary>
    public void Submit(DiagnosticReport report)
    {
        try
        {
            if (!IsReportingEnabled())
            {
                return;
            }

            // The report is saved to disk before any network work starts, so it survives a process
            // exit during the send.
            Enqueue(report);

            // Deliver asynchronously. The Task is thrown away on purpose—the caller
            // must not block on network I/O.
            _ = Task.Run(FlushQueuedCoreAsync);
        }
        catch (Exception ex)
        {
            AppLogger.Info("DiagnosticReportService.Submit failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Submit that waits up to a bound, for shutdown: the report is QUEUED first (durable even if no
    /// network happens), then delivery is started as a background Task and awaited only up to
    /// <paramref name="wait"/>, which is also the send timeout, so a hung connection can never stall
    /// shutdown. An undelivered report stays queued for the next FlushQueuedInBackground.
    /// Same opt-out and never-throw posture as Submit.
    /// </summary>
    public void SubmitAndWait(DiagnosticReport report, TimeSpan wait)
    {
        try
        {
            if (!IsReportingEnabled())
            {
                return;
            }

            Enqueue(report);

            try
            {
                // wait serves both as the send timeout and as the Wait bound. If another flush
                // holds the gate, Wait returns after the bound while this delivery keeps running
                // in the background.
                var delivery = Task.Run(() => FlushQueuedCoreAsync(wait));
                delivery.Wait(wait);
            }
            catch
            {
                // Timeout or failure: the report is already queued, so a later flush can still deliver it.
            }
        }
        catch (Exception ex)
        {
            AppLogger.Info("DiagnosticReportService.Submit failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Delivers anything still queued from an earlier run (the queue is durable across
    /// crashes), so reports are not stranded. No-op while opted out or when the queue is empty;
    /// entries stay queued while offline.
    /// </summary>
    public void FlushQueuedInBackground()
    {
        try
        {
            if (!IsReportingEnabled())
            {
                return;
            }

            // Checking under the lock avoids starting a thread-pool task when nothing is queued.
            lock (_marshalLock)
            {
                if (_pending.Count == 0)
                {
                    return;
                }
            }

            _ = Task.Run(FlushQueuedCoreAsync);
        }
        catch
        {
            // Best-effort—never throw out of startup or shutdown.
        }
    }

    private void Enqueue(DiagnosticReport report)
    {
        lock (_marshalLock)
        {
            _pending.Add(report);
            // Keeps the newest reports. For example, with 20 queued, adding one removes the
            // oldest, leaving 20.
            while (_pending.Count > MaxReportLength)
            {
                _pending.RemoveAt(0);
            }

            // Runs while the lock is held, so the file always matches the list as it stood after
            // this change.
            SaveQueue();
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

            var loaded = JsonSerializer.Deserialize<List<DiagnosticReport>>(File.ReadAllText(_queueFilePath), JsonOptions);
            if (loaded is null)
            {
                return;
            }

            lock (_marshalLock)
            {
                _pending.Clear();
                // Entries without a ReportId are dropped, so the id-based removal in
                // FlushQueuedCoreAsync always has an id to match on.
                _pending.AddRange(loaded.Where(static r => !string.IsNullOrEmpty(r.ReportId)));
                // Applies the same cap to a file that holds more entries, dropping the oldest.
                while (_pending.Count > MaxReportLength)
                {
                    _pending.RemoveAt(0);
                }
            }
        }
        catch
        {
            // Corrupt/unreadable queue → start empty; never throw out of startup.
        }
    }

    private void SaveQueue()
    {
        try
        {
            // Serializes _pending directly, which is only consistent because both callers hold
            // _marshalLock.
            AtomicFile.WriteAllText(_queueFilePath, JsonSerializer.Serialize(_pending, JsonOptions));
        }
        catch
        {
            // Durability is best-effort; the in-memory queue still drains this session.
        }
    }

    /// <summary>
    /// Delivers queued diagnostic reports, serialized on _flushGate so concurrent
    /// delivery cannot reorder or duplicate. Only a successful send dequeues;
    /// failures stay queued for the next flush.
    /// </summary>
    private Task FlushQueuedCoreAsync()
    {
        return FlushQueuedCoreAsync(BeaconTimeout);
    }

    private async Task FlushQueuedCoreAsync(TimeSpan sendTimeout)
    {
        try
        {
            // Waits before the inner try, so Release runs only when the gate was actually taken.
            await _flushGate.WaitAsync().ConfigureAwait(false);
            try
            {
                for (int i = 0; i < FlushCap; i++)
                {
                    DiagnosticReport first;
                    lock (_marshalLock)
                    {
                        if (_pending.Count == 0)
                        {
                            return;
                        }

                        // The head is only read here, not removed. It stays queued until the send
                        // succeeds.
                        first = _pending[0];
                    }

                    // A failed head ends the flush instead of moving on, which keeps delivery in
                    // queue order.
                    if (!await SendOneAsync(first, sendTimeout).ConfigureAwait(false))
                    {
                        return;
                    }

                    lock (_marshalLock)
                    {
                        // During the send, Enqueue may have trimmed the head away. In that case
                        // the sent report is removed by ReportId wherever it still sits, or
                        // nothing is removed.
                        if (_pending.Count > 0 && ReferenceEquals(_pending[0], first))
                        {
                            _pending.RemoveAt(0);
                        }
                        else
                        {
                            _pending.RemoveAll(report => report.ReportId == first.ReportId);
                        }

                        SaveQueue();
                    }
                }
            }
            finally
            {
                _flushGate.Release();
            }
        }
        catch (Exception ex)
        {
            AppLogger.Info("DiagnosticReportService.FlushQueuedCoreAsync failed: " + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Sends one report with a ReportPayload body + the license/version headers. True ONLY on 2xx;
    /// errors return false so the entry stays queued. Identity is resolved here, on the background thread.
    /// </summary>
    private async Task<bool> SendOneAsync(DiagnosticReport report, TimeSpan sendTimeout)
    {
        try
        {
            // Identity is resolved for each send. If it throws, the catch returns false and the
            // report stays queued.
            var id = _identity();
            var payload = new ReportPayload
            {
                MachineId = id.MachineId,
                Reports = new List<DiagnosticReport> { report }
            };

            using var request = new HttpRequestMessage(HttpMethod.Post, _endpointUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json")
            };

            // Headers are added only when their values are non-blank. Otherwise the request goes
            // out without them.
            if (!string.IsNullOrWhiteSpace(id.LicenseKey))
            {
                request.Headers.TryAddWithoutValidation("X-License-Key", id.LicenseKey);
            }

            if (!string.IsNullOrWhiteSpace(id.AppVersion))
            {
                request.Headers.TryAddWithoutValidation("X-App-Version", id.AppVersion);
            }

            // When sendTimeout expires, SendAsync is cancelled. The resulting exception is caught
            // and becomes false.
            using var cts = new CancellationTokenSource(sendTimeout);
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            // Only 200–299 counts as delivered. For example, 204 dequeues the report, while 500
            // leaves it queued.
            return (int)response.StatusCode is >= 200 and <= 299;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Awaitable flush with the default timeout. It skips the reporting toggle check.
    /// </summary>
    internal Task FlushAsync()
    {
        return FlushQueuedCoreAsync();
    }

    internal IReadOnlyList<DiagnosticReport> GetPendingReports()
    {
        lock (_marshalLock)
        {
            // Returns a copy, so callers can enumerate it without holding the lock.
            return _pending.ToList();
        }
    }

    /// <summary>
    /// Assembles a diagnostic report with the install and process details. Every probe independently
    /// swallows its own exception: a failed probe leaves that field null rather than failing report assembly.
    /// </summary>
    internal static DiagnosticReport CreateReport(
        string kind,
        string? incidentId = null)
    {
        var reportId = Guid.NewGuid().ToString();
        var report = new DiagnosticReport
        {
            ReportId = reportId,
            IncidentId = incidentId ?? reportId,
            Kind = kind,
            Ts = DateTime.UtcNow.ToString(Resources2.UiStrings.aid(), CultureInfo.InvariantCulture)
        };

        try
        {
            report.SessionId = App.UsageTelemetry.SessionId;
        }
        catch
        {
            // Non-fatal: a report without a session id is still a report.
        }

        try
        {
            var asm = typeof(DiagnosticReportService).Assembly;
            report.AppVersion = asm.GetName().Version?.ToString(3);
            // Uses the assembly metadata entry whose key matches Resources2.UiStrings.BEl().
            // Without it, the module version id is used, which differs between compilations.
            report.BuildId = asm.GetCustomAttributes<AssemblyMetadataAttribute>()
                                .FirstOrDefault(static a => a.Key == Resources2.UiStrings.BEl())?.Value
                             ?? typeof(DiagnosticReportService).Module.ModuleVersionId.ToString();
            report.BuildLabel = Truncate(asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
        }
        catch
        {
            // Non-fatal.
        }

        try
        {
            report.Os = Truncate(RuntimeInformation.OSDescription);
        }
        catch
        {
            // Non-fatal.
        }

        try
        {
            report.CpuCount = Environment.ProcessorCount;
        }
        catch
        {
            // Non-fatal.
        }

        try
        {
            using var process = Process.GetCurrentProcess();
            // Converts bytes to whole MiB by integer division. For example, 157,286,400 bytes
            // gives 150.
            report.MemPrivateMb = (int)(process.PrivateMemorySize64 / (1024 * 1024));
            // Clamped to zero if the start time comes out later than now.
            report.UptimeS = (int)Math.Max(0d, (DateTime.Now - process.StartTime).TotalSeconds);
        }
        catch
        {
            // Non-fatal.
        }

        try
        {
            // Reports free space on the drive that holds the local app data root. A path without a
            // root leaves DiskFreeMb null.
            var root = Path.GetPathRoot(AppPaths.LocalAppDataRoot);
            if (!string.IsNullOrEmpty(root))
            {
                report.DiskFreeMb = new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
            }
        }
        catch
        {
            // Non-fatal.
        }

        return report;
    }

    private static string? Truncate(string? text)
    {
        const int max = 100;
        // A 130-character value keeps its first 100 characters. Null and shorter values pass
        // through unchanged.
        return text is { Length: > max } ? text[..max] : text;
    }
}
