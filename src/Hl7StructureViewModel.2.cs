/*
 * Builds a structure summary of stored HL7 v2 messages for a browser view. AnalyzeAsync streams
 * every raw message from the repository on a worker task, and AnalyzeMessage buckets each one by
 * its MSH-9 type and event and records which segments, fields and components it contains. Per-type
 * results are finalized, then merged by CreateCombinedStructure into an "(All Events)" entry,
 * which is placed first in MessageTypes and selected. Setting SelectedMessageType refills
 * GrammarNotation, SegmentDetails and FieldDetails from the chosen entry, so those three only
 * change through selection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelviRo;

/// <summary>
/// ViewModel for the HL7 Structure Browser.
/// Collects and analyzes HL7 structure from stored messages.
/// </summary>
public class Hl7StructureViewModel : INotifyPropertyChanged
{
    private readonly SqliteRepository _repo;
    private bool _isLoading;
    private string _grammarNotation = "";
    private string _selectedMessageType = "";
    private string _statusText = "";
    
    public ObservableCollection<MessageTypeStructure> MessageTypes { get; }
    public ObservableCollection<SegmentStatistics> SegmentDetails { get; }
    public ObservableCollection<FieldStatistics> FieldDetails { get; }
    
    public string GrammarNotation
    {
        get => _grammarNotation;
        set { _grammarNotation = value; OnPropertyChanged(); }
    }
    
    /// <summary>
    /// The setter always refreshes the detail collections, even when the value is unchanged,
    /// because UpdateSelectedType runs after every assignment.
    /// </summary>
    public string SelectedMessageType
    {
        get => _selectedMessageType;
        set 
        { 
            _selectedMessageType = value; 
            OnPropertyChanged(); 
            UpdateSelectedType(value);
        }
    }
    
    public bool IsLoading
    {
        get => _isLoading;
        set { _isLoading = value; OnPropertyChanged(); }
    }
    
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(); }
    }
    
    public Hl7StructureViewModel(SqliteRepository repo)
    {
        _repo = repo;
        MessageTypes = new ObservableCollection<MessageTypeStructure>();
        SegmentDetails = new ObservableCollection<SegmentStatistics>();
        FieldDetails = new ObservableCollection<FieldStatistics>();
    }
    
    /// <summary>
    /// Analysis runs inside Task.Run, and the collections are touched only after the await returns
    /// on the caller's context. If analysis throws or is cancelled, MessageTypes keeps its previous
    /// contents, and the finally block still clears IsLoading.
    /// </summary>
    public async Task AnalyzeAsync(IProgress<string> progress, CancellationToken ct)
    {
        try
        {
            var (types, allTypes, totalMessages, uniqueTypes) = await Task.Run(async () => 
            {
                return await AnalyzeMessagesAsync(progress, ct);
            });
            
            MessageTypes.Clear();
            // Add "All" summary first
            MessageTypes.Add(allTypes);
            foreach (var type in types) MessageTypes.Add(type);
            
            // The "(All Events)" entry is at index 0, so the combined view is what gets selected
            // after every run.
            if (MessageTypes.Count > 0) SelectedMessageType = MessageTypes[0].MessageType;
            
            StatusText = $"Analyzed {totalMessages:N0} messages across {uniqueTypes} message types.";
        }
        finally { IsLoading = false; }
    }
    
    /// <summary>
    /// Returns the per-type structures sorted by message code and then event code, the combined
    /// structure, the number of messages streamed and the number of distinct type keys. Each type
    /// gets CalculateStatistics and then BuildGrammarNotation only after all messages have been fed
    /// in, so per-message data must be complete before this step.
    /// </summary>
    private async Task<(List<MessageTypeStructure>, MessageTypeStructure, int, int)> AnalyzeMessagesAsync(
        IProgress<string>? progress, 
        CancellationToken ct)
    {
        var results = new Dictionary<string, MessageTypeStructure>();
        int messageCount = 0;
        
        await foreach (var (id, raw) in _repo.StreamRawMessagesAsync("", null, ct))
        {
            messageCount++;
            // Progress is reported every 500 messages, for example at 500, 1,000 and 1,500, and
            // not for the remainder.
            if (messageCount % 500 == 0)
            {
                progress?.Report($"Analyzed {messageCount:N0} messages...");
            }
            
            AnalyzeMessage(raw, results);
        }
        
        // Calculate statistics for each type
        progress?.Report("Calculating statistics...");
        foreach (var type in results.Values)
        {
            type.CalculateStatistics();
            type.BuildGrammarNotation();
        }
        
        // Create combined "All" structure
        var combinedType = CreateCombinedStructure(results.Values.ToList(), messageCount);
        
        return (
            results.Values.OrderBy(m => GetMessageTypeSort(m.MessageType)).ThenBy(m => GetEventCodeSort(m.MessageType)).ToList(),
            combinedType,
            messageCount,
            results.Count
        );
    }
    
    /// <summary>
    /// Reduces one raw message to per-message sets and maps and hands them to the matching
    /// MessageTypeStructure. Any message with at least one non-empty line is counted, even without
    /// an MSH segment.
    /// </summary>
    private void AnalyzeMessage(string raw, Dictionary<string, MessageTypeStructure> results)
    {
        var lines = raw.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return;
        
        // Extract message type from MSH
        string messageType = "Unknown";
        // The MSH match ignores case, and only the first MSH line is used.
        var mshLine = lines.FirstOrDefault(l => l.StartsWith("MSH|", StringComparison.OrdinalIgnoreCase));
        if (mshLine != null)
        {
            var mshFields = mshLine.Split('|');
            // Splitting on '|' puts the segment name at index 0 and the encoding characters
            // (MSH-2) at index 1, so index 8 is MSH-9. For example, "ADT^A01^ADT_A01" becomes the
            // key "ADT^A01", and a bare "ACK" stays "ACK". A missing or empty MSH-9 keeps the key
            // "Unknown".
            if (mshFields.Length > 8 && !string.IsNullOrEmpty(mshFields[8]))
            {
                var msgTypeParts = mshFields[8].Split('^');
                messageType = msgTypeParts.Length >= 2 
                    ? $"{msgTypeParts[0]}^{msgTypeParts[1]}" 
                    : msgTypeParts[0];
            }
        }
        
        if (!results.TryGetValue(messageType, out var msgType))
        {
            msgType = new MessageTypeStructure(messageType);
            results[messageType] = msgType;
        }
        
        // Analyze this message
        var segmentCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Segments are listed in the order they first appear in this message, while segmentCounts
        // holds how many times each appears.
        var segmentOrder = new List<string>();
        // Being a set, this records each field or component path once per message, however often
        // its segment or repetitions occur.
        var fieldsInMessage = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var obxValueTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fieldMaxLengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var line in lines)
        {
            // Lines shorter than three characters are ignored entirely. A line without '|' is
            // still counted as a segment named by its first three characters, but it contributes
            // no fields.
            if (line.Length < 3) continue;
            
            var pipeIdx = line.IndexOf('|');
            var segName = pipeIdx > 0 ? line.Substring(0, pipeIdx) : line[..Math.Min(3, line.Length)];
            segName = segName.ToUpperInvariant();
            
            // Segment counting
            if (!segmentCounts.ContainsKey(segName))
            {
                segmentCounts[segName] = 0;
                segmentOrder.Add(segName);
            }
            segmentCounts[segName]++;
            
            // Field analysis
            if (pipeIdx > 0)
            {
                // Fields are taken after the segment name, so for non-MSH segments index 0 is
                // field 1. For example, "PID|1||12345" yields PID-1 and PID-3, and the empty PID-2
                // is skipped.
                var fields = line.Substring(pipeIdx + 1).Split('|');
                bool isMsh = segName.Equals("MSH", StringComparison.OrdinalIgnoreCase);
                bool isObx = segName.Equals("OBX", StringComparison.OrdinalIgnoreCase);
                
                // Get OBX value type for this message
                string? obxValueType = null;
                if (isObx && fields.Length > 1 && !string.IsNullOrEmpty(fields[1]))
                {
                    obxValueType = fields[1].ToUpperInvariant();
                }
                
                // For MSH, field 1 is the separator (not in fields array), so offset
                for (int i = 0; i < fields.Length; i++)
                {
                    var fieldValue = fields[i];
                    if (string.IsNullOrEmpty(fieldValue)) continue;
                    
                    // For MSH, index 0 of the split is MSH-2 because MSH-1 is the '|' itself. The
                    // +2 offset therefore makes "MSH|^~\&|APP" record MSH-2 and MSH-3.
                    int fieldNum = isMsh ? i + 2 : i + 1; // MSH field 1 is separator
                    var fieldPath = $"{segName}-{fieldNum}";
                    fieldsInMessage.Add(fieldPath);
                    
                    // Track max length for this field path
                    var fieldLength = fieldValue.Length;
                    if (!fieldMaxLengths.TryGetValue(fieldPath, out var currentMax) || fieldLength > currentMax)
                    {
                        fieldMaxLengths[fieldPath] = fieldLength;
                    }
                    
                    // Check for components
                    var repetitions = fieldValue.Split('~');
                    foreach (var rep in repetitions)
                    {
                        if (string.IsNullOrEmpty(rep)) continue;
                        
                        var components = rep.Split('^');
                        // Component paths are recorded only when a repetition actually has more
                        // than one component. For example, "Smith^John" in PID-5 adds PID-5.1 and
                        // PID-5.2, while a plain "Smith" adds nothing beyond PID-5. All
                        // repetitions share the same component paths, and the largest length among
                        // them wins.
                        if (components.Length > 1)
                        {
                            for (int c = 0; c < components.Length; c++)
                            {
                                if (!string.IsNullOrEmpty(components[c]))
                                {
                                    var compPath = $"{segName}-{fieldNum}.{c + 1}";
                                    fieldsInMessage.Add(compPath);
                                    
                                    // Track max length for component path
                                    var compLength = components[c].Length;
                                    if (!fieldMaxLengths.TryGetValue(compPath, out var compCurrentMax) || compLength > compCurrentMax)
                                    {
                                        fieldMaxLengths[compPath] = compLength;
                                    }
                                    
                                    // Track OBX-5 value types
                                    if (isObx && fieldNum == 5 && !string.IsNullOrEmpty(obxValueType))
                                    {
                                        obxValueTypes[compPath] = obxValueType;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        
        msgType.AddMessageAnalysis(segmentCounts, segmentOrder, fieldsInMessage, obxValueTypes, fieldMaxLengths);
    }
    
    /// <summary>
    /// Merges the per-type structures into one entry that spans every message. Segment statistics
    /// are approximated by replaying per-type min and max counts, while field counts are summed
    /// directly.
    /// </summary>
    private MessageTypeStructure CreateCombinedStructure(List<MessageTypeStructure> allTypes, int totalMessages)
    {
        var combined = new MessageTypeStructure("(All Events)");
        
        // Aggregate segment counts
        var segmentAnalysis = new Dictionary<string, SegmentAnalysis>(StringComparer.OrdinalIgnoreCase);
        var segmentOrderMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        
        foreach (var msgType in allTypes)
        {
            foreach (var seg in msgType.Segments)
            {
                if (!segmentAnalysis.TryGetValue(seg.SegmentName, out var analysis))
                {
                    analysis = new SegmentAnalysis(seg.SegmentName);
                    segmentAnalysis[seg.SegmentName] = analysis;
                }
                
                // Track segment order
                if (!segmentOrderMap.TryGetValue(seg.SegmentName, out var minOrder) || seg.TypicalOrder < minOrder)
                {
                    segmentOrderMap[seg.SegmentName] = seg.TypicalOrder;
                }
                
                // Add counts for messages with this segment
                for (int i = 0; i < seg.MessagesWithSegment; i++)
                {
                    analysis.AddOccurrence(i == 0 ? Math.Max(1, seg.MinOccurrences) : seg.MaxOccurrences);
                }
                // Add zeros for messages without this segment
                for (int i = 0; i < seg.TotalMessages - seg.MessagesWithSegment; i++)
                {
                    analysis.AddOccurrence(0);
                }
            }
        }
        
        // Create segment statistics
        foreach (var analysis in segmentAnalysis.Values)
        {
            combined.Segments.Add(new SegmentStatistics
            {
                SegmentName = analysis.SegmentName,
                MinOccurrences = analysis.MinCount == int.MaxValue ? 0 : analysis.MinCount,
                MaxOccurrences = analysis.MaxCount,
                MessagesWithSegment = analysis.MessagesWithSegment,
                TotalMessages = totalMessages,
                Percentage = totalMessages > 0 ? (double)analysis.MessagesWithSegment / totalMessages * 100 : 0,
                IsOptional = analysis.MinCount == 0 || analysis.MinCount == int.MaxValue,
                IsRepeating = analysis.MaxCount > 1,
                TypicalOrder = segmentOrderMap.TryGetValue(analysis.SegmentName, out var order) ? order : 99900
            });
        }
        
        // Aggregate field statistics
        var fieldCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var fieldMaxLengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var msgType in allTypes)
        {
            foreach (var fld in msgType.Fields)
            {
                if (!fieldCounts.ContainsKey(fld.FieldPath))
                    fieldCounts[fld.FieldPath] = 0;
                // Path counts are the sum of each type's MessagesWithField for that path, and
                // IsOptional below compares this sum with the overall message count.
                fieldCounts[fld.FieldPath] += fld.MessagesWithField;
                
                // Track MAX of maxLength across all message types
                if (fld.MaxLength.HasValue)
                {
                    // A path's length is the largest MaxLength reported by any type, and types
                    // without a value are skipped.
                    if (!fieldMaxLengths.TryGetValue(fld.FieldPath, out var currentMax) || fld.MaxLength.Value > currentMax)
                    {
                        fieldMaxLengths[fld.FieldPath] = fld.MaxLength.Value;
                    }
                }
            }
        }
        
        // Build segment order lookup for fields
        var segOrderLookup = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var seg in combined.Segments)
        {
            segOrderLookup[seg.SegmentName] = seg.TypicalOrder;
        }
        
        foreach (var (fieldPath, count) in fieldCounts)
        {
            // Paths are split back into their parts, so "PID-5.2" gives PID, field 5 and component
            // 2, and "PID-3" gives component 0. A part that does not parse stays 0.
            var dashIdx = fieldPath.IndexOf('-');
            var segName = dashIdx > 0 ? fieldPath.Substring(0, dashIdx) : fieldPath;
            var fieldPart = dashIdx > 0 ? fieldPath.Substring(dashIdx + 1) : "";
            int fieldNum = 0, compNum = 0;
            var dotIdx = fieldPart.IndexOf('.');
            if (dotIdx > 0)
            {
                int.TryParse(fieldPart.Substring(0, dotIdx), out fieldNum);
                int.TryParse(fieldPart.Substring(dotIdx + 1), out compNum);
            }
            else
            {
                int.TryParse(fieldPart, out fieldNum);
            }
            
            // Primitive type is always on field level (e.g. OBX-5), regardless of component count
            string? dataType = Hl7FieldNames.GetDataTypeForField($"{segName}-{fieldNum}");
            string name;
            
            if (compNum > 0)
            {
                // OBX-5 components without a fixed field type borrow the value type from the first
                // message type in allTypes that recorded one for this exact path. That is the
                // first type found, and it may not be the most common.
                if (dataType == null && segName.Equals("OBX", StringComparison.OrdinalIgnoreCase) && fieldNum == 5)
                {
                    foreach (var mt in allTypes)
                    {
                        var vt = mt.GetObxValueType(fieldPath);
                        if (vt != null) { dataType = vt; break; }
                    }
                }
                // Without a known data type, the component falls back to a generic label such as
                // "Component 2".
                name = dataType != null ? Hl7FieldNames.GetComponentName(dataType, compNum) : $"Component {compNum}";
            }
            else
            {
                name = Hl7FieldNames.GetFieldName(segName, fieldNum) ?? "";
            }
            
            int? maxLength = fieldMaxLengths.TryGetValue(fieldPath, out var max) ? max : null;
            
            combined.Fields.Add(new FieldStatistics
            {
                FieldPath = fieldPath,
                FieldName = name,
                SegmentName = segName,
                SegmentOrder = segOrderLookup.TryGetValue(segName, out var so) ? so : 99900,
                FieldIndex = fieldNum,
                ComponentIndex = compNum,
                DataType = compNum > 0 ? "" : (dataType ?? ""),
                MessagesWithField = count,
                TotalMessages = totalMessages,
                Percentage = totalMessages > 0 ? (double)count / totalMessages * 100 : 0,
                MaxLength = maxLength,
                IsOptional = count < totalMessages
            });
        }
        
        // Sort fields by segment order, then field index, then component
        var sortedFields = combined.Fields
            .OrderBy(f => f.SegmentOrder)
            .ThenBy(f => f.SegmentName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.FieldIndex)
            .ThenBy(f => f.ComponentIndex)
            .ToList();
        // Fields is rebuilt in sorted order in place, because the sort result is a separate list.
        combined.Fields.Clear();
        foreach (var f in sortedFields) combined.Fields.Add(f);
        
        combined.MessageCount = totalMessages;
        // The grammar notation for the combined entry is built only after its Segments and Fields
        // are fully populated.
        combined.BuildGrammarNotation();
        return combined;
    }
    
    private static int GetTypicalSegmentOrder(string segment)
    {
        return new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "MSH", 1 }, { "SFT", 2 }, { "UAC", 3 },
            { "EVN", 5 }, { "PID", 10 }, { "PD1", 11 }, { "ARV", 12 }, { "ROL", 13 },
            { "NK1", 20 }, { "PV1", 30 }, { "PV2", 31 }, { "DB1", 40 },
            { "OBX", 50 }, { "AL1", 60 }, { "DG1", 70 }, { "DRG", 71 },
            { "PR1", 80 }, { "GT1", 90 }, { "IN1", 100 }, { "IN2", 101 }, { "IN3", 102 },
            { "ACC", 110 }, { "UB1", 120 }, { "UB2", 121 }, { "PDA", 130 },
            { "ORC", 200 }, { "OBR", 210 }, { "NTE", 220 }, { "TXA", 230 },
            { "TQ1", 240 }, { "TQ2", 241 }, { "CTD", 250 }, { "FT1", 260 },
            { "SPM", 270 }, { "SAC", 280 },
            { "ZPD", 900 }, { "ZPI", 901 }
        }.TryGetValue(segment, out var order) ? order : (segment.StartsWith("Z", StringComparison.OrdinalIgnoreCase) ? 900 : 500);
    }
    
    /// <summary>
    /// For example, "ADT^A01" sorts under "ADT", and a key without '^' such as "Unknown" sorts
    /// under itself.
    /// </summary>
    private static string GetMessageTypeSort(string messageType)
    {
        // Sort by message type (ADT, ORM, ORU, etc.)
        var parts = messageType.Split('^');
        return parts.Length > 0 ? parts[0] : messageType;
    }
    
    private static string GetEventCodeSort(string messageType)
    {
        // Sort by event code (A01, A04, O01, R01, etc.) within message type
        var parts = messageType.Split('^');
        // Keys without an event code sort with an empty event, so they come before any event code
        // of the same message type.
        return parts.Length > 1 ? parts[1] : "";
    }
    
    private void UpdateSelectedType(string messageType)
    {
        // The match uses exact, case-sensitive string equality against the stored keys. A value
        // not in MessageTypes clears all three detail views.
        var type = MessageTypes.FirstOrDefault(m => m.MessageType == messageType);
        if (type == null)
        {
            GrammarNotation = "";
            SegmentDetails.Clear();
            FieldDetails.Clear();
            return;
        }
        
        GrammarNotation = type.GrammarNotation;
        
        SegmentDetails.Clear();
        // Segments are shown by TypicalOrder, but fields are copied in the order the selected
        // structure stores them.
        foreach (var seg in type.Segments.OrderBy(s => s.TypicalOrder))
            SegmentDetails.Add(seg);
        
        FieldDetails.Clear();
        foreach (var fld in type.Fields)
            FieldDetails.Add(fld);
    }
    
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    
    public event PropertyChangedEventHandler? PropertyChanged;
}
