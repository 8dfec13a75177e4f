/*
 * The feed profile of one document: how many messages, over which span, of which types, from which
 * sending facilities (MSH-4), and how many arrived in each hour, with the idle hours between the
 * first and the last busy one. The unfiltered profile is read from the repository and kept in the
 * document's FeedProfileCache. Clicking type or facility rows selects them; the profile is then
 * counted again over that selection through a FacilityIndex, built once from each message's MSH-4.
 * The selection can be handed to the message list, and the graph opens on the same selection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace WelviRo;

public sealed class FeedProfileViewModel : INotifyPropertyChanged
{
    /// <summary>The label of the facility row for messages that send no MSH-4 value.</summary>
    public const string BlankFacility = "(blank)";

    private const string HourKeyFormat = "yyyyMMddHH";
    private const string TimestampFormat = "yyyyMMddHHmmss";

    private readonly SqliteRepository _repo;
    private readonly FeedProfileCache _cache;
    private readonly Func<IReadOnlyList<string>, IReadOnlyList<string>, Task<long?>>? _applySelection;
    private readonly HashSet<string> _selectedTypes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _selectedFacilities = new(StringComparer.Ordinal);
    private FacilityIndex? _index;
    private FeedProfileSnapshot? _profile;
    private bool _isBusy;
    private string _headline = "";
    private string? _gapSummary;
    private string _status = "";

    /// <param name="applySelection">Filters the document's message list on facilities, then types.</param>
    public FeedProfileViewModel(SqliteRepository repository, FeedProfileCache cache,
        Func<IReadOnlyList<string>, IReadOnlyList<string>, Task<long?>>? applySelection = null)
    {
        _repo = repository;
        _cache = cache;
        _applySelection = applySelection;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public ObservableCollection<ProfileRow> MessageTypes { get; } = [];
    public ObservableCollection<ProfileRow> SendingFacilities { get; } = [];
    public ObservableCollection<SegmentStatRow> Segments { get; } = [];
    public ObservableCollection<HourBucket> Hours { get; } = [];

    public long TotalMessages { get; private set; }

    public string Headline { get => _headline; private set => Set(ref _headline, value); }
    public string? GapSummary { get => _gapSummary; private set => Set(ref _gapSummary, value); }
    public bool IsBusy { get => _isBusy; private set => Set(ref _isBusy, value); }
    public string Status { get => _status; private set => Set(ref _status, value); }

    public bool CanFilterMessageList =>
        _applySelection != null && (_selectedTypes.Count > 0 || _selectedFacilities.Count > 0);

    public string ExportFileName => "feed-profile-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".csv";

    /// <summary>
    /// Shows the cached profile, or reads it from the repository and caches it. A reset drops the
    /// cache and the selection first, so the profile is read again.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct, bool reset)
    {
        if (IsBusy)
            return;
        IsBusy = true;
        try
        {
            if (reset)
            {
                _cache.Invalidate();
                _selectedTypes.Clear();
                _selectedFacilities.Clear();
                OnPropertyChanged(nameof(CanFilterMessageList));
                if (_index != null)
                {
                    await _index.DisposeAsync();
                    _index = null;
                }
            }
            FeedProfileSnapshot? profile = _cache.Current;
            if (profile == null)
            {
                int generation = _cache.Generation;
                profile = await Task.Run(() => ReadProfileAsync(ct), ct);
                _cache.TrySave(generation, profile);
            }
            _profile = profile;
            Show(profile);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public Task ToggleTypeAsync(ProfileRow row) => ToggleAsync(_selectedTypes, row.Value);

    public Task ToggleFacilityAsync(ProfileRow row) => ToggleAsync(_selectedFacilities, FacilityKeyOf(row));

    public Task ClearTypeSelectionAsync()
    {
        _selectedTypes.Clear();
        return ApplySelectionAsync();
    }

    public Task ClearFacilitySelectionAsync()
    {
        _selectedFacilities.Clear();
        return ApplySelectionAsync();
    }

    /// <summary>Hands the selected facilities (as shown) and types to the document's message list.</summary>
    public async Task FilterMessageListAsync()
    {
        if (!CanFilterMessageList)
            return;
        List<string> facilities = SendingFacilities.Where(r => r.IsSelected).Select(r => r.Value).ToList();
        List<string> types = MessageTypes.Where(r => r.IsSelected).Select(r => r.Value).ToList();
        await _applySelection!(facilities, types);
    }

    public void SetStatusForExport(string path)
    {
        Status = "Exported to " + path;
        AppLogger.Info("Feed profile exported to " + path);
    }

    /// <summary>A graph over the profile's hours, opening on the selected types and facilities.</summary>
    public GraphViewModel CreateGraphViewModel()
    {
        List<DateTime> hours = Hours.Select(h => TryParseHour(h.Key)).OfType<DateTime>().ToList();
        List<ProfileRow> facilities = SendingFacilities.Where(r => r.IsSelected).ToList();
        return new GraphViewModel(_repo)
        {
            OpenOn = hours.Count > 0 ? (hours.Min(), hours.Max()) : null,
            OpenWithTypes = _selectedTypes.Count > 0 ? MessageTypes.Where(r => r.IsSelected).Select(r => r.Value).ToList() : null,
            OpenWithFacility = facilities.Count switch
            {
                0 => null,
                1 => new FacilityChoice(FacilityKeyOf(facilities[0]), facilities[0].Value),
                _ => new FacilityChoice(null, string.Join(", ", facilities.Select(r => r.Value)), facilities.Select(FacilityKeyOf).ToList()),
            },
        };
    }

    public async Task DisposeAsync()
    {
        if (_index != null)
            await _index.DisposeAsync();
        _index = null;
    }

    public static string FormatHour(DateTime hour) => hour.ToString("yyyy-MM-dd HH:00", CultureInfo.CurrentCulture);

    /// <summary>
    /// Describes the idle hours of a span of busy hours, e.g. 2 of 4 hours from 09:00 to 12:00 give
    /// "2 of 4 hours idle between … and …".
    /// </summary>
    public static string FormatGap(int emptyHours, int spanHours, DateTime from, DateTime to)
    {
        string span = $"between {FormatHour(from)} and {FormatHour(to)}";
        return emptyHours == 0
            ? $"No idle hours {span}"
            : $"{emptyHours:N0} of {Pluralizer.FormatWithCount(spanHours, "hour", null)} idle {span}";
    }

    /// <summary>Reads an hour key (yyyyMMddHH, the first ten characters of MSH-7); null when it is not one.</summary>
    public static DateTime? TryParseHour(string key) =>
        DateTime.TryParseExact(key, HourKeyFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime hour) ? hour : null;

    /// <summary>
    /// Reads MSH-4 from an MSH segment. Key is its first component, trimmed and upper-cased, so
    /// spellings that differ only in case or spaces count as one facility; Label is that component
    /// as sent; BlankKind says whether the field is missing (FacilityIndex.BlankNotSent) or holds
    /// only empty components (BlankEmptyComponents); Spelling is the whole field as sent.
    /// </summary>
    public static (string Key, string Label, int BlankKind, string Spelling) ParseSendingFacility(string msh)
    {
        if (msh == null || msh.Length < 4)
            return ("", BlankFacility, FacilityIndex.BlankNotSent, "");
        string[] fields = msh.Split(msh[3]);
        if (fields.Length < 4 || fields[3].Length == 0)
            return ("", BlankFacility, FacilityIndex.BlankNotSent, "");
        char componentSeparator = fields[1].Length > 0 ? fields[1][0] : '^';
        string spelling = fields[3];
        string label = spelling.Split(componentSeparator)[0].Trim();
        return label.Length == 0
            ? ("", BlankFacility, FacilityIndex.BlankEmptyComponents, spelling)
            : (label.ToUpperInvariant(), label, FacilityIndex.NotBlank, spelling);
    }

    private static string FacilityKeyOf(ProfileRow row) => row.Value == BlankFacility ? "" : row.SelectionKey;

    private Task ToggleAsync(HashSet<string> selection, string key)
    {
        if (!selection.Remove(key))
            selection.Add(key);
        return ApplySelectionAsync();
    }

    /// <summary>
    /// With nothing selected the whole profile shows again. Otherwise the type panel is counted over
    /// the selected facilities, the facility panel over the selected types, and the total and the
    /// hours over both; segments are counted for the whole profile only.
    /// </summary>
    private async Task ApplySelectionAsync()
    {
        OnPropertyChanged(nameof(CanFilterMessageList));
        if (_profile == null)
            return;
        if (_selectedTypes.Count == 0 && _selectedFacilities.Count == 0)
        {
            Show(_profile);
            return;
        }
        IsBusy = true;
        try
        {
            List<string> types = [.. _selectedTypes];
            List<string> facilities = [.. _selectedFacilities];
            FeedProfileSnapshot whole = _profile;
            FeedProfileSnapshot selected = await Task.Run(async () =>
            {
                _index ??= await BuildIndexAsync();
                List<CountedValue> typeCounts = await _index.GetMessageTypeCountsAsync(facilities, CancellationToken.None);
                List<FacilityCount> facilityCounts = await _index.GetFacilityCountsAsync(types, CancellationToken.None);
                List<CountedValue> hours = await _index.GetHourlyVolumeAsync(facilities, types, CancellationToken.None);
                long total = await _index.CountMessagesAsync(facilities, types, CancellationToken.None);
                // Facility names and spellings come from the whole profile, keyed as the index keys them.
                Dictionary<string, ProfileRow> named = whole.SendingFacilities.ToDictionary(FacilityKeyOf, StringComparer.Ordinal);
                return BuildSnapshot(total, whole.Span, whole.Files, typeCounts,
                    facilityCounts.Select(f =>
                    {
                        var (key, count, notSent, empty) = f;
                        ProfileRow? row = named.GetValueOrDefault(key);
                        return (row?.Value ?? key, count, row?.DistinctSpellings ?? 1, row?.Spellings ?? "", notSent, empty);
                    }).ToList(),
                    hours, []);
            });
            Show(selected);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task<FacilityIndex> BuildIndexAsync()
    {
        FacilityIndex index = await _repo.CreateFacilityIndexAsync(CancellationToken.None);
        await foreach ((long id, string msh) in _repo.StreamMshRawWithIdsAsync(CancellationToken.None))
        {
            var (key, _, blankKind, _) = ParseSendingFacility(msh);
            await index.AddAsync(id, key, blankKind, CancellationToken.None);
        }
        await index.FinishAsync(CancellationToken.None);
        return index;
    }

    /// <summary>The whole profile: summary, type counts and hourly volume from SQL, facilities from each MSH.</summary>
    private async Task<FeedProfileSnapshot> ReadProfileAsync(CancellationToken ct)
    {
        FeedSummary summary = await _repo.GetFeedSummaryAsync(ct);
        List<CountedValue> types = await _repo.GetMessageTypeCountsAsync(ct);
        List<CountedValue> hours = await _repo.GetHourlyVolumeAsync(ct);

        var facilities = new Dictionary<string, (long Count, long NotSent, long Empty, Dictionary<string, long> Labels, HashSet<string> Spellings)>(StringComparer.Ordinal);
        await foreach (string msh in _repo.StreamMshRawAsync(ct))
        {
            var (key, label, blankKind, spelling) = ParseSendingFacility(msh);
            if (!facilities.TryGetValue(key, out var entry))
                entry = (0, 0, 0, new Dictionary<string, long>(StringComparer.Ordinal), new HashSet<string>(StringComparer.Ordinal));
            entry.Labels[label] = entry.Labels.GetValueOrDefault(label) + 1;
            entry.Spellings.Add(spelling);
            facilities[key] = (entry.Count + 1,
                entry.NotSent + (blankKind == FacilityIndex.BlankNotSent ? 1 : 0),
                entry.Empty + (blankKind == FacilityIndex.BlankEmptyComponents ? 1 : 0),
                entry.Labels, entry.Spellings);
        }

        // How many messages hold each segment, and how often one message repeats it.
        var segments = new Dictionary<string, (long Messages, long Occurrences, long Max)>(StringComparer.Ordinal);
        await foreach (var (_, raw) in _repo.StreamRawMessagesAsync("", null, ct))
        {
            char separator = Hl7EncodingCharacters.FromMessage(raw).FieldSeparator;
            foreach (var names in raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(separator)[0]).Where(name => name.Length > 0).GroupBy(name => name, StringComparer.Ordinal))
            {
                var (messages, occurrences, max) = segments.GetValueOrDefault(names.Key);
                long count = names.Count();
                segments[names.Key] = (messages + 1, occurrences + count, Math.Max(max, count));
            }
        }

        string span = summary.FirstTimestamp.Length == 0
            ? ""
            : FormatTimestamp(summary.FirstTimestamp) + " to " + FormatTimestamp(summary.LastTimestamp);
        string files = Pluralizer.FormatWithCount(summary.FileCount, "file", null);
        // Each facility shows under its most frequent label, ties going to the ordinally first.
        return BuildSnapshot(summary.TotalMessages, span, files, types,
            facilities.Values.Select(f => (
                f.Labels.OrderByDescending(l => l.Value).ThenBy(l => l.Key, StringComparer.Ordinal).First().Key,
                f.Count, f.Spellings.Count, string.Join(", ", f.Spellings.Order(StringComparer.Ordinal)), f.NotSent, f.Empty)).ToList(),
            hours, segments.Select(s => (s.Key, s.Value.Messages, s.Value.Occurrences, s.Value.Max)).ToList());
    }

    /// <summary>
    /// Rows in count order with their share of the total, and one bucket per hour from the first to
    /// the last busy hour, the hours with no message marked as gaps. Segments go in the order of the
    /// messages holding them.
    /// </summary>
    private static FeedProfileSnapshot BuildSnapshot(long total, string span, string files, List<CountedValue> types,
        List<(string Label, long Count, int Spellings, string SpellingList, long NotSent, long Empty)> facilities,
        List<CountedValue> hourCounts, List<(string Segment, long Messages, long Occurrences, long Max)> segments)
    {
        double Share(long count) => total > 0 ? (double)count / total : 0;
        string Percent(long count) => Share(count).ToString("P1", CultureInfo.CurrentCulture);

        List<ProfileRow> typeRows = types
            .OrderByDescending(t => t.Count).ThenBy(t => t.Value, StringComparer.Ordinal)
            .Select(t => new ProfileRow(t.Value, t.Count, Share(t.Count), Percent(t.Count), StatsFilterKind.MessageType))
            .ToList();
        List<ProfileRow> facilityRows = facilities
            .OrderByDescending(f => f.Count).ThenBy(f => f.Label, StringComparer.Ordinal)
            .Select(f => new ProfileRow(f.Label, f.Count, Share(f.Count), Percent(f.Count), StatsFilterKind.SendingFacility,
                f.Spellings, f.SpellingList, f.NotSent, f.Empty))
            .ToList();

        Dictionary<DateTime, long> byHour = [];
        foreach (CountedValue hour in hourCounts)
        {
            if (TryParseHour(hour.Value) is DateTime time)
                byHour[time] = byHour.GetValueOrDefault(time) + hour.Count;
        }
        List<SegmentStatRow> segmentRows = segments
            .OrderByDescending(g => g.Messages).ThenBy(g => g.Segment, StringComparer.Ordinal)
            .Select(g => new SegmentStatRow(g.Segment, g.Messages, Share(g.Messages), Percent(g.Messages), g.Occurrences, (double)g.Occurrences / g.Messages, g.Max))
            .ToList();
        List<HourBucket> buckets = [];
        string gapSummary = "";
        if (byHour.Count > 0)
        {
            DateTime first = byHour.Keys.Min(), last = byHour.Keys.Max();
            for (DateTime hour = first; hour <= last; hour = hour.AddHours(1))
            {
                long count = byHour.GetValueOrDefault(hour);
                buckets.Add(new HourBucket(hour.ToString(HourKeyFormat, CultureInfo.InvariantCulture), FormatHour(hour), count, Share(count), count == 0));
            }
            gapSummary = FormatGap(buckets.Count(b => b.IsGap), buckets.Count, first, last);
        }
        return new FeedProfileSnapshot(total, span, files, typeRows, facilityRows, segmentRows, buckets, gapSummary);
    }

    private static string FormatTimestamp(string timestamp) =>
        DateTime.TryParseExact(timestamp, TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)
            ? time.ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture)
            : timestamp;

    /// <summary>Fills the panels from a profile; rows of the current selection show as selected.</summary>
    private void Show(FeedProfileSnapshot profile)
    {
        TotalMessages = profile.TotalMessages;
        OnPropertyChanged(nameof(TotalMessages));
        string messages = Pluralizer.FormatWithCount(profile.TotalMessages, "message", null);
        Headline = profile.Span.Length == 0
            ? $"{messages} in {profile.Files}"
            : $"{messages} in {profile.Files}, {profile.Span}";
        GapSummary = profile.GapSummary.Length == 0 ? null : profile.GapSummary;
        Fill(MessageTypes, profile.MessageTypes, r => _selectedTypes.Contains(r.Value));
        Fill(SendingFacilities, profile.SendingFacilities, r => _selectedFacilities.Contains(FacilityKeyOf(r)));
        Fill(Segments, profile.Segments, null);
        Fill(Hours, profile.Hours, null);
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> rows, Func<ProfileRow, bool>? selected)
    {
        target.Clear();
        foreach (T row in rows)
        {
            // Rows are shared with the cached profile, so the selection is set on copies.
            if (row is ProfileRow profileRow && selected != null)
                target.Add((T)(object)(profileRow with { IsSelected = selected(profileRow) }));
            else
                target.Add(row);
        }
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
