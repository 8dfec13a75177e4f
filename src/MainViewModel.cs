using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using App.Diagnostics;

namespace WelviRo;

public sealed class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Collection order is tab order; MoveDocument reorders it in place.
    /// </summary>
    private readonly ObservableCollection<DocumentViewModel> _documents = new();
    private DocumentViewModel? _activeDocument;
    private string _statusText = AppStrings.ReadyStatus;
    private System.Timers.Timer? _monitorTimer;
    private bool _showResourceStats;
    private PerformanceCounter? _cpuCounter;
    private string _cpuUsage = AppStrings.Dash;
    private string _ramUsage = AppStrings.Dash;
    private string _diskUsage = AppStrings.Dash;
    private string _diskSpeed = AppStrings.Dash;
    private string _networkUsage = AppStrings.Dash;
    private double _cpuPercent;
    private double _ramPercent;
    private IReadOnlyList<double> _diskSpeedHistory = Array.Empty<double>();
    private IReadOnlyList<double> _networkHistory = Array.Empty<double>();
    /// <summary>
    /// Rolling buffers of at most 20 samples each; the public history properties get copies of
    /// them.
    /// </summary>
    private readonly List<double> _diskSpeedSamples = new(20);
    private readonly List<double> _networkSpeedSamples = new(20);
    /// <summary>
    /// Stays zero until InitializeCounters succeeds, and RamPercent is not updated while it is
    /// zero.
    /// </summary>
    private long _totalMemoryBytes;
    private string _sessionStorage = AppStrings.StorageDash;
    private bool _sessionDiskLow;
    /// <summary>
    /// Cleared by CloseDocumentCore when a document it involves is closed.
    /// </summary>
    private StructureCompareSession? _keptStructureCompare;

    public string SessionStorage
    {
        get => _sessionStorage;
        private set
        {
            _sessionStorage = value;
            OnPropertyChanged();
        }
    }

    public bool SessionDiskLow
    {
        get => _sessionDiskLow;
        private set
        {
            _sessionDiskLow = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The preserved set is loaded before either sweep so that database files for a session about
    /// to be restored survive. A null set means every non-Untitled .db file in both directories is
    /// deleted.
    /// </summary>
    public MainViewModel()
    {
        var preserved = LoadPreservedSessionPaths();
        SweepOrphanTempFiles(AppPaths.SessionsDirectory, preserved);
        SweepOrphanTempFiles(AppPaths.LegacyTempRoot, preserved);
    }

    /// <summary>
    /// Returns null when restore is off, the schema version is not 1, there are no documents,
    /// nothing resolves, or anything throws. Each resolved path adds three case-insensitive
    /// entries: for "a.db" these are "a.db" plus that name with the WAL and SHM suffixes.
    /// </summary>
    private static HashSet<string>? LoadPreservedSessionPaths()
    {
        try
        {
            var settings = App.SettingsService.Load();
            if (!settings.ShouldRestoreSession() || settings.LastSessionSchemaVersion != 1 || settings.LastSessionDocuments == null)
            {
                return null;
            }

            var preserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var doc in settings.LastSessionDocuments)
            {
                // Entries whose path does not resolve are skipped rather than failing the whole
                // set.
                var path = SessionMigrationService.ResolveSessionDatabasePath(doc?.DatabasePath, null);
                if (path == null)
                {
                    continue;
                }

                preserved.Add(path);
                preserved.Add(path + AppPaths.WalSuffix);
                preserved.Add(path + AppPaths.ShmSuffix);
            }

            return preserved.Count > 0 ? preserved : null;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Session restore verification failed before startup sweep: " + AppLogger.Describe(ex));
            return null;
        }
    }

    /// <summary>
    /// Only files matching *.db directly in dir are considered. A failed delete is logged and the
    /// loop moves on, and a failure to enumerate the directory is logged as an error. Neither kind
    /// of failure propagates to the constructor.
    /// </summary>
    private static void SweepOrphanTempFiles(string dir, ISet<string>? preserve)
    {
        try
        {
            if (!Directory.Exists(dir))
            {
                return;
            }

            foreach (var file in Directory.GetFiles(dir, "*.db"))
            {
                var name = Path.GetFileName(file);
                // Names starting with "Untitled" in any case are always kept. CreateNewDocument
                // uses this prefix.
                if (name.StartsWith("Untitled", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The match is on the full path string returned by Directory.GetFiles, ignoring
                // case, so it must be in the same form as the resolved session paths.
                if (preserve != null && preserve.Contains(file))
                {
                    continue;
                }

                try
                {
                    File.Delete(file);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"Could not delete orphan temp file {Path.GetFileName(file)}: {AppLogger.Describe(ex)}");
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("SweepOrphanTempFiles root error", ex);
        }
    }

    public ObservableCollection<DocumentViewModel> Documents => _documents;

    /// <summary>
    /// A change re-raises the Has* flags and copies the new document's status into StatusText.
    /// Setting null leaves StatusText as it was, because UpdateStatusText ignores a null document.
    /// </summary>
    public DocumentViewModel? ActiveDocument
    {
        get => _activeDocument;
        set
        {
            if (!ReferenceEquals(_activeDocument, value))
            {
                _activeDocument = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(HasDocuments));
                OnPropertyChanged(nameof(HasNoDocuments));
                OnPropertyChanged(nameof(HasMultipleDocuments));
                UpdateStatusText();
            }
        }
    }

    public bool HasDocuments => _documents.Count > 0;

    public bool HasNoDocuments => _documents.Count == 0;

    public bool HasMultipleDocuments => _documents.Count > 1;

    public bool IsAnyDocumentLoading => _documents.Any(d => d.IsProgressVisible);

    public bool HasAnyEmptyDocument => _documents.Any(d => !d.HasData);

    /// <summary>
    /// False while any tab shows progress or any tab has no data. For example, one open tab with
    /// HasData false blocks a second new tab.
    /// </summary>
    public bool CanAddNewTab => !IsAnyDocumentLoading && !HasAnyEmptyDocument;

    public string StatusText
    {
        get => _statusText;
        set
        {
            _statusText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Setting the current value again does nothing, so the timer is never started twice from here.
    /// </summary>
    public bool ShowResourceStats
    {
        get => _showResourceStats;
        set
        {
            if (_showResourceStats != value)
            {
                _showResourceStats = value;
                OnPropertyChanged();
                if (value)
                {
                    StartMonitoring();
                }
                else
                {
                    StopMonitoring();
                }
            }
        }
    }

    public string CpuUsage
    {
        get => _cpuUsage;
        private set
        {
            _cpuUsage = value;
            OnPropertyChanged();
        }
    }

    public string RamUsage
    {
        get => _ramUsage;
        private set
        {
            _ramUsage = value;
            OnPropertyChanged();
        }
    }

    public string DiskUsage
    {
        get => _diskUsage;
        private set
        {
            _diskUsage = value;
            OnPropertyChanged();
        }
    }

    public string DiskSpeed
    {
        get => _diskSpeed;
        private set
        {
            _diskSpeed = value;
            OnPropertyChanged();
        }
    }

    public string NetworkUsage
    {
        get => _networkUsage;
        private set
        {
            _networkUsage = value;
            OnPropertyChanged();
        }
    }

    public double CpuPercent
    {
        get => _cpuPercent;
        private set
        {
            _cpuPercent = value;
            OnPropertyChanged();
        }
    }

    public double RamPercent
    {
        get => _ramPercent;
        private set
        {
            _ramPercent = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<double> DiskSpeedHistory
    {
        get => _diskSpeedHistory;
        private set
        {
            _diskSpeedHistory = value;
            OnPropertyChanged();
        }
    }

    public IReadOnlyList<double> NetworkHistory
    {
        get => _networkHistory;
        private set
        {
            _networkHistory = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Each new tab gets a unique name such as Untitled_ followed by 32 hex digits. The handler is
    /// attached before the document is added, and setting ActiveDocument already updates the
    /// status.
    /// </summary>
    public DocumentViewModel CreateNewDocument()
    {
        var dbPath = Path.Combine(
            AppPaths.SessionsDirectory,
            $"Untitled_{Guid.NewGuid():N}.db");

        var doc = new DocumentViewModel(dbPath);
        doc.PropertyChanged += OnDocumentPropertyChanged;
        _documents.Add(doc);
        ActiveDocument = doc;

        OnPropertyChanged(nameof(HasDocuments));
        OnPropertyChanged(nameof(HasNoDocuments));
        OnPropertyChanged(nameof(HasMultipleDocuments));
        OnPropertyChanged(nameof(HasAnyEmptyDocument));
        OnPropertyChanged(nameof(CanAddNewTab));

        return doc;
    }

    /// <summary>
    /// The caller supplies the path, and this method does not check whether the file exists.
    /// </summary>
    public DocumentViewModel CreateDocumentFromExistingDatabase(string databasePath)
    {
        var doc = new DocumentViewModel(databasePath);
        doc.PropertyChanged += OnDocumentPropertyChanged;
        _documents.Add(doc);
        ActiveDocument = doc;
        OnPropertyChanged(nameof(HasDocuments));
        OnPropertyChanged(nameof(HasNoDocuments));
        OnPropertyChanged(nameof(HasMultipleDocuments));
        OnPropertyChanged(nameof(HasAnyEmptyDocument));
        OnPropertyChanged(nameof(CanAddNewTab));
        return doc;
    }

    /// <summary>
    /// Deletes the tab's backing files. CloseDocumentPreservingDatabase is the same close but keeps
    /// them.
    /// </summary>
    public void CloseDocument(DocumentViewModel doc)
    {
        CloseDocumentCore(doc, deleteBackingFiles: true);
    }

    internal StructureCompareSession? KeptStructureCompare
    {
        get => _keptStructureCompare;
        set
        {
            if (ReferenceEquals(_keptStructureCompare, value))
            {
                return;
            }

            _keptStructureCompare = value;
            OnPropertyChanged(nameof(HasKeptStructureCompare));
        }
    }

    public bool HasKeptStructureCompare => _keptStructureCompare != null;

    public void CloseDocumentPreservingDatabase(DocumentViewModel doc)
    {
        CloseDocumentCore(doc, deleteBackingFiles: false);
    }

    /// <summary>
    /// The handler is detached first so that events raised while the document is detached do not
    /// reach this view model. The document is also removed before a new active tab is chosen, so
    /// FirstOrDefault cannot pick the closing document.
    /// </summary>
    private void CloseDocumentCore(DocumentViewModel doc, bool deleteBackingFiles)
    {
        var sw = Stopwatch.StartNew();
        doc.PropertyChanged -= OnDocumentPropertyChanged;

        _documents.Remove(doc);
        if (KeptStructureCompare?.InvolvesDocument(doc) == true)
        {
            KeptStructureCompare = null;
        }
        doc.Detach();
        // The returned task is not awaited, so this method returns before the storage is released.
        doc.ReleaseStorageAsync(deleteBackingFiles);

        // The active tab changes only when the closed tab was active. It becomes the first
        // remaining tab, or null when none is left.
        if (ReferenceEquals(ActiveDocument, doc))
        {
            ActiveDocument = _documents.FirstOrDefault();
        }

        // Optimized, non-blocking mode lets the runtime decide whether a gen-2 collection actually
        // runs.
        GC.Collect(2, GCCollectionMode.Optimized, blocking: false);

        OnPropertyChanged(nameof(HasDocuments));
        OnPropertyChanged(nameof(HasNoDocuments));
        OnPropertyChanged(nameof(HasMultipleDocuments));
        OnPropertyChanged(nameof(HasAnyEmptyDocument));
        OnPropertyChanged(nameof(CanAddNewTab));
        // When no tab remains, the status is reset here because UpdateStatusText skips a null
        // active document.
        if (!HasDocuments)
        {
            StatusText = AppStrings.ReadyStatus;
        }

        // Closes that take longer than 250 ms are logged with the database file name.
        if (sw.ElapsedMilliseconds > 250)
        {
            AppLogger.Warn($"CloseDocumentCore for {Path.GetFileName(doc.DatabasePath)} took {sw.ElapsedMilliseconds}ms");
        }
    }

    /// <summary>
    /// Equal or out-of-range indices are ignored silently. With 3 tabs, Move(0,2) puts the first
    /// tab last, while Move(0,3) does nothing.
    /// </summary>
    public void MoveDocument(int fromIndex, int toIndex)
    {
        if (fromIndex == toIndex)
        {
            return;
        }

        if (fromIndex < 0 || fromIndex >= _documents.Count)
        {
            return;
        }

        if (toIndex < 0 || toIndex >= _documents.Count)
        {
            return;
        }

        _documents.Move(fromIndex, toIndex);
    }

    public void CloseAllDocuments()
    {
        // A snapshot is iterated because CloseDocument removes items from _documents. Every tab's
        // backing files are deleted.
        foreach (var doc in _documents.ToList())
        {
            CloseDocument(doc);
        }
    }

    /// <summary>
    /// Status text is taken only from the active document. ProgressPercent changes are the signal
    /// to re-evaluate IsAnyDocumentLoading, and HasData changes re-evaluate HasAnyEmptyDocument;
    /// both also re-evaluate CanAddNewTab.
    /// </summary>
    private void OnDocumentPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (ReferenceEquals(sender, _activeDocument) && e.PropertyName == nameof(DocumentViewModel.StatusText))
        {
            UpdateStatusText();
        }

        if (e.PropertyName == nameof(DocumentViewModel.IsProgressVisible))
        {
            OnPropertyChanged(nameof(IsAnyDocumentLoading));
            OnPropertyChanged(nameof(CanAddNewTab));
        }

        if (e.PropertyName == nameof(DocumentViewModel.HasData))
        {
            OnPropertyChanged(nameof(HasAnyEmptyDocument));
            OnPropertyChanged(nameof(CanAddNewTab));
        }
    }

    private void UpdateStatusText()
    {
        if (_activeDocument != null)
        {
            StatusText = _activeDocument.StatusText;
        }
    }

    /// <summary>
    /// All errors are swallowed, so one locked file does not stop the deletion of the others.
    /// </summary>
    private static void DeleteFileIfExists(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs on a timer thread. It sums the database, WAL and SHM file sizes of every open tab and
    /// adds the free space on the drive that holds the sessions directory.
    /// </summary>
    private void UpdateSessionStorageInfo()
    {
        try
        {
            long docDataBytes = 0;
            // A snapshot is taken so that tabs added or removed during the loop do not invalidate
            // the enumeration.
            foreach (var doc in _documents.ToArray())
            {
                var dbPath = doc.DatabasePath;
                if (string.IsNullOrEmpty(dbPath))
                {
                    continue;
                }

                // The empty suffix stands for the database file itself. A file that is missing or
                // unreadable adds nothing.
                foreach (var suffix in new[] { "", AppPaths.WalSuffix, AppPaths.ShmSuffix })
                {
                    try
                    {
                        var fi = new FileInfo(dbPath + suffix);
                        if (fi.Exists)
                        {
                            docDataBytes += fi.Length;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // If the drive cannot be read, the text shows only the data size and the low flag
            // stays false.
            var freeText = "";
            bool diskLow = false;
            try
            {
                var driveRoot = Path.GetPathRoot(AppPaths.SessionsDirectory);
                if (!string.IsNullOrEmpty(driveRoot))
                {
                    var drive = new DriveInfo(driveRoot);
                    if (drive.TotalSize > 0)
                    {
                        // The low flag is set below 10% free space. For example, 40 GB free on a
                        // 500 GB drive gives 0.08, which is low.
                        diskLow = (double)drive.AvailableFreeSpace / drive.TotalSize < 0.10;
                        freeText = " • " + ProgressEstimator.FormatBytes(drive.AvailableFreeSpace) + " free";
                    }
                }
            }
            catch
            {
            }

            SessionStorage = ProgressEstimator.FormatBytes(docDataBytes) + freeText;
            SessionDiskLow = diskLow;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Session storage info failed: " + AppLogger.Describe(ex));
        }
    }

    /// <summary>
    /// Does nothing if a timer already exists. Both handlers share the one-second timer. Until
    /// InitializeCounters finishes in the background, _cpuCounter is null, so ticks skip the CPU
    /// figures.
    /// </summary>
    private void StartMonitoring()
    {
        if (_monitorTimer != null)
        {
            return;
        }

        _monitorTimer = new System.Timers.Timer(1000);
        _monitorTimer.Elapsed += OnMonitorTimerElapsed;
        _monitorTimer.Elapsed += OnStorageMonitorElapsed;
        _monitorTimer.Start();

        Task.Run(InitializeCounters);
    }

    /// <summary>
    /// Resets the percentages and histories, but CpuUsage, RamUsage, DiskUsage and the other text
    /// values keep their last shown values.
    /// </summary>
    private void StopMonitoring()
    {
        _monitorTimer?.Stop();
        _monitorTimer?.Dispose();
        _monitorTimer = null;

        _cpuCounter?.Dispose();
        _cpuCounter = null;

        CpuPercent = 0;
        RamPercent = 0;
        _diskSpeedSamples.Clear();
        _networkSpeedSamples.Clear();
        DiskSpeedHistory = Array.Empty<double>();
        NetworkHistory = Array.Empty<double>();
    }

    /// <summary>
    /// Any failure outside the CPU read is logged and ends this refresh early, so later figures
    /// keep their previous values.
    /// </summary>
    private void UpdateResourceStats()
    {
        try
        {
            // The field is read once into a local so that a concurrent StopMonitoring setting it
            // to null cannot affect this read.
            var counter = _cpuCounter;
            if (counter != null)
            {
                try
                {
                    var cpuVal = counter.NextValue();
                    CpuUsage = $"{cpuVal:F0}%";
                    CpuPercent = cpuVal;
                }
                catch (InvalidOperationException)
                {
                }
            }

            // Uses the working set of this process. For example, 512 MB against 8 GB of total
            // available memory gives a RamPercent of 6.25.
            using var proc = Process.GetCurrentProcess();

            var bytes = proc.WorkingSet64;
            RamUsage = FormatBytes(bytes);
            if (_totalMemoryBytes > 0)
            {
                RamPercent = (double)bytes / _totalMemoryBytes * 100;
            }

            // Counts the database and WAL files only, while SessionStorage also counts SHM files.
            // An IOException on one tab skips the rest of that tab only.
            long docBytes = 0;
            foreach (var doc in _documents.ToArray())
            {
                try
                {
                    var dbPath = doc.DatabasePath;
                    if (File.Exists(dbPath))
                    {
                        docBytes += new FileInfo(dbPath).Length;
                    }

                    var walPath = dbPath + AppPaths.WalSuffix;
                    if (File.Exists(walPath))
                    {
                        docBytes += new FileInfo(walPath).Length;
                    }
                }
                catch (IOException)
                {
                }
            }

            DiskUsage = FormatBytes(docBytes);

            var diskSpeed = DiskUsageTracker.GetBytesPerSecond();
            DiskSpeed = ByteRateMeter.Format(diskSpeed);
            // Keeps a window of 20 samples by dropping the oldest one before adding a new one. A
            // fresh list is assigned each tick so that bindings see a new reference and never hold
            // the live buffer.
            if (_diskSpeedSamples.Count >= 20)
            {
                _diskSpeedSamples.RemoveAt(0);
            }
            _diskSpeedSamples.Add(diskSpeed);
            DiskSpeedHistory = new List<double>(_diskSpeedSamples);

            var netSpeed = NetworkUsageTracker.GetBytesPerSecond();
            NetworkUsage = ByteRateMeter.Format(netSpeed);
            if (_networkSpeedSamples.Count >= 20)
            {
                _networkSpeedSamples.RemoveAt(0);
            }
            _networkSpeedSamples.Add(netSpeed);
            NetworkHistory = new List<double>(_networkSpeedSamples);
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Performance counters failed: " + AppLogger.Describe(ex));
        }
    }

    private void OnMonitorTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        UpdateResourceStats();
    }

    private void OnStorageMonitorElapsed(object? sender, ElapsedEventArgs e)
    {
        UpdateSessionStorageInfo();
    }

    /// <summary>
    /// If counter creation fails, the counter stays null and _totalMemoryBytes stays zero, so the
    /// CPU and RAM percentages are not refreshed. The final call fills in the figures without
    /// waiting for the first tick.
    /// </summary>
    private void InitializeCounters()
    {
        try
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            // A rate counter has no earlier sample on its first read, so one read is taken here to
            // prime it for the timer's calls.
            _cpuCounter.NextValue();
            _totalMemoryBytes = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        }
        catch
        {
            _cpuCounter = null;
        }

        UpdateResourceStats();
    }

    /// <summary>
    /// Uses 1024-based units. For example, 1536 gives "1.5 KB" and 3·1024³ gives "3.00 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:F1} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024):F1} MB";
        }

        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }

    /// <summary>
    /// With no preserve set, every open tab's files are deleted.
    /// </summary>
    public void Dispose()
    {
        Dispose(preserveDatabasePaths: null);
    }

    /// <summary>
    /// The timer is stopped first so that no refresh reads files while they are being removed.
    /// Connection pools are cleared for every path, so pooled connections do not keep files open,
    /// before the non-preserved database, WAL and SHM files are deleted. An exception from
    /// ClearConnectionPool ends the cleanup and is logged.
    /// </summary>
    public void Dispose(ISet<string>? preserveDatabasePaths)
    {
        StopMonitoring();

        var toDelete = new List<string>();
        var toRelease = new List<string>();
        foreach (var doc in _documents.ToList())
        {
            var path = doc.DatabasePath;
            doc.Dispose();
            toRelease.Add(path);

            // The preserve check matches the exact path string under the set's own comparer.
            if (preserveDatabasePaths == null || !preserveDatabasePaths.Contains(path))
            {
                toDelete.Add(path);
            }
        }

        try
        {
            foreach (var path in toRelease)
            {
                SqliteRepository.ClearConnectionPool(path);
            }

            foreach (var dbPath in toDelete)
            {
                DeleteFileIfExists(dbPath);
                DeleteFileIfExists(dbPath + AppPaths.WalSuffix);
                DeleteFileIfExists(dbPath + AppPaths.ShmSuffix);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Cleanup errors: {AppLogger.Describe(ex)}");
        }

        _documents.Clear();
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name. Callers outside a property setter
    /// pass a name explicitly.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
