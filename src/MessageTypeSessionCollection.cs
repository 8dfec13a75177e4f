/*
 * Aggregates per-message analyses of one message type into segment and field statistics, then
 * renders them as a grammar line. Callers feed each message through AddMessageAnalysis, which
 * updates running per-segment counters (SegmentAnalysis), field usage counts, OBX-5 value-type
 * tallies, maximum lengths and the raw segment order lists. CalculateStatistics turns that state
 * into the Segments and Fields lists, using normalised positions from the order lists to rank
 * segments and fields. BuildGrammarNotation reads Segments, so it gives a meaningful result only
 * after CalculateStatistics has run. It groups parent segments with their listed children and
 * wraps each item in brackets and braces by optionality and repetition.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviRo
{
    /// <summary>
    /// MessageTypeStructure represents the complete analysis of a specific HL7 message type
    /// (e.g., "ADT^A01", "ORU^R01") aggregated across all messages of that type in a session.
    /// 
    /// DESIGN OVERVIEW:
    /// - Aggregates segment occurrences across multiple messages of the same type
    /// - Tracks segment min/max counts (e.g., PID appears 1-5 times across all ADT^A01 messages)
    /// - Builds HL7 grammar notation (e.g., "MSH [EVN] PID [NK1] PV1 [OBX]")
    /// - Calculates statistics (percentage of messages containing each segment)
    /// - Maintains field-level analysis for all fields in the message type
    /// 
    /// AGGREGATION PROCESS:
    /// 1. Message type is detected from MSH-9 (e.g., "ADT^A01")
    /// 2. Each message's segment counts are added via AddMessageAnalysis()
    /// 3. After all messages analyzed, CalculateStatistics() computes occurrence percentages
    /// 4. BuildGrammarNotation() generates the final grammar string
    /// 
    /// GRAMMAR NOTATION RULES:
    /// - Required, not repeating: "SEGMENT"
    /// - Optional, not repeating: "[SEGMENT]"
    /// - Required, repeating: "{SEGMENT}"
    /// - Optional, repeating: "{[SEGMENT]}"
    /// 
    /// Variable counts (e.g., OBX in ORU^R01) are aggregated:
    /// - OBX appears 10-80 times across all ORU^R01 messages → "{OBX}" 
    /// </summary>
    public class MessageTypeStructure
    {
        /// <summary>The message type shown for the combined profile of all types.</summary>
        public const string SharedPatternName = "(All message types)";

        // ===== Identification Properties =====
        private readonly string messageTypeName;
        /// <summary>
        /// Incremented once per AddMessageAnalysis call. It is the denominator for every percentage
        /// and the test for field optionality, so setting it from outside changes those results.
        /// </summary>
        private int messageCount;
        public string MessageType => messageTypeName;  // e.g., "ADT^A01", "ORU^R01"
        public int MessageCount
        {
            get => messageCount;
            internal set => messageCount = value;
        }  // Number of messages analyzed
        /// <summary>
        /// Stays empty until BuildGrammarNotation runs, and is not rebuilt when more messages are
        /// added afterwards.
        /// </summary>
        public string GrammarNotation
        {
            get => grammarNotation;
            private set => grammarNotation = value;
        }  // Built grammar string

        // ===== Statistical Collections =====
        public List<SegmentStatistics> Segments => segments;  // All segments with statistics
        /// <summary>
        /// Both lists are cleared and refilled in place by CalculateStatistics rather than
        /// reassigned, so references held by callers see the new contents.
        /// </summary>
        public List<FieldStatistics> Fields => fields;      // All fields with statistics
        
        // ===== Private aggregation dictionaries =====
        private string grammarNotation = string.Empty;
        private readonly List<SegmentStatistics> segments = new List<SegmentStatistics>();
        private readonly List<FieldStatistics> fields = new List<FieldStatistics>();
        /// <summary>
        /// Keyed case-insensitively, so "pid" and "PID" share one SegmentAnalysis. From the message
        /// in which a segment first appears onward, it receives one AddOccurrence per message,
        /// which keeps its min, max and presence counts in step with MessageCount.
        /// </summary>
        private readonly Dictionary<string, SegmentAnalysis> segmentAnalyses = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts messages, not occurrences. Each path comes from a per-message HashSet, so a field
        /// repeated within one message still adds only one.
        /// </summary>
        private readonly Dictionary<string, int> fieldUsageCounts = new(StringComparer.OrdinalIgnoreCase);  // Tracks field occurrence counts
        /// <summary>
        /// Holds only the largest length seen per path; the field values themselves are never
        /// stored.
        /// </summary>
        private readonly Dictionary<string, int> maxFieldLengths = new(StringComparer.OrdinalIgnoreCase);   // Tracks max field lengths
        private readonly Dictionary<string, Dictionary<string, int>> obxValueTypeCounts = new(StringComparer.OrdinalIgnoreCase);  // Tracks OBX-5 value types: componentPath -> valueType -> count
        /// <summary>
        /// Each entry is the caller's list itself, stored by reference and read later by
        /// CalculateStatistics, so changing a list after passing it changes the computed order.
        /// </summary>
        private readonly List<List<string>> segmentOrders = new();  // Tracks segment order in each message

        /// <summary>
        /// The name is not checked; it is only returned through MessageType.
        /// </summary>
        public MessageTypeStructure(string messageType)
        {
            messageTypeName = messageType;
        }

        /// <summary>
        /// Adds analysis from a single message to the aggregated statistics.
        /// 
        /// PROCESS:
        /// - Updates message count
        /// - For each segment: updates min/max occurrence counts
        /// - For each field: increments field occurrence counter
        /// - Stores maximum field lengths
        /// - Tracks segment order for typical sequence determination
        /// 
        /// Called once per message of this type during session analysis.
        /// </summary>
        public void AddMessageAnalysis(Dictionary<string, int> segmentCounts, List<string> segmentOrder, HashSet<string> fieldsUsed, 
            Dictionary<string, string>? obxValueTypes = null, Dictionary<string, int>? fieldLengths = null,
            Dictionary<string, int>? segmentFirstLine = null)
        {
            // The count goes up first so that the MessageCount > 1 test below knows whether
            // earlier messages exist.
            MessageCount++;
            segmentOrders.Add(segmentOrder);
            
            // Aggregate segment counts across all messages of this type
            foreach (var kvp in segmentCounts)
            {
                if (!segmentAnalyses.TryGetValue(kvp.Key, out var analysis))
                {
                    analysis = new SegmentAnalysis(kvp.Key);
                    // A segment first seen in a later message gets a single zero occurrence
                    // standing for all earlier messages. That pins MinCount to 0 and leaves
                    // MessagesWithSegment and TotalOccurrences unchanged. Example: PID absent from
                    // message 1 and present twice in message 2 yields Min 0, Max 2,
                    // MessagesWithSegment 1.
                    if (MessageCount > 1)
                    {
                        // This segment did not appear in any of the previous messages
                        analysis.AddOccurrence(0);
                    }
                    segmentAnalyses[kvp.Key] = analysis;
                }
                // A count of 0 passed in segmentCounts still lowers MinCount but does not count
                // the message as containing the segment. The first-line index is added only when
                // the caller supplies one for this segment.
                analysis.AddOccurrence(kvp.Value);

                // Accumulate first-line index from the first occurrence in this message
                if (segmentFirstLine != null && segmentFirstLine.TryGetValue(kvp.Key, out int firstLine))
                    analysis.AddFirstLine(firstLine);
            }
            
            // Update any existing segments that did not appear in this message
            foreach (var analysis in segmentAnalyses.Values)
            {
                // Runs after the loop above, so segments present in this message are skipped here.
                // Only absent segments get the zero that keeps their minimum at 0, giving each
                // known segment one entry for this message.
                if (!segmentCounts.ContainsKey(analysis.SegmentName))
                    analysis.AddOccurrence(0);
            }
            
            // Aggregate field usage (for stats) but don't store actual values
            foreach (var fieldPath in fieldsUsed)
            {
                if (!fieldUsageCounts.ContainsKey(fieldPath))
                    fieldUsageCounts[fieldPath] = 0;
                fieldUsageCounts[fieldPath]++;
            }
            
            // Track OBX-5 value types across all messages
            if (obxValueTypes != null)
            {
                // Each entry maps a component path to the value type seen in this message. The
                // per-type tallies let GetObxValueType pick the most frequent type later.
                foreach (var kvp in obxValueTypes)
                {
                    if (!obxValueTypeCounts.TryGetValue(kvp.Key, out var valueTypes))
                    {
                        valueTypes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        obxValueTypeCounts[kvp.Key] = valueTypes;
                    }
                    
                    if (!valueTypes.ContainsKey(kvp.Value))
                        valueTypes[kvp.Value] = 0;
                    valueTypes[kvp.Value]++;
                }
            }
            
            // Store actual maximum field lengths encountered across all messages
            if (fieldLengths != null)
            {
                foreach (var kvp in fieldLengths)
                {
                    // A missing entry or a longer value replaces the stored maximum; shorter
                    // lengths are ignored.
                    if (!maxFieldLengths.TryGetValue(kvp.Key, out int currentMax) || kvp.Value > currentMax)
                        maxFieldLengths[kvp.Key] = kvp.Value;
                }
            }
        }
        
        /// <summary>
        /// Gets the most common OBX-5 value type for a given component path.
        /// </summary>
        public string? GetObxValueType(string componentPath)
        {
            // The tallies are sorted descending and the first is taken, for example
            // {"NM":3,"ST":5} gives "ST". Ties go to whichever entry the dictionary enumerates
            // first, because OrderByDescending is stable. An unknown path returns null.
            if (obxValueTypeCounts.TryGetValue(componentPath, out var valueTypes) && valueTypes.Count > 0)
            {
                return valueTypes.OrderByDescending(kvp => kvp.Value).First().Key;
            }
            return null;
        }
        
        /// <summary>
        /// Gets the maximum observed length for a specific field path.
        /// </summary>
        public int? GetMaxFieldLength(string fieldPath)
        {
            // Null means no length was ever reported for the path, which is different from a
            // length of 0.
            if (maxFieldLengths.TryGetValue(fieldPath, out int maxLength))
                return maxLength;
            return null;
        }

        // ===== STATISTICS CALCULATION =====

        /// <summary>
        /// Calculates occurrence percentages and field statistics for the aggregated message type.
        /// 
        /// PROCESS:
        /// - For each segment: calculate percentage of messages that contain it
        /// - For each field: calculate percentage of messages containing that field
        /// - Sort fields by segment order → field index → component index
        /// - Store all statistics in Segments and Fields collections for display
        /// 
        /// Called after all messages are analyzed, before grammar notation is generated.
        /// </summary>
        public void CalculateStatistics()
        {
            // Clearing first lets the method be rerun after more messages arrive, replacing
            // earlier results instead of appending to them.
            Segments.Clear();
            Fields.Clear();

            // Build map of segment name -> average position across messages to approximate typical order
            var avgIndexMap = new Dictionary<string, List<double>>(StringComparer.OrdinalIgnoreCase);

            // Each position is scaled to 0..1 within its own message so messages of different
            // lengths can be compared. Example: in MSH EVN PID PV1, PID sits at 2/3 ≈ 0.667, and
            // the second of two segments sits at 1.0. A single-segment message places its segment
            // at 0. A segment repeated within a message contributes one value per occurrence, and
            // empty order lists are skipped.
            foreach (var msgOrder in segmentOrders)
            {
                int count = msgOrder.Count;
                if (count == 0) continue;
                for (int i = 0; i < msgOrder.Count; i++)
                {
                    var seg = msgOrder[i];
                    if (!avgIndexMap.ContainsKey(seg)) avgIndexMap[seg] = new List<double>();
                    double normalized = count > 1 ? (double)i / (count - 1) : 0.0;
                    avgIndexMap[seg].Add(normalized);
                }
            }

            // Calculate segment statistics
            foreach (var analysis in segmentAnalyses.Values)
            {
                // The average normalised position is scaled by 10000 and truncated, so averages of
                // 0.667 and 0.5 give 5833. Observed segments therefore fall in 0..10000, and 99900
                // puts a segment missing from every order list after all of them.
                int typicalOrder = avgIndexMap.TryGetValue(analysis.SegmentName, out var list) && list.Count > 0
                    ? (int)(list.Average() * 10000)
                    : 99900;
                // IsOptional means absent from at least one message (MinCount 0), and IsRepeating
                // means more than once in at least one message. These two flags decide the
                // brackets and braces in the grammar.
                var segStats = new SegmentStatistics
                {
                    SegmentName = analysis.SegmentName,
                    MinOccurrences = analysis.MinCount,
                    MaxOccurrences = analysis.MaxCount,
                    MessagesWithSegment = analysis.MessagesWithSegment,
                    TotalOccurrences = analysis.TotalOccurrences,
                    AverageFirstLine = analysis.AverageFirstLine,
                    TotalMessages = MessageCount,
                    Percentage = MessageCount > 0 ? (double)analysis.MessagesWithSegment / MessageCount * 100 : 0,
                    IsOptional = analysis.MinCount == 0,
                    IsRepeating = analysis.MaxCount > 1,
                    TypicalOrder = typicalOrder // store for later sorting
                };
                Segments.Add(segStats);
            }
            
            // Build quick lookup for typical segment order
            var segmentOrderMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Field rows reuse their segment's TypicalOrder so fields sort in the same sequence as
            // the segments.
            foreach (var s in Segments)
                segmentOrderMap[s.SegmentName] = s.TypicalOrder;

            // Calculate field statistics
            foreach (var kvp in fieldUsageCounts)
            {
                var fieldPath = kvp.Key;
                var count = kvp.Value;
                
                // Parse field path (may include component like "PID-3" or "OBX-5.1")
                var dashIndex = fieldPath.IndexOf('-');
                // For "OBX-5.1" the segment is "OBX" and the field part "5.1". A path with no
                // dash, or with a dash at position 0, is taken whole as the segment name with an
                // empty field part.
                var segmentPart = dashIndex > 0 ? fieldPath.Substring(0, dashIndex) : fieldPath;
                var fieldPart = dashIndex > 0 ? fieldPath.Substring(dashIndex + 1) : string.Empty;
                
                var segmentName = segmentPart;
                int fieldIndex = 0;
                int componentIndex = 0;
                // "5.1" parses to field 5, component 1, and "3" to field 3, component 0. A part
                // that fails to parse leaves its index at 0, and component 0 marks a whole-field
                // row.
                var dotIndex = fieldPart.IndexOf('.');
                if (dotIndex > 0)
                {
                    int.TryParse(fieldPart.Substring(0, dotIndex), out fieldIndex);
                    int.TryParse(fieldPart.Substring(dotIndex + 1), out componentIndex);
                }
                else
                {
                    int.TryParse(fieldPart, out fieldIndex);
                }
                
                // The lookup key joins segment and field with a dot, e.g. "OBX.5". It always uses
                // the whole field's type, which for component rows is then used to name the
                // component.
                var dataType = Hl7FieldNames.GetDataTypeForField($"{segmentName}.{fieldIndex}");
                
                string fieldName;
                if (componentIndex > 0)
                {
                    // If no type is known, the component gets a generic label such as
                    // "Component.2".
                    var componentType = dataType;
                    // For OBX-5 without a known data type, use the value type observed in OBX-2
                    if (componentType == null && segmentName.Equals("OBX", StringComparison.OrdinalIgnoreCase) && fieldIndex == 5)
                        componentType = GetObxValueType(fieldPath);

                    fieldName = componentType == null
                        ? $"Component.{componentIndex}"
                        : Hl7FieldNames.GetComponentName(componentType, componentIndex);
                }
                else
                {
                    // A null field name becomes an empty string rather than a generic label.
                    fieldName = Hl7FieldNames.GetFieldName(segmentName, fieldIndex) ?? string.Empty;  // This is base field name
                }
                
                // Determine segment order (use map or very high number for unknown segments)
                int segOrder = segmentOrderMap.TryGetValue(segmentName, out var so) ? so : 99900;

                // IsOptional compares message counts only, so a field present in 9 of 10 messages
                // is optional even inside a required segment. DataType is left empty on component
                // rows, and MaxLength stays null when no length was reported.
                var fieldStats = new FieldStatistics
                {
                    FieldPath = fieldPath,
                    FieldName = fieldName,
                    DataType = componentIndex > 0 ? string.Empty : (dataType ?? string.Empty),  // Only store for base fields
                    MessagesWithField = count,
                    TotalMessages = MessageCount,
                    Percentage = MessageCount > 0 ? (double)count / MessageCount * 100 : 0,
                    IsOptional = count < MessageCount,
                    MaxLength = GetMaxFieldLength(fieldPath),
                    SegmentName = segmentName,
                    SegmentOrder = segOrder,
                    FieldIndex = fieldIndex,
                    ComponentIndex = componentIndex
                };
                
                Fields.Add(fieldStats);
            }
            
            // Sort fields by segment order → field index → component index for consistency
            var sorted = Fields
                .OrderBy(f => f.SegmentOrder)
                .ThenBy(f => f.SegmentName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(f => f.FieldIndex)
                .ThenBy(f => f.ComponentIndex)
                .ToList();
            
            // Fields is a read-only reference, so the sorted rows are copied back into the same
            // list. Ties on SegmentOrder, such as several segments at 99900, are broken by segment
            // name before field and component index.
            Fields.Clear();
            foreach (var f in sorted)
                Fields.Add(f);
        }

        // ===== GRAMMAR NOTATION GENERATION =====

        /// <summary>
        /// Builds HL7 grammar notation string from statistical segment occurrence data.
        /// 
        /// NOTATION RULES:
        /// - "SEGMENT" = required, not repeating (appears in all messages)
        /// - "[SEGMENT]" = optional, not repeating
        /// - "{SEGMENT}" = required, repeating
        /// - "{[SEGMENT]}" = optional, repeating
        /// 
        /// STATISTICS-BASED INFERENCE:
        /// - Always present, displayed as "SEGMENT": 100% of messages have this segment
        /// - Optional, displayed as "[SEGMENT]": < 100% of messages have this segment
        /// - Repeating, displayed as "{SEGMENT}" or "{[SEGMENT]}": occurs multiple times (max > 1)
        /// 
        /// Segments are sorted by typical order and related segments are grouped.
        /// </summary>
        public void BuildGrammarNotation()
        {
            // Reads Segments as last computed. Before CalculateStatistics that list is empty, so
            // the notation becomes an empty string.
            var sb = new System.Text.StringBuilder();
            
            // Sort segments by their sequence from statistical data
            var sortedSegments = Segments.OrderBy(s => s.TypicalOrder).ToList();
            
            // Add groups/segments to grammar notation
            var segmentItems = GroupRelatedSegments(sortedSegments);
            // Segments are sorted by TypicalOrder, and equal orders keep their list order because
            // OrderBy is stable. Grouping returns a mix of SegmentGroup and SegmentStatistics in
            // that order. Example: MSH required, EVN optional, PID required, OBR optional and
            // repeating, OBX required and repeating gives "MSH [EVN] PID {[OBR {OBX}]}".
            foreach (var item in segmentItems)
            {
                // Adds a single space before every item except the first.
                if (sb.Length > 0) sb.Append(' ');
                
                if (item is SegmentGroup group)
                {
                    sb.Append(FormatSegmentGroup(group));
                }
                else if (item is SegmentStatistics segment)
                {
                    sb.Append(FormatSegment(segment));
                }
            }
            
            GrammarNotation = sb.ToString();
        }
        
        /// <summary>
        /// Groups segments with their related child segments.
        /// Each group key is the parent segment name; values are child segment names that belong to that group.
        /// </summary>
        private List<object> GroupRelatedSegments(List<SegmentStatistics> segments)
        {
            // Holds every name already emitted, alone or inside a group, so no segment is written
            // twice.
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<object>();
            
            // Segment group definitions.
            var groupDefinitions = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["OBR"] = new[] { "OBX", "NTE" },
                ["ORC"] = new[] { "OBR", "OBX", "NTE" },
                ["IN1"] = new[] { "IN2", "IN3" },
                ["MSH"] = new[] { "EVN" },
                ["IVC"] = new[] { "IB" },
                ["LCH"] = new[] { "LRL" },
                ["PD1"] = new[] { "NTE" },
            };

            // Segments arrive in typical order, so a parent can only claim children still
            // unprocessed, and a child met earlier stays standalone. Because ORC lists OBR, an ORC
            // that precedes OBR absorbs OBR, OBX and NTE, and OBR then never forms its own group.
            // Children are formatted flat, never nested.
            foreach (var segment in segments)
            {
                if (processed.Contains(segment.SegmentName)) continue;
                
                if (groupDefinitions.TryGetValue(segment.SegmentName, out var groupMembers))
                {
                    // The group takes optionality and repetition from the parent alone. Children
                    // keep their own flags, which show inside the group.
                    var group = new SegmentGroup
                    {
                        Parent = segment,
                        IsOptional = segment.IsOptional,
                        IsRepeating = segment.IsRepeating
                    };
                    
                    // Add group members that exist in the message statistics
                    var children = new List<SegmentStatistics>();
                    foreach (var member in groupMembers)
                    {
                        // Searches the whole list rather than only neighbours, so a member is
                        // pulled in however far after the parent it sits.
                        var memberSegment = segments.FirstOrDefault(s => 
                            s.SegmentName.Equals(member, StringComparison.OrdinalIgnoreCase) && 
                            !processed.Contains(s.SegmentName));
                        
                        if (memberSegment != null)
                        {
                            children.Add(memberSegment);
                            processed.Add(memberSegment.SegmentName);
                        }
                    }
                    
                    // With no remaining members the parent is emitted as an ordinary segment; OBR
                    // with no OBX or NTE formats as "[OBR]" if optional, not as a group.
                    if (children.Count > 0)
                    {
                        group.Children = children;
                        processed.Add(segment.SegmentName);
                        result.Add(group);
                    }
                    else
                    {
                        processed.Add(segment.SegmentName);
                        result.Add(segment);
                    }
                }
                else
                {
                    processed.Add(segment.SegmentName);
                    result.Add(segment);
                }
            }
            
            return result;
        }

        /// <summary>
        /// Formats a single segment statistical representation with HL7 grammar notation symbols.
        /// 
        /// Formats segments using HL7 grammar notation:
        /// - Always present: "SEGMENT"
        /// - Optional: "[SEGMENT]"
        /// - Repeating: "{SEGMENT}"
        /// - Optional repeating: "{[SEGMENT]}"
        /// 
        /// Determination is based on observed minimum and maximum counts across all messages.
        /// </summary>
        private string FormatSegment(SegmentStatistics segment)
        {
            // Example: Min 0 and Max 3 gives "{[OBX]}", while Min 1 and Max 1 gives "PID".
            var name = segment.SegmentName;
            
            // Any segment that can appear multiple times is repeating
            if (segment.IsOptional && segment.IsRepeating)
                return "{[" + name + "]}";  // Optional, repeating
            else if (segment.IsOptional)
                return "[" + name + "]";     // Optional, not repeating
            else if (segment.IsRepeating)
                return "{" + name + "}";     // Not optional, repeating
            else
                return name;                 // Always occurring, not repeating
        }
        
        /// <summary>
        /// Formats a segment group as nested grammar notation.
        /// Example: [OBR {OBX} [NTE]]
        /// </summary>
        private string FormatSegmentGroup(SegmentGroup group)
        {
            var sb = new System.Text.StringBuilder();
            // The ! operators rely on GroupRelatedSegments, which builds a group only with a
            // parent and at least one child. The parent is written bare because its flags wrap the
            // whole group.
            sb.Append(group.Parent!.SegmentName);
            
            // Add children within group notation
            foreach (var child in group.Children!)
            {
                sb.Append(' ');
                sb.Append(FormatSegment(child));
            }
            
            // Example: IN1 required and repeating with IN2 optional gives content "IN1 [IN2]",
            // returned as "{IN1 [IN2]}".
            var content = sb.ToString();
            
            // Wrap entire group with notation symbols
            if (group.IsOptional && group.IsRepeating)
                return "{[" + content + "]}";  // Optional, repeating
            else if (group.IsOptional)
                return "[" + content + "]";     // Optional, not repeating
            else if (group.IsRepeating)
                return "{" + content + "}";     // Not optional, repeating
            else
                return content;
        }
    }

    /// <summary>
    /// Holds one grouping while the grammar is built; GroupRelatedSegments fills Parent and
    /// Children.
    /// </summary>
    public class SegmentGroup
    {
        public SegmentStatistics? Parent { get; set; }
        public List<SegmentStatistics>? Children { get; set; } = new();
        public bool IsOptional { get; set; }
        public bool IsRepeating { get; set; }
    }

    /// <summary>
    /// Running counters for one segment within one message type. AddOccurrence takes one message's
    /// count at a time, while Merge folds in totals that were already aggregated.
    /// </summary>
    public class SegmentAnalysis
    {
        private readonly string name;
        /// <summary>
        /// Starting at int.MaxValue lets the first reported count become the minimum. Until then
        /// MinCount reads as int.MaxValue and MaxCount as 0.
        /// </summary>
        private int minCount = int.MaxValue;
        private int maxCount;
        private int messagesWithSegment;
        private long firstLineSum;
        private long totalOccurrences;

        public string SegmentName => name;
        public int MinCount { get => minCount; private set => minCount = value; }
        public int MaxCount { get => maxCount; private set => maxCount = value; }
        public int MessagesWithSegment { get => messagesWithSegment; private set => messagesWithSegment = value; }
        public long FirstLineSum { get => firstLineSum; private set => firstLineSum = value; }
        public double AverageFirstLine => MessagesWithSegment > 0 ? (double)FirstLineSum / MessagesWithSegment : 0.0;

        /// <summary>
        /// Only the sum changes; the divisor is MessagesWithSegment, which only AddOccurrence and
        /// Merge raise.
        /// </summary>
        public void AddFirstLine(int lineIndex)
        {
            FirstLineSum += lineIndex;
        }

        public SegmentAnalysis(string segmentName)
        {
            name = segmentName;
        }

        public void Merge(int messagesWithSegment, long totalOccurrences, int minCount, int maxCount, int messagesWithoutSegment, double averageFirstLine = 0.0)
        {
            // The first-line sum is rebuilt from an average and rounded with Math.Round's default
            // to-even rule. An average of 2.5 over 3 messages gives 7.5, stored as 8.
            FirstLineSum += (long)Math.Round(averageFirstLine * messagesWithSegment);
            MessagesWithSegment += messagesWithSegment;
            TotalOccurrences += totalOccurrences;

            // Any message lacking the segment forces MinCount to 0, which later merges cannot
            // raise again. Otherwise the lower incoming minimum wins.
            if (messagesWithoutSegment > 0)
                MinCount = 0;
            else if (minCount < MinCount)
                MinCount = minCount;

            // Only a larger incoming maximum replaces the current one.
            if (maxCount > MaxCount)
                MaxCount = maxCount;
        }
        
        public long TotalOccurrences { get => totalOccurrences; private set => totalOccurrences = value; }

        public void AddOccurrence(int count)
        {
            TotalOccurrences += count;
            
            // A count of 0 for an absent message lowers MinCount to 0 but is not counted as a
            // message containing the segment. Example: counts 1, 0 and 3 give Min 0, Max 3,
            // MessagesWithSegment 2 and TotalOccurrences 4.
            if (count < MinCount)
                MinCount = count;
            if (count > MaxCount)
                MaxCount = count;
                
            if (count > 0)
                MessagesWithSegment++;
        }
    }

    /// <summary>
    /// A display row copied from SegmentAnalysis by CalculateStatistics, with no link back to the
    /// running counters.
    /// </summary>
    public class SegmentStatistics
    {
        public string SegmentName { get; set; } = string.Empty;
        public int MinOccurrences { get; set; }
        public int MaxOccurrences { get; set; }
        public int MessagesWithSegment { get; set; }
        public long TotalOccurrences { get; set; }
        
        // Average line index at which this segment first appears.
        public double AverageFirstLine { get; set; } = 0.0;
        
        public int TotalMessages { get; set; }
        public double Percentage { get; set; }
        public bool IsOptional { get; set; }
        public bool IsRepeating { get; set; }
        /// <summary>
        /// Holds the scaled normalised position in 0..10000, or 99900 when the segment was unseen;
        /// only its ordering is used.
        /// </summary>
        public int TypicalOrder { get; set; } // Average order across messages for sorting
        
        /// <summary>
        /// Min 0 and Max 3 show as "0~3", while Min and Max both 1 show as "1".
        /// </summary>
        public string OccurrenceRange
        {
            get
            {
                if (MinOccurrences != MaxOccurrences)
                    return $"{MinOccurrences}~{MaxOccurrences}";
                return MinOccurrences.ToString();
            }
        }
        
        /// <summary>
        /// Uses one decimal place, so 2 of 3 messages shows "66.7%", with the current culture's
        /// decimal separator.
        /// </summary>
        public string PercentageDisplay => $"{Percentage:F1}%";
        
        // Notation symbol for display
        public string NotationSymbol
        {
            // Uses the same four cases and precedence as FormatSegment, with "..." in place of the
            // segment name.
            get
            {
                if (IsOptional && IsRepeating)
                    return "{[...]}";
                else if (IsOptional)
                    return "[...]";
                else if (IsRepeating)
                    return "{...}";
                else
                    return "...";
            }
        }
    }
}
