/*
 * Builds a pick list of HL7 field paths from stored data and returns the one the user chooses.
 * After the window loads, up to 1000 raw messages are read off the UI thread. Each message is
 * split into segments and non-empty fields, and these become per-message counts plus an average
 * position for each segment. The resulting entries are sorted by that position, then by segment
 * name and field number, and stored in _allFields. The filter box and the Select button work only
 * on that list, and the dialog exposes the chosen path and name once it closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using ApiPayloads;

namespace WelviRo;

/// <summary>Field picker built from actual message data.
/// Scans the local message store once to collect every HL7 field path that
/// is really present (MSH-9, PID-5, OBX-5 …).  Free-text search is
/// instant; double-click or Select to pick a path.</summary>
public partial class FieldPickerDialog : Window
{
    private readonly SqliteRepository _repo;
    private readonly HashSet<string>  _excludePaths;   // already-selected paths

    public string SelectedFieldPath { get; private set; }
    public string SelectedFieldName { get; private set; }

    /// <summary>
    /// SegmentOrder defaults to int.MaxValue, so segments with no measured position sort after all
    /// the others.
    /// </summary>
    public sealed record FieldEntry(
        string FieldPath,
        string FieldName,
        int    MessagesWithField,
        string Segment    = "",
        int    FieldIndex = 0,
        int    SegmentOrder = int.MaxValue)
    {
        /// <summary>
        /// Without a standard name, the row shows the bare path, for example "ZZ1-4".
        /// </summary>
        public string Display
            => string.IsNullOrEmpty(FieldName)
                ? FieldPath
                : FieldPath + "  —  " + FieldName;
    }

    /// <summary>
    /// Holds the full sorted list, already excluding the paths to skip; every filter result is
    /// taken from it.
    /// </summary>
    private List<FieldEntry> _allFields = new();

    // =======================================================================

    public FieldPickerDialog(SqliteRepository repo, IEnumerable<string>? excludePaths = null)
    {
        InitializeComponent();
        WindowHelper.Apply(this);
        SelectorDoubleClickBinder.Bind(FieldsList, FieldsList_DoubleClick);

        _repo         = repo;
        // The comparison ignores case, so "pid-5" excludes "PID-5".
        _excludePaths = new HashSet<string>(excludePaths ?? Enumerable.Empty<string>(),
                                            StringComparer.OrdinalIgnoreCase);
        // The scan starts only once the window is shown, so the list stays empty until it
        // finishes.
        Loaded += async (_, _) =>
        {
            App.ApplyCurrentTitleBarTheme(this);
            FilterBox.Focus();
            await LoadFieldsAsync();
        };
    }

    // -----------------------------------------------------------------------

    private async Task LoadFieldsAsync()
    {
        StatusText.Text = "Scanning messages for field paths…";
        try
        {
            // Task.Run keeps the UI responsive, and the await returns to the UI thread before the
            // list is touched; the scan cannot be cancelled.
            var fields = await Task.Run(() => ScanFieldsAsync(CancellationToken.None));
            _allFields = fields
                .Where(f => !_excludePaths.Contains(f.FieldPath))
                .OrderBy(f => f.SegmentOrder)
                .ThenBy(f => f.Segment, StringComparer.OrdinalIgnoreCase)
                .ThenBy(f => f.FieldIndex)
                .ToList();
            // Reapplies any text the user typed while the scan was running.
            ApplyFilter(FilterBox.Text);
            StatusText.Text = $"{_allFields.Count} field path{(_allFields.Count == 1 ? "" : "s")} found.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Error: " + ex.Message;
        }
    }

    private async Task<List<FieldEntry>> ScanFieldsAsync(CancellationToken ct)
    {
        var counts           = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Per segment, the sum of relative positions (0 to 1) and the number of messages that
        // contributed to it.
        var segmentOrderSums = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var segmentOrderHits = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        int sampled = 0;

        // Read straight from the DB, sample up to 1000.
        await foreach (var msg in _repo.StreamRawMessagesAsync("", null, ct))
        {
            if (ct.IsCancellationRequested) break;
            ScanMessage(msg.Item2, counts, segmentOrderSums, segmentOrderHits);
            // Stops after the 1000th message, whatever the store holds.
            if (++sampled >= 1000) break;
        }

        var segmentOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in segmentOrderSums)
        {
            int hits = segmentOrderHits.TryGetValue(kv.Key, out var h)
                       && h > 0 ? h : 1;
            // The average relative position is scaled to an integer. A segment averaging 0.5 over
            // its messages gets 5000, so it sorts between segments that average 0.2 and 0.8.
            segmentOrder[kv.Key] = (int)(kv.Value / hits * 10_000);
        }

        var result = new List<FieldEntry>(counts.Count);
        foreach (var kv in counts)
        {
            var (seg, idx) = ParsePath(kv.Key);
            string name = "";
            // Any failure in the name lookup leaves the name empty rather than dropping the entry.
            try { name = Hl7FieldNames.GetFieldName(seg, idx) ?? ""; } catch { }
            int order = segmentOrder.TryGetValue(seg, out var o) ? o : int.MaxValue;
            result.Add(new FieldEntry(kv.Key, name, kv.Value, seg, idx, order));
        }
        return result;
    }

    /// <summary>
    /// "PID-5" gives ("PID", 5); a path with no dash or a non-numeric index gives index 0.
    /// </summary>
    private static (string segment, int index) ParsePath(string path)
    {
        int dash = path.IndexOf('-');
        if (dash <= 0) return (path, 0);
        string seg = path.Substring(0, dash);
        return int.TryParse(path.AsSpan(dash + 1), out int idx) ? (seg, idx) : (seg, 0);
    }

    private static void ScanMessage(string raw,
                                    Dictionary<string, int>    counts,
                                    Dictionary<string, double> segmentOrderSums,
                                    Dictionary<string, int>    segmentOrderHits)
    {
        if (string.IsNullOrEmpty(raw)) return;
        // Splitting on both CR and LF, with empty entries removed, handles CR, LF or CRLF segment
        // endings.
        var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        var seenKeys  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var seenSegs  = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var encChars  = Hl7EncodingCharacters.FromLines(lines);
        var segKeys   = new List<string>(lines.Length);
        foreach (var line in lines)
        {
            // The "" placeholder keeps segKeys aligned with lines, so segKeys[lineIdx] matches
            // lines[lineIdx].
            if (line.Length < 3) { segKeys.Add(""); continue; }
            var i = line.IndexOf(encChars.FieldSeparator);
            segKeys.Add(i > 0 ? line.Substring(0, i).ToUpperInvariant() : "");
        }

        // Counts the lines that have a segment name, with a minimum of 1 to avoid dividing by
        // zero.
        int reversedCount = Math.Max(1, segKeys.Count(k => k.Length > 0));

        for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
        {
            var line = lines[lineIdx];
            if (line.Length < 3) continue;

            var sep = line.IndexOf(encChars.FieldSeparator);
            if (sep <= 0) continue;

            var seg = segKeys[lineIdx];
            if (seg.Length == 0) continue;

            // Only the first occurrence of a repeated segment, such as OBX, adds to the position
            // data.
            if (seenSegs.Add(seg))
            {
                double relPos = reversedCount > 1
                    ? (double)lineIdx / (reversedCount - 1) : 0.0;
                segmentOrderSums.TryGetValue(seg, out var s);
                segmentOrderHits.TryGetValue(seg, out var h);
                segmentOrderSums[seg] = s + relPos;
                segmentOrderHits[seg] = h + 1;
            }

            // In MSH the field separator itself is MSH-1, so the first part after it is MSH-2.
            bool reversed = seg == "MSH";

            // "PID|1||X" gives parts "1", "" and "X", which become PID-1 and PID-3; the empty part
            // is skipped.
            var parts = line.Substring(sep + 1).Split(encChars.FieldSeparator);
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.IsNullOrEmpty(parts[i])) continue;
                int fieldIndex = reversed ? i + 2 : i + 1;
                var key = $"{seg}-{fieldIndex}";
                // seenKeys makes each count mean the number of messages containing the field, not
                // the number of occurrences.
                if (seenKeys.Add(key))
                    counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
            }
        }
    }

    private void FilterBox_TextChanged(object sender, TextChangedEventArgs e)
        => ApplyFilter(FilterBox.Text);

    private void ApplyFilter(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            FieldsList.ItemsSource = _allFields;
        else
        {
            var q = text.Trim();
            // Matches against both the path and the standard name, ignoring case.
            FieldsList.ItemsSource = _allFields
                .Where(f => f.FieldPath.Contains(q, StringComparison.OrdinalIgnoreCase)
                         || f.FieldName.Contains(q, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }

    private void FieldsList_DoubleClick(object item)
    {
        // Acts only when the double-clicked item is also the current selection.
        if (item is FieldEntry && FieldsList.SelectedItem == item)
            OK_Click(FieldsList, new RoutedEventArgs());
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        if (FieldsList.SelectedItem is not FieldEntry entry)
        {
            MessageBox.Show(this, "Please select a field first.", Title,
                            MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        SelectedFieldPath = entry.FieldPath;
        SelectedFieldName = entry.FieldName;
        // Callers should read SelectedFieldPath only when the dialog result is true; after Cancel
        // it stays unset.
        DialogResult      = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
