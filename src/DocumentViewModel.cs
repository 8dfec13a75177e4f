/*
 * Holds the per-window state behind one document: a SQLite repository opened on the window's
 * database path, observable collections the WPF view binds to, and property setters that raise
 * PropertyChanged for every property derived from them. The constructor derives the document id,
 * opens the repository and resets paging and table rows. Selecting a message replaces ParsedRoot,
 * which rebuilds the grid rows only while table mode is on. User columns are persisted through the
 * repository and filled in per visible row. SourceInfo, the origin description and the recorded
 * and remote paths combine into SourceFiles and TooltipText. IsModified, IsImportInProgress,
 * IsProgressVisible and HasData feed the derived CanSave, CanPaste and IsBusy flags.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using WelviRo.Exporters;
using NHapi.Base.Model;

namespace WelviRo;

/// <summary>
/// The complete state and logic behind one open HL7 document window.
/// Encapsulated per instance (not static) so that each document window operates on its own
/// database, search index, paging cursor, and selection independently of all others.
/// </summary>
public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    private const int PageSize = 250;
    private readonly SqliteRepository repository;

    /// <summary>
    /// totalMessageCount is a long that other threads may write, so it is read through
    /// Interlocked.Read; this keeps the 64-bit read atomic even where plain long reads are not.
    /// </summary>
    internal long TotalMessagesInDocument => Interlocked.Read(ref totalMessageCount);

    private const int MaxDistinctValues = 300;
    private const string BlankValueLabel = "(blank)";

    internal const string QueuedBehindMessage = "Queued behind another document";
    internal const int MaxBytesForTree = 5000000;
    internal const int ReadBufferSize = 65536;
    internal const string MessageNotFoundText = "message not found";
    internal const string PastedNotKeptText = "pasted message not kept";
    internal const string FilterApplyFailedText = "could not be applied";

    private const int MaxTooltipLength = 120;
    private const int MaxIndexedRows = 50000;
    private const int RecentSearchLimit = 10;
    private const string PastedMessageLabel = "Pasted message";
    private const double ProgressScaleMax = 25000d;
    private const double ProgressScaleMin = 400d;
    private const int MaxTreeNodes = 100;
    private const int MaxTooltipSources = 6;
    private const int MaxRetries = 3;
    private const string SearchCancelledIndexingMessage = "Search cancelled while the search index was being prepared. Search again when it is ready.";
    private const string SearchCancelledMessage = "Search cancelled. Search again to show its results.";
    private const string FilterFailedMessage = "The filters could not be applied. Search again to show the results.";

    private readonly string documentId;
    private readonly string databasePath;

    private Task? backgroundTask;
    private CancellationTokenSource? importCancellation;
    private bool indexBuilding;
    private double indexPercentValue;
    private string searchIndexStatusText = string.Empty;
    private string selectedMessageType = "All";
    private MessageRow? selectedRow;
    private string selectedRawMessage = string.Empty;
    private bool databaseInitialized;
    private string progressHeading = string.Empty;
    private string progressDetail = string.Empty;
    private DispatcherTimer? progressTimer;
    private readonly List<FieldFilter> fieldFilters = [];
    private readonly Dictionary<string, List<string>> excludedFieldValues = [];
    private CancellationTokenSource? searchCancellation;
    private int scanGeneration;
    private CancellationTokenSource? uniqueValuesCancellation;
    private CancellationTokenSource? filterCancellation;
    private CancellationTokenSource? indexWaitCancellation;
    private CancellationTokenSource? firstPageLoadCancellation;
    private string? lastSearchKey;
    private CancellationTokenSource? pageCancellation;
    private List<long>? filteredMessageIds;
    private (string, string)? pendingFieldSearch;
    private List<long>? advancedMatchIds;
    /// <summary>
    /// All three sort levels start at MessageSort.Default, so a new window has no user ordering
    /// until one is chosen.
    /// </summary>
    private MessageSort messageSort = MessageSort.Default;
    private MessageSort secondarySort = MessageSort.Default;
    private MessageSort tertiarySort = MessageSort.Default;
    private Dictionary<(string, int, int, int, FieldCondition), List<UniqueValue>>? uniqueValueCache;
    private readonly ConcurrentDictionary<long, (string, List<ParsedNode>)> parsedCache = new();
    private readonly ConcurrentQueue<long> parsedTreeCacheOrder = new();
    private bool isLoadingMessage;
    private bool suppressSelectionParse;
    private CancellationTokenSource? cancelPendingImport;
    private int pageIndexBase = 1;
    /// <summary>
    /// pageCount starts at 1 rather than 0, so TotalPagesText shows "1" and TotalPages is 1 even
    /// before any paging status is computed for an empty document.
    /// </summary>
    private int pageCount = 1;
    private List<SearchCriteria> searchCriteria = [];
    private bool advancedAndLogic = true;
    private bool advancedSearchApplied;
    private bool modifiedSuppressed;
    private readonly ObservableCollection<ActiveFilter> activeFilterList = [];
    private bool hasActiveFilters;
    private readonly List<FilterOrderEntry> filterOrder = [];
    private int currentPage;
    private readonly List<string> excludedValues = [];
    private readonly ObservableCollection<string> fieldPaths = [];
    private bool fileAttributionFlattened;
    private string? originDescription;
    private readonly List<string> missingPaths = [];
    private DateTime? lastRateSampleTime;
    private long lastRateSampleCount;
    /// <summary>
    /// The starting estimate equals ProgressScaleMax (25000), and the rate sample fields next to it
    /// start empty until a first sample is taken.
    /// </summary>
    private double progressEstimateMs = 25000d;
    private bool isPasting;
    private DateTime? lastDetailSampleTime;
    private long lastDetailSampleCount;
    /// <summary>
    /// The starting rate equals ProgressScaleMin (400); detailRateSeeded stays false until a
    /// measured rate replaces this starting value.
    /// </summary>
    private double detailRateEstimate = 400d;
    private bool detailRateSeeded;
    private IdGenerationKey? lastMatchSnapshot;
    private RawMessageDisplay? rawDisplayCache;
    private bool showFullRawMessage;
    private bool excludeAcksFlag;
    private bool isCancelled;
    private Action<string, string, string, string>? activityHandler;
    private readonly object pauseLock = new();
    private int indexPauseCount;
    private Task? resumeTask;
    private TaskCompletionSource? resumeSignal;
    private volatile bool indexQueuedFlag;
    private bool isLoadingTable;
    private Task? structureTask;
    private Hl7StructureViewModel? structureViewModel;
    private Task? backgroundAnalysisTask;
    private CancellationTokenSource? analysisCancellation;
    private bool analysisStarted;
    private TaskCompletionSource? analysisCompletion;
    private int pendingOperations;
    private int analysisGeneration;
    private int activeWorkers;
    private readonly FeedProfileCache feedProfileCache = new();
    private string? lastErrorText;
    private CancellationTokenSource? exportCancellation;
    private int exportProgress;
    private string? exportPath;
    private bool isAttached;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The order matters: the document id and repository both depend on databasePath, and the
    /// paging and table resets run last because they raise change notifications for state that must
    /// already exist.
    /// </summary>
    public DocumentViewModel(string databasePath)
    {
        this.databasePath = databasePath;
        // The id is resolved from the path itself, so reopening the same database file yields the
        // same id whenever the file name carries one.
        documentId = ResolveDocumentId(databasePath);
        repository = new SqliteRepository(databasePath);
        // Run before any data is loaded, so the paging-related properties start from the state of
        // an empty document.
        RefreshPagingStatus();
        ResetTableRows();
    }

    /// <summary>
    /// Publishes a one-row placeholder grid and then an empty grid. Bindings receive both
    /// notifications in that order, and the method always leaves tableRows empty.
    /// </summary>
    private void ResetTableRows()
    {
        tableRows =
        [
            new(
                Segment: "(no message selected)",
                Field: "(no message selected)",
                FieldName: "(no message selected)",
                DataType: null,
                Value: null,
                EmbeddedContentType: EmbeddedContentType.None,
                HasEmbeddedPdf: false)
        ];
        // The first notification goes out while tableRows still holds the single placeholder row
        // built above.
        RaisePropertyChanged(nameof(ParsedTableRows));
        // The list is replaced with a fresh empty list rather than cleared in place, so the
        // placeholder list instance seen by the first notification is left unchanged.
        tableRows = [];
        RaisePropertyChanged(nameof(ParsedTableRows));
    }

    /// <summary>
    /// Unique stable identifier for this document, derived from the database path the
    /// application assigns to the window. Used by lifecycle code to track per-document
    /// background work and to target messages at the correct window.
    /// </summary>
    public string DocumentId
    {
        get => documentId;
    }

    /// <summary>
    /// Keeps the file name when the part after its first dash parses as a GUID, and otherwise
    /// returns a new random GUID. For example, "doc-3f2504e0-4f89-11d3-9a0c-0305e82c3301.db" gives
    /// "doc-3f2504e0-…", while "my-file-&lt;guid&gt;.db" fails because the text after the first
    /// dash starts with "file-".
    /// </summary>
    private static string ResolveDocumentId(string databasePath)
    {
        var name = Path.GetFileNameWithoutExtension(databasePath ?? string.Empty);
        var dash = name.IndexOf('-');
        // dash > 0 rejects a name that begins with a dash, so the prefix before the GUID must be
        // non-empty. A null path is treated as empty, which has no dash.
        if (dash > 0 && Guid.TryParse(name[(dash + 1)..], out _))
            return name;
        // The fallback id is random, so it differs on every call and is not stable across
        // reopening the same file.
        return Guid.NewGuid().ToString();
    }

    /// <summary>
    /// Filesystem path to the per-document SQLite database. Owned by the window and disposed
    /// on close; exposed for diagnostics and tests.
    /// </summary>
    public string DatabasePath => databasePath;

    private ObservableCollection<MessageRow> messageRows = [];
    public ObservableCollection<MessageRow> Rows
    {
        get => messageRows;
        // Replacing the whole collection, as opposed to editing it, raises Rows and then starts a
        // backfill of the custom column values for the new rows.
        private set
        {
            messageRows = value;
            RaisePropertyChanged(nameof(Rows));
            // The backfill is started without being awaited, so the setter returns right away. It
            // works on ToList snapshots, so later edits to either collection cannot disturb its
            // enumeration.
            if (customFieldColumns.Count > 0)
                _ = RebuildRowsAsync(messageRows.ToList(), customFieldColumns.ToList());
        }
    }
    private readonly ObservableCollection<string> loadedFiles = [];
    private readonly ObservableCollection<string> messageTypes = ["All"];
    public ObservableCollection<string> MessageTypes => messageTypes;
    public SqliteRepository Repository => repository;

    // -------------------------------------------------------------------------
    // Custom field columns (user-added extra columns, persisted per document)
    // -------------------------------------------------------------------------

    private readonly ObservableCollection<CustomFieldColumn> customFieldColumns = [];

    /// <summary>The user-added extra columns rendered after Received.</summary>
    public ObservableCollection<CustomFieldColumn> CustomFieldColumns => customFieldColumns;

    /// <summary>Adds a field-path column (idempotent), persists it, and backfills its values.</summary>
    public async Task AddCustomFieldColumnAsync(string fieldPath, string fieldName)
    {
        // Matching is ordinal, so two paths that differ only in letter case count as separate
        // columns. Repeating a call for an existing path is a no-op that neither persists nor
        // refetches anything.
        if (customFieldColumns.Any(c => string.Equals(c.FieldPath, fieldPath, StringComparison.Ordinal)))
            return;
        // The column is added to the bound collection before the repository call, so the UI shows
        // it while it is being persisted.
        customFieldColumns.Add(new CustomFieldColumn(fieldPath, fieldName));
        await repository.AddCustomColumnAsync(fieldPath, fieldName);
        // Snapshots are passed so the awaited loop is not affected if rows or columns change while
        // it runs.
        await RebuildRowsAsync(messageRows.ToList(), customFieldColumns.ToList());
    }

    /// <summary>Removes an extra column and its values from the view.</summary>
    public void RemoveCustomFieldColumn(string fieldPath)
    {
        // The same ordinal path match as AddCustomFieldColumnAsync. An unknown path returns
        // without changing anything.
        var column = customFieldColumns.FirstOrDefault(c => string.Equals(c.FieldPath, fieldPath, StringComparison.Ordinal));
        if (column is null)
            return;
        customFieldColumns.Remove(column);
        // Only the in-memory view is updated here, with no repository call. Rows whose
        // CustomFields is still null have nothing to remove, hence the null-conditional.
        foreach (var row in messageRows)
            row.CustomFields?.Remove(column.FieldPath);
    }

    /// <summary>
    /// Fetches persisted values for every visible row and each column (cheap cached lookups)
    /// so the columns render without selecting the messages.
    /// </summary>
    private async Task RebuildRowsAsync(List<MessageRow> rows, List<CustomFieldColumn> columns)
    {
        // With no columns or no rows there is nothing to fetch, so the method returns before any
        // repository work.
        if (columns.Count == 0 || rows.Count == 0)
            return;
        var paths = columns.Select(c => c.FieldPath).ToList();
        foreach (var row in rows)
        {
            // A row keeps the values it already holds; only the columns it lacks are fetched, so
            // a column added later fills in on the rows already shown.
            var missing = paths.Where(p => row.CustomFields?.ContainsKey(p) != true).ToList();
            if (missing.Count == 0)
                continue;
            var buffer = row.CustomFields is null
                ? new Dictionary<string, string?>(paths.Count)
                : new Dictionary<string, string?>(row.CustomFields, row.CustomFields.Comparer);
            // One awaited lookup per missing column per row, done one at a time. For 250 rows and
            // 2 columns that is 500 sequential calls.
            foreach (var path in missing)
                buffer[path] = await repository.GetCustomFieldValueAsync(row.Id, path);
            // A new dictionary is assigned only after all of its columns are fetched, so a row
            // never exposes a partly filled set and the grid refreshes.
            row.CustomFields = buffer;
        }
    }

    /// <summary>
    /// The message tree for the selected message (or a synthetic placeholder while loading /
    /// when the document is empty). Each child corresponds to one row in the tree view.
    /// </summary>
    private ParsedNode parsedRootBacking = new ParsedNode
    {
        Display = "No message selected",
        Segment = string.Empty,
        FieldIndex = 0,
    };
    public ParsedNode ParsedRoot
    {
        get => parsedRootBacking;
        private set
        {
            parsedRootBacking = value;
            RaisePropertyChanged(nameof(ParsedRoot));
            // In tree mode the grid rows are not rebuilt here. The Hl7ViewMode setter rebuilds
            // them on the switch to table mode, so the grid is current whenever it is visible.
            if (IsTableViewMode)
                RebuildTableRows();
        }
    }

    private List<Hl7TableRow> tableRows = [];

    /// <summary>
    /// Grid-mode rows for the currently selected message. Regenerated whenever the selected
    /// tree (<see cref="ParsedRoot"/>) changes or the display mode switches to table.
    /// </summary>
    public IReadOnlyList<Hl7TableRow> ParsedTableRows => tableRows;

    private Hl7ViewMode viewMode;
    /// <summary>
    /// Per-window display mode for the selected message. Each window has
    /// its own value; a change on one window does not affect others.
    /// </summary>
    public Hl7ViewMode Hl7ViewMode
    {
        get => viewMode;
        set
        {
            // Setting the same mode again raises nothing and does no rebuild.
            if (viewMode == value)
                return;
            viewMode = value;
            RaisePropertyChanged(nameof(Hl7ViewMode));
            RaisePropertyChanged(nameof(IsTreeViewMode));
            RaisePropertyChanged(nameof(IsTableViewMode));
            // Switching back to tree mode leaves tableRows as they were. They are only rebuilt on
            // entry to table mode or on a new ParsedRoot while in table mode.
            if (value == Hl7ViewMode.TableView)
                RebuildTableRows();
        }
    }

    /// <summary>
    /// True when this window is rendering the selected message as its accordion tree.
    /// Convenience flag for XAML visibility/IsChecked bindings.
    /// </summary>
    public bool IsTreeViewMode => Hl7ViewMode == Hl7ViewMode.TreeView;

    /// <summary>
    /// True when this window is rendering the selected message as a DataGrid table.
    /// </summary>
    public bool IsTableViewMode => Hl7ViewMode == Hl7ViewMode.TableView;

    /// <summary>
    /// The backing field for ShowEmptyFields; its own name is used only as the storage for that
    /// property.
    /// </summary>
    private bool UseStrictParsing;
    /// <summary>
    /// Whether the grid includes leaf rows whose value is empty. Defaults to off. Changing it
    /// drops the cached parsed messages so they are rebuilt with the new setting.
    /// </summary>
    public bool ShowEmptyFields
    {
        get => UseStrictParsing;
        set
        {
            if (UseStrictParsing == value)
                return;
            UseStrictParsing = value;
            RaisePropertyChanged(nameof(ShowEmptyFields));
            // Cached parsed messages are dropped on every real change, so the next load of a
            // message re-parses it under the new setting.
            ClearParsedCaches();
        }
    }

    private string titleBacking = "WelviRo";
    public string Title
    {
        get => titleBacking;
        set { titleBacking = value; RaisePropertyChanged(nameof(Title)); }
    }

    // -------------------------------------------------------------------------
    // Source provenance (Data > Details)
    // -------------------------------------------------------------------------

    private DocumentSourceInfo? sourceInfo;

    /// <summary>
    /// Provenance for the open document: where it came from, its overall encoding and the
    /// shape of its batch wrappers. Null when the window has no backing information.
    /// Surfaced by the Data > Details menu command and the status-bar icon.
    /// </summary>
    public DocumentSourceInfo? SourceInfo
    {
        get => sourceInfo;
        set
        {
            // CanSave, TooltipText and OriginDescription all read sourceInfo, so the setter raises
            // each of them on every assignment, even when the same value is set again.
            sourceInfo = value;
            RaisePropertyChanged(nameof(SourceInfo));
            RaisePropertyChanged(nameof(CanSave));
            RaisePropertyChanged(nameof(TooltipText));
            RaisePropertyChanged(nameof(OriginDescription));
        }
    }

    /// <summary>
    /// True when the open document can be saved (the data > save menu command and
    /// Ctrl+S). Requires both loaded data and provenance.
    /// </summary>
    public bool CanSave => sourceInfo is not null && HasData;

    /// <summary>
    /// True when the whole document was upgraded from per-file to flat attribution
    /// and no per-file save has confirmed the flat plan yet.
    /// </summary>
    public bool FileAttributionFlattened
    {
        get => fileAttributionFlattened;
        private set => fileAttributionFlattened = value;
    }

    private bool isModifiedFlag;

    /// <summary>
    /// True when the document's data set has changed since it was last saved (or loaded).
    /// Drives the status-bar indicator and the close confirmation. Transitions are
    /// ignored while suppressed via <see cref="SuppressModified"/>.
    /// </summary>
    public bool IsModified
    {
        get => isModifiedFlag;
        private set
        {
            // While suppressed, every write is ignored, including MarkSaved and
            // RestoreUnsavedFlag. Writing the current value raises nothing.
            if (modifiedSuppressed || isModifiedFlag == value)
                return;
            isModifiedFlag = value;
            RaisePropertyChanged(nameof(IsModified));
        }
    }

    /// <summary>Clears the modified flag (a successful save).</summary>
    public void MarkSaved()
    {
        // Goes through the setter, so it has no effect while modification tracking is suppressed.
        IsModified = false;
    }

    /// <summary>
    /// Re-applies the modified flag after a per-file save that succeeded
    /// except for records it had to skip past in a damaged source file.
    /// </summary>
    public void RestoreUnsavedFlag()
    {
        IsModified = true;
    }

    private bool isImporting;

    /// <summary>
    /// True from the moment a load starts until it completes or fails - including
    /// the pre-commit window (header sniff, progress modal) when no data and no
    /// progress bar exist. Bound by the window's Copy/Paste buttons and paste
    /// command so a paste cannot interleave into a load.
    /// </summary>
    public bool IsImportInProgress
    {
        get => isImporting;
        private set
        {
            // CanPaste and IsBusy are computed from this flag, so both are raised together with
            // it. Setting the same value raises nothing.
            if (isImporting == value)
                return;
            isImporting = value;
            RaisePropertyChanged(nameof(IsImportInProgress));
            RaisePropertyChanged(nameof(CanPaste));
            RaisePropertyChanged(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Suppresses <see cref="IsModified"/> transitions while an extension preview
    /// applies its edits to this document; <see cref="ResumeModified"/>
    /// lifts the suppression once the preview window closes.
    /// </summary>
    public void SuppressModified() { modifiedSuppressed = true; }

    /// <summary>Lifts the suppression and clears the modified flag if it is set.</summary>
    public void ResumeModified()
    {
        // Suppression is lifted first. The flag is then cleared through the field, so only one
        // notification goes out, and only if the flag was actually set.
        modifiedSuppressed = false;
        if (isModifiedFlag)
        {
            isModifiedFlag = false;
            RaisePropertyChanged(nameof(IsModified));
        }
    }

    /// <summary>
    /// The document's origin description: a file path, or the remote
    /// triple for network-pasted or feed-fetched transients. Null until set.
    /// Feeds the tooltip origin line.
    /// </summary>
    public string? OriginDescription
    {
        get => originDescription;
        set
        {
            originDescription = value;
            RaisePropertyChanged(nameof(OriginDescription));
            RaisePropertyChanged(nameof(TooltipText));
        }
    }

    /// <summary>True when the document's origin is a remote source (tooltip iconography: globe).</summary>
    public bool IsRemote => sourceInfo?.IsRemote == true;

    /// <summary>Appends a line to an origin description: the first existing line is kept,
    /// blank later lines drop out.</summary>
    internal static string? MergeFileLines(string? existing, string? addition)
    {
        // A null or whitespace existing value is replaced outright by the addition.
        if (string.IsNullOrWhiteSpace(existing))
            return addition;
        // Empty entries are removed by the split, and whitespace-only later lines are dropped
        // below. The first remaining entry is always kept. For example, "a\n\n  \nb" plus "c"
        // gives a, b and c joined by Environment.NewLine.
        var lines = existing.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var parts = lines.Take(1)
            .Concat(lines.Skip(1).Where(p => !string.IsNullOrWhiteSpace(p)))
            .Append(addition!);
        // The result uses Environment.NewLine between lines even though the input was split on
        // '\n' alone.
        return string.Join(Environment.NewLine, parts);
    }

    private readonly List<string> extraRemoteFiles = [];

    /// <summary>
    /// Remote file paths recorded beyond the base one, in first-seen order
    /// (society feeds span several files); empty for the common single-file case.
    /// </summary>
    public IReadOnlyList<string> ExtraRemoteFiles => extraRemoteFiles;

    /// <summary>
    /// Every file recorded for the document, staging temp files excluded.
    /// </summary>
    public IEnumerable<string> AllRecordedFiles =>
        loadedFiles.Concat(missingPaths).Where(p => !IsStagingPath(p));

    /// <summary>
    /// The file paths behind the document: the origin file(s) first,
    /// then every remote file seen along the way, deduplicated case-insensitively.
    /// </summary>
    public IReadOnlyList<string> SourceFiles
    {
        get
        {
            var files = new List<string>();
            var source = sourceInfo;
            // For a remote source the server-side paths are used, falling back to OriginalPath
            // when RemoteFilePaths is empty. Local documents use AllRecordedFiles instead.
            if (source is not null && source.IsRemote)
                files.AddRange(source.RemoteFilePaths is { Length: > 0 } remotePaths
                    ? remotePaths
                    : [source.OriginalPath]);
            else
                files.AddRange(AllRecordedFiles);
            // Extra remote files are appended in both cases, after the origin files.
            files.AddRange(extraRemoteFiles);
            // The fallback applies only when nothing else was collected and the origin is a real
            // file. This keeps a single-file local document from showing an empty list.
            if (files.Count == 0 && source is not null
                && !string.IsNullOrEmpty(source.OriginalPath) && !IsStagingPath(source.OriginalPath))
                files.Add(source.OriginalPath);
            // Blank entries are removed, and paths that differ only in letter case collapse to
            // one.
            return files.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>
    /// Records extra remote provenance with its host (a path alone is ambiguous once
    /// files from different hosts are involved). Entries go through
    /// <see cref="RestoreExtraRemoteFiles"/> so persistence mirrors the in-memory list.
    /// </summary>
    /// <param name="host">Host of the connection; null/blank records the path alone.</param>
    /// <param name="remotePaths">Remote paths observed over that connection.</param>
    public void AddRemoteProvenance(string? host, IEnumerable<string> remotePaths) =>
        RestoreExtraRemoteFiles(remotePaths
            .Where(p => !string.IsNullOrEmpty(p))
            .Select(p => string.IsNullOrWhiteSpace(host) ? p : host + ":" + p));

    /// <summary>
    /// Restores persisted remote file paths, in saved order, skipping
    /// entries that are already recorded.
    /// </summary>
    public void RestoreExtraRemoteFiles(IEnumerable<string>? lines)
    {
        // A null sequence leaves the list untouched and raises no notification.
        if (lines is null)
            return;
        // Empty entries are skipped and duplicates are matched case-insensitively. For example,
        // AddRemoteProvenance("srv", ["/in/a.hl7"]) records "srv:/in/a.hl7", and a later
        // "SRV:/in/A.hl7" is not added again.
        foreach (var line in lines.Where(l => !string.IsNullOrEmpty(l)))
            if (!extraRemoteFiles.Contains(line, StringComparer.OrdinalIgnoreCase))
                extraRemoteFiles.Add(line);
        // Only TooltipText is raised here. SourceFiles is a computed property with no notification
        // of its own.
        RaisePropertyChanged(nameof(TooltipText));
    }

    private void ClearRemoteState()
    {
        // The paths and the origin description are cleared through their fields. The single
        // SourceInfo assignment then raises OriginDescription and TooltipText, so bindings re-read
        // all of them at once.
        missingPaths.Clear();
        extraRemoteFiles.Clear();
        originDescription = null;
        SourceInfo = null;
    }

    /// <summary>
    /// The application's staging temp folder; paths under it are transient copies
    /// (clipboard pastes, downloads) rather than real source files.
    /// </summary>
    private static string StagingRoot =>
        AppPaths.TempRoot + Path.DirectorySeparatorChar;

    /// <summary>
    /// The trailing separator in StagingRoot keeps a sibling folder that shares the prefix from
    /// matching. With TempRoot "C:\T", "C:\T\x.hl7" is staging but "C:\T2\x.hl7" is not.
    /// </summary>
    private static bool IsStagingPath(string path) =>
        path.StartsWith(StagingRoot, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Tooltip text for the status-bar icon: the full local file path, or for remote
    /// documents the files on each server.
    /// </summary>
    public string TooltipText
    {
        get
        {
            var files = new List<string>();
            // For a remote document every server path becomes a "Remote:" line. An empty path is
            // shown as "(unknown host)".
            if (sourceInfo is { IsRemote: true } remote)
            {
                var sources = remote.RemoteFilePaths is { Length: > 0 } remotePaths
                    ? remotePaths
                    : [remote.OriginalPath];
                files.AddRange(sources.Select(p => "Remote:\t   " + (p.Length > 0 ? p : "(unknown host)")));
            }
            else if (sourceInfo is not null && !string.IsNullOrEmpty(sourceInfo.OriginalPath))
            {
                files.Add(sourceInfo.OriginalPath);
            }
            files.AddRange(extraRemoteFiles);
            // Recorded local paths are listed only for non-remote documents. Staging copies are
            // left out.
            if (sourceInfo is not { IsRemote: true })
                files.AddRange(loadedFiles.Where(p => !IsStagingPath(p)));
            // Missing files stay in the list with a "(missing)" suffix. After that suffix they no
            // longer match the same path in other entries during deduplication.
            files.AddRange(missingPaths.Select(p => p + " (missing)"));
            var unique = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // The origin description is appended after deduplication, so it can repeat a path
            // already shown above.
            if (!string.IsNullOrWhiteSpace(originDescription))
                unique.Add(originDescription);
            if (unique.Count == 0)
                return string.Empty;
            // At most 10 lines are shown. With 13 unique entries the tooltip shows 10 lines plus
            // "... and 3 more".
            var shown = string.Join(Environment.NewLine, unique.Take(10));
            var overflow = unique.Count > 10
                ? $"{Environment.NewLine}... and {unique.Count - 10} more"
                : string.Empty;
            return shown + overflow;
        }
    }

    // -------------------------------------------------------------------------
    // File Explorer > File Properties rename
    // -------------------------------------------------------------------------

    /// <summary>
    /// Renames the backing file of a local document and keeps every in-memory path
    /// spelling in sync; the window owns all prompting. Replacing another open
    /// document's file is refused - two documents pointing at one path would save
    /// over each other silently. Remote documents, documents without a file, and
    /// staged sources are out of scope.
    /// </summary>
    public async Task UpdateFileNameAsync(string newFileName)
    {
        // Only local documents with provenance can be renamed. Every early return leaves the file
        // and all state unchanged.
        var source = sourceInfo;
        if (source is null || source.IsRemote)
            return;
        // A path under the staging folder is a transient copy, not a user file, so it is not
        // renamed.
        var oldPath = source.OriginalPath;
        if (string.IsNullOrEmpty(oldPath) || IsStagingPath(oldPath))
            return;

        var directory = Path.GetDirectoryName(oldPath);
        if (string.IsNullOrEmpty(directory))
            return;

        // The name is trimmed, and a blank name after trimming is ignored.
        newFileName = (newFileName ?? string.Empty).Trim();
        if (newFileName.Length == 0)
            return;

        var newPath = Path.Combine(directory, newFileName);
        // The comparison is ordinal, so a rename that only changes letter case ("a.hl7" to
        // "A.hl7") still goes through to the move.
        if (string.Equals(newPath, oldPath, StringComparison.Ordinal))
            return;

        // Other windows are compared by identity key rather than by path text, so differing
        // spellings of the same file still count as a clash.
        var newKey = FileIdentityKey.From(newPath);
        // When there is no running Application, the loop sees no windows and nothing is refused.
        foreach (var doc in Application.Current?.Windows.OfType<MainWindow>().SelectMany(w => (w.DataContext as MainViewModel)?.Documents ?? []) ?? [])
        {
            // This document is skipped. Remote and staging documents in other tabs and windows
            // are never treated as owners of a local path.
            if (doc == this)
                continue;
            var info = doc.SourceInfo;
            if (info is null || info.IsRemote)
                continue;
            var otherPath = info.OriginalPath;
            // A clash with any other open document aborts the rename silently, leaving the file
            // where it is.
            if (!string.IsNullOrEmpty(otherPath) && !IsStagingPath(otherPath)
                && FileIdentityKey.From(otherPath) == newKey)
                return;
        }

        // DoRenameAsync completes synchronously, so awaiting it adds no real asynchronous step.
        await DoRenameAsync(source, oldPath, newPath);
    }

    private Task DoRenameAsync(DocumentSourceInfo source, string oldPath, string newPath)
    {
        try
        {
            // If the move throws, control goes to the catch below before any path or SourceInfo is
            // touched, so the in-memory state still names the old file.
            File.Move(oldPath, newPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Only file names, not full paths, are logged, together with the exception message.
            AppLog.Write("FileRename",
                $"Rename failed: {Path.GetFileName(oldPath)} -> {Path.GetFileName(newPath)}: {ex.Message}");
            return Task.CompletedTask;
        }

        // Reconcile every remembered spelling of the old path before announcing the
        // change: bindings read the paths when they fire.
        ReplacePath(loadedFiles, oldPath, newPath);
        // Both lists are edited in place, matching entries case-insensitively against the old
        // path.
        ReplacePath(extraRemoteFiles, oldPath, newPath);
        // Only lines that equal the old path in full are replaced. The field is written directly,
        // and the SourceInfo assignment below raises OriginDescription.
        originDescription = ReplaceOriginLine(originDescription, oldPath, newPath);

        // A new record so bindings on SourceInfo refresh.
        SourceInfo = source with { OriginalPath = newPath };
        // TooltipText is raised again after the SourceInfo setter has already raised it, so the
        // tooltip reflects the renamed paths.
        RaisePropertyChanged(nameof(TooltipText));

        AppLog.Write("FileRename",
            $"Renamed {Path.GetFileName(oldPath)} to {Path.GetFileName(newPath)}");
        return Task.CompletedTask;
    }

    private static void ReplacePath(IList<string> paths, string oldPath, string newPath)
    {
        // Every case-insensitive match is replaced, not only the first.
        for (var i = 0; i < paths.Count; i++)
            if (string.Equals(paths[i], oldPath, StringComparison.OrdinalIgnoreCase))
                paths[i] = newPath;
    }

    private static string? ReplaceOriginLine(string? description, string oldPath, string newPath)
    {
        if (string.IsNullOrEmpty(description))
            return description;
        // Splits on Environment.NewLine with empty lines kept, so joining with the same separator
        // preserves the line layout apart from the replaced lines.
        var lines = description.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        for (var i = 0; i < lines.Length; i++)
            if (string.Equals(lines[i], oldPath, StringComparison.OrdinalIgnoreCase))
                lines[i] = newPath;
        return string.Join(Environment.NewLine, lines);
    }
    private string statusTextBacking = string.Empty;

    /// <summary>
    /// Human-readable description of the current state shown above the grid view (Status
    /// section in <c>MainWindow.xaml</c>).
    /// </summary>
    public string StatusText
    {
        get => statusTextBacking;
        set { statusTextBacking = value; RaisePropertyChanged(nameof(StatusText)); }
    }

    private bool progressVisible;
    public bool IsProgressVisible
    {
        get => progressVisible;
        private set
        {
            // IsBusy and CanPaste are computed from this flag, so they are raised on every
            // assignment.
            progressVisible = value;
            RaisePropertyChanged(nameof(IsProgressVisible));
            RaisePropertyChanged(nameof(CanPaste));
            RaisePropertyChanged(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Whether a progress overlay may offer Cancel.
    /// </summary>
    private bool progressCancellable = true;
    public bool IsProgressCancellable
    {
        get => progressCancellable;
        private set
        {
            // Setting the same value raises nothing.
            if (progressCancellable == value)
                return;
            progressCancellable = value;
            RaisePropertyChanged(nameof(IsProgressCancellable));
        }
    }

    private string progressTitleBacking = string.Empty;
    public string ProgressTitle
    {
        get => progressTitleBacking;
        private set { progressTitleBacking = value; RaisePropertyChanged(nameof(ProgressTitle)); }
    }

    private double progressValueCache;
    public double ProgressValue
    {
        get => progressValueCache;
        private set { progressValueCache = value; RaisePropertyChanged(nameof(ProgressValue)); }
    }

    private bool isProgressIndeterminate = true;
    public bool IsProgressIndeterminate
    {
        get => isProgressIndeterminate;
        private set { isProgressIndeterminate = value; RaisePropertyChanged(nameof(IsProgressIndeterminate)); }
    }

    private readonly ProgressEstimator progressEstimator = new();

    private long progressTotal;
    public long ProgressTotalMessages
    {
        get => progressTotal;
        private set { progressTotal = value; RaisePropertyChanged(nameof(ProgressTotalMessages)); }
    }

    private bool showProgressCount;
    public bool ShowProgressCount
    {
        get => showProgressCount;
        private set { showProgressCount = value; RaisePropertyChanged(nameof(ShowProgressCount)); }
    }

    private string progressDetailBacking = string.Empty;

    /// <summary>
    /// Filename and byte completion for the current multi-file load.
    /// Empty whenever it does not apply.
    /// </summary>
    public string ProgressDetailText
    {
        get => progressDetailBacking;
        private set
        {
            // Setting the same text raises nothing.
            if (progressDetailBacking == value)
                return;
            progressDetailBacking = value;
            RaisePropertyChanged(nameof(ProgressDetailText));
        }
    }

    // -------------------------------------------------------------------------
    // Progress bar animation
    // -------------------------------------------------------------------------

    /// <summary>
    /// Fires whenever the displayed load or search progress retargets, with the
    /// previous visual value, the target value, the retarget span (ms), and
    /// whether the transition should pivot (load) or slide by the gap (search).
    /// The main window subscribes and drives a WPF animation.
    /// </summary>
    public event Action<double, double, double, bool>? ProgressAnimationRequested;

    private long matchCount;
    private DateTime? lastActivity;
    private long totalMessageCount;

    private string rowCountTextBacking = string.Empty;
    public string RowCountText
    {
        get => rowCountTextBacking;
        private set { rowCountTextBacking = value; RaisePropertyChanged(nameof(RowCountText)); }
    }

    private string pageEntryText = "1";
    /// <summary>
    /// User-editable text box contents for the page-jump box in the toolbar. The TextBox binds
    /// to this property both ways; pressing Enter in the box triggers the page jump (see
    /// <c>GoToPageAsync</c>). Stored as a string rather than an int so the box can hold
    /// partial input without firing exceptions on every keystroke.
    /// </summary>
    public string PageEntry
    {
        get => pageEntryText;
        set { pageEntryText = value; RaisePropertyChanged(nameof(PageEntry)); }
    }

    /// <summary>
    /// Total page count formatted for the label next to the page box.
    /// </summary>
    public string TotalPagesText
    {
        get
        {
            // Formats pageCount directly, so the label shows "1" until paging status sets another
            // count.
            return $"{pageCount}";
        }
    }

    /// <summary>
    /// Total number of pages given the current match count and the fixed <see cref="PageSize"/>.
    /// Bound by the Previous/Next button IsEnabled state in <c>MainWindow.xaml</c>.
    /// </summary>
    public int TotalPages { get => pageCount; }

    private bool canGoPrev;
    public bool CanGoPrev
    {
        get => canGoPrev;
        private set { canGoPrev = value; RaisePropertyChanged(nameof(CanGoPrev)); }
    }

    private bool canGoNext;
    public bool CanGoNext
    {
        get => canGoNext;
        private set { canGoNext = value; RaisePropertyChanged(nameof(CanGoNext)); }
    }

    private bool hasData;
    public bool HasData
    {
        get => hasData;
        // CanSave, CanPaste, NoSearchResults and ShowEmptyState all read HasData, so each is raised
        // together with it.
        private set { hasData = value; RaisePropertyChanged(nameof(HasData)); RaisePropertyChanged(nameof(CanSave)); RaisePropertyChanged(nameof(CanPaste)); RaisePropertyChanged(nameof(NoSearchResults)); RaisePropertyChanged(nameof(ShowEmptyState)); }
    }

    /// <summary>
    /// True when this window has no messages loaded and no document load in progress, which is
    /// the only state in which pasting from the clipboard is meaningful.
    /// </summary>
    public bool CanPaste => !HasData && !IsBusy;

    /// <summary>
    /// True when the window shows progress or a load is in progress. Bound by the Copy and
    /// Paste buttons' IsEnabled state and the clipboard paste command's CanExecute.
    /// </summary>
    public bool IsBusy => IsProgressVisible || IsImportInProgress;

    private bool emptyStateVisible = true;
    /// <summary>
    /// True when the instructional empty-state overlay should be visible. Initially true,
    /// so a fresh window shows the overlay until a document is loaded or
    /// a paste-load populates it. Bound by the overlay's <c>Visibility</c> attribute.
    /// </summary>
    public bool ShowEmptyState
    {
        // Loaded data always hides the overlay, whatever was last set. Setting true while data is
        // present still yields false until HasData becomes false.
        get => emptyStateVisible && !HasData;
        set
        {
            emptyStateVisible = value;
            RaisePropertyChanged(nameof(ShowEmptyState));
        }
    }

    /// <summary>
    /// True when the window has data and the current search query returned 0 results.
    /// </summary>
    public bool NoSearchResults
    {
        // With no data this is false even though matchCount is zero, so an empty window never
        // reports "no results".
        get => HasData && matchCount == 0;
    }

    private string queryTextBacking = string.Empty;
    public string QueryText
    {
        get => queryTextBacking;
        set
        {
            queryTextBacking = value;
            RaisePropertyChanged(nameof(QueryText));
        }
    }

    /// <summary>
    /// The 0..10 most recently used search terms for this document, newest first: the
    /// search bar dropdown. In-memory only.
    /// </summary>
    public ObservableCollection<string> RecentSearches => fieldPaths;

    /// <summary>
    /// Moves a term to the head of the recent-search list, case-insensitively
    /// deduplicating first and trimming the stored value. The list is capped at 10 entries.
    /// </summary>
    public void AddRecentSearch(string searchTerm)
    {
        // Null, empty and whitespace-only terms are ignored.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return;
        // The trimmed text is what gets stored and compared. For example, adding " bar " to [foo,
        // Bar] removes "Bar" and gives [bar, foo].
        var term = searchTerm.Trim();
        var existing = RecentSearches.FirstOrDefault(
            s => string.Equals(s, term, StringComparison.OrdinalIgnoreCase));
        // The older spelling is removed so that one term never appears twice with different letter
        // case.
        if (existing is not null)
            RecentSearches.Remove(existing);
        RecentSearches.Insert(0, term);
        // After an insert the list holds at most one extra item, so trimming from the end drops
        // the oldest entry.
        while (RecentSearches.Count > 10)
            RecentSearches.RemoveAt(RecentSearches.Count - 1);
    }

    // -------------------------------------------------------------------------
    // Search highlight
    //
    // ActiveHighlightQuery holds the text the value-cell highlighter scans for;
    // CurrentMatchIndex and TotalMatchCount drive the match counter.
    // -------------------------------------------------------------------------

    private bool searchThisMessageOnly;
    /// <summary>
    /// Bound to the "Search this message only" checkbox.
    /// </summary>
    public bool SearchThisMessageOnly
    {
        get => searchThisMessageOnly;
        set { searchThisMessageOnly = value; RaisePropertyChanged(nameof(SearchThisMessageOnly)); }
    }

    private string? activeHighlight;
    /// <summary>
    /// The exact FTS query text the value-cell highlighter should match against. <c>null</c>
    /// means no highlight is needed.
    /// </summary>
    public string? ActiveHighlightQuery
    {
        get => activeHighlight;
        set { activeHighlight = value; RaisePropertyChanged(nameof(ActiveHighlightQuery)); }
    }

    /// <summary>
    /// Extracts positive single-word terms from a raw FTS query text so the value-cell
    /// highlighter can substring-scan against the term text.
    /// </summary>
    /// <param name="ftsQuery">
    /// Raw FTS query text for the Find operation. Operator tokens are skipped, a term with
    /// a leading <c>-</c> is a negated term and is excluded from highlighting, double quotes
    /// are stripped, and trailing and embedded <c>*</c> wildcards are removed.
    /// </param>
    /// <returns>
    /// A space-joined string of the extracted terms, or <c>null</c> when the query
    /// has no positive terms at all.
    /// </returns>
    public static string? ExtractHighlightTerms(string? ftsQuery)
    {
        if (string.IsNullOrWhiteSpace(ftsQuery))
            return null;
        // Quotes are removed before splitting, so a quoted phrase becomes separate words. For
        // example, "chest pain" AND -flu hyper* yields the tokens chest, pain, AND, -flu and
        // hyper*.
        string[] tokens = ftsQuery.Trim().Replace("\"", string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        StringBuilder builder = new StringBuilder();
        foreach (string token in tokens)
        {
            string upper = token.ToUpperInvariant();
            // Matching uses the upper-cased token, so "and" is skipped as well.
            if (upper == "AND" || upper == "+" || upper == "+OR")
                continue;
            // Negated tokens are dropped, so -flu contributes nothing to the highlight.
            if (upper.StartsWith("-", StringComparison.Ordinal))
                continue;
            // Trailing asterisks are trimmed and inner ones removed, so hyper* becomes hyper. A
            // token made only of asterisks ends up blank and is skipped.
            string term = token.TrimEnd('*');
            term = term.Replace("*", string.Empty).Replace("*", string.Empty);
            if (string.IsNullOrWhiteSpace(term))
                continue;
            if (builder.Length > 0)
                builder.Append(' ');
            builder.Append(term);
        }
        // For the example above the result is "chest pain hyper". A query made only of operators
        // or negations yields null.
        string result = builder.ToString().Trim();
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>
    /// True when the current result set holds more than one message. Bound to the "Search
    /// this message only" checkbox IsEnabled.
    /// </summary>
    public bool HasMultipleMessages
    {
        // Reads the same matchCount as NoSearchResults, so one match or none leaves the
        // single-message checkbox disabled.
        get => matchCount > 1;
    }

    private int currentMatch;
    /// <summary>
    /// Live counter showing the 1-based position of the current match within
    /// <see cref="TotalMatchCount"/>.
    /// </summary>
    public int CurrentMatchIndex
    {
        get => currentMatch;
        set
        {
            // The display string and the no-match flag derive from this index, so both are raised
            // on every assignment.
            currentMatch = value;
            RaisePropertyChanged(nameof(CurrentMatchIndex));
            RaisePropertyChanged(nameof(CurrentMatchCountDisplay));
            RaisePropertyChanged(nameof(IsNoMatch));
        }
    }

    private int matchTotal;
    /// <summary>
    /// Total number of cells (across the matched messages) that contain the active
    /// highlight text.
    /// </summary>
    public int TotalMatchCount
    {
        get => matchTotal;
        set
        {
            // Raises every property that derives from the total, including HasZeroMatch, which the
            // index setter does not raise.
            matchTotal = value;
            RaisePropertyChanged(nameof(TotalMatchCount));
            RaisePropertyChanged(nameof(CurrentMatchCountDisplay));
            RaisePropertyChanged(nameof(HasZeroMatch));
            RaisePropertyChanged(nameof(IsNoMatch));
        }
    }
}
