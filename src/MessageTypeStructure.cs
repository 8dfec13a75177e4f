/*
 * Accumulates per-message segment and field observations for one message type and turns them into
 * display statistics and a grammar string. Callers pass each parsed message to AddMessageAnalysis,
 * then call CalculateStatistics to rebuild Segments and Fields from the accumulated dictionaries,
 * then BuildGrammarNotation, which reads Segments and so needs the statistics first. The private
 * dictionaries compare keys case-insensitively, so "obx" and "OBX" accumulate together. Segment
 * positions from each message are normalized and averaged, and that average drives both the field
 * sort and the grammar layout.
 */
using System.Text;

namespace WelviRo;

/// <summary>
/// Stores HL7 message structure/grammar analysis for a specific message type.
/// </summary>
public class MessageTypeStructure
{
    public string MessageType { get; }
    /// <summary>
    /// Incremented once per AddMessageAnalysis call and used as the denominator for every
    /// percentage.
    /// </summary>
    public int MessageCount { get; internal set; }
    public List<SegmentStatistics> Segments { get; } = new();
    public List<FieldStatistics> Fields { get; } = new();
    /// <summary>
    /// Stays empty until BuildGrammarNotation runs.
    /// </summary>
    public string GrammarNotation { get; private set; } = "";

    /// <summary>
    /// From its first appearance on, each segment receives one occurrence per message, plus a
    /// single zero if earlier messages lacked it.
    /// </summary>
    private readonly Dictionary<string, SegmentAnalysis> _segmentData;
    /// <summary>
    /// Counts how many messages reported each field path, compared against MessageCount for
    /// percentage and optionality.
    /// </summary>
    private readonly Dictionary<string, int> _fieldCounts;
    private readonly Dictionary<string, int> _fieldMaxLengths;  // Track max length per field
    private readonly Dictionary<string, Dictionary<string, int>> _obxValueTypeCounts;  // OBX-2 value type counts per OBX-5 component (for typed components)
    /// <summary>
    /// Stores the caller's list objects themselves, so later changes to those lists change the
    /// positions CalculateStatistics computes.
    /// </summary>
    private readonly List<List<string>> _messageOrders;

    public MessageTypeStructure(string messageType)
    {
        MessageType = messageType;
        _segmentData = new Dictionary<string, SegmentAnalysis>(StringComparer.OrdinalIgnoreCase);
        _fieldCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _fieldMaxLengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        _obxValueTypeCounts = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
        _messageOrders = new List<List<string>>();
    }

    /// <summary>
    /// Call once per message. After two messages with OBX counts 2 and 0, OBX has min 0, max 2 and
    /// MessagesWithSegment 1.
    /// </summary>
    public void AddMessageAnalysis(Dictionary<string, int> segmentCounts, List<string> segmentOrder,
        HashSet<string> fieldsUsed, Dictionary<string, string>? obxValueTypes = null,
        Dictionary<string, int>? fieldLengths = null)
    {
        MessageCount++;
        _messageOrders.Add(segmentOrder);

        // Aggregate segment data
        foreach (var kvp in segmentCounts)
        {
            if (!_segmentData.TryGetValue(kvp.Key, out var analysis))
            {
                analysis = new SegmentAnalysis(kvp.Key);
                _segmentData[kvp.Key] = analysis;

                // Earlier messages did not contain this segment
                if (MessageCount > 1)
                    analysis.AddOccurrence(0);
            }
            analysis.AddOccurrence(kvp.Value);
        }

        // Handle segments that didn't appear in this message (0 occurrences)
        foreach (var analysis in _segmentData.Values)
        {
            // A previously seen segment absent from this message gets a zero, which makes its
            // MinCount 0 and marks it optional; segments just added above are in segmentCounts and
            // get no second zero.
            if (!segmentCounts.ContainsKey(analysis.SegmentName))
            {
                analysis.AddOccurrence(0);
            }
        }

        // Aggregate field presence
        foreach (var field in fieldsUsed)
        {
            if (!_fieldCounts.ContainsKey(field))
                _fieldCounts[field] = 0;
            _fieldCounts[field]++;
        }

        // Aggregate OBX value types for typed component resolution
        if (obxValueTypes != null)
        {
            foreach (var kvp in obxValueTypes)
            {
                if (!_obxValueTypeCounts.TryGetValue(kvp.Key, out var typeCounts))
                {
                    typeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    _obxValueTypeCounts[kvp.Key] = typeCounts;
                }
                if (!typeCounts.ContainsKey(kvp.Value))
                    typeCounts[kvp.Value] = 0;
                typeCounts[kvp.Value]++;
            }
        }

        // Track max field lengths
        if (fieldLengths != null)
        {
            foreach (var kvp in fieldLengths)
            {
                // The first reported length is stored as is and later ones replace it only if
                // longer, so 12, then 8, then 20 keeps 20.
                if (!_fieldMaxLengths.TryGetValue(kvp.Key, out var existingMax) || kvp.Value > existingMax)
                {
                    _fieldMaxLengths[kvp.Key] = kvp.Value;
                }
            }
        }
    }

