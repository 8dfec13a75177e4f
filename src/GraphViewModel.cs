/*
 * Turns hourly message counts from the repository into chart data for one facility and one
 * date-and-hour range, one lane per chosen type, and also works out the empty hours and a gap
 * summary. InitializeAsync must run first. It loads the type list and the data extent, seeds the
 * range, sets _initialized, adds the opening lanes, and only then starts the background facility
 * count. Every later change to the range, facility or lanes goes through RefreshChartAsync. That
 * method cancels any earlier refresh, buckets the rows into per-hour arrays and caches them in
 * _lastCounts, so removing a lane can recompute gaps without a new query. Listeners learn of new
 * data through DataUpdated.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

/// <summary>
/// Its collections are readonly fields changed in place, so bound controls keep the same instances
/// for the object's whole life.
/// </summary>
public class GraphViewModel : INotifyPropertyChanged
{
    public const string AllMessages = "All messages";

    /// <summary>The hour-of-day choices offered by the start and end time pickers.</summary>
    public static List<string> TimeOptions { get; } =
    [.. Enumerable.Range(0, 24).Select(FormatHourLabel)];

    /// <summary>The lane color cycle; a new lane takes the first color no lane is using.</summary>
    private static readonly string[] LaneColors =
    [
        StringTable.ajo(),
        StringTable.ajN(),
        StringTable.ajn(),
        StringTable.aOT(),
        StringTable.aOt(),
        StringTable.aOU(),
        StringTable.ajO(),
        StringTable.aOu(),
        StringTable.aOV(),
        StringTable.aOv()
    ];

    /// <summary>
    /// One shared instance seeds both Facilities and the initial selection, so the default
    /// selection is the same reference as the list's first entry.
    /// </summary>
    public static readonly FacilityChoice AllFacilities = new(null, StringTable.any(), null);

    private readonly SqliteRepository _repo;
    /// <summary>
    /// Token source of the newest refresh. A newer refresh cancels it, and only the refresh still
    /// stored here clears IsLoading.
    /// </summary>
    private CancellationTokenSource? _refreshCts;
    private string? _eventTypeToAdd;
    private DateTime _startDate;
    private DateTime _endDate;
    private bool _isLoading;
    private bool _facilitiesReady;
    /// <summary>
    /// Stays false until InitializeAsync has seeded the range, so every refresh started by a setter
    /// before then returns at once.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Types with at least one message in the last queried range. It is null until a refresh
    /// completes, and until then the addable list falls back to AllEventTypes.
    /// </summary>
    private HashSet<string>? _typesInRange;
    /// <summary>
    /// Hour buckets from the last successful refresh, one per hour counted from From. ClearChart
    /// nulls it, and lane removal then skips the gap update.
    /// </summary>
    private (int[] Totals, Dictionary<string, int[]> ByType, DateTime From, DateTime To)? _lastCounts;

    private string _startTime = StringTable.aOK();
    private string _endTime = StringTable.aOk();
    private string _chartTitle = StringTable.aOL();
    private string _gapSummary = StringTable.al();
    private FacilityChoice _selectedFacility = AllFacilities;

    private readonly ObservableCollection<string> _allEventTypes = [];
    private readonly ObservableCollection<string> _availableEventTypes = [];

    // An ObservableCollection so pickers bound to it refresh when lanes are added or removed.
    private readonly ObservableCollection<EventSeries> _selectedSeries = [];

    private readonly ObservableCollection<FacilityChoice> _facilities = [AllFacilities];

    /// <summary>
    /// Holds a completed task until InitializeAsync replaces it, so awaiting it before setup
    /// finishes returns at once.
    /// </summary>
    private System.Threading.Tasks.Task _facilityListLoaded = System.Threading.Tasks.Task.CompletedTask;

    private IReadOnlyList<DateTime> _emptyHours = [];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised after lane data or gaps change, including when a rejected or failed refresh clears
    /// the chart. It is not raised when a refresh is cancelled.
    /// </summary>
    public event Action? DataUpdated;

    public GraphViewModel(SqliteRepository repo)
    {
        _repo = repo;
        // Hooked once, so any insert or removal in AvailableEventTypes raises a property
        // notification through OnAvailableEventTypesChanged.
        AvailableEventTypes.CollectionChanged += OnAvailableEventTypesChanged;
    }

    public ObservableCollection<string> AllEventTypes => _allEventTypes;

    public ObservableCollection<string> AvailableEventTypes => _availableEventTypes;

    public bool HasTypesToAdd => AvailableEventTypes.Count > 0;

    public ObservableCollection<EventSeries> SelectedSeries => _selectedSeries;

    /// <summary>The range the graph opens on; when unset it opens on the whole data extent.</summary>
    public (DateTime, DateTime)? OpenOn { get; init; }

    /// <summary>A facility to select when the graph opens.</summary>
    public FacilityChoice? OpenWithFacility { get; init; }

    /// <summary>Message types to show when the graph opens; when unset the all-messages lane is shown.</summary>
    public IReadOnlyList<string>? OpenWithTypes { get; init; }

    public ObservableCollection<FacilityChoice> Facilities => _facilities;

    public System.Threading.Tasks.Task FacilityListLoaded
    {
        get => _facilityListLoaded;
        private set => _facilityListLoaded = value;
    }

    public bool FacilitiesReady
    {
        get => _facilitiesReady;
        private set
        {
            _facilitiesReady = value;
            OnPropertyChanged(StringTable.aOl());
        }
    }

    public FacilityChoice SelectedFacility
    {
        get => _selectedFacility;
        set
        {
            // Null, and any value that Equals the current choice, are ignored, which avoids a
            // needless requery.
            if (value is null || Equals(value, _selectedFacility))
            {
                return;
            }
            _selectedFacility = value;
            OnPropertyChanged(StringTable.aOM());
            UpdateChartTitle();
            // The refresh is not awaited. When refreshes overlap, RefreshChartAsync settles it by
            // cancelling the older one.
            _ = RefreshChartAsync();
        }
    }

    /// <summary>Hours with no messages between the first and last busy hour of the current range, ascending; empty when none.</summary>
    public IReadOnlyList<DateTime> EmptyHours
    {
        get => _emptyHours;
        private set => _emptyHours = value;
    }

    public string GapSummary
    {
        get => _gapSummary;
        private set
        {
            _gapSummary = value;
            OnPropertyChanged(StringTable.anW());
        }
    }

    public string StartTime
    {
        get => _startTime;
        set
        {
            // Only a changed label requeries. ParseTime reads the label later, and text it cannot
            // parse counts as midnight.
            if (_startTime != value)
            {
                _startTime = value;
                OnPropertyChanged(StringTable.aOm());
                _ = RefreshChartAsync();
            }
        }
    }

    public string EndTime
    {
        get => _endTime;
        set
        {
            if (_endTime != value)
            {
                _endTime = value;
                OnPropertyChanged(StringTable.aON());
                _ = RefreshChartAsync();
            }
        }
    }

    public string ChartTitle
    {
        get => _chartTitle;
        set
        {
            _chartTitle = value;
            OnPropertyChanged(StringTable.aOn());
        }
    }

    public string? EventTypeToAdd
    {
        get => _eventTypeToAdd;
        set
        {
            if (_eventTypeToAdd != value)
            {
                _eventTypeToAdd = value;
                OnPropertyChanged(StringTable.aOO());
            }
        }
    }

    public DateTime StartDate
    {
        get => _startDate;
        set
        {
            // The time of day is dropped, so picking another moment on the same day changes
            // nothing. The hour comes from StartTime instead.
            DateTime date = value.Date;
            if (_startDate.Date != date)
            {
                _startDate = date;
                OnPropertyChanged(StringTable.aOo());
                _ = RefreshChartAsync();
            }
        }
    }

    public DateTime EndDate
    {
        get => _endDate;
        set
        {
            DateTime date = value.Date;
            if (_endDate.Date != date)
            {
                _endDate = date;
                OnPropertyChanged(StringTable.aOP());
                _ = RefreshChartAsync();
            }
        }
    }

    /// <summary>
    /// Set from the data extent in InitializeAsync. It raises a notification but starts no refresh.
    /// </summary>
    public DateTime MinDate
    {
        get; set
        {
            field = value;
            OnPropertyChanged(StringTable.aOp());
        }
    }

    public DateTime MaxDate
    {
        get; set
        {
            field = value;
            OnPropertyChanged(StringTable.aOQ());
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            _isLoading = value;
            OnPropertyChanged(StringTable.aOq());
        }
    }

    public async System.Threading.Tasks.Task InitializeAsync()
    {
        IsLoading = true;
        try
        {
            // The await has no ConfigureAwait(false), so the collection updates below resume on
            // the calling context rather than the pool thread.
            List<string> eventTypes = await System.Threading.Tasks.Task.Run(() => LoadEventTypesAsync());
            AllEventTypes.Clear();
            AvailableEventTypes.Clear();
            // The StringTable.aOA() entry marks the all-messages lane (TryAddSeries tests for it).
            // It is always listed first, ahead of the repository's types.
            AvailableEventTypes.Add(StringTable.aOA());
            foreach (string eventType in eventTypes)
            {
                AllEventTypes.Add(eventType);
                AvailableEventTypes.Add(eventType);
            }

            (DateTime min, DateTime max) = await System.Threading.Tasks.Task.Run(() => LoadDateRangeAsync());
            MinDate = min;
            MaxDate = max;

            (DateTime openStart, DateTime openEnd) = OpenOn ?? (min, max);
            // Writing the backing fields directly avoids four setter-triggered refresh attempts. A
            // single refresh follows once lanes exist. Only the hour is kept, so an OpenOn start
            // of 09:45 opens on the 09 label.
            _startDate = openStart.Date;
            _startTime = FormatHourLabel(openStart.Hour);
            _endDate = openEnd.Date;
            _endTime = FormatHourLabel(openEnd.Hour);
            OnPropertyChanged(StringTable.aOo());
            OnPropertyChanged(StringTable.aOm());
            OnPropertyChanged(StringTable.aOP());
            OnPropertyChanged(StringTable.aON());

            FacilityChoice? facility = OpenWithFacility;
            // An opening facility other than all facilities is added to Facilities before the
            // background count runs. LoadFacilitiesAsync later treats it as the pinned entry and
            // inserts counted entries around it.
            if (facility is not null && !facility.IsAll)
            {
                Facilities.Add(facility);
                _selectedFacility = facility;
                OnPropertyChanged(StringTable.aOM());
                UpdateChartTitle();
            }

            // Set before any lane is added, so the refresh below really queries instead of
            // returning early.
            _initialized = true;

            IReadOnlyList<string>? types = OpenWithTypes;
            if (types != null && types.Count > 0)
            {
                // Duplicates are dropped by ordinal comparison, and TryAddSeries also rejects
                // empty names. One refresh then covers every opening lane.
                foreach (string eventType in types.Distinct(StringComparer.Ordinal))
                {
                    TryAddSeries(eventType);
                }
                UpdateChartTitle();
                await RefreshChartAsync();
            }
            else
            {
                // Adding the all-messages lane starts its own refresh.
                await AddEventTypeAsync(StringTable.aOA());
            }
        }
        finally
        {
            IsLoading = false;
        }

        // Reached only when setup succeeded: if it throws, the finally still clears IsLoading but
        // the facility count never starts. The count is not awaited here, and callers can await
        // FacilityListLoaded.
        FacilityListLoaded = LoadFacilitiesAsync();
    }

    public async System.Threading.Tasks.Task AddEventTypeAsync(string eventType)
    {
        if (!TryAddSeries(eventType))
        {
            return;
        }
        UpdateChartTitle();
        await RefreshChartAsync();
    }

    public void RemoveEventType(string eventType)
    {
        // Removal reuses the cached counts instead of querying again. Each remaining lane keeps
        // its own Data, so only the gaps, the pickers and the title change.
        EventSeries? series = SelectedSeries.FirstOrDefault(s => s.EventType == eventType);
        if (series == null)
        {
            return;
        }
        SelectedSeries.Remove(series);
        RefreshAvailableEventTypes();
        if (_lastCounts is { } last)
        {
            UpdateGaps(SumSelected(last.Totals, last.ByType), last.From, last.To);
        }
        UpdateChartTitle();
        DataUpdated?.Invoke();
    }

    /// <summary>
    /// The labels made here are stored in StartTime and EndTime, and ParseTime turns them back into
    /// an offset from midnight.
    /// </summary>
    private static string FormatHourLabel(int hour)
    {
        return hour.ToString(StringTable.aBn()) + StringTable.BJG();
    }

    private DateTime GetRangeStart()
    {
        return _startDate.Date.Add(ParseTime(_startTime));
    }

    private DateTime GetRangeEnd()
    {
        return _endDate.Date.Add(ParseTime(_endTime));
    }

    /// <summary>
    /// Text that cannot be parsed yields zero, so the range falls back to midnight of the chosen
    /// day instead of failing.
    /// </summary>
    private static TimeSpan ParseTime(string text)
    {
        return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out TimeSpan time) ? time : TimeSpan.Zero;
    }

    /// <summary>
    /// Returns false for empty names and for types already shown, and callers then skip the title
    /// update and the refresh.
    /// </summary>
    private bool TryAddSeries(string eventType)
    {
        if (string.IsNullOrEmpty(eventType))
        {
            return false;
        }
        if (SelectedSeries.Any(s => s.EventType == eventType))
        {
            return false;
        }
        SelectedSeries.Add(new EventSeries
        {
            EventType = eventType,
            IsAllMessages = eventType == StringTable.aOA(),
            ColorHex = NextLaneColor()
        });
        AvailableEventTypes.Remove(eventType);
        // The picker moves to the next addable entry, or to null when none remain.
        EventTypeToAdd = AvailableEventTypes.FirstOrDefault();
        return true;
    }

    /// <summary>
    /// Rebuilds the addable list in place: the all-messages entry first if it is not shown, then
    /// the unshown types in ordinal order. Removing backwards and then inserting forwards keeps
    /// unchanged items where they are. Example: listed [A, C] and wanted [A, B, C]; the first loop
    /// removes nothing and the second inserts B at index 1.
    /// </summary>
    private void RefreshAvailableEventTypes()
    {
        HashSet<string> existingTypes = SelectedSeries.Select(s => s.EventType).ToHashSet(StringComparer.Ordinal);
        List<string> wanted = [];
        if (!existingTypes.Contains(StringTable.aOA()))
        {
            wanted.Add(StringTable.aOA());
        }
        IEnumerable<string> source = _typesInRange ?? (IEnumerable<string>)AllEventTypes;
        wanted.AddRange(source.Where(t => !existingTypes.Contains(t)).OrderBy(t => t, StringComparer.Ordinal));

        for (int i = AvailableEventTypes.Count - 1; i >= 0; i--)
        {
            if (!wanted.Contains(AvailableEventTypes[i]))
            {
                AvailableEventTypes.RemoveAt(i);
            }
        }
        for (int i = 0; i < wanted.Count; i++)
        {
            if (i >= AvailableEventTypes.Count || AvailableEventTypes[i] != wanted[i])
            {
                AvailableEventTypes.Insert(i, wanted[i]);
            }
        }

        // The pick is kept if it is still addable, otherwise it moves to the first entry.
        if (EventTypeToAdd == null || !AvailableEventTypes.Contains(EventTypeToAdd))
        {
            EventTypeToAdd = AvailableEventTypes.FirstOrDefault();
        }
    }

    /// <summary>
    /// Takes the first palette entry no lane uses, so a removed lane's colour is reused next. Only
    /// when all ten are taken does it cycle by lane count: an 11th lane added beside 10 gets index
    /// 10 % 10 = 0.
    /// </summary>
    private string NextLaneColor()
    {
        return LaneColors.FirstOrDefault(IsColorUnused) ?? LaneColors[SelectedSeries.Count % LaneColors.Length];
    }

    private bool IsColorUnused(string colorHex)
    {
        return SelectedSeries.All(s => s.ColorHex != colorHex);
    }

    private async System.Threading.Tasks.Task RefreshChartAsync()
    {
        if (!_initialized)
        {
            return;
        }

        // Cancelling the previous source makes its run drop its result at the cancellation check
        // below.
        _refreshCts?.Cancel();
        CancellationTokenSource cts = new();
        _refreshCts = cts;
        CancellationToken token = cts.Token;
        IsLoading = true;
        try
        {
            try
            {
                DateTime rangeStart = GetRangeStart();
                DateTime rangeEnd = GetRangeEnd();
                // An end before the start shows a message in place of the gap summary, with no
                // query.
                if (rangeEnd < rangeStart)
                {
                    ClearChart(StringTable.BJg());
                    return;
                }

                // Both ends are inclusive hours, so 00:00 to 23:00 on one day gives 23 + 1 = 24
                // buckets. Ranges over 20000 hours are refused, which bounds the per-lane arrays.
                long hours = (long)(rangeEnd - rangeStart).TotalHours + 1L;
                if (hours > 20000L)
                {
                    ClearChart(StringTable.BJH() + hours.ToString(StringTable.fT()) + StringTable.BJh() + StringTable.BJI());
                    return;
                }

                // The facility is copied into a local, so a selection change during the query
                // cannot alter this run's filter. With a specific facility, the repository gets a
                // predicate on each raw string, matched on the first item ParseSendingFacility
                // returns. All facilities passes null.
                FacilityChoice facility = _selectedFacility;
                Func<string, bool>? typeFilter = facility.IsAll
                    ? null
                    : raw => facility.Includes(FeedProfileViewModel.ParseSendingFacility(raw).Item1);

                // Both bounds use the same invariant pattern that parses the returned hour keys
                // below.
                List<(string, string, long)> rows = await System.Threading.Tasks.Task.Run(
                    () => _repo.GetHourlyTypeCountsAsync(
                        rangeStart.ToString(StringTable.aOD(), CultureInfo.InvariantCulture),
                        rangeEnd.ToString(StringTable.aOD(), CultureInfo.InvariantCulture),
                        typeFilter,
                        token),
                    token);
                // A newer refresh may have cancelled this one while the query was finishing. The
                // result is then discarded, so it cannot overwrite newer data.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                int hourCount = (int)hours;
                int[] totals = new int[hourCount];
                Dictionary<string, int[]> byType = new(StringComparer.Ordinal);
                foreach ((string hour, string eventType, long count) in rows)
                {
                    // Rows whose hour text does not match the pattern, or that fall outside the
                    // range, are skipped. Example: with the range starting at 08:00, a 10:00 row
                    // lands at index 2.
                    if (!DateTime.TryParseExact(hour, StringTable.aOD(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime bucket))
                    {
                        continue;
                    }
                    int index = (int)(bucket - rangeStart).TotalHours;
                    if (index < 0 || index >= hourCount)
                    {
                        continue;
                    }
                    // totals sums every type per hour, and byType keeps each returned type key
                    // separately.
                    totals[index] += (int)count;
                    if (!byType.TryGetValue(eventType, out int[]? typeCounts))
                    {
                        byType[eventType] = typeCounts = new int[hourCount];
                    }
                    typeCounts[index] += (int)count;
                }

                // Every lane gets exactly hourCount points, with zeros where its type had no rows.
                // The all-messages lane reads totals.
                foreach (EventSeries series in SelectedSeries.ToList())
                {
                    int[] counts = series.IsAllMessages
                        ? totals
                        : byType.TryGetValue(ToCountKey(series.EventType), out int[]? found) ? found : new int[hourCount];
                    series.Data = Enumerable.Range(0, hourCount).Select(i => (rangeStart.AddHours(i), counts[i])).ToList();
                }

                _lastCounts = (totals, byType, rangeStart, rangeEnd);
                UpdateGaps(SumSelected(totals, byType), rangeStart, rangeEnd);
                // Only keys with some message in range become addable, the empty key under the
                // StringTable.WI() type name, so the picker narrows to the types present in this range.
                _typesInRange = byType
                    .Where(kv => kv.Value.Any(c => c > 0))
                    .Select(kv => kv.Key.Length > 0 ? kv.Key : StringTable.WI())
                    .ToHashSet(StringComparer.Ordinal);
                RefreshAvailableEventTypes();
                DataUpdated?.Invoke();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is logged and its message replaces the gap summary, and every
                // lane is emptied.
                AppLogger.Warn(StringTable.BJi() + AppLogger.Describe(ex));
                ClearChart(StringTable.BJJ() + ex.Message);
            }
        }
        finally
        {
            // Only the newest refresh clears IsLoading. A superseded one leaves the flag to its
            // successor.
            if (ReferenceEquals(_refreshCts, cts))
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Maps the type named by StringTable.WI() onto the key from StringTable.al(), so that lane
    /// reads the counts stored under that key. Any other type is its own key.
    /// </summary>
    private static string ToCountKey(string eventType)
    {
        return eventType == StringTable.WI() ? StringTable.al() : eventType;
    }

    /// <summary>
    /// Gives the per-hour counts that the gap scan uses. These are totals when no lane or an
    /// all-messages lane is shown, otherwise the element-wise sum of the shown types. Example:
    /// A=[1,0,2] and B=[0,0,3] give [1,0,5].
    /// </summary>
    private int[] SumSelected(int[] totals, Dictionary<string, int[]> byType)
    {
        if (SelectedSeries.Count == 0 || SelectedSeries.Any(s => s.IsAllMessages))
        {
            return totals;
        }
        int[] sum = new int[totals.Length];
        foreach (EventSeries series in SelectedSeries)
        {
            if (byType.TryGetValue(ToCountKey(series.EventType), out int[]? counts))
            {
                for (int i = 0; i < sum.Length; i++)
                {
                    sum[i] += counts[i];
                }
            }
        }
        return sum;
    }

    /// <summary>
    /// Only quiet hours between the first and last busy hour count; leading and trailing quiet
    /// hours are ignored. Example: [0,3,0,0,5,0] from 08:00 gives first=1 and last=4, empty hours
    /// 10:00 and 11:00, and FormatGap receives 2 empty hours of a 4-hour span from 09:00 to 12:00.
    /// </summary>
    private void UpdateGaps(int[] counts, DateTime rangeStart, DateTime rangeEnd)
    {
        int first = Array.FindIndex(counts, c => c > 0);
        // With no messages at all, the summary names the whole range instead.
        if (first < 0)
        {
            EmptyHours = [];
            GapSummary = StringTable.aOR()
                + FeedProfileViewModel.FormatHour(rangeStart)
                + StringTable.aEM()
                + FeedProfileViewModel.FormatHour(rangeEnd)
                + StringTable.ay();
            return;
        }

        int last = Array.FindLastIndex(counts, c => c > 0);
        List<DateTime> emptyHours = [];
        for (int i = first; i <= last; i++)
        {
            if (counts[i] == 0)
            {
                emptyHours.Add(rangeStart.AddHours(i));
            }
        }
        EmptyHours = emptyHours;
        GapSummary = FeedProfileViewModel.FormatGap(emptyHours.Count, last - first + 1, rangeStart.AddHours(first), rangeStart.AddHours(last));
    }

    private void ClearChart(string message)
    {
        _lastCounts = null;
        foreach (EventSeries series in SelectedSeries)
        {
            series.Data = new List<(DateTime, int)>();
        }
        EmptyHours = [];
        GapSummary = message;
        DataUpdated?.Invoke();
    }

    /// <summary>
    /// Merges the counted facilities into Facilities in count order, around any pinned opening
    /// choice. A pinned choice with Keys set keeps its place, and all counted entries follow it. A
    /// pinned choice without Keys takes the slot of its counted twin with the same Key, which is
    /// not added again. Example: pinned P with key b and count [a, b, c] gives [All, a, P, c]. On
    /// failure the error is logged and FacilitiesReady stays false.
    /// </summary>
    private async System.Threading.Tasks.Task LoadFacilitiesAsync()
    {
        try
        {
            List<FacilityChoice> found = await System.Threading.Tasks.Task.Run(() => CountFacilitiesAsync());
            FacilityChoice? pinned = _selectedFacility.IsAll ? null : _selectedFacility;
            int insertAt = pinned == null
                ? Facilities.Count
                : Facilities.IndexOf(pinned) + (pinned.Keys != null ? 1 : 0);
            foreach (FacilityChoice choice in found)
            {
                if (pinned is not null && pinned.Keys == null && choice.Key == pinned.Key)
                {
                    insertAt = Facilities.IndexOf(pinned) + 1;
                }
                else
                {
                    Facilities.Insert(insertAt++, choice);
                }
            }
            FacilitiesReady = true;
        }
        catch (Exception ex)
        {
            AppLogger.Warn(StringTable.BJj() + AppLogger.Describe(ex));
        }
    }

    /// <summary>
    /// Names the single type when exactly one non-all lane is shown, otherwise a generic subject
    /// from StringTable. The facility label is appended unless all facilities are selected.
    /// </summary>
    private void UpdateChartTitle()
    {
        string subject = SelectedSeries.Count == 1 && !SelectedSeries[0].IsAllMessages
            ? SelectedSeries[0].EventType
            : StringTable.aOr();
        ChartTitle = _selectedFacility.IsAll
            ? subject + StringTable.aOs()
            : subject + StringTable.aOS() + _selectedFacility.Label;
    }

    private void OnPropertyChanged(string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    private void OnAvailableEventTypesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(StringTable.aOW());
    }

    /// <summary>
    /// The startup loads run with CancellationToken.None, so they cannot be cancelled.
    /// </summary>
    private System.Threading.Tasks.Task<List<string>> LoadEventTypesAsync()
    {
        return _repo.GetAllEventTypesAsync(CancellationToken.None);
    }

    private System.Threading.Tasks.Task<(DateTime, DateTime)> LoadDateRangeAsync()
    {
        return _repo.GetMessageDateRangeAsync(CancellationToken.None);
    }

    /// <summary>
    /// Counts messages per facility key across every raw string the repository streams, and tallies
    /// the labels seen with each key. The result is ordered by count, descending, with ties broken
    /// ordinally by key. Each choice takes its most frequent label, with ties going to the
    /// ordinally first. Example: labels X, X, Y give a choice labelled X with a total of 3.
    /// </summary>
    private async System.Threading.Tasks.Task<List<FacilityChoice>> CountFacilitiesAsync()
    {
        Dictionary<string, (long Total, Dictionary<string, long> Labels)> counts = new(StringComparer.Ordinal);
        await foreach (string raw in _repo.StreamMshRawAsync(CancellationToken.None))
        {
            (string key, string label, _, _) = FeedProfileViewModel.ParseSendingFacility(raw);
            if (!counts.TryGetValue(key, out (long Total, Dictionary<string, long> Labels) entry))
            {
                entry = (0L, new Dictionary<string, long>(StringComparer.Ordinal));
            }
            entry.Labels[label] = entry.Labels.TryGetValue(label, out long seen) ? seen + 1L : 1L;
            // entry is a copy of a value tuple, so the new total persists only because it is
            // stored back. The label dictionary is shared by reference and updated in place.
            counts[key] = (entry.Total + 1L, entry.Labels);
        }

        return counts
            .OrderByDescending(kv => kv.Value.Total)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new FacilityChoice(
                kv.Key,
                kv.Value.Labels
                    .OrderByDescending(l => l.Value)
                    .ThenBy(l => l.Key, StringComparer.Ordinal)
                    .First().Key,
                null))
            .ToList();
    }
}
