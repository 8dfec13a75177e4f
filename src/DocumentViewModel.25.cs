using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;
using System.Timers;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Timer = System.Timers.Timer;

namespace WelviRo;

/// <summary>
/// View model behind one document window. It owns a SqliteRepository for its database file, the
/// current page of rows, the filter state and the parsed tree of the selected message. The
/// ObservableCollections here are changed directly, so calls that touch them belong on the UI
/// thread.
/// </summary>
public sealed class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Unique identifier for this document instance. Used to filter MLLP notifications
    /// so each document window only displays messages it received.
    /// </summary>
    public string DocumentId { get; } = Guid.NewGuid().ToString();

    /// <summary>
    /// Cache-friendly parsed message nodes to speed up large messages.
    /// </summary>
    private readonly ConcurrentDictionary<long, List<ParsedNode>> _parsedCache = new();
    /// <summary>
    /// This holds ids in the order they were cached, for eviction once more than CacheLimit trees
    /// are held.
    /// </summary>
    private readonly ConcurrentQueue<long> _cacheOrder = new();
    private const int CacheLimit = 10;
    private const int LargeMessageThreshold = 50_000;

    private bool _isLoadingMessage;

    /// <summary>
    /// Debounce timer to prevent excessive parsing due to rapid selection changes.
    /// </summary>
    private Timer? _selectionDebounceTimer;
    private MessageRow? _pendingSelectedRow;
    private const int SelectionDebounceMs = 50;

    private readonly ObservableCollection<string> _files = [];

    private ObservableCollection<MessageRow> _rows = [];

    private readonly ObservableCollection<string> _messageTypes = ["(Any)"];

    private List<Hl7TableRow> _parsedTableRows = [];

    private string _statusText = "";
    private string _rowCountText = "";
    private string _queryText = "";
    private string _selectedMessageType = "(Any)";
    private MessageRow? _selectedRow;
    private string _selectedRawMessage = "";
    private bool _isProgressVisible;
    private string _progressTitle = "";
    private double _progressValue;
    private bool _isProgressIndeterminate = true;
    private bool _dbInitialized;

    private readonly SqliteRepository _repo;
    private CancellationTokenSource? _importCts;
    private CancellationTokenSource? _excludeCts;
    private CancellationTokenSource? _loadCts;

    private int _currentPage = 1;
    private int _totalPages = 1;
    private const int PageSize = 250;
    private long _totalMatches;
    private bool _canGoPrev;
    private bool _canGoNext;
    private bool _hasData;
    private long _totalRowsInDb;
    private DateTime? _progressStartedAt;

    private readonly List<FieldFilter> _fieldFilters = [];

    private List<SearchCriteria> _advancedSearchGroups = [];
    private bool _advancedSearchUseAndLogic = true;
    private bool _hasAdvancedSearch;

    // Source tracking for Save command
    private string _title = "New Document";
    private DocumentSourceInfo? _sourceInfo;

    // Active filters chip bar
    private readonly ObservableCollection<ActiveFilter> _activeFilters = [];
    /// <summary>
    /// Each entry links a filter type and index to a display order. Index -1 is used for
    /// single-instance types such as the message type.
    /// </summary>
    private readonly List<FilterOrderEntry> _filterOrder = [];
    private bool _hasActiveFilters;
    /// <summary>
    /// Each new order takes the next value, so later filters sort after earlier ones.
    /// </summary>
    private int _filterOrderSequence;

    /// <summary>
    /// Accumulates Quick Find queries. Each NewSearchAsync appends the current query
    /// instead of replacing it, so filters compose with AND via the + operator.
    /// Cleared explicitly by "Reset Query" or "Reset Filters".
    /// </summary>
    private readonly List<string> _searchQueries = [];

    // Recent Searches
    private readonly ObservableCollection<string> _recentSearches = [];
    private const int MaxRecentSearches = 10;
    private bool _searchThisMessageOnly;

    /// <summary>
    /// The plain-text terms extracted from the combined search query, used for highlighting.
    /// Null when there is no query or the search is limited to the current message.
    /// </summary>
    private string? _activeHighlightQuery;

    // Search match navigation (Find dialog)
    private int _currentMatchIndex;
    private int _totalMatchCount;

    /// <summary>
    /// Raw message size threshold for truncation in HL7 Code view.
    /// Messages larger than this are shown with large fields shortened
    /// so the rich-text display stays responsive.
    /// </summary>
    private const int MaxRawDisplaySize = 50_000;

    private const int SearchColorCount = 6;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The search terms to highlight in the message views.
    /// </summary>
    public string? ActiveHighlightQuery
    {
        get => _activeHighlightQuery;
        set
        {
            _activeHighlightQuery = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Extracts the highlight-worthy plain-text terms from an FTS5 MATCH expression.
    /// Skips control keywords (AND, OR, NOT, NEAR).
    /// Returns null when no terms remain.
    /// </summary>
    public static string? ExtractHighlightTerms(string? ftsQuery)
    {
        if (string.IsNullOrWhiteSpace(ftsQuery)) return null;

        // Strip quotes
        var cleaned = ftsQuery.Trim()
                             .Replace("\"", "");
        
        // Split on whitespace and filter out structural operators
        var tokens = cleaned.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var plainTerms = new System.Text.StringBuilder();

        // Example: "\"chest pain\" AND (fever OR cough*)" gives "chest pain fever cough". Phrase
        // quotes are removed, so a phrase becomes separate terms.
        foreach (var token in tokens)
        {
            // Keywords are compared upper-cased, so "and", "Or" and "near/5" are skipped as well.
            var lower = token.ToUpperInvariant();
            // Skip FTS keywords
            if (lower is "AND" or "OR" or "NOT" or "NEAR" || lower.StartsWith("NEAR/")) continue;

            // Strip trailing wildcard
            var cleanToken = token.TrimEnd('*');
            
            // Strip parentheses
            cleanToken = cleanToken.Replace("(", "").Replace(")", "");

            // All other tokens are highlightable search terms
            if (!string.IsNullOrWhiteSpace(cleanToken))
            {
                if (plainTerms.Length > 0) plainTerms.Append(' ');
                plainTerms.Append(cleanToken);
            }
        }

        var result = plainTerms.ToString().Trim();
        return string.IsNullOrEmpty(result) ? null : result;
    }

    /// <summary>
    /// Whether the current query has multiple matching messages (shows found message navigation).
    /// </summary>
    public bool HasMultipleMessages => _totalMatches > 1;

    /// <summary>
    /// The current match index (1-based) in the "Find in Message" window. 0 means no matches.
    /// </summary>
    public int CurrentMatchIndex
    {
        get => _currentMatchIndex;
        set
        {
            _currentMatchIndex = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MatchStatusText));
            OnPropertyChanged(nameof(HasSearchMatches));
        }
    }

    /// <summary>
    /// The total number of find matches running within the active search panel.
    /// </summary>
    public int TotalMatchCount
    {
        get => _totalMatchCount;
        set
        {
            _totalMatchCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(MatchStatusText));
            OnPropertyChanged(nameof(HasSearchMatches));
        }
    }

    /// <summary>
    /// Formatted text for the search match track ("x of y" or empty).
    /// </summary>
    public string MatchStatusText => 
        TotalMatchCount > 0 ? $"{CurrentMatchIndex} of {TotalMatchCount}" : "";

    /// <summary>
    /// Whether there are search matches to navigate between.
    /// </summary>
    public bool HasSearchMatches => TotalMatchCount > 0;

    public string SelectedMessageType
    {
        get => _selectedMessageType;
        set
        {
            _selectedMessageType = value;
            OnPropertyChanged();
        }
    }

    public MessageRow? SelectedRow
    {
        get => _selectedRow;
        set
        {
            _selectedRow = value;
            OnPropertyChanged();

            // A cached tree is shown at once. Stopping the timer and dropping the pending row
            // keeps an older debounced selection from loading after this one.
            if (value != null && _parsedCache.ContainsKey(value.Id))
            {
                // For cached messages, skip debounce entirely - instant cache hit
                _selectionDebounceTimer?.Stop();
                _pendingSelectedRow = null;
                _ = LoadRawAndParseAsync(value);
            }
            else
            {
                // For new loads, debounce rapid-fire selection changes (e.g., arrow key holding)
                _pendingSelectedRow = value;
                _selectionDebounceTimer?.Stop();
                // AutoReset is false, so each Start fires only once, 50 ms after the last
                // selection change.
                _selectionDebounceTimer ??= new Timer(SelectionDebounceMs) { AutoReset = false };
                // Removing the handler before adding it keeps exactly one subscription, however
                // often the setter runs.
                _selectionDebounceTimer.Elapsed -= OnSelectionDebounceElapsed;
                _selectionDebounceTimer.Elapsed += OnSelectionDebounceElapsed;
                _selectionDebounceTimer.Start();
            }
        }
    }

    private void OnSelectionDebounceElapsed(object? sender, ElapsedEventArgs e)
    {
        // The pending row is read and cleared together, so one debounce window loads at most one
        // row: the last one selected.
        var row = _pendingSelectedRow;
        _pendingSelectedRow = null;
        if (row != null)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread. The load touches bound
            // properties and collections, so it is sent to the dispatcher.
            Application.Current?.Dispatcher.InvokeAsync(() => LoadRawAndParseAsync(row));
        }
    }

    public string SelectedRawMessage
    {
        get => _selectedRawMessage;
        private set
        {
            _selectedRawMessage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(SelectedRawMessageDisplay));
        }
    }

    /// <summary>
    /// Returns SelectedRawMessage with segment breaks converted to Environment.NewLine
    /// for display. Returns truncated content for very large messages.
    /// </summary>
    public string SelectedRawMessageDisplay
    {
        get
        {
            var raw = _selectedRawMessage ?? "";

            // Messages up to 50,000 characters are shown whole. Above that, only
            // TruncateLargeMessageForDisplay's summary is returned, and SelectedRawMessage keeps
            // the full text.
            if (raw.Length <= MaxRawDisplaySize)
            {
                // Standard path: replace \r with Environment.NewLine for display.
                return raw.Replace("\r", Environment.NewLine);
            }

            // Large message path: shorten large fields.
            return TruncateLargeMessageForDisplay(raw);
        }
    }

    /// <summary>
    /// Produces a truncated display of a very large message.
    /// Segments over 1000 chars are shortened field by field; large fields
    /// show a short prefix and their size in KB.
    /// Stops once the output exceeds MaxRawDisplaySize characters.
    /// </summary>
    private static string TruncateLargeMessageForDisplay(string raw)
    {
        // Pre-size the StringBuilder for the maximum output plus a little slack.
        var sb = new StringBuilder(capacity: MaxRawDisplaySize + 1000);
        // HL7 segments are separated by \r. Empty entries are dropped, so blank lines between
        // segments disappear from the display.
        var segments = raw.Split('\r', StringSplitOptions.RemoveEmptyEntries);

        foreach (var segment in segments)
        {
            // For large segments, show summary.
            if (segment.Length > 1000)
            {
                var sep = '|';
                // Field splitting is only used when '|' occurs after the first character.
                // Otherwise the segment is cut to 200 characters.
                if (segment.IndexOf(sep) > 0)
                {
                    var truncated = TruncateLargeSegmentFields(segment, sep);
                    sb.AppendLine(truncated);
                }
                else
                {
                    // Non-HL7 segment format - use first 200 chars.
                    sb.Append(segment.AsSpan(0, Math.Min(segment.Length, 200)));
                    sb.AppendLine("... [truncated]");
                }
            }
            else
            {
                // Normal segment - show in full.
                sb.AppendLine(segment);
            }

            // Bail out once we've produced enough content.
            if (sb.Length > MaxRawDisplaySize)
            {
                // The size check runs after a segment is appended, so the output can exceed
                // MaxRawDisplaySize by up to one segment before this notice.
                sb.AppendLine();
                sb.AppendLine("... [Message truncated for display - full content available for copy/export]");
                break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// For a large segment, show each field separately.
    /// Fields with large content (>500 chars) show a 100-char prefix and their size in KB.
    /// </summary>
    private static string TruncateLargeSegmentFields(string segment, char sep)
    {
        var sb = new StringBuilder(capacity: 2000);
        int start = 0;
        int fieldIndex = 0;

        while (start < segment.Length)
        {
            int idx = segment.IndexOf(sep, start);
            if (idx == -1) idx = segment.Length;

            var fieldLen = idx - start;
            // No separator is written before the first field, or while nothing has been written
            // yet.
            if (fieldIndex > 0 && sb.Length > 0) sb.Append(sep);

            // For example, a 2,048-character field shows its first 100 characters followed by
            // "...[2KB truncated]". Fields of 500 characters or fewer are shown in full.
            if (fieldLen > 500)
            {
                // Large field - show prefix only
                sb.Append(segment.AsSpan(start, Math.Min(100, fieldLen)));
                // F0 rounds, so a 600-character field reports 1KB (600 / 1024 ≈ 0.59).
                var kb = fieldLen / 1024.0;
                sb.Append($"...[{kb:F0}KB truncated]");
            }
            else
            {
                sb.Append(segment.AsSpan(start, fieldLen));
            }

            // This steps past the separator. A separator at the very end ends the loop without
            // adding an empty field.
            start = idx + 1;
            fieldIndex++;
        }

        return sb.ToString();
    }

    private bool HasFieldFilter => _fieldFilters.Count > 0;

    public bool IsLoadingMessage
    {
        get => _isLoadingMessage;
        private set
        {
            _isLoadingMessage = value;
            OnPropertyChanged();
        }
    }

    public bool HasAdvancedSearch => _hasAdvancedSearch;

    public List<SearchCriteria> LastAdvancedSearchGroups => _advancedSearchGroups;

    public bool LastAdvancedSearchUseAndLogic => _advancedSearchUseAndLogic;

    public DocumentViewModel(string databasePath)
    {
        DatabasePath = databasePath;
        _repo = new SqliteRepository(databasePath);
        UpdatePagingState();

        // Pre-warm the TableView binding so its first real render is faster.
        PreWarmTableView();
    }

    /// <summary>
    /// Publishes a single dummy table row and then clears it, so the table
    /// view's rendering path is exercised before the user switches to it.
    /// </summary>
    private void PreWarmTableView()
    {
        // Populate with one dummy row then immediately clear.
        _parsedTableRows =
        [
            new Hl7TableRow("MSH", "MSH", "Message Header", null, null, 0, false, null)
        ];
        // Raising the change twice, first with one row and then with none, takes the table binding
        // through a real update before the view is first shown.
        OnPropertyChanged(nameof(ParsedTableRows));

        _parsedTableRows = [];
        OnPropertyChanged(nameof(ParsedTableRows));
    }

    public string DatabasePath { get; }

    public ObservableCollection<MessageRow> Rows
    {
        get => _rows;
        private set
        {
            _rows = value;
            OnPropertyChanged();
        }
    }
    public ObservableCollection<string> MessageTypes => _messageTypes;
    public SqliteRepository Repository => _repo;

    /// <summary>
    /// Gets the parsed node tree as rich child nodes (for tree view mode).
    /// </summary>
    public ParsedNode ParsedRoot { get; } = new() { Display = "Message", Segment = "", FieldIndex = 0 };

    /// <summary>
    /// The HL7 view mode, synchronized across all controls.
    /// </summary>
    private Hl7ViewMode _hl7ViewMode = Hl7ViewMode.TreeView;
    public Hl7ViewMode Hl7ViewMode
    {
        get => _hl7ViewMode;
        set
        {
            if (_hl7ViewMode != value)
            {
                _hl7ViewMode = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsTreeViewMode));
                OnPropertyChanged(nameof(IsTableViewMode));

                // Table rows are only built on a switch to table view, or when the tree changes
                // while in table view. In tree view they can be out of date.
                if (value == Hl7ViewMode.TableView)
                    RefreshTableRows();
            }
        }
    }

    /// <summary>True when in Tree view mode.</summary>
    public bool IsTreeViewMode => Hl7ViewMode == Hl7ViewMode.TreeView;

    /// <summary>True when in Table view mode.</summary>
    public bool IsTableViewMode => Hl7ViewMode == Hl7ViewMode.TableView;

    /// <summary>
    /// Gets the flat table rows for the spreadsheet-style parsed view.
    /// Lazy-populated when switching to table view mode.
    /// </summary>
    public IReadOnlyList<Hl7TableRow> ParsedTableRows => _parsedTableRows;

    /// <summary>
    /// Gets or sets whether to show blank/empty fields in the parsed HL7 view.
    /// Synchronized with the tree view's "Show blank fields" toggle.
    /// </summary>
    private bool _showEmptyFields;
    public bool ShowEmptyFields
    {
        get => _showEmptyFields;
        set
        {
            if (_showEmptyFields != value)
            {
                _showEmptyFields = value;
                OnPropertyChanged();
                // Cached trees were parsed with the old setting, so they are dropped and the
                // selected message is parsed again.
                ClearCacheAndReparse();
            }
        }
    }

    private void RefreshTableRows()
    {
        if (ParsedRoot.Children.Count == 0)
        {
            _parsedTableRows = [];
            OnPropertyChanged(nameof(ParsedTableRows));
            return;
        }

        // This is a capacity guess of about 20 rows per segment. The list grows past it if needed.
        var estimatedRows = ParsedRoot.Children.Count * 20;
        var tableRows = new List<Hl7TableRow>(estimatedRows);

        // The first pass counts each segment name. Only names seen more than once get an
        // occurrence suffix. With three OBX segments, the rows read "OBX (1)", "OBX (2)", "OBX
        // (3)" and their fields read "OBX-5 (2)" and so on.
        var segCounts = new Dictionary<string, int>();
        foreach (var seg in ParsedRoot.Children)
        {
            var key = seg.Segment;
            segCounts[key] = segCounts.GetValueOrDefault(key) + 1;
        }
        var segIndex = new Dictionary<string, int>();

        foreach (var segNode in ParsedRoot.Children)
        {
            var rawSeg = segNode.Segment;
            var occurrence = segCounts.GetValueOrDefault(rawSeg);
            segIndex[rawSeg] = segIndex.GetValueOrDefault(rawSeg) + 1;
            var currentIdx = segIndex[rawSeg];

            var segBaseName = Hl7FieldNames.GetSegmentName(rawSeg);
            var isDuplicated = occurrence > 1;
            var displayLabel = isDuplicated ? $"{rawSeg} ({currentIdx})" : rawSeg;

            // Segment header row.
            tableRows.Add(new Hl7TableRow(rawSeg, displayLabel, segBaseName, null, null, 0, false, null));

            foreach (var fieldNode in segNode.Children)
            {
                var fieldDisplay = fieldNode.Display;
                var fieldName = "";
                // Display text is "label name", split at the first space. A node whose text starts
                // with a space, or has none, gets its whole text as the label and an empty name.
                var spaceIdx = fieldDisplay.IndexOf(' ');
                if (spaceIdx > 0)
                    fieldName = fieldDisplay[(spaceIdx + 1)..];
                var fieldLabel = spaceIdx > 0 ? fieldDisplay[..spaceIdx] : fieldDisplay;
                var fieldDisplayLabel = isDuplicated ? $"{fieldLabel} ({currentIdx})" : fieldLabel;

                // The data type is looked up once per field. Its component and subcomponent rows
                // reuse the field's type.
                var dataTypeName = Hl7FieldNames.GetFormattedDataType(fieldLabel);

                if (fieldNode.Children.Count == 0)
                {
                    tableRows.Add(new Hl7TableRow(rawSeg, fieldDisplayLabel, fieldName, dataTypeName, fieldNode.Value,
                        fieldNode.RepetitionIndex, fieldNode.HasEmbeddedPdf, fieldNode.Base64PdfData));
                }
                else
                {
                    // Field group header (e.g. MSH-8 Message Type).
                    tableRows.Add(new Hl7TableRow(rawSeg, fieldDisplayLabel, fieldName, dataTypeName, null, fieldNode.RepetitionIndex, false, null));

                    foreach (var componentNode in fieldNode.Children)
                    {
                        var compDisplay = componentNode.Display;
                        var compName = "";
                        var cSpaceIdx = compDisplay.IndexOf(' ');
                        if (cSpaceIdx > 0)
                            compName = compDisplay[(cSpaceIdx + 1)..];
                        var compLabel = cSpaceIdx > 0 ? compDisplay[..cSpaceIdx] : compDisplay;
                        var compDisplayLabel = isDuplicated ? $"{compLabel} ({currentIdx})" : compLabel;

                        if (componentNode.Children.Count == 0)
                        {
                            tableRows.Add(new Hl7TableRow(rawSeg, compDisplayLabel, compName, dataTypeName, componentNode.Value,
                                componentNode.RepetitionIndex, componentNode.HasEmbeddedPdf, componentNode.Base64PdfData));
                        }
                        else
                        {
                            // Only three levels under a segment become rows. A subcomponent's own
                            // children are not listed.
                            foreach (var subNode in componentNode.Children)
                            {
                                var subDisplay = subNode.Display;
                                var subName = "";
                                var subSpaceIdx = subDisplay.IndexOf(' ');
                                if (subSpaceIdx > 0)
                                    subName = subDisplay[(subSpaceIdx + 1)..];
                                var subLabel = subSpaceIdx > 0 ? subDisplay[..subSpaceIdx] : subDisplay;
                                var subDisplayLabel = isDuplicated ? $"{subLabel} ({currentIdx})" : subLabel;

                                tableRows.Add(new Hl7TableRow(rawSeg, subDisplayLabel, subName, dataTypeName, subNode.Value,
                                    subNode.RepetitionIndex, subNode.HasEmbeddedPdf, subNode.Base64PdfData));
                            }
                        }
                    }
                }
            }
        }

        _parsedTableRows = tableRows;
        OnPropertyChanged(nameof(ParsedTableRows));
    }

    /// <summary>
    /// Display title of the document.
    /// </summary>
    public string Title
    {
        get => _title;
        set { _title = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Source information for saving. Only set for loaded files, not pasted messages.
    /// </summary>
    public DocumentSourceInfo? SourceInfo
    {
        get => _sourceInfo;
        set
        {
            _sourceInfo = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSave));
            OnPropertyChanged(nameof(TooltipText));
            OnPropertyChanged(nameof(IsRemote));
        }
    }

    /// <summary>
    /// Whether this document can be saved (has source info and data).
    /// </summary>
    public bool CanSave => _sourceInfo != null && HasData;

    /// <summary>
    /// Whether this document was loaded from a remote SFTP/FTP server.
    /// </summary>
    public bool IsRemote => _sourceInfo?.IsRemote ?? false;

    /// <summary>
    /// Tooltip text showing the original file path or the loaded files.
    /// </summary>
    public string TooltipText
    {
        get
        {
            if (_sourceInfo?.IsRemote == true)
            {
                return $"{_sourceInfo.RemoteHost}:{_sourceInfo.OriginalPath}";
            }
            if (_sourceInfo != null)
            {
                return _sourceInfo.OriginalPath;
            }
            if (_files.Count == 0) return "New Document";
            if (_files.Count == 1) return _files[0];
            // Example: 13 files show the first 10 paths and then "...and 3 more".
            return string.Join("\n", _files.Take(10)) + (_files.Count > 10 ? $"\n...and {_files.Count - 10} more" : "");
        }
    }

    /// <summary>
    /// Updates the original_filename for all messages in this document's database.
    /// Called after a successful save/save-as operation.
    /// </summary>
    public async Task UpdateFileNameAsync(string newFileName)
    {
        try
        {
            await _repo.UpdateFileNameAsync(newFileName);
            // Reload the current page so the UI reflects the saved state.
            await LoadPageAsync(_currentPage);
        }
        catch (Exception ex)
        {
            StatusText = $"ERROR updating file name: {ex.Message}";
        }
    }

    public string StatusText
    {
        get => _statusText;
        set
        {
            _statusText = value;
            OnPropertyChanged();
        }
    }

    public bool IsProgressVisible
    {
        get => _isProgressVisible;
        private set
        {
            _isProgressVisible = value;
            OnPropertyChanged();
        }
    }

    public string ProgressTitle
    {
        get => _progressTitle;
        private set
        {
            _progressTitle = value;
            OnPropertyChanged();
        }
    }

    public double ProgressValue
    {
        get => _progressValue;
        private set
        {
            _progressValue = value;
            OnPropertyChanged();
        }
    }

    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        private set
        {
            _isProgressIndeterminate = value;
            OnPropertyChanged();
        }
    }

    public string RowCountText
    {
        get => _rowCountText;
        private set
        {
            _rowCountText = value;
            OnPropertyChanged();
        }
    }

    public bool CanGoPrev
    {
        get => _canGoPrev;
        private set
        {
            _canGoPrev = value;
            OnPropertyChanged();
        }
    }

    public bool CanGoNext
    {
        get => _canGoNext;
        private set
        {
            _canGoNext = value;
            OnPropertyChanged();
        }
    }

    public bool HasData
    {
        get => _hasData;
        private set
        {
            _hasData = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanPaste));
            OnPropertyChanged(nameof(NoSearchResults));
            OnPropertyChanged(nameof(ShowEmptyState));
        }
    }

    public bool CanPaste => !HasData;

    private bool _showEmptyState = true;
    public bool ShowEmptyState
    {
        get => _showEmptyState && !HasData;
        set { _showEmptyState = value; OnPropertyChanged(); }
    }

    public bool NoSearchResults => HasData && _totalMatches == 0;

    public string QueryText
    {
        get => _queryText;
        set
        {
            _queryText = value;
            OnPropertyChanged();
        }
    }

    public ObservableCollection<string> RecentSearches => _recentSearches;

    public void AddRecentSearch(string searchTerm)
    {
        if (string.IsNullOrWhiteSpace(searchTerm)) return;

        var trimmed = searchTerm.Trim();

        // Remove if already exists (to move to top)
        var existing = _recentSearches.FirstOrDefault(s =>
            s.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        // Matching ignores case. The re-added entry uses the casing of the latest search.
        if (existing != null)
        {
            _recentSearches.Remove(existing);
        }

        // Add to top
        _recentSearches.Insert(0, trimmed);

        // Keep only the last MaxRecentSearches
        while (_recentSearches.Count > MaxRecentSearches)
        {
            _recentSearches.RemoveAt(_recentSearches.Count - 1);
        }
    }

    public bool SearchThisMessageOnly
    {
        get => _searchThisMessageOnly;
        set
        {
            _searchThisMessageOnly = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Adds the existing files among the given paths to this document's file list.
    /// </summary>
    public void AddFiles(string[] paths)
    {
        // Paths that do not exist are skipped. Existing paths are appended even when already
        // listed.
        foreach (var path in paths.Where(File.Exists))
            _files.Add(path);

        if (_files.Count == 1)
            Title = Path.GetFileName(_files[0]);
        else if (_files.Count > 1)
            Title = $"{_files.Count} files";

        StatusText = $"{_files.Count} file(s) selected.";
    }

    /// <summary>
    /// Imports all selected files into the database and loads the first page.
    /// </summary>
    public async Task<bool> ImportAsync(bool excludeAcks = false)
    {
        if (_files.Count == 0)
        {
            StatusText = "Pick at least one HL7 file first.";
            return false;
        }

        _importCts?.Cancel();
        _importCts = new CancellationTokenSource();
        var ct = _importCts.Token;

        try
        {
            BeginProgress("Initializing database...", indeterminate: true);

            // Progress<T> captures the synchronization context it is created on. Created here, its
            // callback runs on the UI thread even though the import reports from Task.Run.
            var progress = new Progress<ImportProgress>(p =>
            {
                var statusText = p.Stage switch
                {
                    "Counting messages" => $"Counting messages in {p.CurrentFileName}...",
                    "Decompressing" => $"Decompressing {p.CurrentFileName}...",
                    "Preparing messages for searching" => $"Preparing messages for searching... ({p.MessagesImported:n0}/{p.TotalMessagesEstimated:n0})",
                    "Completed" => $"Import complete. {p.MessagesImported:n0} messages.",
                    _ => $"Importing {p.CurrentFileName}... {p.MessagesImported:n0}/{p.TotalMessagesEstimated:n0}"
                };

                double? value = null;
                if (p.Stage == "Completed")
                {
                    value = 1.0;
                }
                else if (p.Stage == "Counting messages")
                {
                    // While counting there is no total, so the bar stays indeterminate and returns
                    // before UpdateProgress can make it determinate.
                    IsProgressIndeterminate = true;
                    ProgressTitle = statusText;
                    return;
                }
                else if (p.TotalMessagesEstimated > 0)
                {
                    // Example: 1,200 of 4,800 estimated messages shows 0.25.
                    value = (double)p.MessagesImported / p.TotalMessagesEstimated;
                }

                IsProgressIndeterminate = false;
                UpdateProgress(statusText, value);
            });

            var types = await Task.Run(async () =>
            {
                UpdateProgress("Getting ready...", null);
                await _repo.InitializeAsync(ct);
                UpdateProgress("Reading HL7 messages...", 0.0);
                await _repo.ImportFilesAsync(_files.ToArray(), progress, ct, excludeAcks);
                UpdateProgress("Finishing up...", 1.0);

                // Release memory used during the import.
                GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
                // CompactOnce applies to the next blocking gen-2 collection. The second
                // collection, after finalizers have run, reclaims objects freed by those
                // finalizers.
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Aggressive, blocking: true, compacting: true);
                return await _repo.GetMessageTypesAsync(ct);
            }, ct).ConfigureAwait(true);

            // This runs after ConfigureAwait(true) resumed on the UI thread, which the bound
            // collection requires.
            _messageTypes.Clear();
            _messageTypes.Add("(Any)");
            foreach (var t in types.Where(t => !string.IsNullOrWhiteSpace(t)))
                _messageTypes.Add(t);

            UpdateProgress("Import complete. Ready to search.", 1.0);
            // This must be set before NewSearchAsync, because UpdatePagingState derives HasData
            // from it.
            _totalRowsInDb = await _repo.CountMatchesAsync("", null, ct);
            await NewSearchAsync();

            StatusText = $"Imported {_totalRowsInDb:n0} messages";
            EndProgress();
            // The flag is only set after a full success, so a failed import tries initialising
            // again next time.
            _dbInitialized = true;
            return true;
        }
        catch (OperationCanceledException)
        {
            IsProgressVisible = false;
            StatusText = "Import cancelled.";
            return false;
        }
        catch (Exception ex)
        {
            IsProgressVisible = false;
            StatusText = "ERROR: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Cancels a running import or exclude-filter operation.
    /// </summary>
    public void CancelImport()
    {
        _importCts?.Cancel();
        _excludeCts?.Cancel();
    }

    public async Task ImportFromTextAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            StatusText = "No text to import.";
            return;
        }

        _importCts?.Cancel();
            _importCts = new CancellationTokenSource();
        var ct = _importCts.Token;
        string tempFile = "";

        try
        {
            BeginProgress("Importing pasted message...", indeterminate: true);

            // Write the text to a temp file for import (the repository's import pipeline is file-based)
            var tempDir = Path.Combine(Path.GetTempPath(), "WelviRo", "pasted");
            // The import pipeline reads files, so pasted text goes through a temp file named to
            // the second.
            Directory.CreateDirectory(tempDir);
            tempFile = Path.Combine(tempDir, $"pasted-{DateTime.Now:yyyyMMdd-HHmmss}.hl7");
            await File.WriteAllTextAsync(tempFile, text, ct);

            var progress = new Progress<ImportProgress>(p =>
            {
                var statusText = p.Stage switch
                {
                    "Preparing messages for searching" => $"Preparing messages for searching... ({p.MessagesImported:n0})",
                    "Completed" => $"Import complete. Messages: {p.MessagesImported:n0}",
                    _ => $"Importing... Messages: {p.MessagesImported:n0}"
                };

                UpdateProgress(
                    statusText,
                    p.TotalMessagesEstimated > 0
                        ? (double)p.MessagesImported / p.TotalMessagesEstimated
                        : null);
            });

            var types = await Task.Run(async () =>
            {
                // InitializeAsync runs only when this document has not initialised its database
                // yet, so pasted messages are added to what is already loaded.
                if (!_dbInitialized)
                {
                    await _repo.InitializeAsync(ct);
                    _dbInitialized = true;
                }

                await _repo.ImportFilesAsync([tempFile], progress, ct, excludeAcks: false);

                // Release memory used during the import
                GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                return await _repo.GetMessageTypesAsync(ct);
            }, ct).ConfigureAwait(true);

            _messageTypes.Clear();
            _messageTypes.Add("(Any)");
            foreach (var t in types.Where(t => !string.IsNullOrWhiteSpace(t)))
                _messageTypes.Add(t);

            _totalRowsInDb = await _repo.CountMatchesAsync("", null, ct);
            await NewSearchAsync();

            StatusText = $"Imported {_totalRowsInDb:n0} message(s) from clipboard";
            Title = "Pasted Message";
            EndProgress();

            // Clean up temp file
            try
            {
                File.Delete(tempFile);
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
        catch (OperationCanceledException)
        {
            IsProgressVisible = false;
            StatusText = "Import cancelled.";
        }
        catch (Exception ex)
        {
            IsProgressVisible = false;
            StatusText = "ERROR: " + ex.Message;
        }
        finally
        {
            try
            {
                if (tempFile.Length > 0) File.Delete(tempFile);
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }

    public async Task ClearAllDataAsync()
    {
        // Cancel any running operations
        _loadCts?.Cancel();
        _importCts?.Cancel();
        
        // Clear all UI state
        _rows.Clear();
        // The parsed cache and its order queue are cleared together, so the queue holds no ids for
        // trees that are gone.
        _parsedCache.Clear();
        _cacheOrder.Clear();
        _files.Clear();
        SelectedRawMessage = "";
        ParsedRoot.Children.Clear();
        NotifyParsedRootChanged();
        
        // Clear message types
        _messageTypes.Clear();
        _messageTypes.Add("(Any)");
        SelectedMessageType = "(Any)";
        
        // Clear search state
        _searchQueries.Clear();
        QueryText = "";
        ClearFieldFilter();
        
        // Reset paging
        _totalMatches = 0;
        _totalRowsInDb = 0;
        _currentPage = 1;
        _totalPages = 1;
        UpdatePagingState();
        
        // Drop and recreate the database tables for a completely clean slate
        await _repo.InitializeAsync();
        // After re-initialising, paste imports skip InitializeAsync.
        _dbInitialized = true;
        
        // Reset source tracking
        Title = "New Document";
        
        StatusText = "All data cleared.";
    }

    /// <summary>
    /// Clears any search query, message type filter, and field filter, resetting to full listing.
    /// </summary>
    public void ClearSearch()
    {
        _searchQueries.Clear();
        QueryText = "";
        SelectedMessageType = "(Any)";
        SearchThisMessageOnly = false;
        ActiveHighlightQuery = null;
        ClearFieldFilter();
        ClearAdvancedSearch();
        RefreshActiveFilters();
    }

    /// <summary>
    /// Executes the combined FTS5 query and loads the first page of results.
    /// </summary>
    public async Task NewSearchAsync()
    {
        _rows.Clear();
        _totalMatches = 0;
        _currentPage = 1;
        _totalPages = 1;

        var combinedQuery = GetCombinedSearchQuery();
        // Highlighting is off when the search is limited to the current message, even if a query
        // exists.
        ActiveHighlightQuery = !string.IsNullOrEmpty(combinedQuery) && !SearchThisMessageOnly
            ? ExtractHighlightTerms(combinedQuery)
            : null;
        await LoadPageAsync(1);

        // The first row is selected only when nothing is selected yet, so an existing selection
        // survives a new search.
        if (SelectedRow == null && _rows.Count > 0)
            SelectedRow = _rows[0];

        RefreshActiveFilters();
    }

    /// <summary>
    /// Loads a specific page of search results.
    /// </summary>
    public async Task LoadPageAsync(int page)
    {
        // While an advanced search is active, every page request goes through the advanced path.
        if (_hasAdvancedSearch)
        {
            await LoadAdvancedSearchPageAsync(page);
            return;
        }

        try
        {
            var query = GetCombinedSearchQuery();
            var msgType = SelectedMessageType == "(Any)" ? null : SelectedMessageType;

            if (HasFieldFilter)
            {
                _totalMatches = await _repo.CountMatchesWithFieldFilterAsync(query, msgType, _fieldFilters);
                // With no matches, the count and paging state are updated but Rows is not
                // replaced.
                if (_totalMatches == 0) { UpdatePagingState(); return; }

                // For example, 1,001 matches give ceil(1001 / 250) = 5 pages, and page 5 starts at
                // offset 1,000.
                _totalPages = Math.Max(1, (int)Math.Ceiling(_totalMatches / (double)PageSize));
                // The requested page is clamped to 1..._totalPages, so callers may pass 0 or one
                // past the end.
                _currentPage = Math.Min(Math.Max(page, 1), _totalPages);

                var offset = (_currentPage - 1) * PageSize;
                var result = await _repo.SearchPageWithFieldFilterAsync(query, msgType, _fieldFilters, offset, PageSize);

                Rows = new ObservableCollection<MessageRow>(result.Rows);
            }
            else
            {
                _totalMatches = await _repo.CountMatchesAsync(query, msgType);
                if (_totalMatches == 0) { UpdatePagingState(); return; }  // no search matches — nothing to load

                _totalPages = Math.Max(1, (int)Math.Ceiling(_totalMatches / (double)PageSize));
                _currentPage = Math.Min(Math.Max(page, 1), _totalPages);

                var offset = (_currentPage - 1) * PageSize;
                var result = await _repo.SearchPageAsync(query, msgType, offset, PageSize);

                Rows = new ObservableCollection<MessageRow>(result.Rows);
            }

            UpdatePagingState();
        }
        catch (Exception ex)
        {
            StatusText = "ERROR: " + ex.Message;
        }
    }

    public async Task GoToFirstPageAsync() => await LoadPageAsync(1);
    /// <summary>
    /// Going back from page 1 asks for page 0, which the clamp in LoadPageAsync turns back into
    /// page 1.
    /// </summary>
    public async Task GoToPreviousPageAsync() => await LoadPageAsync(_currentPage - 1);
    public async Task GoToNextPageAsync() => await LoadPageAsync(_currentPage + 1);
    public async Task GoToLastPageAsync() => await LoadPageAsync(_totalPages);

    /// <summary>
    /// Loads the raw message for the selected row and parses it into the tree view.
    /// </summary>
    private async Task LoadRawAndParseAsync(MessageRow? row)
    {
        // Cancel any in-flight load for a previous row
        _loadCts?.Cancel();
        // Each load replaces the token source. The checks after every await drop the result once a
        // newer selection has started its own load, so a slow old message cannot overwrite the
        // current one.
        _loadCts = new CancellationTokenSource();
        var ct = _loadCts.Token;

        if (row == null)
        {
            SelectedRawMessage = "";
            ParsedRoot.Children.Clear();
            NotifyParsedRootChanged();
            return;
        }

        try
        {
            IsLoadingMessage = true;

            // Check cache first
            if (_parsedCache.TryGetValue(row.Id, out var cachedNodes))
            {
                // The cache only holds parsed nodes, so the raw text is still read from the
                // repository on a cache hit.
                var cachedRaw = await _repo.GetRawMessageAsync(row.Id, ct);
                if (ct.IsCancellationRequested) return;
                SelectedRawMessage = cachedRaw;
                ParsedRoot.Children.Clear();
                // Cached nodes are cloned before display. Edits made to the shown tree, for
                // example by UpdateNodeValue, then never change the cached copy.
                foreach (var n in cachedNodes.Select(n => CloneNode(n)))
                    ParsedRoot.Children.Add(n);
                NotifyParsedRootChanged();
                return;
            }

            var raw = await _repo.GetRawMessageAsync(row.Id, ct);
            if (ct.IsCancellationRequested) return;

            // Parse off the UI thread
            var rootNode = await Task.Run(() => Hl7Parser.ParseToTree(raw, ShowEmptyFields), ct);

            if (ct.IsCancellationRequested) return;

            // These clones go to the cache. A second set of clones is shown below, so the cache
            // and the display never share node instances.
            var newNodes = rootNode.Children.Select(n => CloneNode(n)).ToList();

            // Update UI and cache on the UI thread
            SelectedRawMessage = raw;

            ParsedRoot.Children.Clear();
            foreach (var n in newNodes.Select(n => CloneNode(n)))
                ParsedRoot.Children.Add(n);
            NotifyParsedRootChanged();
            // The tree is cached only after a successful, uncancelled parse.
            AddToCache(row.Id, newNodes);
        }
        catch (OperationCanceledException)
        {
            // User moved on to another message - this is expected, ignore silently
        }
        catch
        {
            SelectedRawMessage = "";
            ParsedRoot.Children.Clear();
            NotifyParsedRootChanged();
        }
        finally
        {
            IsLoadingMessage = false;
        }
    }

    /// <summary>
    /// Notifies the UI that ParsedRoot content has changed and
    /// rebuilds the table rows when in table view mode.
    /// </summary>
    private void NotifyParsedRootChanged()
    {
        OnPropertyChanged(nameof(ParsedRoot));

        if (IsTableViewMode)
            RefreshTableRows();
    }

    /// <summary>
    /// Clears the parsed-tree cache and reparses the currently selected message.
    /// Used when the tree-view "Show blank fields" toggle changes so the
    /// already-expanded message actually updates to reflect the new setting.
    /// </summary>
    private void ClearCacheAndReparse()
    {
        _parsedCache.Clear();
        _cacheOrder.Clear();
        if (_selectedRow != null)
            _ = LoadRawAndParseAsync(_selectedRow);
    }

    private void PreloadAdjacentMessages(MessageRow currentRow)
    {
    }

    /// <summary>
    /// Adds parsed nodes to the cache, evicting the oldest entries beyond CacheLimit.
    /// </summary>
    private void AddToCache(long id, List<ParsedNode> nodes)
    {
        // Eviction follows insertion order. Storing again under an id that is already cached
        // replaces the nodes without moving that id in the queue.
        if (!_parsedCache.ContainsKey(id))
        {
            _cacheOrder.Enqueue(id);
            while (_cacheOrder.Count > CacheLimit && _cacheOrder.TryDequeue(out var oldest))
                _parsedCache.TryRemove(oldest, out _);
        }
        _parsedCache[id] = nodes;
    }

    /// <summary>
    /// Deep-copies a parsed node and its children.
    /// </summary>
    private static ParsedNode CloneNode(ParsedNode node)
    {
        // Every field is copied, including Base64PdfData, so a clone of a large message keeps the
        // same embedded data references.
        var clone = new ParsedNode
        {
            Display = node.Display,
            Segment = node.Segment,
            FieldIndex = node.FieldIndex,
            ComponentIndex = node.ComponentIndex,
            RepetitionIndex = node.RepetitionIndex,
            Value = node.Value,
            HasEmbeddedPdf = node.HasEmbeddedPdf,
            Base64PdfData = node.Base64PdfData,
            DataType = node.DataType
        };
        // The copy is recursive, so children at every depth are new instances.
        foreach (var child in node.Children)
            clone.Children.Add(CloneNode(child));
        return clone;
    }

    /// <summary>
    /// Gets unique values for a specific field/component across all matching messages.
    /// Reports shares as fractions (0.0 to 1.0) that add up to 1 across all values.
    /// </summary>
    public async Task<List<UniqueValue>> GetUniqueValuesAsync(string segment, int fieldIndex, int componentIndex, int subComponentIndex = 0)
    {
        var label = FormatFieldLabel(segment, fieldIndex, componentIndex, subComponentIndex);
        // This uses the same token source as the exclude filters, so starting this cancels a
        // running exclude search and the reverse. CancelImport also stops it.
        _excludeCts?.Cancel();
        _excludeCts = new CancellationTokenSource();
        var ct = _excludeCts.Token;

        // The total is counted before streaming starts, so the progress bar has a denominator. It
        // is only used once progress becomes visible.
        var totalCount = await CountFilteredMessagesAsync(ct);

        var startedAt = DateTime.UtcNow;
        const double showProgressAfterSeconds = 2.0;
        var progressVisible = false;

        try
        {
            return await Task.Run(async () =>
            {
                // Keys compare case-insensitively, so "abc" and "ABC" are counted together under
                // whichever casing was seen first.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                long totalMessages = 0;
                long streamed = 0;

                await foreach (var (_, raw) in StreamFilteredMessagesAsync(ct))
                {
                    ct.ThrowIfCancellationRequested();
                    streamed++;

                    // Progress only appears after 2 seconds, so short scans do not flash the bar.
                    if (!progressVisible
                        && (DateTime.UtcNow - startedAt).TotalSeconds >= showProgressAfterSeconds)
                    {
                        progressVisible = true;
                        BeginProgress($"Filtering on {label}...", indeterminate: false);
                    }

                    // The bar is refreshed every 500 messages to keep the number of UI updates
                    // down.
                    if (progressVisible && streamed % 500 == 0 && totalCount > 0)
                    {
                        var pct = (double)streamed / totalCount;
                        UpdateProgress($"Filtering on {label}... ({streamed:n0}/{totalCount:n0})", pct);
                    }

                    // Extract ALL values for this field/component from this message
                    // (repeating fields produce multiple values to distribute across).
                    var allValues = Hl7Parser.ExtractAllFieldValues(raw, segment, fieldIndex, componentIndex, subComponentIndex);
                    // A message with no value at this position counts as a single "(blank)"
                    // occurrence.
                    if (allValues.Count == 0)
                    {
                        totalMessages++;
                        var blank = "(blank)";
                        counts.TryGetValue(blank, out var currentBlank);
                        counts[blank] = currentBlank + 1;
                        continue;
                    }

                    foreach (var value in allValues)
                    {
                        // totalMessages goes up once per extracted value, not once per message. A
                        // message with three repetitions adds three to the denominator.
                        totalMessages++;
                        // Whitespace-only values merge into "(blank)". Other values are trimmed,
                        // so " A" and "A" share one entry.
                        var key = string.IsNullOrWhiteSpace(value) ? "(blank)" : value.Trim();
                        // Once 20,000 distinct keys exist, a new key gets no entry. It still
                        // counts in totalMessages, so the shares of the rows that are returned can
                        // sum to less than 1.
                        if (counts.Count < 20000 || counts.ContainsKey(key))
                        {
                            counts.TryGetValue(key, out var current);
                            counts[key] = current + 1;
                        }
                    }
                }

                // Smart sorting: detect if values are numeric or dates
                var sortedList = SmartSortUniqueCounts(counts);

                // This is reached only when nothing was streamed. counts is then empty too, so the
                // result is an empty list.
                if (totalMessages == 0)
                {
                    // No data at all - return counts with 0% for all.
                    return sortedList.Select(kvp => new UniqueValue(kvp.Key, kvp.Value, 0)).ToList();
                }

                // Compute each value's exact share in permille so the rounded shares can sum to exactly 1000.
                var rawPermilles = sortedList.Select(kvp => (double)kvp.Value / totalMessages * 1000.0).ToList();

                // Assign the floor of each value.
                var permilleFloors = rawPermilles.Select(p => (int)Math.Floor(p)).ToList();
                var remainders = rawPermilles.Select((p, i) => (Index: i, Remainder: p - Math.Floor(p))).ToList();

                // Largest-remainder rounding. With three values counted once each out of 3, every
                // raw share is 333.33 permille, the floors sum to 999 and one slot is left over.
                // That slot goes to the first value, giving 0.334, 0.333 and 0.333, which sum to
                // exactly 1.
                int sumFloors = permilleFloors.Sum();
                int remainderSlots = 1000 - sumFloors;

                // Sort by descending remainder.
                var sortedRemainders = remainders.OrderByDescending(r => r.Remainder).ToList();

                // Hand out the remaining permille points to the largest remainders first.
                foreach (var rem in sortedRemainders)
                {
                    // OrderByDescending is a stable sort, so equal remainders are served in the
                    // smart-sort order of sortedList.
                    if (remainderSlots <= 0) break;
                    permilleFloors[rem.Index]++;
                    remainderSlots--;
                }

                var result = new List<UniqueValue>(sortedList.Count);
                for (int i = 0; i < sortedList.Count; i++)
                {
                    result.Add(new UniqueValue(sortedList[i].Key, sortedList[i].Value, permilleFloors[i] / 1000.0));
                }
                return result;
            }, ct);
        }
        catch (OperationCanceledException)
        {
            return [];
        }
        finally
        {
            if (progressVisible)
                EndProgress();
        }
    }

    /// <summary>
    /// Checks whether a raw message has field values matching ALL field filters (AND logic).
    /// Include filters need any repetition to match; exclude filters reject on any matching repetition.
    /// </summary>
    private static bool MatchesAllFieldFilters(string raw, List<FieldFilter> filters)
    {
        foreach (var filter in filters)
        {
            var fieldValues = Hl7Parser.ExtractAllFieldValues(raw, filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex);

            if (filter.Exclude)
            {
                // Exclude filter: reject the message if ANY repetition matches the excluded value.
                // Blank exclusion: reject if fieldValues is empty (field was blank).
                var excludeValue = filter.Value == "(blank)" ? "" : filter.Value;
                // The "(blank)" chip value stands for an empty field. A field with no values is
                // rejected only when blank is the excluded value.
                if (fieldValues.Count == 0)
                {
                    // Blank exclusion
                    if (string.Equals("", excludeValue, StringComparison.OrdinalIgnoreCase))
                    {
                        return false; // Reject: field is blank and we're excluding blank
                    }
                    continue; // Pass: field is blank and a non-blank value is excluded
                }

                // Check if any repetition matches the excluded value.
                foreach (var val in fieldValues)
                {
                    // A whitespace-only repetition counts as blank. Other values are trimmed and
                    // compared case-insensitively.
                    var checkVal = string.IsNullOrWhiteSpace(val) ? "" : val.Trim();
                    if (string.Equals(checkVal, excludeValue, StringComparison.OrdinalIgnoreCase))
                    {
                        return false; // Reject: an excluded value was found in this message
                    }
                }
                // No excluded values found — message passes this filter.
            }
            else
            {
                // Include filter: accept the message if ANY repetition matches the expected value.
                bool anyMatch = false;
                foreach (var val in fieldValues)
                {
                    // Include filters compare the trimmed value with filter.Value as stored. A
                    // field with no values never matches, so an include filter then rejects the
                    // message.
                    if (string.Equals(val?.Trim(), filter.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        anyMatch = true;
                        break;
                    }
                }

                if (!anyMatch)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Formats a field filter as a descriptive label like "MSH-9", "MSH-9.1" or "OBR-16.1.2".
    /// </summary>
    private static string FormatFieldLabel(string segment, int fieldIndex, int componentIndex, int subComponentIndex)
    {
        if (subComponentIndex > 0)
        {
            return $"{segment}-{fieldIndex}.{componentIndex}.{subComponentIndex}";
        }
        else if (componentIndex > 0)
        {
            return $"{segment}-{fieldIndex}.{componentIndex}";
        }
        return $"{segment}-{fieldIndex}";
    }

    public async Task EnsureDatabaseAsync()
    {
        // This runs only once per document. Later calls return at once.
        if (_dbInitialized) return;

        try
        {
            await _repo.InitializeAsync();
            _dbInitialized = true;
            StatusText = "ready...";
        }
        catch (Exception ex)
        {
            StatusText = "ERROR: " + ex.Message;
        }
    }

    /// <summary>
    /// Attaches this ViewModel directly to an already-populated database.
    /// Used by the "Open Received Messages" flow to load WelviRo's own live database into a window.
    /// </summary>
    public async Task AttachToExistingDatabaseAsync(string title)
    {
        try
        {
            BeginProgress("Loading received messages...", indeterminate: true);

            // Load the page first - keep UI state updates on the main thread
            _messageTypes.Clear();
            _messageTypes.Add("(Any)");
            // The message types are read before NewSearchAsync. The total shown afterwards counts
            // every message, ignoring filters.
            var types = await Task.Run(async () =>
            {
                return await _repo.GetMessageTypesAsync();
            }).ConfigureAwait(true);
            foreach (var t in types.Where(t => !string.IsNullOrWhiteSpace(t)))
                _messageTypes.Add(t);

            // NewSearchAsync handles all pagination and parsed tree UI updates
            _totalRowsInDb = await _repo.CountMatchesAsync("", null);
            await NewSearchAsync();

            // Count all received messages
            var total = await _repo.CountMatchesAsync("", null);
            StatusText = $"Received {total:n0} message(s)";
            Title = title;
            _dbInitialized = true;
            EndProgress();
        }
        catch (Exception ex)
        {
            EndProgress();
            StatusText = "ERROR: " + ex.Message;
        }
    }

    private void UpdatePagingState()
    {
        // Example: "Page 2 of 5 (1,001 total)". HasData follows the row count of the whole
        // database, not the current matches.
        RowCountText = $"Page {_currentPage:n0} of {_totalPages:n0} ({_totalMatches:n0} total)";
        CanGoPrev = _currentPage > 1;
        CanGoNext = _currentPage < _totalPages;
        HasData = _totalRowsInDb > 0;
        OnPropertyChanged(nameof(HasMultipleMessages));
        OnPropertyChanged(nameof(NoSearchResults));

        // Auto-enable "search this message only" when search produces exactly 1 result,
        // only if there are no active Quick Find queries.
        if (_totalMatches == 1 && !_searchThisMessageOnly && _searchQueries.Count == 0)
        {
            // This only ever turns the option on. Nothing in this method turns it back off.
            SearchThisMessageOnly = true;
        }
    }

    private void BeginProgress(string title, bool indeterminate)
    {
        ProgressTitle = title;
        IsProgressVisible = true;
        IsProgressIndeterminate = indeterminate;
        ProgressValue = 0;
        StatusText = "";
        _progressStartedAt = DateTime.UtcNow;
    }

    private void UpdateProgress(string title, double? value)
    {
        ProgressTitle = title;
        // A null value changes only the title and leaves the bar's mode and position as they are.
        // Values are clamped to 0...1.
        if (value.HasValue)
        {
            IsProgressIndeterminate = false;
            var clamped = Math.Min(1.0, Math.Max(0.0, value.Value));
            ProgressValue = clamped;
        }
    }

    private void EndProgress()
    {
        IsProgressVisible = false;
        IsProgressIndeterminate = true;
        ProgressValue = 0;
        ProgressTitle = "";

        // Whenever BeginProgress ran, this replaces StatusText with the elapsed time. A status
        // meant to stay visible has to be set after this call.
        if (_progressStartedAt.HasValue)
        {
            var elapsed = DateTime.UtcNow - _progressStartedAt;
            StatusText = "Completed in " + FormatElapsedTime(elapsed.Value);
        }

        _progressStartedAt = null;
    }

    private static string FormatElapsedTime(TimeSpan elapsed)
    {
        // Examples: 3,725 s gives "1h 2m", 75 s gives "1m 15s", and 4.26 s gives "4.3s".
        if (elapsed.TotalHours >= 1)
            return $"{Math.Floor(elapsed.TotalHours):n0}h {elapsed.Minutes}m";

        if (elapsed.TotalMinutes >= 1)
            return $"{Math.Floor(elapsed.TotalMinutes):n0}m {elapsed.Seconds}s";

        return $"{elapsed.TotalSeconds:n1}s";
    }

    /// <summary>
    /// Applies a field/component/subcomponent filter and reloads the current message type with query context.
    /// Field/Table filtering ADDS a filter rule to combine with other filters using AND logic.
    /// Quick Find search queries remain active and combine with AND.
    /// </summary>
    public async Task ApplyFieldFilterAsync(string segment, int fieldIndex, int componentIndex, string value, int subComponentIndex = 0)
    {
        ClearAdvancedSearch();
        // This index is the position the new filter takes in _fieldFilters. Chips and order
        // entries refer to filters by that position.
        var filterIndex = _fieldFilters.Count;
        _fieldFilters.Add(new FieldFilter(segment, fieldIndex, componentIndex, value, false, subComponentIndex));
        RecordFilterApplied("field", filterIndex);
        var fieldLabel = FormatFieldLabel(segment, fieldIndex, componentIndex, subComponentIndex);
        StatusText = $"Filtering on {fieldLabel} = \"{value}\"...";
        await NewSearchAsync();
        StatusText = "Ready.";
    }

    /// <summary>
    /// Applies one or more "exclude field value" filters. Each value in the list becomes its
    /// own FieldFilter with Exclude=true; they combine through the normal AND path so that a
    /// message is only kept when its target field ≠ every excluded value.
    /// Clears any advanced search first.
    /// </summary>
    public async Task ApplyExcludeFieldFiltersAsync(string segment, int fieldIndex, int componentIndex, List<string> values, int subComponentIndex = 0)
    {
        ClearAdvancedSearch();

        // This is the filter set from before the gesture. RunExcludeSearchAsync restores it if the
        // run is cancelled.
        var previous = _fieldFilters.ToList();
        // All values added here share one order entry, keyed at the index of the first new filter.
        // This matches the one-chip-per-field grouping in RefreshActiveFilters, which looks up the
        // group's order by its first member.
        var filterIndex = _fieldFilters.Count;
        foreach (var v in values)
            _fieldFilters.Add(new FieldFilter(segment, fieldIndex, componentIndex, v, true, subComponentIndex));
        RecordFilterApplied("excludeField", filterIndex);

        var fieldLabel = FormatFieldLabel(segment, fieldIndex, componentIndex, subComponentIndex);
        await RunExcludeSearchAsync($"Excluding on {fieldLabel}...", previous);
    }

    /// <summary>
    /// Removes every exclude‑field filter that shares the same (segment, fieldIndex, componentIndex,
    /// subComponentIndex) as the one at <paramref name="firstIndex" />, i.e. the whole group of
    /// excluded values for one field collapses into a single chip and is removed together. We locate the group by the
    /// reference filter's field position rather than by exact value.
    /// </summary>
    public async Task RemoveExcludeFieldFiltersAsync(int firstIndex)
    {
        if (firstIndex < 0 || firstIndex >= _fieldFilters.Count) return;

        var reference = _fieldFilters[firstIndex];
        var removedLabel = FormatFieldLabel(reference.Segment, reference.FieldIndex, reference.ComponentIndex, reference.SubComponentIndex);
        var previous = _fieldFilters.ToList();

        // Filters are matched by position only, so every excluded value for that field goes,
        // whatever value sits at firstIndex.
        _fieldFilters.RemoveAll(f =>
            f.Exclude &&
            f.Segment == reference.Segment &&
            f.FieldIndex == reference.FieldIndex &&
            f.ComponentIndex == reference.ComponentIndex &&
            f.SubComponentIndex == reference.SubComponentIndex);

        await RunExcludeSearchAsync($"Removing exclusion of {removedLabel}...", previous);
    }

    private async Task RunExcludeSearchAsync(string progressTitle, List<FieldFilter> rollbackFilters)
    {
        _excludeCts?.Cancel();
        _excludeCts = new CancellationTokenSource();
        var ct = _excludeCts.Token;

        // Results always restart on page 1.
        _rows.Clear();
        _totalMatches = 0;
        _currentPage = 1;
        _totalPages = 1;
        BeginProgress(progressTitle, indeterminate: false);
        // Give the UI a chance to render so the progress bar is visible
        // while exclude‑filter processing runs on a background thread.
        await Dispatcher.Yield(DispatcherPriority.Render);

        try
        {
            var query = GetCombinedSearchQuery();
            var msgType = SelectedMessageType == "(Any)" ? null : SelectedMessageType;
            var progress = new Progress<(long Processed, long Total)>(p =>
            {
                if (p.Total > 0)
                    UpdateProgress(progressTitle, (double)p.Processed / p.Total);
            });
            // The background task gets a copy, so the list can change on the UI thread while the
            // search runs.
            var filtersSnapshot = _fieldFilters.ToList();

            var result = await Task.Run(async () =>
            {
                // The unfiltered total for the query and type is passed along as the progress
                // denominator. The final total comes from result.TotalMatches.
                var total = await _repo.CountMatchesAsync(query, msgType, ct);
                return await _repo.SearchPageWithFieldFilterAsync(
                    query, msgType, filtersSnapshot, 0, PageSize, total, progress, ct);
            }, ct).ConfigureAwait(true);
            _totalMatches = result.TotalMatches;
            _totalPages = Math.Max(1, (int)Math.Ceiling(_totalMatches / (double)PageSize));
            _currentPage = 1;
            Rows = new ObservableCollection<MessageRow>(result.Rows);
            UpdatePagingState();

            if (SelectedRow == null && Rows.Count > 0)
                SelectedRow = Rows[0];

            RefreshActiveFilters();
        }
        catch (OperationCanceledException)
        {
            // Roll back the partial rebuild to whatever filter set was active before this
            // gesture started, so the user's prior state survives a mid-flight cancel.
            _fieldFilters.Clear();
            // Only cancellation rolls back. Other exceptions reach the caller after EndProgress
            // has run.
            _fieldFilters.AddRange(rollbackFilters);
            StatusText = "Operation cancelled.";
            await NewSearchAsync();
        }
        finally
        {
            EndProgress();
        }
    }

    private void ClearFieldFilter()
    {
        // Query, message type and advanced order entries are kept.
        _fieldFilters.Clear();
        // Remove the order entries that come from a field/excludeField chip. Other chip
        // types (query, messageType, advanced) survive.
        _filterOrder.RemoveAll(f => f.FilterType is "field" or "excludeField");
    }

    /// <summary>
    /// Clears the query filter and reloads with just the message type filter (and keeps any field filters active).
    /// </summary>
    public void ClearQueryFilter()
    {
        // This only changes state. The caller runs the search afterwards.
        _searchQueries.Clear();
        _filterOrder.RemoveAll(f => f.FilterType == "query");
        QueryText = "";
        ActiveHighlightQuery = null;
    }

    /// <summary>
    /// Clears message type filter and reloads with just the query filter (and keeps any field filters active).
    /// </summary>
    public void ClearMessageTypeFilter()
    {
        SelectedMessageType = "(Any)";
        RemoveFilterOrder("messageType");
    }

    /// <summary>
    /// Clears all field filters and reloads with just the query/message type filters.
    /// </summary>
    public void ClearFieldFilterPublic()
    {
        ClearFieldFilter();
    }

    /// <summary>
    /// Applies advanced search results to the document.
    /// Called from AdvancedSearchWindow after user clicks Search.
    /// </summary>
    public async Task ApplyAdvancedSearchResultsAsync(
        List<SearchCriteria> groups,
        bool useAndLogic,
        AdvancedSearchResult initialResult)
    {
        // The list is kept by reference and also returned by LastAdvancedSearchGroups.
        // ClearAdvancedSearch calls Clear on it, which empties the caller's list too.
        _advancedSearchGroups = groups;
        _advancedSearchUseAndLogic = useAndLogic;
        _hasAdvancedSearch = true;

        // Clear field filter — advanced search supersedes table view filters.
        ClearFieldFilter();

        // Set up paging state
        _totalMatches = initialResult.TotalMatches;
        // With no results, Rows is emptied and the chip bar is left as it was. The paging text and
        // status change too.
        if (_totalMatches == 0)
        {
            _rows.Clear();
            _currentPage = 1;
            _totalPages = 1;
            UpdatePagingState();
            StatusText = "Advanced search returned no results";
            return;
        }

        _totalPages = Math.Max(1, (int)Math.Ceiling(_totalMatches / (double)PageSize));
        _currentPage = 1;

        Rows = new ObservableCollection<MessageRow>(initialResult.Rows);
        UpdatePagingState();

        // Update status to show what was searched
        var criteriaDesc = groups.Select(g =>
        {
            var fieldDesc = g.FieldIndex > 0
                ? (g.ComponentIndex > 0
                    ? $"{g.Segment}-{g.FieldIndex}.{g.ComponentIndex}"
                    : $"{g.Segment}-{g.FieldIndex}")
                : g.Segment;
            var opText = g.MustExist ? "exists" : "does not exist";
            return $"{fieldDesc} {opText}" + (string.IsNullOrEmpty(g.Phrase) ? "" : $" = \"{g.Phrase}\"");
        });
        var logicText = useAndLogic ? " AND " : " OR ";
        StatusText = $"Advanced search: ({string.Join(logicText, criteriaDesc)}) - {_totalMatches:N0} results";

        // Show the active filters chip bar
        RefreshActiveFilters();
    }

    /// <summary>
    /// Loads a specific page of advanced search results.
    /// Called by paging controls when _hasAdvancedSearch is true.
    /// </summary>
    public async Task LoadAdvancedSearchPageAsync(int page)
    {
        if (!_hasAdvancedSearch || _advancedSearchGroups.Count == 0)
        {
            // Fall back to standard search
            await LoadPageAsync(page);
            return;
        }

        try
        {
            // The page is clamped against the page count worked out when the advanced search was
            // applied. This path does not recompute it.
            _currentPage = Math.Min(Math.Max(page, 1), _totalPages);
            var offset = (_currentPage - 1) * PageSize;

            var result = await _repo.AdvancedSearchAsync(
                _advancedSearchGroups,
                _advancedSearchUseAndLogic,
                offset,
                PageSize);

            if (result.Rows.Count == 0 && result.TotalMatches == 0)
            {
                _totalMatches = 0;
                UpdatePagingState();
                return;
            }

            Rows = new ObservableCollection<MessageRow>(result.Rows);
            UpdatePagingState();
        }
        catch (Exception ex)
        {
            StatusText = "ERROR: " + ex.Message;
        }
    }

    /// <summary>
    /// Clears advanced search state. Called when user does a new standard search.
    /// Synchronous — does NOT trigger a search.
    /// </summary>
    public void ClearAdvancedSearch()
    {
        // This clears the list object in place rather than replacing it.
        _advancedSearchGroups.Clear();
        _advancedSearchUseAndLogic = true;
        _hasAdvancedSearch = false;
        _filterOrder.RemoveAll(f => f.FilterType == "advanced");
    }

    /// <summary>
    /// Clears advanced search and reloads with standard search.
    /// Called from the UI Reset or "Reset All Filters" commands.
    /// </summary>
    public async Task ClearAdvancedSearchAsync()
    {
        ClearAdvancedSearch();
        await NewSearchAsync();
    }

    /// <summary>
    /// The combined query string from all accumulated Quick Find searches.
    /// Each query is wrapped in parentheses and joined with AND.
    /// </summary>
    public string GetCombinedSearchQuery()
    {
        // Example: ["a", "b OR c"] becomes "(a) AND (b OR c)". A single query is returned
        // unwrapped.
        if (_searchQueries.Count == 0) return "";
        if (_searchQueries.Count == 1) return _searchQueries[0];
        return string.Join(" AND ", _searchQueries.Select(q => "(" + q + ")"));
    }

    /// <summary>
    /// Adds a search query to the accumulated list (AND logic with previous queries).
    /// </summary>
    public void AddSearchQuery(string query)
    {
        var trimmed = (query ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return;

        // Skip if exact duplicate already exists
        if (_searchQueries.Any(q => q.Equals(trimmed, StringComparison.OrdinalIgnoreCase)))
            return;

        // Duplicates are ignored case-insensitively. The order entry uses the query's position in
        // the list.
        _searchQueries.Add(trimmed);
        RecordFilterApplied("query", _searchQueries.Count - 1);
    }

    /// <summary>
    /// Removes a single search query by index.
    /// </summary>
    public void RemoveSearchQuery(int index)
    {
        if (index < 0 || index >= _searchQueries.Count) return;
        _searchQueries.RemoveAt(index);
        // Entries after the removed query move down by one, so order entries keep pointing at the
        // same queries. Chip colours follow position, so later chips change colour.
        _filterOrder.RemoveAll(f => f.FilterType == "query" && f.Index == index);
        // Re‑index remaining query entries.
        for (int i = 0; i < _filterOrder.Count; i++)
        {
            var entry = _filterOrder[i];
            if (entry.FilterType == "query" && entry.Index > index)
                _filterOrder[i] = entry with { Index = entry.Index - 1 };
        }
    }

    /// <summary>
    /// Gets all currently accumulated search queries (for display/debug).
    /// </summary>
    public IReadOnlyList<string> SearchQueries => _searchQueries.AsReadOnly();

    /// <summary>
    /// Active filter chips displayed in the chip bar below the search bar.
    /// Shows query, message type, field, exclude-field and advanced filters
    /// in the order they were applied, each with a remove (×) button.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ActiveFilter> ActiveFilters => _activeFilters;

    /// <summary>
    /// Fetches a theme brush by key, returns null if the resource doesn't exist.
    /// </summary>
    private static Brush? ResolveThemeBrush(string resourceKey)
    {
        try
        {
            return System.Windows.Application.Current?.TryFindResource(resourceKey) as Brush;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether any filters are currently active (drives visibility of the chip bar).
    /// </summary>
    public bool HasActiveFilters
    {
        get => _hasActiveFilters;
        private set
        {
            _hasActiveFilters = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Rebuilds the ActiveFilters chip collection from the current filter state.
    /// Called after any filter change (query, message type, field, advanced search) is applied or removed.
    /// </summary>
    public void RefreshActiveFilters()
    {
        _activeFilters.Clear();
        var entries = new List<(int Order, string Label, string FilterType, int Index, Brush? Border, Brush? Bg)>();

        // 1 Search queries — each with its own distinct color.
        for (int i = 0; i < _searchQueries.Count; i++)
        {
            var order = GetFilterOrder("query", i);
            // Colours cycle through slots 1 to 6, so the seventh query (i = 6) uses slot 1 again.
            var slot = i % SearchColorCount + 1; // 1‑based: 1..6
            var borderRes = $"SearchChipBorder{slot}Brush";
            var bgRes = $"SearchChipBg{slot}Brush";
            var border = ResolveThemeBrush(borderRes);
            var bg = ResolveThemeBrush(bgRes);
            entries.Add((order, "Search: \"" + _searchQueries[i] + "\"", "query", i, border, bg));
        }

        // 2 Message type.
        if (!string.IsNullOrEmpty(SelectedMessageType) && SelectedMessageType != "(Any)")
        {
            // Filter types that never called RecordFilterApplied get their order here, the first
            // time a chip is built for them.
            var order = GetFilterOrder("messageType", -1);
            entries.Add((order, "Type: " + SelectedMessageType, "messageType", -1, null, null));
        }

        // 3 Field / table filters (value‑match chips) with their values.
        for (int i = 0; i < _fieldFilters.Count; i++)
        {
            var f = _fieldFilters[i];
            if (f.Exclude) continue; // handled below, grouped into one chip per field
            var fieldLabel = FormatFieldLabel(f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex);
            var order = GetFilterOrder("field", i);
            entries.Add((order, fieldLabel + " = \"" + f.Value + "\"", "field", i, null, null));
        }

        // 4 Exclude‑value filters grouped by field: one chip per field with all values joined,
        // removing any value in the group drops the whole row. Each group gets the order of its
        // first member so it stays positioned predictably among other chips.
        var excludeGroups = new Dictionary<string, (string FieldLabel, int FirstIndex, List<string> Values, int Order)>();
        for (int i = 0; i < _fieldFilters.Count; i++)
        {
            var f = _fieldFilters[i];
            if (!f.Exclude) continue;
            var fieldLabel = FormatFieldLabel(f.Segment, f.FieldIndex, f.ComponentIndex, f.SubComponentIndex);
            // Exclude filters are grouped by field position. The chip keeps the index of the first
            // member, which RemoveExcludeFieldFiltersAsync uses to find the group.
            var key = $"{f.Segment}|{f.FieldIndex}|{f.ComponentIndex}|{f.SubComponentIndex}";
            if (!excludeGroups.ContainsKey(key))
            {
                var order = GetFilterOrder("excludeField", i);
                excludeGroups[key] = (fieldLabel, i, new List<string>(), order);
            }
            excludeGroups[key].Values.Add(f.Value);
        }
        foreach (var g in excludeGroups.Values)
        {
            var count = g.Values.Count;
            var displayText = count == 1
                ? g.FieldLabel + " ≠ " + g.Values[0]
                : $"Excluding {count} values in {g.FieldLabel}";
            entries.Add((g.Order, displayText, "excludeField", g.FirstIndex, null, null));
        }

        // 5 Advanced search groups.
        if (_hasAdvancedSearch && _advancedSearchGroups.Count > 0)
        {
            var logic = _advancedSearchUseAndLogic ? "AND" : "OR";
            var order = GetFilterOrder("advanced", 0);

            for (int i = 0; i < _advancedSearchGroups.Count; i++)
            {
                var g = _advancedSearchGroups[i];
                var fieldDesc = g.FieldIndex > 0
                    ? (g.ComponentIndex > 0
                        ? $"{g.Segment}-{g.FieldIndex}.{g.ComponentIndex}"
                        : $"{g.Segment}-{g.FieldIndex}")
                    : g.Segment;
                var opText = g.MustExist ? "exists" : "does not exist";
                var text = $"{fieldDesc} {opText}" + (string.IsNullOrEmpty(g.Phrase) ? "" : $" = \"{g.Phrase}\"");
                if (i > 0)
                    text = $"{logic} {text}";
                // Groups take consecutive orders starting at the stored one, so they stay together
                // in the sorted chip list.
                entries.Add((order + i, text, "advanced", i, null, null));
            }
        }

        // Sort by stored order and populate
        foreach (var entry in entries.OrderBy(f => f.Order))
            _activeFilters.Add(new ActiveFilter(entry.Label, entry.FilterType, entry.Index, entry.Border, entry.Bg));

        HasActiveFilters = _activeFilters.Count > 0;
    }

    /// <summary>
    /// Returns the stored order number for a filter, or assigns a new one.
    /// </summary>
    /// <param name="filterType">Type of filter.</param>
    /// <param name="index">Index within the filter type.</param>
    private int GetFilterOrder(string filterType, int index)
    {
        // An order is assigned and stored on first lookup, so a chip keeps its position in later
        // refreshes.
        var existing = _filterOrder.FirstOrDefault(f => f.FilterType == filterType && f.Index == index);
        if (existing != null) return existing.Order;
        var newOrder = _filterOrderSequence++;
        _filterOrder.Add(new FilterOrderEntry(filterType, newOrder, index));
        return newOrder;
    }

    /// <summary>
    /// Records a filter being applied (moves it to end of order).
    /// </summary>
    /// <param name="filterType">Type of filter.</param>
    /// <param name="index">Index within the filter type.</param>
    private void RecordFilterApplied(string filterType, int index = -1)
    {
        // Remove any existing entry for this filter type + index
        _filterOrder.RemoveAll(f => f.FilterType == filterType && f.Index == index);
        // Add at end (most recent)
        _filterOrder.Add(new FilterOrderEntry(filterType, _filterOrderSequence++, index));
    }

    /// <summary>
    /// Removes order tracking for a filter that was cleared.
    /// </summary>
    /// <param name="filterType">Type of filter.</param>
    /// <param name="index">Index within the filter type.</param>
    private void RemoveFilterOrder(string filterType, int index = -1)
    {
        _filterOrder.RemoveAll(f => f.FilterType == filterType && f.Index == index);
    }

    /// <summary>
    /// Clears all filter order tracking.
    /// </summary>
    private void ClearFilterOrder()
    {
        _filterOrder.Clear();
        _filterOrderSequence = 0;
    }

    /// <summary>
    /// Removes a single field filter by index.
    /// </summary>
    public void RemoveSingleFieldFilter(int index)
    {
        if (index >= 0 && index < _fieldFilters.Count)
        {
            var isExclude = _fieldFilters[index].Exclude;
            _fieldFilters.RemoveAt(index);
            // Remove the order entry for this field/excludeField filter.
            var filterType = isExclude ? "excludeField" : "field";
            _filterOrder.RemoveAll(f => f.FilterType == filterType && f.Index == index);
            // Re-index remaining field/excludeField entries.
            for (int i = 0; i < _filterOrder.Count; i++)
            {
                var entry = _filterOrder[i];
                // Field and exclude-field entries both index into _fieldFilters, so both are
                // shifted after a removal.
                if ((entry.FilterType == "field" || entry.FilterType == "excludeField") && entry.Index > index)
                    _filterOrder[i] = entry with { Index = entry.Index - 1 };
            }
        }
    }

    /// <summary>
    /// Removes a single advanced search group by index. If it was the last criterion group, clears everything and reloads. Otherwise re-runs the advanced search with remaining groups.
    /// </summary>
    public async Task RemoveAdvancedSearchGroupAsync(int index)
    {
        // An out-of-range index clears the whole advanced search instead of being ignored.
        if (index < 0 || index >= _advancedSearchGroups.Count)
        {
            await ClearAdvancedSearchAsync();
            return;
        }

        _advancedSearchGroups.RemoveAt(index);

        // When the last group is removed, the search falls back to the standard path, not to an
        // empty advanced search.
        if (_advancedSearchGroups.Count == 0)
        {
            _hasAdvancedSearch = false;
            _advancedSearchUseAndLogic = true;
            await NewSearchAsync();
            return;
        }

        // Re-run advanced search with remaining groups
        await RerunAdvancedSearchAsync();
    }

    /// <summary>
    /// Re-runs advanced search with current groups (used after removing a single chip).
    /// </summary>
    private async Task RerunAdvancedSearchAsync()
    {
        try
        {
            _currentPage = 1;
            _rows.Clear();

            var result = await _repo.AdvancedSearchAsync(
                _advancedSearchGroups,
                _advancedSearchUseAndLogic,
                0,
                PageSize);

            _totalMatches = result.TotalMatches;
            _totalPages = Math.Max(1, (int)Math.Ceiling(_totalMatches / (double)PageSize));
            Rows = new ObservableCollection<MessageRow>(result.Rows);
            UpdatePagingState();

            if (SelectedRow == null && Rows.Count > 0)
                SelectedRow = Rows[0];

            RefreshActiveFilters();
        }
        catch (Exception ex)
        {
            StatusText = "ERROR: " + ex.Message;
        }
    }

    /// <summary>
    /// Removes PHI from the currently selected message.
    /// </summary>
    public async Task RemovePhiFromSelectedMessageAsync()
    {
        if (_selectedRow == null)
            return;

        var messageId = _selectedRow.Id;
        // The position is captured before the page reloads, so the selection can return to the
        // same slot afterwards.
        var rowIndex = _rows.IndexOf(_selectedRow);

        try
        {
            // Use the progress popup for single message too
            BeginProgress("Removing PHI from selected message...", indeterminate: true);

            await Task.Run(async () =>
            {
                await _repo.RemovePhiFromMessageAsync(messageId);
            });

            // Remove from cache so subsequent loads get fresh sanitized data
            _parsedCache.TryRemove(messageId, out _);

            // Reload current page
            await LoadPageAsync(_currentPage);

            // Restore selection to the current message or a nearby one
            MessageRow? newSelection = null;
            if (rowIndex >= 0 && rowIndex < _rows.Count)
                newSelection = _rows[rowIndex];
            else if (_rows.Count > 0)
                newSelection = _rows[0];

            // The backing field is set directly to skip the setter's debounce. The load below is
            // awaited instead.
            _selectedRow = newSelection;
            OnPropertyChanged(nameof(SelectedRow));

            // Reload raw/parsed for the new selection
            if (newSelection != null)
                await LoadRawAndParseAsync(newSelection);

            EndProgress();
            StatusText = "PHI removed from selected message.";
        }
        catch (Exception ex)
        {
            EndProgress();
            StatusText = $"Error removing PHI: {ex.Message}";
        }
    }

    /// <summary>
    /// Removes PHI from all messages in the database.
    /// </summary>
    public async Task RemovePhiFromAllMessagesAsync()
    {
        try
        {
            var selectedMessageId = _selectedRow?.Id;

            BeginProgress("Removing PHI from all messages...", indeterminate: false);

            var progress = new Progress<PhiRemovalProgress>(p =>
            {
                var statusText = p.Stage switch
                {
                    "Clearing search index" => "Clearing old search index...",
                    "Preparing search index" => "Preparing to rebuild search index...",
                    "Rebuilding search index" => $"Rebuilding search index... ({p.IndexedMessages:n0}/{p.TotalMessages:n0})",
                    "Completed" => "PHI removal complete.",
                    _ => $"Removing PHI... ({p.ProcessedMessages:n0}/{p.TotalMessages:n0})"
                };

                // The clearing and preparing stages report no fraction, so the bar keeps its
                // previous mode.
                double? value = p.Stage switch
                {
                    "Clearing search index" or "Preparing search index" => null,
                    "Rebuilding search index" => p.TotalMessages > 0 ? (double)p.IndexedMessages / p.TotalMessages : null,
                    "Completed" => 1.0,
                    _ => p.TotalMessages > 0 ? (double)p.ProcessedMessages / p.TotalMessages : null
                };

                UpdateProgress(statusText, value);
            });

            await Task.Run(async () =>
            {
                await _repo.RemovePhiFromAllMessagesAsync(progress);
            });

            // Clear cache since all messages are sanitized
            _parsedCache.Clear();
            _cacheOrder.Clear();

            // Reload current page with new field values
            await LoadPageAsync(_currentPage);

            // Try to restore selection to the same message (by ID) or first
            MessageRow? newSelection = null;
            // Selection is restored by id, because the reloaded page may list the message at a
            // different position.
            if (selectedMessageId.HasValue)
                newSelection = _rows.FirstOrDefault(r => r.Id == selectedMessageId);
            if (newSelection == null && _rows.Count > 0)
                newSelection = _rows[0];

            _selectedRow = newSelection;
            OnPropertyChanged(nameof(SelectedRow));

            // Reload raw/parsed for the new selection
            if (newSelection != null)
                await LoadRawAndParseAsync(newSelection);

            EndProgress();
            StatusText = "PHI removed from all messages.";
        }
        catch (Exception ex)
        {
            EndProgress();
            StatusText = $"Error removing PHI: {ex.Message}";
        }
    }

    /// <summary>
    /// Gets the raw HL7 message for the specified message ID from the database.
    /// Used by View Raw commands when the message is not currently selected.
    /// </summary>
    /// <param name="messageId">The database ID of the message to retrieve.</param>
    /// <returns>The raw HL7 message text.</returns>
    public async Task<string> GetRawMessageAsync(long messageId)
    {
        return await _repo.GetRawMessageAsync(messageId);
    }

    /// <summary>
    /// Fetches the raw HL7 message fresh from the repository.
    /// </summary>
    /// <param name="messageId">The database ID of the message to retrieve.</param>
    /// <returns>The raw HL7 message text.</returns>
    public async Task<string> GetRawMessageFreshAsync(long messageId)
    {
        return await _repo.GetRawMessageFreshAsync(messageId);
    }

    /// <summary>
    /// Deletes a single message by ID.
    /// </summary>
    public async Task DeleteMessageAsync(long messageId)
    {
        try
        {
            await Task.Run(async () => await _repo.DeleteMessageAsync(messageId));
            _parsedCache.TryRemove(messageId, out _);

            if (_selectedRow?.Id == messageId)
            {
                // The field is cleared directly so the setter does not start a load for a deleted
                // message.
                _selectedRow = null;
                SelectedRawMessage = "";
                ParsedRoot.Children.Clear();
                NotifyParsedRootChanged();
            }

            // The total is adjusted locally rather than counted again.
            _totalRowsInDb--;
            ClearAdvancedSearch();
            await NewSearchAsync();

            StatusText = "Message deleted.";
        }
        catch (Exception ex)
        {
            StatusText = $"Error deleting message: {ex.Message}";
        }
    }

    /// <summary>
    /// Updates a field value in the currently selected message and refreshes the display.
    /// </summary>
    public async Task UpdateFieldInSelectedMessageAsync(string segment, int fieldIndex, int componentIndex, string newValue)
    {
        if (_selectedRow == null)
            return;

        try
        {
            var messageId = _selectedRow.Id;

            // Update in database
            await Task.Run(async () =>
            {
                await _repo.UpdateFieldInMessageAsync(messageId, segment, fieldIndex, componentIndex, newValue);
            });

            // Remove from cache so it gets reloaded with new data
            _parsedCache.TryRemove(messageId, out _);

            // Reload raw message
            var raw = await _repo.GetRawMessageAsync(messageId);
            SelectedRawMessage = raw;

            // Update the edited node in the tree immediately
            UpdateNodeValue(ParsedRoot, segment, fieldIndex, componentIndex, newValue);

            if (IsTableViewMode)
                RefreshTableRows();

            // Re-cache the updated tree
            var clonedNodes = ParsedRoot.Children.Select(n => CloneNode(n)).ToList();
            // The tree was patched in place rather than reparsed, so the cache is refilled from
            // clones of what is on screen.
            AddToCache(messageId, clonedNodes);

            StatusText = "Field updated.";
        }
        catch (Exception ex)
        {
            StatusText = $"Error updating field: {ex.Message}";
        }
    }

    /// <summary>
    /// Locates the target field or component node and updates its value.
    /// </summary>
    private void UpdateNodeValue(ParsedNode root, string segment, int fieldIndex, int componentIndex, string newValue)
    {
        foreach (var segNode in root.Children)
        {
            // Only the first segment with this name (compared case-insensitively) and its first
            // field with this index are updated. With repeated segments, later occurrences keep
            // their old value in the tree.
            if (segNode.Segment.Equals(segment, StringComparison.OrdinalIgnoreCase))
            {
                foreach (var fieldChild in segNode.Children)
                {
                    if (fieldChild.FieldIndex == fieldIndex)
                    {
                        // If componentIndex is above 0 and no child has that component index,
                        // nothing is changed.
                        if (componentIndex > 0)
                        {
                            // Traverse to nested component node
                            foreach (var compChild in fieldChild.Children)
                            {
                                if (compChild.ComponentIndex == componentIndex)
                                {
                                    compChild.Value = newValue;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            // Update field-level value
                            fieldChild.Value = newValue;
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Updates a specific field value across all messages in the database.
    /// </summary>
    public async Task UpdateFieldInAllMessagesAsync(string segment, int fieldIndex, int componentIndex, string newValue)
    {
        try
        {
            BeginProgress("Updating field in all messages...", indeterminate: false);

            var progress = new Progress<FieldUpdateProgress>(p =>
            {
                var statusText = $"Updating field... ({p.ProcessedMessages:n0}/{p.TotalMessages:n0})";

                UpdateProgress(
                    statusText,
                    p.TotalMessages > 0 ? (double)p.ProcessedMessages / p.TotalMessages : null);
            });

            var updatedCount = await Task.Run(async () =>
            {
                return await _repo.UpdateFieldInAllMessagesAsync(
                    segment, fieldIndex, componentIndex, newValue, progress);
            });

            // Clear cache since all messages changed
            _parsedCache.Clear();
            _cacheOrder.Clear();

            // Reload current page
            await LoadPageAsync(_currentPage);

            // Update selected row if still available
            if (_selectedRow != null)
            {
                // The tree is patched in place for the selected message instead of being reparsed.
                var messageId = _selectedRow.Id;
                var raw = await _repo.GetRawMessageAsync(messageId);
                SelectedRawMessage = raw;

                // Update the edited node in the tree immediately
                UpdateNodeValue(ParsedRoot, segment, fieldIndex, componentIndex, newValue);

                // Re-cache the updated tree
                var clonedNodes = ParsedRoot.Children.Select(n => CloneNode(n)).ToList();
                AddToCache(messageId, clonedNodes);
            }

            EndProgress();
            StatusText = $"Updated field in {updatedCount:N0} messages.";
        }
        catch (Exception ex)
        {
            EndProgress();
            StatusText = $"Error updating field: {ex.Message}";
        }
    }

    /// <summary>
    /// Deletes all messages except the specified one.
    /// </summary>
    public async Task DeleteAllMessagesExceptAsync(long keepMessageId)
    {
        try
        {
            BeginProgress("Deleting messages...", indeterminate: true);

            var deletedCount = await Task.Run(async () =>
            {
                return await _repo.DeleteAllMessagesExceptAsync(keepMessageId);
            });

            // Clear cache
            _parsedCache.Clear();
            _cacheOrder.Clear();

            // Update total count
            _totalRowsInDb -= deletedCount;

            // Row ids changed, so the advanced search is dropped before the standard search
            // reloads.
            ClearAdvancedSearch();
            await NewSearchAsync();

            EndProgress();
            StatusText = $"Deleted {deletedCount:N0} messages. 1 message remaining.";
        }
        catch (Exception ex)
        {
            EndProgress();
            StatusText = $"Error deleting messages: {ex.Message}";
        }
    }

    /// <summary>
    /// Deletes all messages above the specified one (keeps the specified and all below it).
    /// </summary>
    public async Task DeleteAllMessagesAboveAsync(long belowMessageId)
    {
        try
        {
            BeginProgress("Deleting messages...", indeterminate: true);

            var deletedCount = await Task.Run(async () =>
            {
                return await _repo.DeleteAllMessagesAboveAsync(belowMessageId);
            });

            // Clear cache
            _parsedCache.Clear();
            _cacheOrder.Clear();

            // Update total count
            _totalRowsInDb -= deletedCount;

            ClearAdvancedSearch();
            await NewSearchAsync();

            EndProgress();
            StatusText = $"Deleted {deletedCount:N0} messages above the selected message.";
        }
        catch (Exception ex)
        {
            EndProgress();
            StatusText = $"Error deleting messages: {ex.Message}";
        }
    }

    /// <summary>
    /// Deletes all messages below the specified one (keeps the specified and all above it).
    /// </summary>
    public async Task DeleteAllMessagesBelowAsync(long aboveMessageId)
    {
        try
        {
            BeginProgress("Deleting messages...", indeterminate: true);

            var deletedCount = await Task.Run(async () =>
            {
                return await _repo.DeleteAllMessagesBelowAsync(aboveMessageId);
            });

            // Clear cache
            _parsedCache.Clear();
            _cacheOrder.Clear();

            // Update total count
            _totalRowsInDb -= deletedCount;

            ClearAdvancedSearch();
            await NewSearchAsync();

            EndProgress();
            StatusText = $"Deleted {deletedCount:N0} messages below the selected message.";
        }
        catch (Exception ex)
        {
            EndProgress();
            StatusText = $"Error deleting messages: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns the count of messages matching the current search/filter criteria.
    /// </summary>
    public async Task<long> CountFilteredMessagesAsync(CancellationToken ct)
    {
        var query = GetCombinedSearchQuery();
        var msgType = SelectedMessageType == "(Any)" ? null : SelectedMessageType;
        // Advanced search takes precedence over field filters, which take precedence over a plain
        // query count. A page size of 0 asks for the total only.
        if (_hasAdvancedSearch && _advancedSearchGroups.Count > 0)
        {
            var result = await _repo.AdvancedSearchAsync(_advancedSearchGroups, _advancedSearchUseAndLogic, 0, 0, null, ct);
            return result.TotalMatches;
        }
        if (HasFieldFilter)
        {
            return await _repo.CountMatchesWithFieldFilterAsync(query, msgType, _fieldFilters, ct);
        }
        return await _repo.CountMatchesAsync(query, msgType, ct);
    }

    /// <summary>
    /// Streams raw message content for all filtered messages (by current search/filter criteria)
    /// without loading everything into memory. Checks cancellation between items.
    /// </summary>
    public async IAsyncEnumerable<(long Id, string Raw)> StreamFilteredMessagesAsync([EnumeratorCancellation] CancellationToken ct)
    {
        // The body of an async iterator does not run until the first MoveNextAsync, so the query,
        // message type and filter snapshots are taken when enumeration starts, not when this
        // method is called. They are copied so that filter changes made while streaming do not
        // affect a run in progress.
        var query = GetCombinedSearchQuery();
        var msgType = SelectedMessageType == "(Any)" ? null : SelectedMessageType;
        var hasField = HasFieldFilter;
        var fieldFiltersSnapshot = hasField ? _fieldFilters.ToList() : null;
        var adv = _hasAdvancedSearch && _advancedSearchGroups.Count > 0;
        var advSnapshot = adv ? _advancedSearchGroups.ToList() : null;
        var advAnd = _advancedSearchUseAndLogic;

        // Stream raw messages from the database one at a time (no full list in memory)
        await foreach (var (id, raw) in _repo.StreamRawMessagesAsync(query, msgType, ct))
        {
            ct.ThrowIfCancellationRequested();

            // Field filters and advanced groups are checked here on the raw text, after the
            // repository has already narrowed the stream by query and message type.
            if (fieldFiltersSnapshot != null && !MatchesAllFieldFilters(raw, fieldFiltersSnapshot))
                continue;
            if (advSnapshot != null && !SqliteRepository.EvaluateAdvancedSearchGroups(raw, advSnapshot, advAnd))
                continue;

            yield return (id, raw);
        }
    }

    /// <summary>
    /// Classifies a field as purely numeric, purely date, or mixed/text.
    /// Returns a UniqueValueType used to pick the sort order.
    /// </summary>
    private static UniqueValueType DetectValueType(Dictionary<string, int> counts)
    {
        var nonBlankValues = counts.Keys.Where(k => k != "(blank)").ToList();
        if (nonBlankValues.Count == 0) return UniqueValueType.Text;

        // --- Check purely numeric ---
        var allNumeric = true;
        foreach (var val in nonBlankValues)
        {
            // NumberStyles.Any with the invariant culture accepts signs, exponents, thousands
            // separators and currency symbols, so "1,000" counts as numeric.
            if (!double.TryParse(val, NumberStyles.Any, CultureInfo.InvariantCulture, out _))
            {
                allNumeric = false;
                break;
            }
        }
        // Date-only values such as 20260719 parse as numbers first and are sorted numerically,
        // which for yyyyMMdd is the same as chronological order.
        if (allNumeric) return UniqueValueType.Numeric;

        // --- Check purely date (all values parseable as HL7 timestamps) ---
        var allDates = true;
        foreach (var val in nonBlankValues)
        {
            var trimmed = val;
            // Strip timezone offset for comparison (e.g., "20260719120600-0500" → "20260719120600")
            if (trimmed.Length > 8)
            {
                // The search starts at index 8, after the yyyyMMdd part, so only a trailing offset
                // is cut.
                var tzIndex = trimmed.IndexOfAny(['+', '-'], startIndex: 8);
                if (tzIndex >= 0)
                    trimmed = trimmed[..tzIndex];
            }

            if (!DateTime.TryParseExact(trimmed, Hl7DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            {
                allDates = false;
                break;
            }
        }
        if (allDates) return UniqueValueType.Date;

        // --- Mixed or text-dominant → alphabetical fallback ---
        return UniqueValueType.Text;
    }

    /// <summary>
    /// Parses a single HL7 timestamp value into a DateTime for sorting.
    /// Strips the timezone offset if present.
    /// </summary>
    private static DateTime ParseHl7Date(string value)
    {
        var trimmed = value;
        // Strip timezone suffix (e.g., "20260719120600-0500" → "20260719120600")
        if (trimmed.Length > 8)
        {
            var tzIndex = trimmed.IndexOfAny(['+', '-'], startIndex: 8);
            if (tzIndex >= 0)
                trimmed = trimmed[..tzIndex];
        }

        // Unparseable values become DateTime.MinValue and sort first.
        return DateTime.TryParseExact(trimmed, Hl7DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
            ? dt
            : DateTime.MinValue;
    }

    /// <summary>
    /// Sorts unique value counts numerically, chronologically or alphabetically
    /// depending on the detected value type. Blank values always sort last.
    /// </summary>
    private static List<KeyValuePair<string, int>> SmartSortUniqueCounts(Dictionary<string, int> counts)
    {
        // "(blank)" is left out of type detection, so a field that is all blank sorts as text.
        var orderType = DetectValueType(counts);

        // Blank/(blank) values always sort last regardless of order type.
        IEnumerable<KeyValuePair<string, int>> sortedEnum = orderType switch
        {
            UniqueValueType.Numeric => counts
                .OrderBy(kvp => kvp.Key == "(blank)" ? 1 : 0)
                .ThenBy(kvp => kvp.Key == "(blank)" ? 0.0 : double.Parse(kvp.Key, NumberStyles.Any, CultureInfo.InvariantCulture)),

            UniqueValueType.Date => counts
                .OrderBy(kvp => kvp.Key == "(blank)" ? 1 : 0)
                .ThenBy(kvp => kvp.Key == "(blank)" ? DateTime.MaxValue : ParseHl7Date(kvp.Key)),

            _ => counts
                .OrderBy(kvp => kvp.Key == "(blank)" ? 1 : 0)
                .ThenBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
        };

        return sortedEnum.ToList();
    }

    public void Dispose()
    {
        // Cancel any outstanding operations
        _loadCts?.Cancel();
        _importCts?.Cancel();

        // Stop debounce timer
        _selectionDebounceTimer?.Stop();
        _selectionDebounceTimer?.Dispose();
        _selectionDebounceTimer = null;

        // The repository is disposed here, so no repository call may follow Dispose.
        _repo.Dispose();

        // Clear collections to release references
        _files.Clear();
        _rows.Clear();
        _messageTypes.Clear();
        _parsedTableRows.Clear();
        _parsedCache.Clear();
        _advancedSearchGroups.Clear();
        _recentSearches.Clear();
        _searchQueries.Clear();
    }

    // HL7 timestamp formats to try when parsing field values for date detection and sorting
    private static readonly string[] Hl7DateFormats =
    {
        "yyyyMMdd", "yyyyMMddHHmm", "yyyyMMddHHmmss",
        "yyyyMMddHHmmss.f", "yyyyMMddHHmmss.ff", "yyyyMMddHHmmss.fff",
        "yyyyMMddHHmmss.ffff"
    };

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