    /// <summary>
    /// Gets the most common OBX-2 value type for a specific OBX-5 component.
    /// Returns null if no type info is available for this component.
    /// </summary>
    public string? GetObxValueType(string componentPath)
    {
        if (_obxValueTypeCounts.TryGetValue(componentPath, out var typeCounts) && typeCounts.Count > 0)
        {
            // With counts {CE: 3, ST: 1} this returns CE; on a tie, the sort is stable, so
            // whichever tied entry the dictionary enumerates first wins.
            return typeCounts.OrderByDescending(kvp => kvp.Value).First().Key;
        }
        return null;
    }

    /// <summary>
    /// Gets the maximum observed length for a field path.
    /// </summary>
    public int? GetMaxFieldLength(string fieldPath)
    {
        return _fieldMaxLengths.TryGetValue(fieldPath, out var length) ? length : null;
    }

    /// <summary>
    /// Rebuilds Segments and Fields from scratch, so it can be called again after more messages are
    /// added; it does not update GrammarNotation.
    /// </summary>
    public void CalculateStatistics()
    {
        Segments.Clear();
        Fields.Clear();

        // Calculate typical position for each segment
        var positionSums = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);
        foreach (var order in _messageOrders)
        {
            var msgSegCount = order.Count;
            // Empty orders are skipped. In a five-segment message, index 2 gives 2/4 = 0.5, and a
            // one-segment message gives 0; a repeated segment adds one position per copy.
            if (msgSegCount == 0) continue;

            for (int i = 0; i < order.Count; i++)
            {
                if (!positionSums.ContainsKey(order[i]))
                    positionSums[order[i]] = new List<double>();

                // Normalize position to 0-1 range (fraction through message)
                double normalizedPos = msgSegCount > 1 ? (double)i / (msgSegCount - 1) : 0;
                positionSums[order[i]].Add(normalizedPos);
            }
        }

        // Build segment statistics
        foreach (var analysis in _segmentData.Values)
        {
            // TypicalOrder is the mean normalized position times 10000, truncated: positions 0.5
            // and 0.25 average 0.375, giving 3750. A segment with no recorded positions gets
            // 99900, above the 0-10000 range, so it sorts last.
            var stats = new SegmentStatistics
            {
                SegmentName = analysis.SegmentName,
                MinOccurrences = analysis.MinCount,
                MaxOccurrences = analysis.MaxCount,
                MessagesWithSegment = analysis.MessagesWithSegment,
                TotalMessages = MessageCount,
                Percentage = MessageCount > 0
                    ? (double)analysis.MessagesWithSegment / MessageCount * 100.0
                    : 0,
                IsOptional = analysis.MinCount == 0,
                IsRepeating = analysis.MaxCount > 1,
                TypicalOrder = positionSums.TryGetValue(analysis.SegmentName, out var positions) && positions.Count > 0
                    ? (int)(positions.Average() * 10000)  // Use scaled 0-10000 for sorting precision
                    : 99900
            };
            Segments.Add(stats);
        }

