/*
 * Streams every stored raw message once, files each into a per-type profile keyed by the MSH-9
 * code and trigger, then finalizes those profiles and merges them into one combined profile pinned
 * ahead of the sorted types. AnalyzeAsync runs RunAnalysis on a pool thread; RunAnalysis calls
 * AnalyzeSegments per message and BuildMostFrequentPattern once the scan ends. The bound
 * collections change only after the scan returns. Progress passes through a local wrapper that
 * updates the metrics and forwards to the caller, and ApplyProgress is the guarded way to apply a
 * tick. IsLoading and StatusText are shared by ticks and load completion under one lock, and
 * choosing a type through SelectedMessageType refills the grammar, segment and field details.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelviRo;

/// <summary>
/// ViewModel for HL7 Structure Analysis view.
/// Analyzes message structure, field usage patterns, and data types across a message series.
/// </summary>
public class Hl7StructureViewModel : INotifyPropertyChanged
{
  private readonly SqliteRepository _repo;
  private bool _isLoading;
  private string _grammarNotation = string.Empty;
  private string _selectedMessageType = string.Empty;
  private string _statusText = string.Empty;
  private double _progressValue;
  /// <summary>
  /// Starts indeterminate and stays so until a tick with a known total arrives.
  /// </summary>
  private bool _isProgressIndeterminate = true;
  private int _messageTypeCount;
  /// <summary>
  /// Taken by ApplyProgress and by load completion so a progress tick cannot write StatusText after
  /// the final summary has been set and IsLoading cleared.
  /// </summary>
  private readonly object _syncRoot = new();
  /// <summary>
  /// One instance reused across runs; AnalyzeAsync restarts it each time and stops it in finally,
  /// also after failure or cancellation.
  /// </summary>
  private readonly LoadingMetrics _metrics = new();

  public event PropertyChangedEventHandler? PropertyChanged;

  /// <summary>Metrics for the current analysis run. Populated by <see cref="AnalyzeAsync"/>.</summary>
  public LoadingMetrics Metrics => this._metrics;

  /// <summary>
  /// After a load, index 0 always holds the combined profile, followed by the per-type profiles in
  /// sorted order.
  /// </summary>
  public ObservableCollection<MessageTypeStructure> MessageTypes { get; }
  /// <summary>
  /// Refilled by UpdateConsolidatedPatterns for the selected type, ordered by TypicalOrder.
  /// </summary>
  public ObservableCollection<SegmentStatistics> SegmentDetails { get; }
  public ObservableCollection<FieldStatistics> FieldDetails { get; }

  public string GrammarNotation
  {
    get => this._grammarNotation; set
    {
      this._grammarNotation = value;
      this.OnPropertyChanged();
    }
  }
  public string SelectedMessageType
  {
    get => this._selectedMessageType; set
    {
      this._selectedMessageType = value;
      this.OnPropertyChanged();
      // Setting the type refreshes the detail collections synchronously; a name that matches no
      // entry clears them.
      this.UpdateConsolidatedPatterns(value);
    }
  }
  public bool IsLoading
  {
    get => this._isLoading; set
    {
      this._isLoading = value;
      this.OnPropertyChanged();
    }
  }
  public string StatusText
  {
    get => this._statusText; set
    {
      this._statusText = value;
      this.OnPropertyChanged();
    }
  }

  /// <summary>Distinct message types found when loading completed (0 when idle). Drives the type tile.</summary>
  public int MessageTypeCount
  {
    get => this._messageTypeCount;
    // Also raises MessageTypeCountText because that text derives from this value, e.g. 1 gives 1
    // then type, and 1234 gives 1,234 then types in a culture using comma grouping.
    private set
    {
      this._messageTypeCount = value;
      this.OnPropertyChanged();
      this.OnPropertyChanged(nameof(this.MessageTypeCountText));
    }
  }
  /// <summary>Two-line display text for the Message Types tile value (count on line 1, "type"/"types" on line 2).</summary>
  public string MessageTypeCountText => $"{this.MessageTypeCount:N0}\n{Pluralize(this.MessageTypeCount, "type")}";

  /// <summary>Singular when exactly 1, otherwise the plural (adds "s").</summary>
  private static string Pluralize(long count, string singular) => count == 1 ? singular : singular + "s";
  public double ProgressValue
  {
    get => this._progressValue; set
    {
      this._progressValue = value;
      this.OnPropertyChanged();
    }
  }
  public bool IsProgressIndeterminate
  {
    get => this._isProgressIndeterminate; set
    {
      this._isProgressIndeterminate = value;
      this.OnPropertyChanged();
    }
  }

  /// <summary>Apply a progress update under the VM lock — guarded by IsLoading so a ticker tick
  /// that already grabbed the handler and then loses the lock race against load-completion is
  /// silently dropped instead of clobbering the freshly-set success StatusText.</summary>
  public void ApplyProgress(AnalyzeProgress p)
  {
    lock (_syncRoot) {
      // Null ticks and ticks arriving once IsLoading is false are dropped, so a late tick cannot
      // overwrite the final summary.
      if (p == null || !this.IsLoading) {
        return;
      }

      this.StatusText = p.Message;
      // With a known total the bar shows a percentage, e.g. 250 of 1,000 gives 25, and a Current
      // above Total is capped at 100; a Total of 0 means the count is unknown, so the bar switches
      // to indeterminate.
      if (p.Total > 0) {
        this.IsProgressIndeterminate = false;
        this.ProgressValue = Math.Min(100.0, ((double)p.Current / p.Total) * 100.0);
      } else {
        this.IsProgressIndeterminate = true;
      }
    }
  }

  public Hl7StructureViewModel(SqliteRepository repo)
  {
    this._repo = repo;
    this.MessageTypes = [];
    this.SegmentDetails = [];
    this.FieldDetails = [];
  }

  /// <summary>
  /// Scans the data set for message types, analyzes each into a consolidated pattern.
  /// Reports incremental progress (rows scanned) through the optional <paramref name="progress"/>.
  /// </summary>
  public async Task AnalyzeAsync(IProgress<AnalyzeProgress>? progress, CancellationToken ct)
  {
    var metrics = this._metrics;
    metrics.Start();
    // Progress<T> posts its callback to the synchronization context captured here, so metrics
    // updates and forwarded ticks run on the caller's context rather than on the pool thread doing
    // the scan; the metrics state is running when the total is known and scanning otherwise.
    var localProgress = new Progress<AnalyzeProgress>(p => {
      metrics.Report(p.Total > 0 ? LoadingMetrics.MetricRunning : LoadingMetrics.MetricScanning, p.Current, p.Total);
      progress?.Report(p); // fan out — wrapper still notified
    });
    try {
      // The collections are touched only after this await, so a failed or cancelled scan leaves
      // the previous results in place.
      var (sorted, mostFreq, scanned, totalCount) = await Task.Run(() => this.RunAnalysis(localProgress, ct));
      this.MessageTypes.Clear();
      // Added before the sorted types so the combined profile sits at index 0.
      this.MessageTypes.Add(mostFreq);            // pinned synthetic first
      foreach (var m in sorted) {
        this.MessageTypes.Add(m);
      }

      // The count is at least one after the pinned Add, so the combined profile is always
      // selected, which fills the detail collections.
      if (this.MessageTypes.Count > 0) {
        this.SelectedMessageType = this.MessageTypes[0].MessageType;
      }

      // map.Count excludes the pinned combined entry; messages with no readable MSH-9 count
      // together as one UNKNOWN type.
      this.MessageTypeCount = totalCount;
      // Status and IsLoading change together under the lock so a tick cannot land between them.
      lock (this._syncRoot) {
        this.StatusText = $"Loaded {scanned:N0} {Pluralize(scanned, "message")} — {totalCount:N0} message {Pluralize(totalCount, "type")}.";
        this.IsLoading = false;
      }
    } finally {
      // Clears IsLoading and stops the metrics even when the scan throws or is cancelled; the
      // exception still reaches the caller.
      lock (this._syncRoot) {
        this.IsLoading = false;
      }
      metrics.Stop();
    }
  }

  /// <summary>
  /// Returns the per-type profiles in display order, the combined profile, the number of messages
  /// streamed and the number of distinct types.
  /// </summary>
  private async Task<(List<MessageTypeStructure> Sorted, MessageTypeStructure MostFrequent, int Scanned, int TotalCount)>
    RunAnalysis(IProgress<AnalyzeProgress>? progress, CancellationToken ct)
  {
    // Deliberately NO row cap — the DB may hold over 10,000 results and we want analysis
    // over the ENTIRE data set, not a top slice. Memory concern is handled below
    // (aggregate-on-stream: raw strings are classified into the running MessageTypeStructure
    // and discarded, never all materialized, which would be MBs-to-GBs for millions of rows).
    long totalDb = 0;

    // Pre-count the total so the bar reflects REAL progress (rows scanned out of the set) rather than
    // an indeterminate spinner that can look stuck — critical now that the cap is gone and the set can be 10,000+.
    progress?.Report(new AnalyzeProgress("Counting messages…", 0, 0));
    try {
      // Any failure other than cancellation leaves totalDb at 0, which makes every later tick
      // carry a Total of 0 and keeps the bar indeterminate.
      totalDb = await this._repo.CountMatchesAsync(string.Empty, null, ct);
    } catch (OperationCanceledException) {
      throw;
    } catch {
      /* unknown count → the bar stays indeterminate below */
    }

    // Keyed by the type string built in AnalyzeSegments, e.g. ADT^A01, with the default ordinal
    // comparer.
    var map = new Dictionary<string, MessageTypeStructure>();
    var scanned = 0;
    // Single pass, aggregating as we go. AnalyzeSegments mutates the MessageTypeStructure in
    // place (AddMessageAnalysis), so the raw-string buffer is dropped after each classification —
    // peak memory stays constant regardless of total rows (no 10 MB buffer for 100k rows).
    await foreach (var (id, raw) in this._repo.StreamRawMessagesAsync(string.Empty, null, ct)) {
      // Cancellation is checked for each row, in addition to the token handed to the stream.
      ct.ThrowIfCancellationRequested();
      scanned++;
      // Reports on the first row and then every 100th, e.g. rows 1, 100, 200, to limit progress
      // traffic; the count passed for the noun form is the total when known, otherwise the running
      // count.
      if (scanned % 100 == 0 || scanned == 1) {
        progress?.Report(new AnalyzeProgress($"Analyzing… {scanned:N0}" + (totalDb > 0 ? $" of {totalDb:N0}" : "") + $" — {ApiPayloads.Pluralizer.ChooseForm(totalDb > 0 ? totalDb : scanned, "message", null)}", scanned, totalDb));
      }

      AnalyzeSegments(raw, map);
    }
    // Reporting scanned of scanned drives the bar to 100 while per-type statistics and grammar are
    // finalized.
    progress?.Report(new AnalyzeProgress("Analyzed messages — building message types…", scanned, scanned));

    // Finalize each message type's statistics and grammar once the scan is done.
    foreach (var mt in map.Values) {
      ct.ThrowIfCancellationRequested();
      // Every type is finalized before the combined profile is built from them below.
      mt.CalculateStatistics();
      mt.BuildGrammarNotation();
    }

    // Most Frequent is a LIVE aggregate computed across every message type (a "message type" summary of the data set),
    // not a restriction of the data set — regenerated on every full load.
    var mostFreq = this.BuildMostFrequentPattern(map.Values.ToList(), scanned);
    // Orders by the text before the first '^' and then the text after it, e.g. ADT^A01, ADT^A08,
    // ORU^R01; UNKNOWN sorts by its whole name with an empty second key.
    var sorted = map.Values
        .OrderBy(m => TrailingTriggerEvent(m.MessageType))
        .ThenBy(m => LeadingTriggerEvent(m.MessageType))
        .ToList();
    return (sorted, mostFreq, scanned, map.Count);
  }

  // Helper to analyze segments in a message.
  // IMPORTANT: HL7 is a KEYED protocol, not positional. Every line is identified by its
  // own 3-char segment token at the START of the line (MSH|…, PID|…, ORC|…, OBX|…). We
  // must find and classify lines by scanning output lines for their token — because messages
  // freely omit MSH, start elsewhere, or re-sequence segments. Since each
  // line carries its own token, a found line's segment is unambiguous; ordering still comes
  // from TypicalOrder via the consolidated set.
  internal static void AnalyzeSegments(string rawMessage, Dictionary<string, MessageTypeStructure> messageTypeMap)
  {
    // Splitting on both CR and LF with empty entries removed accepts CR, LF or CRLF endings; a
    // message with no non-empty line adds nothing to any type.
    var detectedLines = rawMessage.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
    if (detectedLines.Length == 0) {
      return;
    }

    // Separators come from the message's own lines, and every later split uses them rather than
    // fixed characters.
    var enc = Hl7EncodingCharacters.FromLines(detectedLines);
    // The first MSH line anywhere in the message is used, matched case-insensitively, so a header
    // that is not the first line still names the type.
    var msh = detectedLines.FirstOrDefault(line => line.StartsWith($"MSH{enc.FieldSeparator}", StringComparison.OrdinalIgnoreCase));

    var messageType = "UNKNOWN";
    if (msh != null) {
      // Splitting the whole MSH line puts the segment name at index 0 and MSH-2 at index 1, so
      // index 8 is MSH-9. Its first two components form the key, e.g. ADT^A01^ADT_A01 gives
      // ADT^A01 and a lone ACK stays ACK; the key is always joined with '^' whatever the component
      // separator is.
      var fields1 = msh.Split(enc.FieldSeparator);
      if (fields1.Length > 8 && !string.IsNullOrEmpty(fields1[8])) {
        var parts = fields1[8].Split(enc.ComponentSeparator);
        messageType = parts.Length >= 2 ? $"{parts[0]}^{parts[1]}" : parts[0];
      }
    }

    // Every message is counted under exactly one type, created the first time that type is seen.
    if (!messageTypeMap.TryGetValue(messageType, out var messageStructure)) {
      messageStructure = new MessageTypeStructure(messageType);
      messageTypeMap[messageType] = messageStructure;
    }

    // These collections describe this message only and are handed to AddMessageAnalysis together
    // at the end.
    var segmentCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    var segmentSequence = new List<string>();
    var firstLineOrder = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    // Counts accepted segment lines only, so for MSH, PID, OBX, OBX, NTE the recorded first
    // positions are 0, 1, 2 and 4.
    var firstLinePos = 0;
    var messageFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var obxValueTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    var fieldMaxLengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /* mark: classify every output line by its own 3-char segment token (keyed, not positional) */
    foreach (var line in detectedLines) {
      // Lines not starting with three ASCII letters or digits are skipped and do not advance the
      // position counter; names with digits such as ZP1 still pass.
      if (line.Length < 3 || !char.IsAsciiLetterOrDigit(line[0]) || !char.IsAsciiLetterOrDigit(line[1]) || !char.IsAsciiLetterOrDigit(line[2])) {
        continue;
      }

      // Valid segment name is 3 chars + a separator (or exactly 3 chars)
      if (line.Length != 3 && line[3] != enc.FieldSeparator) {
        continue;
      }

      int sepPos = line.IndexOf(enc.FieldSeparator);

      // Upper-casing stores keys in one form, so a line starting pid| is counted and keyed as PID.
      string segmentName = sepPos > 0 ? line[..sepPos] : line[..Math.Min(3, line.Length)];
      segmentName = segmentName.ToUpperInvariant();

      if (!segmentCounts.TryGetValue(segmentName, out _)) {
        segmentCounts[segmentName] = 0;
        // First appearance: remember the segment and the line position where it was first seen.
        segmentSequence.Add(segmentName);
        firstLineOrder[segmentName] = firstLinePos;
      }

      segmentCounts[segmentName]++;
      firstLinePos++;

      if (sepPos > 0) {
        var remainder = line[(sepPos + 1)..];
        // Fields are split from after the segment name, so fields[0] is field 1 everywhere except
        // MSH, where it is MSH-2.
        var fields = remainder.Split(enc.FieldSeparator);

        var isMshHeader = segmentName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
        var isObxLine = segmentName.Equals("OBX", StringComparison.OrdinalIgnoreCase);
        string? obxValueType = null;
        // OBX-2 sits at fields[1]; its upper-cased value is stamped on this line's OBX-5
        // components.
        if (isObxLine && fields.Length > 1 && !string.IsNullOrEmpty(fields[1])) {
          obxValueType = fields[1].ToUpperInvariant();
        }

        // Index every NON-EMPTY field + every component of each repetition so the
        // data-type grid's Length vs Max Length mirrors the same-position field in other message types.
        // Redundant empty slots are skipped — they carry no data and just added noise.
        for (int i = 0; i < fields.Length; i++) {
          if (string.IsNullOrEmpty(fields[i])) {
            continue;
          }

          // MSH-1 is the field separator itself, so the first split field after it is MSH-2
          // (the encoding characters). Shift MSH fields by two so they line up with HL7 numbering.
          var fieldIndex = isMshHeader ? i + 2 : i + 1;
          var fieldKey = $"{segmentName}-{fieldIndex}";
          messageFields.Add(fieldKey);
          // Length of the whole raw field, separators included, so PID-5 holding Smith^John
          // records 10 while PID-5.1 and PID-5.2 record 5 and 4.
          var fieldLength = fields[i].Length;
          if (!fieldMaxLengths.TryGetValue(fieldKey, out var currentMax) || fieldLength > currentMax) {
            fieldMaxLengths[fieldKey] = fieldLength;
          }

          if (isMshHeader && fieldIndex == 2) {
            continue; // encoding characters are not split into components
          }

          // Each repetition is split under the same keys, so a component's max length spans all
          // repetitions of the field.
          var repNodes = fields[i].Split(enc.RepetitionSeparator);
          foreach (var node in repNodes) {
            if (string.IsNullOrEmpty(node)) {
              continue;
            }

            var components = node.Split(enc.ComponentSeparator);
            // Components are indexed only when a repetition really has more than one, so a plain
            // value such as M in PID-8 produces no PID-8.1 key.
            if (components.Length > 1) {
              for (var c = 0; c < components.Length; c++) {
                if (string.IsNullOrEmpty(components[c])) {
                  continue;
                }

                var compKey = $"{segmentName}-{fieldIndex}.{c + 1}";
                messageFields.Add(compKey);
                var compLen = components[c].Length;
                if (!fieldMaxLengths.TryGetValue(compKey, out var currentCompMax) || compLen > currentCompMax) {
                  fieldMaxLengths[compKey] = compLen;
                }

                // Only OBX-5 components take the line's OBX-2 type; when several OBX lines set the
                // same component key, the last line in the message wins.
                if (isObxLine && fieldIndex == 5 && !string.IsNullOrEmpty(obxValueType)) {
                  obxValueTypes[compKey] = obxValueType;
                }
              }
            }
          }
        }
      }
    }

    // Merges this message's counts, first positions, field set, value types and lengths into the
    // type's running profile; the raw lines are not kept.
    messageStructure.AddMessageAnalysis(segmentCounts, segmentSequence, messageFields, obxValueTypes, fieldMaxLengths, firstLineOrder);
  }

  /// <summary>
  /// Builds a LIVE "Most Frequent" aggregate computed across <em>all</em> message types of the
  /// current scan (a summary of the data set, not a restriction of it). Regenerated on every full
  /// load from that scan's consolidated set.
  /// Field metadata (names, datatypes) comes from the generic standard-field dictionary — not from
  /// any single message type — keeping it type-agnostic.
  /// </summary>
  private MessageTypeStructure BuildMostFrequentPattern(List<MessageTypeStructure> allMessages, int allMessageCount)
  {
    var pattern = new MessageTypeStructure(MessageTypeStructure.SharedPatternName);

    // 1. Aggregate Segment Statistics
    var segmentAgg = new Dictionary<string, SegmentAnalysis>(StringComparer.OrdinalIgnoreCase);
    // Holds the lowest TypicalOrder any type gave each segment, which orders segments and their
    // fields in the combined profile.
    var firstLineRank = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    // Collect all segment names found across the message types
    var symSegments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var m in allMessages) {
      foreach (var s in m.Segments) {
        symSegments.Add(s.SegmentName);
      }
    }

    // Every segment is merged once per type: types holding it add their counts, and types lacking
    // it add their whole message count as missing with zero occurrences, so absence shows in the
    // combined minimum.
    foreach (var m in allMessages) {
      foreach (var segName in symSegments) {
        if (!segmentAgg.TryGetValue(segName, out var agg)) {
          agg = new SegmentAnalysis(segName);
          segmentAgg[segName] = agg;
        }

        var s = m.Segments.FirstOrDefault(seg => seg.SegmentName.Equals(segName, StringComparison.OrdinalIgnoreCase));
        if (s != null) {
          if (!firstLineRank.TryGetValue(segName, out var currentRank) || s.TypicalOrder < currentRank) {
            firstLineRank[segName] = s.TypicalOrder;
          }

          // Messages of this type without the segment are its TotalMessages less
          // MessagesWithSegment.
          agg.Merge(s.MessagesWithSegment, s.TotalOccurrences, s.MinOccurrences, s.MaxOccurrences, s.TotalMessages - s.MessagesWithSegment, s.AverageFirstLine);
        } else {
          agg.Merge(0, 0, 0, 0, m.MessageCount, 0);
        }
      }
    }

    foreach (var agg in segmentAgg.Values) {
      // The code treats a MinCount of int.MaxValue as no minimum recorded, showing 0 and marking
      // the segment optional; percentages use the scanned total, e.g. 750 of 1,000 gives 75, and a
      // segment with no recorded order sorts last at 99900.
      var stats = new SegmentStatistics {
        SegmentName = agg.SegmentName,
        MinOccurrences = agg.MinCount == int.MaxValue ? 0 : agg.MinCount,
        MaxOccurrences = agg.MaxCount,
        MessagesWithSegment = agg.MessagesWithSegment,
        TotalOccurrences = agg.TotalOccurrences,
        AverageFirstLine = agg.AverageFirstLine,
        TotalMessages = allMessageCount,
        Percentage = allMessageCount > 0 ? (agg.MessagesWithSegment / (double)allMessageCount) * 100 : 0,
        IsOptional = agg.MinCount == 0 || agg.MinCount == int.MaxValue,
        IsRepeating = agg.MaxCount > 1,
        TypicalOrder = firstLineRank.TryGetValue(agg.SegmentName, out var order) ? order : 99900
      };
      pattern.Segments.Add(stats);
    }

    // 2. Aggregate Field Statistics
    var fieldAgg = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    var maxLengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    // Message counts per path are summed across types and the largest MaxLength any type recorded
    // is kept; paths no type gave a length stay out of maxLengths and end up with a null
    // MaxLength.
    foreach (var m in allMessages) {
      foreach (var f in m.Fields) {
        if (!fieldAgg.ContainsKey(f.FieldPath)) {
          fieldAgg[f.FieldPath] = 0;
        }

        fieldAgg[f.FieldPath] += f.MessagesWithField;

        if (f.MaxLength != null) {
          if (maxLengths.TryGetValue(f.FieldPath, out var current) && f.MaxLength.Value <= current) {
            continue;
          }

          maxLengths[f.FieldPath] = f.MaxLength.Value;
        }
      }
    }

    var segmentDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    foreach (var s in pattern.Segments) {
      segmentDict[s.SegmentName] = s.TypicalOrder;
    }

    foreach (var kvp in fieldAgg) {
      var fieldPath = kvp.Key;
      var messagesWithField = kvp.Value;

      // Paths split into segment, field and component, e.g. PID-5.1 gives PID, 5, 1 and MSH-9
      // gives MSH, 9, 0; numbers that fail to parse stay 0.
      var dashIdx = fieldPath.IndexOf('-');
      var segName = dashIdx > 0 ? fieldPath[..dashIdx] : fieldPath;
      var fieldPart = dashIdx > 0 ? fieldPath[(dashIdx + 1)..] : string.Empty;

      var fieldIndex = 0;
      var compIndex = 0;
      var dotIdx = fieldPart.IndexOf('.');
      if (dotIdx > 0) {
        int.TryParse(fieldPart[..dotIdx], out fieldIndex);
        int.TryParse(fieldPart[(dotIdx + 1)..], out compIndex);
      } else {
        int.TryParse(fieldPart, out fieldIndex);
      }

      // Looked up by segment and field only, so a component is named from its parent field's data
      // type.
      var fieldDataType = Hl7FieldNames.GetDataTypeForField($"{segName}-{fieldIndex}", null);

      string? fieldName;
      if (compIndex > 0) {
        // Component of a composite field → component name from the field's data type.
        // OBX-5 is a VARIES slot: when no data type is defined, borrow the OBX-2 value type
        // that any message type recorded for this component path.
        var compType = fieldDataType;
        // The first type in list order that recorded a value type for this exact path supplies it;
        // with none, the component is named Field plus its index, e.g. Field 3.
        if (compType == null && segName.Equals("OBX", StringComparison.OrdinalIgnoreCase) && fieldIndex == 5) {
          foreach (var m in allMessages) {
            var valueType = m.GetObxValueType(fieldPath);
            if (valueType != null) {
              compType = valueType;
              break;
            }
          }
        }

        fieldName = compType == null ? $"Field {compIndex}" : Hl7FieldNames.GetComponentName(compType, compIndex, null);
      } else {
        // Segment field → standard field name, or empty when the position is unknown.
        fieldName = Hl7FieldNames.GetFieldName(segName, fieldIndex, null) ?? string.Empty;
      }

      var segOrder = segmentDict.TryGetValue(segName, out var so) ? so : 99900;

      // Component rows get an empty DataType, and IsOptional is true whenever fewer than all
      // scanned messages carry the path.
      var stats = new FieldStatistics {
        FieldPath = fieldPath,
        FieldName = fieldName,
        DataType = compIndex > 0 ? string.Empty : fieldDataType ?? string.Empty,
        SegmentName = segName,
        SegmentOrder = segOrder,
        FieldIndex = fieldIndex,
        ComponentIndex = compIndex,
        MessagesWithField = messagesWithField,
        TotalMessages = allMessageCount,
        Percentage = allMessageCount > 0 ? (messagesWithField / (double)allMessageCount) * 100 : 0,
        IsOptional = messagesWithField < allMessageCount,
        MaxLength = maxLengths.TryGetValue(fieldPath, out var ml) ? ml : null
      };
      pattern.Fields.Add(stats);
    }

    // Sorting and clean up
    var sortedFields = pattern.Fields
        .OrderBy(f => f.SegmentOrder)
        .ThenBy(f => f.SegmentName, StringComparer.OrdinalIgnoreCase)
        .ThenBy(f => f.FieldIndex)
        .ThenBy(f => f.ComponentIndex)
        .ToList();

    // The refill is sorted by combined segment order, then name, field and component, so each
    // field row with component 0 lands directly before its components.
    pattern.Fields.Clear();
    foreach (var f in sortedFields) {
      pattern.Fields.Add(f);
    }

    // Uses the scanned total so the combined profile's count matches the denominator of its
    // percentages.
    pattern.MessageCount = allMessageCount;
    pattern.BuildGrammarNotation();

    return pattern;
  }

  /// <summary>
  /// Returns the text before the first '^', or the whole string when there is none, since Split
  /// always yields at least one part.
  /// </summary>
  private static string TrailingTriggerEvent(string m)
  {
    var parts = m.Split('^');
    return parts.Length > 0 ? parts[0] : m;
  }

  /// <summary>
  /// Returns the text between the first and any second '^', or empty for a type without '^'.
  /// </summary>
  private static string LeadingTriggerEvent(string m)
  {
    var parts = m.Split('^');
    return parts.Length > 1 ? parts[1] : string.Empty;
  }

  private void UpdateConsolidatedPatterns(string messageType)
  {
    // Matches the exact type string, so UNKNOWN and the combined profile are selectable like any
    // other type.
    var pattern = MessageTypes.FirstOrDefault(m => m.MessageType == messageType);
    if (pattern == null) {
      GrammarNotation = string.Empty;
      SegmentDetails.Clear();
      FieldDetails.Clear();
      return;
    }

    GrammarNotation = pattern.GrammarNotation;

    SegmentDetails.Clear();
    // Segments are reordered by TypicalOrder here, while fields keep the order their profile
    // stores them in.
    foreach (var s in pattern.Segments.OrderBy(seg => seg.TypicalOrder)) {
      SegmentDetails.Add(s);
    }

    FieldDetails.Clear();
    foreach (var f in pattern.Fields) {
      FieldDetails.Add(f);
    }
  }

  /// <summary>
  /// CallerMemberName fills in the calling property's name, so setters call this without an
  /// argument.
  /// </summary>
  private void OnPropertyChanged([CallerMemberName] string? name = null) => this.PropertyChanged?.Invoke(this, new(name));
}