        // Build position lookup for segments (used for field ordering and sorting)
        var segmentPositions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var seg in Segments)
        {
            segmentPositions[seg.SegmentName] = seg.TypicalOrder;
        }

        // Build field statistics
        foreach (var kvp in _fieldCounts)
        {
            var fieldPath = kvp.Key;  // e.g., "OBX-5.2"
            var count = kvp.Value;

            // Parse field path (e.g., "OBX-5.2" -> segment="OBX", field=5, component=2)
            var dashIndex = fieldPath.IndexOf('-');
            var segmentName = dashIndex > 0 ? fieldPath.Substring(0, dashIndex) : fieldPath;
            var afterDash = dashIndex > 0 ? fieldPath.Substring(dashIndex + 1) : "";

            // Traced: "OBX-5.2" gives segment OBX, field 5 and component 2; "PID-3" gives field 3
            // and component 0; a path without a dash becomes the segment name with field 0, and
            // any unparseable number stays 0.
            int fieldIndex = 0;
            int componentIndex = 0;
            var dotIdx = afterDash.IndexOf('.');
            if (dotIdx > 0)
            {
                int.TryParse(afterDash.Substring(0, dotIdx), out fieldIndex);
                int.TryParse(afterDash.Substring(dotIdx + 1), out componentIndex);
            }
            else
            {
                int.TryParse(afterDash, out fieldIndex);
            }

            // The lookup uses the parent field path without its component, so OBX-5.2 asks for the
            // type of OBX-5.
            string? dataType = Hl7FieldNames.GetDataTypeForField($"{segmentName}-{fieldIndex}");

            string fieldName;
            if (componentIndex > 0)
            {
                // For components, use the parent data type; for OBX-5 without one, use the observed OBX-2 value type
                var componentType = dataType;
                if (componentType == null && segmentName.Equals("OBX", StringComparison.OrdinalIgnoreCase) && fieldIndex == 5)
                    componentType = GetObxValueType(fieldPath);

                // With no known type, the name falls back to a generic label such as "Component
                // 2".
                fieldName = componentType != null
                    ? Hl7FieldNames.GetComponentName(componentType, componentIndex)
                    : $"Component {componentIndex}";
            }
            else
            {
                fieldName = Hl7FieldNames.GetFieldName(segmentName, fieldIndex) ?? "";
            }

            // Get segment position for sorting (scaled 0-10000)
            int segmentOrder = segmentPositions.TryGetValue(segmentName, out int pos) ? pos : 99900;

            // A field whose segment has no statistics entry gets order 99900 and sorts after every
            // known segment; IsOptional is true when at least one message lacked the field.
            var stats = new FieldStatistics
            {
                FieldPath = fieldPath,
                FieldName = fieldName,
                DataType = componentIndex > 0 ? "" : (dataType ?? ""),  // Components show no data type
                MessagesWithField = count,
                TotalMessages = MessageCount,
                Percentage = MessageCount > 0 ? (double)count / MessageCount * 100.0 : 0,
                IsOptional = count < MessageCount,
                MaxLength = GetMaxFieldLength(fieldPath),
                SegmentName = segmentName,
                SegmentOrder = segmentOrder,
                FieldIndex = fieldIndex,
                ComponentIndex = componentIndex
            };
            Fields.Add(stats);
        }

        // Sort fields by: segment order (using segment Typical Order), field index, component index
        // Components use parent field's Typical Order and appear immediately after parent
        var sortedFields = Fields
            .OrderBy(f => f.SegmentOrder)
            .ThenBy(f => f.SegmentName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(f => f.FieldIndex)
            .ThenBy(f => f.ComponentIndex)
            .ToList();

        // Fields is a get-only list, so the sorted items are copied back into the same instance
        // instead of replacing it.
        Fields.Clear();
        foreach (var f in sortedFields)
            Fields.Add(f);
    }

    /// <summary>
    /// Reads Segments, so CalculateStatistics must run first; with no segments the notation is an
    /// empty string, otherwise items are joined with single spaces.
    /// </summary>
    public void BuildGrammarNotation()
    {
        var sb = new StringBuilder();

        // Sort segments by typical order
        var sortedSegments = Segments.OrderBy(s => s.TypicalOrder).ToList();

        // Group known parent segments with their child segments
        var groupedList = DetectGroups(sortedSegments);

        foreach (var item in groupedList)
        {
            if (sb.Length > 0)
                sb.Append(" ");

            if (item is SegmentGroup group)
            {
                sb.Append(FormatGroup(group));
            }
            else if (item is SegmentStatistics seg)
            {
                sb.Append(FormatSegment(seg));
            }
        }

        GrammarNotation = sb.ToString();
    }

    /// <summary>
    /// Walks segments in typical order and greedily gives each listed parent the first unused
    /// segment of each child name. Every earlier segment is already marked used, so only later
    /// segments can become children, and a claimed child is never emitted on its own: when ORC
    /// comes before OBR, then OBR, OBX and NTE all nest under ORC, and OBR's own entry is skipped.
    /// </summary>
    private List<object> DetectGroups(List<SegmentStatistics> segments)
    {
        var result = new List<object>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Define common parent-child relationships
        var parentChildMap = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "OBR", new[] { "OBX", "NTE" } },
            { "ORC", new[] { "OBR", "OBX", "NTE" } },
            { "IN1", new[] { "IN2", "IN3" } },
            { "PR1", new[] { "ROL" } },
            { "DG1", new[] { "DRG" } },
            { "GT1", new[] { "NK1" } },
            { "AL1", new[] { "NTE" } },
        };

        for (int i = 0; i < segments.Count; i++)
        {
            var seg = segments[i];
            if (used.Contains(seg.SegmentName))
                continue;

            // Check if this segment has known children
            if (parentChildMap.TryGetValue(seg.SegmentName, out var childTypes))
            {
                // Find children that are not yet used
                var children = new List<SegmentStatistics>();
                foreach (var childType in childTypes)
                {
                    var child = segments.FirstOrDefault(s =>
                        s.SegmentName.Equals(childType, StringComparison.OrdinalIgnoreCase) &&
                        !used.Contains(s.SegmentName));
                    if (child != null)
                    {
                        children.Add(child);
                        used.Add(child.SegmentName);
                    }
                }

                if (children.Count > 0)
                {
                    // The group takes the parent's optional and repeating flags, while the
                    // children keep their own flags inside it.
                    used.Add(seg.SegmentName);
                    result.Add(new SegmentGroup
                    {
                        Parent = seg,
                        Children = children,
                        IsOptional = seg.IsOptional,
                        IsRepeating = seg.IsRepeating
                    });
                }
                else
                {
                    // No children found, just add the parent
                    used.Add(seg.SegmentName);
                    result.Add(seg);
                }
            }
            else
            {
                used.Add(seg.SegmentName);
                result.Add(seg);
            }
        }

        return result;
    }

    /// <summary>
    /// An OBX that is missing from some messages and appears more than once in others renders as
    /// [{OBX}].
    /// </summary>
    private string FormatSegment(SegmentStatistics seg)
    {
        var name = seg.SegmentName;

        // Notation rules:
        // Required: SEG
        // Optional: [SEG]
        // Repeating: {SEG}
        // Optional repeating: [{SEG}]
        if (seg.IsOptional && seg.IsRepeating)
            return $"[{{{name}}}]";
        if (seg.IsOptional)
            return $"[{name}]";
        if (seg.IsRepeating)
            return $"{{{name}}}";

        return name;
    }

    /// <summary>
    /// The parent is written bare and the brackets wrap the whole group: a required repeating OBR
    /// with an optional repeating OBX and an optional NTE gives {OBR [{OBX}] [NTE]}.
    /// </summary>
    private string FormatGroup(SegmentGroup group)
    {
        var sb = new StringBuilder();

        // Build inner content: PARENT CHILD1 CHILD2...
        sb.Append(group.Parent.SegmentName);

        foreach (var child in group.Children)
        {
            sb.Append(" ");
            sb.Append(FormatSegment(child));
        }

        var innerContent = sb.ToString();

        // Apply group notation
        if (group.IsOptional && group.IsRepeating)
            return $"[{{{innerContent}}}]";
        if (group.IsOptional)
            return $"[{innerContent}]";
        if (group.IsRepeating)
            return $"{{{innerContent}}}";

        return innerContent;
    }
}
