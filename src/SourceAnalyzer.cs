/*
 * Turns a compressed file of HL7 messages into rows of observed field values, then compares those
 * rows with a plan's field specification. ScanUniqueValuesAsync decompresses the file to a
 * temporary path, streams its messages, keeps those whose message type passes the prefix filter,
 * and tallies per spec path the values, component separators, repetition type codes and repetition
 * markers it sees. The tallies become SourceUniqueValue rows, with helper rows whose paths end in
 * ".repcount", ".sep", ".rep", ".9" or a StringTable suffix. CompareSpecVsSource groups those rows
 * by path, gives each spec field a match status, fills message type components, classifies
 * identifier and practitioner components, and inserts source-only rows. SortBySegmentOrder then
 * puts the results into display order.
 */
using System.IO;
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// Analyzes a source HL7 file against an interface plan spec.
/// Extracts unique values from actual messages and compares them with the spec.
/// </summary>
public static class SourceAnalyzer
{
    // ─── Unique Value Extraction ───

    private const int MaxUniqueValuesPerField = 20000;
    /// <summary>
    /// A progress report is sent every time the matching-message count reaches a multiple of this,
    /// so 250 matching messages give reports at 100 and 200 only.
    /// </summary>
    private const int ProgressInterval = 100;

    /// <summary>
    /// Marker stored in place of a blank or whitespace-only value, so blank occurrences are still
    /// counted; the comparison drops it before matching against the spec.
    /// </summary>
    private static string EmptyValue => StringTable.WI();
    /// <summary>
    /// Marker counted once per message for a presence-only spec entry whose segment appears;
    /// CompareSpecVsSource sums these counts to decide whether the segment was seen.
    /// </summary>
    private static string PresentValue => StringTable.BDS();

    /// <summary>
    /// Scan all messages in a file and extract unique values for each spec field.
    /// Returns the list of unique values together with the total and matching message counts.
    /// Messages whose message type does not start with the event type filter are skipped.
    /// </summary>
    public static async Task<(List<SourceUniqueValue> values, long totalMessages, long matchingMessages)> ScanUniqueValuesAsync(
        byte[] compressedFileData,
        string? eventTypeFilter,
        List<SpecField> specFields,
        string planId,
        string eventTypeId,
        IProgress<SourceAnalysisProgress>? progress = null,
        CancellationToken ct = default)
    {
        // A new GUID per call gives every scan its own temporary file, so concurrent scans never
        // share a path; the finally block removes it whatever the outcome.
        var tempPath = Path.Combine(Path.GetTempPath(), $"welviro-analysis-{Guid.NewGuid():N}.hl7");
        try
        {
            // The whole decompressed file is held in memory and written to disk so that
            // Hl7StreamReader can stream messages from a path.
            var decompressed = InterfacePlannerRepository.DecompressBytes(compressedFileData);
            await File.WriteAllBytesAsync(tempPath, decompressed, ct);

            // Counts are long so very large files cannot overflow them; totalMessages counts every
            // message read, matchingMessages only those that pass the filter.
            var totalMessages = 0L;
            var matchingMessages = 0L;

            // Accumulate observed values, repetition type codes, component separators,
            // and per-path occurrence counts across the whole scan.
            var valueCountsByPath = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            // Keyed by spec path, each inner dictionary counts the type code taken from every
            // repetition of the field; CollectRepetitionTypeCodes fills it and it becomes the
            // ".repcount" rows.
            var typeCodeCountsByPath = new Dictionary<string, Dictionary<string, int>>(StringComparer.Ordinal);
            // Counts, per spec path, the messages in which the fallback extraction found at least
            // one non-blank value.
            var fallbackMessageCountsByPath = new Dictionary<string, int>(StringComparer.Ordinal);
            // Paths where at least one observed instance carried a repetition separator,
            // independent of the spec's IsRepeating flag.
            var observedRepeatingPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keyed by component path such as "segment-field.component", it counts every non-blank
            // component value that CollectComponentValues finds in identifier and practitioner
            // fields.
            var componentValueCountsByPath = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
            // One tracker for the spec-path values and one for the component paths, so that each
            // set of ".sep" rows comes from its own tally.
            var specPathSeparatorTally = new SeparatorTracker();
            var componentPathSeparatorTally = new SeparatorTracker();
            // Creating a dictionary for every spec path up front lets the indexers in the message
            // loop read it without a missing-key check; spec fields that share a path share one
            // dictionary.
            foreach (var f in specFields)
                if (!valueCountsByPath.ContainsKey(f.FieldPath))
                    valueCountsByPath[f.FieldPath] = new(StringComparer.OrdinalIgnoreCase);

            // Messages are processed one at a time as they stream, so memory use grows with the
            // tallies and not with the number of messages.
            await foreach (var msg in Hl7StreamReader.ReadMessagesAsync(tempPath, ct))
            {
                // Cancellation is checked once per message, besides being passed to the reader.
                ct.ThrowIfCancellationRequested();
                totalMessages++;

                // Apply event type filter
                if (!string.IsNullOrEmpty(eventTypeFilter))
                {
                    // The filter is a case-insensitive prefix test, so a filter of ADT keeps every
                    // message type that begins with ADT. A message whose MSH yields no message
                    // type passes the filter and counts as matching.
                    var mshFilter = Hl7Msh.ParseMshFields(msg.Raw);
                    if (mshFilter.MsgType != null &&
                        !mshFilter.MsgType.StartsWith(eventTypeFilter, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                matchingMessages++;
                // CRLF and bare LF are both turned into CR before splitting, so files with any
                // line ending give the same segment list; blank lines are dropped.
                var lines = msg.Raw.Replace("\r\n", "\r").Replace('\n', '\r')
                    .Split('\r', StringSplitOptions.RemoveEmptyEntries);

                // Determine this message's separators from its MSH.
                var msgEnc = Hl7EncodingCharacters.FromLines(lines);

                // Track which segment-presence fields were already counted for this message.
                var countedPresencePaths = new HashSet<string>();
                // Segment/field pairs whose components were already collected for this message.
                var collectedSegmentFields = new HashSet<(string, int)>();

                // Each spec entry is processed against the same segment lines. The per-message
                // sets declared above keep presence counts and segment-wide component collection
                // to once per message.
                foreach (var spec in specFields)
                {
                    // spec.FieldIndex <= 0 indicates a segment "presence-only" sentinel. In that case simply
                    // record that the segment exists and continue to the next spec entry.
                    if (spec.FieldIndex <= 0)
                    {
                        // Adding the field separator to the segment name makes the prefix match
                        // only that exact segment, so a name that is the start of a longer segment
                        // name does not match.
                        var prefix = spec.Segment + msgEnc.FieldSeparator;
            // The path is added to the set before the segment test, so a spec path that is listed
            // twice is tested, and counted, at most once per message even when the segment is
            // absent.
            if (countedPresencePaths.Add(spec.FieldPath) && lines.Any(l => l.StartsWith(prefix, StringComparison.Ordinal)))
            {
                // Only the presence marker is counted for these entries; no values, separators or
                // repetitions are collected.
                var presenceCounts = valueCountsByPath[spec.FieldPath];
                presenceCounts[PresentValue] = presenceCounts.GetValueOrDefault(PresentValue) + 1;
            }
                        continue;
                    }
                    
                    // Extract all field values across all segment instances and repetitions.
                    var values = Hl7Parser.ExtractAllFieldValues(lines, spec.Segment, spec.FieldIndex,
                        spec.ComponentIndex, spec.SubComponentIndex);

                    // True only for MSH-9 taken as a whole (component index 0), the case whose
                    // component separator is rewritten below.
                    var isWholeMessageTypeField = spec.Segment == "MSH" && spec.FieldIndex == 9 && spec.ComponentIndex == 0;
                    // The cap below is checked against the number of distinct values already in
                    // this dictionary, across all messages.
                    var valueCountsForPath = valueCountsByPath[spec.FieldPath];
                    // Set once any non-blank value is seen in this message; the fallback
                    // extraction further down runs only when it stays false.
                    var messageHasFieldValue = false;

                    foreach (var rawVal in values)
                    {
                        // At the cap the loop stops, so even values already in the dictionary are
                        // no longer counted for this field in this or later messages.
                        if (valueCountsForPath.Count >= MaxUniqueValuesPerField)
                            break;

                        // The whole message type field is normalised to '^' as component separator.
                        var normalizedVal = isWholeMessageTypeField && rawVal != null && msgEnc.ComponentSeparator != '^'
                            ? rawVal.Replace(msgEnc.ComponentSeparator, '^')
                            : rawVal;
                        // Non-blank values are trimmed, so values that differ only in outer spaces
                        // are counted together, case-insensitively through the dictionary
                        // comparer.
                        var trimmed = string.IsNullOrWhiteSpace(normalizedVal)
                            ? SourceAnalyzer.EmptyValue
                            : normalizedVal.Trim();
                        // TryGetValue leaves the count at 0 when the value is new, so the line
                        // below stores 1 for a first sighting and adds one after that.
                        var isNewValue = !valueCountsForPath.TryGetValue(trimmed, out var previousCount);
                        valueCountsForPath[trimmed] = previousCount + 1;
                        // Blank occurrences are counted but do not mark the field as present and
                        // record no separator.
                        if (!string.Equals(trimmed, SourceAnalyzer.EmptyValue, StringComparison.Ordinal))
                        {
                            messageHasFieldValue = true;
                            // MSH-9 as a whole is recorded with '^' because its value was
                            // rewritten to '^' above; other fields record the message's own
                            // component separator. The isNewValue flag lets the tracker keep a
                            // value's own separator only the first time the value is seen.
                            specPathSeparatorTally.Record(spec.FieldPath, trimmed,
                                isWholeMessageTypeField ? '^' : msgEnc.ComponentSeparator, isNewValue);
                        }
                    }

                    // Observed repeating marker: remember paths where some instance of the
                    // field contained the repetition separator.
                    var isEncodingCharactersField = spec.Segment == "MSH" && (spec.FieldIndex == 1 || spec.FieldIndex == 2);
                    // MSH-1 and MSH-2 are left out because those fields hold the encoding
                    // characters themselves. Once a path is known to repeat, later messages no
                    // longer scan it.
                    if (spec.FieldIndex > 0 && !isEncodingCharactersField && !observedRepeatingPaths.Contains(spec.FieldPath))
                    {
                        var prefix = spec.Segment + msgEnc.FieldSeparator;
                        foreach (var raw in lines)
                        {
                            if (!raw.StartsWith(prefix, StringComparison.Ordinal)) continue;
                            // Splitting on the field separator makes array position equal to
                            // FieldIndex. A segment too short to reach that index is skipped.
                            var fs = raw.Split(msgEnc.FieldSeparator);
                            if (spec.FieldIndex >= fs.Length) continue;
                            // One repetition separator in any instance of the field is enough to
                            // mark the path as repeating for the whole file.
                            if (!fs[spec.FieldIndex].Contains(msgEnc.RepetitionSeparator)) continue;
                            observedRepeatingPaths.Add(spec.FieldPath);
                            break;
                        }
                    }

                    // Also collect repetition type codes and component values for top-level fields
                    if (spec.FieldIndex > 0)
                    {
                        // Identifier and practitioner fields get both their per-repetition type
                        // codes and a count of every component value. Because the pair is added to
                        // collectedSegmentFields, several spec components of the same field
                        // trigger the component collection only once per message, so those values
                        // are not counted twice.
                        if (SourceAnalyzer.IsIdentifierOrPractitionerField(spec))
                        {
                            // Type codes are counted on every spec entry of the field, so a field
                            // listed under several components adds its codes once for each entry.
                            SourceAnalyzer.CollectRepetitionTypeCodes(lines, spec, typeCodeCountsByPath, msgEnc);
                            if (collectedSegmentFields.Add((spec.Segment, spec.FieldIndex)))
                                SourceAnalyzer.CollectComponentValues(lines, spec.Segment, spec.FieldIndex, componentValueCountsByPath, msgEnc, componentPathSeparatorTally);
                        }
                        else if (IsXccField(spec))
                        {
                            // Only collect for these fields when they repeat in the spec or in the data
                            if (spec.IsRepeating || observedRepeatingPaths.Contains(spec.FieldPath))
                            {
                                // The repetition check also sees a repetition found earlier in
                                // this same message, because observedRepeatingPaths was updated
                                // just above.
                                SourceAnalyzer.CollectRepetitionTypeCodes(lines, spec, typeCodeCountsByPath, msgEnc);
                            }
                        }
                    }

                    // When the first component yielded nothing, fall back to the seventh
                    // component so the field still shows observed values.
                    if (!messageHasFieldValue && spec.ComponentIndex == 1 && IsXccField(spec))
                    {
                        // Takes component index 7 (subcomponent 0) from every instance and
                        // repetition of the field and stores what it finds under the spec path
                        // with ".9" appended.
                        var fb = Hl7Parser.ExtractAllFieldValues(lines, spec.Segment, spec.FieldIndex, 7, 0);
            if (fb.Any(v => !string.IsNullOrWhiteSpace(v)))
            {
                // Counted once per message in which the fallback found a non-blank value, however
                // many values it found.
                fallbackMessageCountsByPath[spec.FieldPath] = fallbackMessageCountsByPath.GetValueOrDefault(spec.FieldPath, 0) + 1;
                foreach (var raw in fb)
                {
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    var fallbackPath = spec.FieldPath + ".9";
                    if (!valueCountsByPath.ContainsKey(fallbackPath))
                        valueCountsByPath[fallbackPath] = new(StringComparer.OrdinalIgnoreCase);
                    var valueCounts = valueCountsByPath[fallbackPath];
                    // Here the cap skips only the current value and the loop goes on, whereas the
                    // main value loop stops at the cap.
                    if (valueCounts.Count >= MaxUniqueValuesPerField) continue;
                    var val = raw.Trim();
                    var isNew = !valueCounts.TryGetValue(val, out var prev);
                    valueCounts[val] = prev + 1;
                    specPathSeparatorTally.Record(fallbackPath, val, msgEnc.ComponentSeparator, isNew);
                }
            }
                    }
                }

                // Progress is reported only when the matching count lands on a multiple of the
                // interval, so a file with fewer matching messages than the interval sends no
                // report at all.
                if (matchingMessages % ProgressInterval == 0)
                    progress?.Report(new SourceAnalysisProgress(0, 1, matchingMessages, 0,
                        "", $"Scanned {Pluralizer.FormatWithCount(matchingMessages, StringTable.aEl(), null)}..."));
            }

            // Build unique values list.
            var result = new List<SourceUniqueValue>();
            // Every spec path appears here, including paths that never got a value. Blank and
            // presence markers are written with a null separator because no separator was recorded
            // for them.
            foreach (var (fieldPath, valueCounts) in valueCountsByPath)
            {
                foreach (var (val, count) in valueCounts)
                {
                    var isEmpty = val == SourceAnalyzer.EmptyValue || val == SourceAnalyzer.PresentValue;
                    result.Add(new SourceUniqueValue
                    {
                        PlanId = planId,
                        EventTypeId = eventTypeId,
                        FieldPath = fieldPath,
                        Value = val,
                        OccurrenceCount = count,
                        ComponentSeparator = isEmpty ? null : specPathSeparatorTally.GetSeparator(fieldPath, val)
                    });
                }
            }

            // Store repetition type code counts as NN:N strings
            foreach (var (fieldPath, typeCodeCounts) in typeCodeCountsByPath)
            {
                // Codes are joined most frequent first as code:count pairs, for example MR seen 12
                // times and SS seen 3 times give "MR:12,SS:3".
                var repString = string.Join(",", typeCodeCounts
                    .OrderByDescending(kvp => kvp.Value)
                    .Select(kvp => $"{kvp.Key}:{kvp.Value}"));
                // A single row per field carries the whole tally in its value, so its occurrence
                // count is fixed at 1.
                result.Add(new SourceUniqueValue
                {
                    PlanId = planId,
                    EventTypeId = eventTypeId,
                    FieldPath = fieldPath + ".repcount",
                    Value = repString,
                    OccurrenceCount = 1
                });
            }

            // Store the number of messages in which the fallback component supplied values.
            foreach (var (fieldPath, count) in fallbackMessageCountsByPath)
            {
                // CompareSpecVsSource checks for this row's path to learn that a field's values
                // came only from the fallback ".9" rows.
                result.Add(new SourceUniqueValue
                {
                    PlanId = planId,
                    EventTypeId = eventTypeId,
                    FieldPath = fieldPath + StringTable.aKR(),
                    Value = $"{StringTable.BFO()}{count}",
                    OccurrenceCount = count
                });
            }

            // Store per-path separator observations as a synthetic ".sep" row.
            foreach (var (fieldPath, separatorChar) in specPathSeparatorTally.ByPath)
            {
                // The value holds every separator seen for the path, in first-seen order, so its
                // first character is the tracker's default for that path.
                result.Add(new SourceUniqueValue
                {
                    PlanId = planId,
                    EventTypeId = eventTypeId,
                    FieldPath = fieldPath + ".sep",
                    Value = separatorChar,
                    OccurrenceCount = 1
                });
            }

            // Store a marker row for every path where repetitions were observed.
            foreach (var path in observedRepeatingPaths)
            {
                // The mere presence of this path lets CompareSpecVsSource mark a field as
                // repeating even when the spec does not.
                result.Add(new SourceUniqueValue
                {
                    PlanId = planId,
                    EventTypeId = eventTypeId,
                    FieldPath = path + ".rep",
                    Value = "1", // Mark as repetition
                    OccurrenceCount = 1
                });
            }

            // Store component values collected per segment field that are not spec paths themselves,
            // together with their separator tally.
            var specPaths = new HashSet<string>(specFields.Select(f => f.FieldPath), StringComparer.OrdinalIgnoreCase);
            // Component paths that are also spec paths are skipped, because the spec's own
            // extraction has already written rows for them.
            foreach (var (componentPath, valueCounts) in componentValueCountsByPath)
            {
                // Check if this is already a field we've stored
                if (specPaths.Contains(componentPath)) continue; // Already stored
                
                foreach (var (componentValue, count) in valueCounts)
                {
                    result.Add(new SourceUniqueValue
                    {
                        PlanId = planId,
                        EventTypeId = eventTypeId,
                        FieldPath = componentPath,
                        Value = componentValue,
                        OccurrenceCount = count,
                        ComponentSeparator = componentPathSeparatorTally.GetSeparator(componentPath, componentValue)
                    });
                }
                
                // Each written component path also gets its own ".sep" row from the component
                // tracker, when a separator was recorded for it.
                if (componentPathSeparatorTally.ByPath.TryGetValue(componentPath, out var componentPathSeparators))
                {
                    result.Add(new SourceUniqueValue
                    {
                        PlanId = planId,
                        EventTypeId = eventTypeId,
                        FieldPath = componentPath + ".sep",
                        Value = componentPathSeparators,
                        OccurrenceCount = 1
                    });
                }
            }

            // Both counts are returned so that callers can tell how many messages were read and
            // how many passed the filter.
            return (result, totalMessages, matchingMessages);
        }
        finally
        {
            // Failure to delete the temporary file is swallowed so that it never replaces the
            // scan's result or the exception that ended it.
            try { File.Delete(tempPath); } catch { /* ignore cleanup errors */ }
        }
    }

    /// <summary>
    /// Counts the messages in a file whose message type starts with the event type filter
    /// (all messages when no filter is given).
    /// </summary>
    public static async Task<int> CountMessagesAsync(
        byte[] compressedFileData,
        string? eventTypeFilter = null,
        CancellationToken ct = default)
    {
        // Same temporary-file pattern as the scan: a unique name per call and deletion in finally.
        var tempPath = Path.Combine(Path.GetTempPath(), $"{StringTable.BFM()}{Guid.NewGuid():N}.hl7");
        try
        {
            var decompressed = InterfacePlannerRepository.DecompressBytes(compressedFileData);
            await File.WriteAllBytesAsync(tempPath, decompressed, ct);

            var count = 0;
            // Uses the same prefix filter as ScanUniqueValuesAsync, so a message with no message
            // type is counted here too and the two methods agree on the matching count.
            await foreach (var msg in Hl7StreamReader.ReadMessagesAsync(tempPath, ct))
            {
                if (!string.IsNullOrEmpty(eventTypeFilter))
                {
                    var msh = Hl7Msh.ParseMshFields(msg.Raw);
                    if (msh.MsgType != null &&
                        !msh.MsgType.StartsWith(eventTypeFilter, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                count++;
            }

            return count;
        }
        finally
        {
            try { File.Delete(tempPath); } catch { /* ignore cleanup errors */ }
        }
    }

    // ─── Spec vs Source Comparison ───

    /// <summary>
    /// Compares each spec field with the values observed in the source and produces one result per field,
    /// plus source-only rows for the components of identifier and practitioner fields.
    /// </summary>
    public static List<AnalysisResult> CompareSpecVsSource(
        List<SpecField> specFields,
        List<SourceUniqueValue> sourceValues,
        string planId,
        string eventTypeId,
        string? eventTypeCode = null,
        long totalMessages = 0,
        List<string>? triggerEvents = null)
    {
        var results = new List<AnalysisResult>();
        // All scan rows, including the helper rows with suffixed paths, are grouped
        // case-insensitively, so every lookup below is one dictionary access on a path plus its
        // suffix.
        var sourceByPath = sourceValues
            .GroupBy(v => v.FieldPath, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        // Identifier and practitioner fields, keyed by segment and field, with the path of their type code component.
        var discriminatorPaths = specFields
            .Where(IsIdentifierOrPractitionerField)
            .GroupBy(f => (f.Segment, f.FieldIndex))
            .ToDictionary(
                g => g.Key,
                g => $"{g.Key.Segment}-{g.Key.FieldIndex}.{(IsXcnPosition(g.Key.Segment, g.Key.FieldIndex) ? 13 : 5)}");

        // Each spec entry yields exactly one result, in spec order. The later passes only change,
        // rename or add rows around these.
        foreach (var spec in specFields)
        {
            // The ".rep" row from the scan lets observed repetitions mark the field as repeating
            // even when the spec does not.
            var hasRepetitionMarker = sourceByPath.ContainsKey(spec.FieldPath + ".rep");
            var result = new AnalysisResult
            {
                PlanId = planId,
                EventTypeId = eventTypeId,
                FieldPath = spec.FieldPath,
                FieldName = spec.FieldName,
                SegmentName = Hl7FieldNames.GetSegmentName(spec.Segment),
                DataType = spec.DataType,
                IsRepeating = spec.IsRepeating || hasRepetitionMarker,
                Optionality = spec.Optionality switch
                {
                    FieldOptionality.Required => StringTable.HG(),
                    FieldOptionality.Conditional => StringTable.HH(),
                    FieldOptionality.RequiredButEmpty => StringTable.Hh(),
                    _ => StringTable.Hg()
                },
                SpecAcceptableValues = FilterAcceptableValuesForEventType(spec.AcceptableValues, spec, eventTypeCode, specFields),
                AnalyzedAt = DateTime.UtcNow
            };

            // Every spec entry of an identifier or practitioner field is treated as repeating,
            // whatever the spec or the data say.
            if (discriminatorPaths.ContainsKey((spec.Segment, spec.FieldIndex)))
                result.IsRepeating = true;

            var hasFallbackValues = sourceByPath.ContainsKey(spec.FieldPath + StringTable.aKR());

            // A path with no rows, or an empty group, counts as absent unless the fallback
            // component supplied values.
            if (!sourceByPath.TryGetValue(spec.FieldPath, out var fieldValues) || fieldValues.Count == 0)
            {
                // The scan writes the ".9" rows in the same step that counts these occurrences, so
                // the ".9" lookup below assumes that group exists whenever the occurrence row
                // does.
                if (hasFallbackValues)
                {
                    // Values were only found in the fallback component.
                    var alternativeValues = sourceByPath[spec.FieldPath + ".9"]
                        .Where(v => v.Value != EmptyValue)
                        .ToList();
                    result.SourcePresent = true;
                    result.SourceUniqueValues = alternativeValues.Select(v => v.Value).ToList();
                    result.SourceComponentSeparators = BuildComponentSeparators(sourceByPath, spec.FieldPath + ".9", alternativeValues.FirstOrDefault());
                    result.MatchStatus = MatchStatus.Match;
                    result.AlternativeComponentNote = $"{StringTable.aKS()}{spec.ComponentIndex}{StringTable.ai()}";
                }
                else
                {
                    // Conditional and RequiredButEmpty fields count as optional here; only
                    // Required yields MissingRequired.
                    MarkMissing(result, spec);
                }

                results.Add(result);
                continue;
            }

            // A presence-only entry whose segment never appeared falls through, finds no regular
            // values below, and is marked missing unless ".9" rows exist.
            if (spec.FieldIndex <= 0)
            {
                // Summed as long so that many large per-path counts cannot overflow an int.
                var presentCount = fieldValues
                    .Where(v => v.Value == PresentValue)
                    .Sum(v => (long)v.OccurrenceCount);
                if (presentCount > 0)
                {
                    result.SourcePresent = true;
                    result.MatchStatus = MatchStatus.Match;
                    result.TranslationNotes = null;
                    result.SourceUniqueValues = new List<string>
                    {
                        StringTable.aKt() + Pluralizer.FormatWithCount(presentCount, StringTable.aEl(), null) + StringTable.ai()
                    };
                    results.Add(result);
                    continue;
                }
            }

            var regularValues = fieldValues
                .Where(v => v.Value != EmptyValue && v.Value != PresentValue)
                .ToList();
            // Distinct is case-insensitive, so "m" and "M" become one entry and the first spelling
            // met is kept.
            var distinctValues = regularValues
                .Select(v => v.Value)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // When ".9" rows exist the field is still reported as present, with no unique values
            // of its own.
            if (distinctValues.Count == 0 && !sourceByPath.ContainsKey(spec.FieldPath + ".9"))
            {
                MarkMissing(result, spec);
                results.Add(result);
                continue;
            }

            result.SourcePresent = true;
            result.SourceUniqueValues = distinctValues.Count > 0 ? distinctValues : null;
            // The separator of the first regular value leads the separator string, followed by any
            // other separators seen for the path.
            result.SourceComponentSeparators = BuildComponentSeparators(sourceByPath, spec.FieldPath, regularValues.FirstOrDefault());

            // A field whose spec lists no acceptable values matches whatever the source holds.
            if (spec.AcceptableValues == null || spec.AcceptableValues.Count == 0)
            {
                result.MatchStatus = MatchStatus.Match;
                result.TranslationNotes = null;
            }
            else
            {
                var acceptable = new HashSet<string>(spec.AcceptableValues, StringComparer.OrdinalIgnoreCase);
                var matching = distinctValues.Where(v => acceptable.Contains(v)).ToList();
                var unmatched = distinctValues.Where(v => !acceptable.Contains(v)).ToList();

                // A translation is needed only when none of the observed values is acceptable. For
                // example, observed M and X against acceptable M and F give Match, while observed
                // 1 and 2 against M and F give TranslationNeeded.
                if (unmatched.Count == 0 || matching.Count > 0)
                {
                    result.MatchStatus = MatchStatus.Match;
                    result.TranslationNotes = null;
                }
                else
                {
                    result.MatchStatus = MatchStatus.TranslationNeeded;
                    // The note lists at most five source values and then a count of the rest, so
                    // eight values show five names plus 3, and at most five spec values.
                    var sourceList = distinctValues.Count > 5
                        ? string.Join(StringTable.aK(), distinctValues.Take(5)) + $"{StringTable.aju()}{distinctValues.Count - 5}{StringTable.ajV()}"
                        : string.Join(StringTable.aK(), distinctValues);
                    var specList = string.Join(StringTable.aK(), spec.AcceptableValues.Take(5));
                    result.TranslationNotes = $"{StringTable.aKU()}{sourceList}{StringTable.aKu()}{specList}{StringTable.fc()}";
                }
            }

            results.Add(result);
        }

        // Propagate message type acceptable values to the message type components.
        var messageTypeResult = results.FirstOrDefault(r =>
            r.FieldPath.Equals(StringTable.Wu(), StringComparison.OrdinalIgnoreCase) &&
            r.SpecAcceptableValues != null && r.SpecAcceptableValues.Count > 0);
        // Acceptable values go to message type components only when those components have none of
        // their own, and the message type's translation note goes with them.
        if (messageTypeResult != null)
        {
            foreach (var componentResult in results.Where(r => r.FieldPath.StartsWith(StringTable.BFl(), StringComparison.OrdinalIgnoreCase)))
            {
                if (componentResult.SpecAcceptableValues == null || componentResult.SpecAcceptableValues.Count == 0)
                {
                    componentResult.SpecAcceptableValues = messageTypeResult.SpecAcceptableValues;
                    componentResult.TranslationNotes = messageTypeResult.TranslationNotes;
                }
            }
        }
        else if (!string.IsNullOrEmpty(eventTypeCode))
        {
            // When the message type field has no acceptable values but an event type code is
            // known, the message code component is limited to that code.
            var messageCodeResult = results.FirstOrDefault(r => r.FieldPath.Equals(StringTable.aIT(), StringComparison.OrdinalIgnoreCase));
            if (messageCodeResult != null &&
                (messageCodeResult.SpecAcceptableValues == null || messageCodeResult.SpecAcceptableValues.Count == 0))
            {
                messageCodeResult.SpecAcceptableValues = new List<string> { eventTypeCode };
            }

            var triggerResult = results.FirstOrDefault(r => r.FieldPath.Equals(StringTable.aIt(), StringComparison.OrdinalIgnoreCase));
            if (triggerResult != null &&
                (triggerResult.SpecAcceptableValues == null || triggerResult.SpecAcceptableValues.Count == 0))
            {
                // Trigger codes are the part after the first '^' in MSH-9 acceptable values that
                // start with the event code, so ADT^A01 and ADT^A04 give A01 and A04; the caller's
                // triggerEvents are used only when none are found.
                var triggers = specFields
                    .Where(f => f.Segment == "MSH" && f.FieldIndex == 9 && f.AcceptableValues != null && f.AcceptableValues.Count > 0)
                    .SelectMany(f => f.AcceptableValues)
                    .Where(v => v.StartsWith(eventTypeCode, StringComparison.OrdinalIgnoreCase) && v.Contains('^'))
                    .Select(v => v.Split('^')[1])
                    .Distinct()
                    .ToList();
                if (triggers.Count > 0)
                    triggerResult.SpecAcceptableValues = triggers;
                else if (triggerEvents != null && triggerEvents.Count > 0)
                    triggerResult.SpecAcceptableValues = triggerEvents;
            }
        }

        // Classify the components of identifier and practitioner fields.
        var processedPaths = new HashSet<string>(results.Select(r => r.FieldPath), StringComparer.OrdinalIgnoreCase);
        // Only rows whose path parses to a segment and field listed in discriminatorPaths are
        // touched here.
        foreach (var result in results)
        {
            if (!TryParseSegmentField(result.FieldPath, out var segment, out var fieldIndex) ||
                !discriminatorPaths.ContainsKey((segment, fieldIndex)))
                continue;

            var componentIndex = ParseComponentIndex(result.FieldPath);
            // A whole-field entry (no component in the path) is renamed to the path built with
            // StringTable.aKV(). processedPaths is updated so the source-only pass below does not
            // add another row for the same path.
            if (componentIndex == 0)
            {
                var componentPath = $"{segment}-{fieldIndex}{StringTable.aKV()}";
                processedPaths.Remove(result.FieldPath);
                result.FieldPath = componentPath;
                processedPaths.Add(componentPath);
                result.CxXcnRole = CxXcnRole.DataValue;
                result.IsRepeating = true;
            }
            else
            {
                // A component row becomes repeating only when its component has a role, which is
                // any component index of 1 or more.
                result.CxXcnRole = ClassifyComponentRole(segment, fieldIndex, componentIndex);
                if (result.CxXcnRole != CxXcnRole.None)
                    result.IsRepeating = true;
            }

            if (result.CxXcnRole == CxXcnRole.Discriminator)
            {
                // The type codes are the row's distinct observed values with the markers removed;
                // a discriminator row with no observed values keeps its mappings unchanged.
                var idTypes = result.SourceUniqueValues?
                    .Where(v => v != EmptyValue && v != PresentValue)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList() ?? new List<string>();
                if (idTypes.Count > 0)
                {
                    result.IdTypeCodeMappings = idTypes.Select(code => new IdTypeCodeMapping { Code = code }).ToList();
                    result.RepetitionIdTypes = idTypes;
                }
            }
            else
            {
                // Every row that is not a discriminator has its id type mappings cleared.
                result.IdTypeCodeMappings = null;
            }
        }

        // Add source-only rows for observed components that the spec does not list.
        foreach (var ((segment, fieldIndex), _) in discriminatorPaths)
        {
            // The trailing dot keeps the prefix from matching longer field numbers, so "PID-3."
            // does not match "PID-31.1".
            var pathPrefix = $"{segment}-{fieldIndex}.";
            var dataType = IsXcnPosition(segment, fieldIndex) ? StringTable.kF() : StringTable.Kr();

            // Takes grouped paths under this field that no result already covers and that contain
            // no '|'. Ordering by ParseComponentIndex, which gives 0 when the text after the first
            // dot is not an integer, makes lower components come first.
            var componentPaths = sourceByPath.Keys
                .Where(k => k.StartsWith(pathPrefix, StringComparison.OrdinalIgnoreCase) && k.IndexOf('|') < 0 && !processedPaths.Contains(k) && ParseComponentIndex(k) > 0)
                .OrderBy(ParseComponentIndex)
                .ToList();

            foreach (var componentPath in componentPaths)
            {
                // Ordered by descending count, so observed[0] is the most frequent value and its
                // separator leads the separator string.
                var observed = sourceByPath[componentPath]
                    .Where(v => v.Value != EmptyValue && v.Value != PresentValue)
                    .OrderByDescending(v => v.OccurrenceCount)
                    .ToList();
                var distinctValues = observed
                    .Select(v => v.Value)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Paths that held only blank or presence markers get no row.
                if (distinctValues.Count == 0)
                    continue;

                var componentIndex = ParseComponentIndex(componentPath);
                var role = ClassifyComponentRole(segment, fieldIndex, componentIndex);
                var hasRepetitionMarker = sourceByPath.ContainsKey(componentPath + ".rep");

                // A source-only row has no spec data type, is always optional, and gets
                // NoSpecValues because the spec has no values to compare with.
                var sourceOnly = new AnalysisResult
                {
                    PlanId = planId,
                    EventTypeId = eventTypeId,
                    FieldPath = componentPath,
                    FieldName = GetSourceOnlyFieldName(dataType, componentIndex, role),
                    SegmentName = Hl7FieldNames.GetSegmentName(segment),
                    DataType = "",
                    Optionality = StringTable.Hg(),
                    IsRepeating = role != CxXcnRole.None || hasRepetitionMarker,
                    IsSourceOnly = true,
                    CxXcnRole = role,
                    SourcePresent = true,
                    MatchStatus = MatchStatus.NoSpecValues,
                    SourceUniqueValues = distinctValues,
                    SourceComponentSeparators = BuildComponentSeparators(sourceByPath, componentPath, observed[0]),
                    AnalyzedAt = DateTime.UtcNow
                };

                if (role == CxXcnRole.Discriminator)
                {
                    sourceOnly.IdTypeCodeMappings = distinctValues.Select(code => new IdTypeCodeMapping { Code = code }).ToList();
                    sourceOnly.RepetitionIdTypes = distinctValues.ToList();
                }

                // Insert after the last result of the same segment field.
                var insertAt = results.Count;
                // Searches backwards for the last row of the same segment and field and inserts
                // after it, or appends when there is none. Each inserted row becomes the new last
                // row, so components keep their ascending order.
                for (var i = results.Count - 1; i >= 0; i--)
                {
                    if (TryParseSegmentField(results[i].FieldPath, out var resultSegment, out var resultField) &&
                        resultSegment == segment && resultField == fieldIndex)
                    {
                        insertAt = i + 1;
                        break;
                    }
                }

                // Adding the path stops a later pass from adding a second row for it.
                results.Insert(insertAt, sourceOnly);
                processedPaths.Add(componentPath);
            }
        }

        return results;
    }

    /// <summary>
    /// Clears any source values and sets the status by optionality; only a missing required field
    /// gets a translation note, built from its path and name.
    /// </summary>
    private static void MarkMissing(AnalysisResult result, SpecField spec)
    {
        var isRequired = spec.Optionality == FieldOptionality.Required;
        result.SourcePresent = false;
        result.SourceUniqueValues = null;
        result.MatchStatus = isRequired ? MatchStatus.MissingRequired : MatchStatus.MissingOptional;
        result.TranslationNotes = isRequired
            ? $"{StringTable.aKs()}{spec.FieldPath}{StringTable.aJ()}{spec.FieldName}{StringTable.aKT()}"
            : null;
    }

    /// <summary>
    /// Returns the distinct separator characters recorded in the ".sep" rows of a path, or null when none exist.
    /// </summary>
    private static string? GetObservedSeparators(Dictionary<string, List<SourceUniqueValue>> sourceByPath, string fieldPath)
    {
        // Returns null when the path has no ".sep" rows; otherwise each row's value is read as a
        // run of separator characters.
        if (!sourceByPath.TryGetValue(fieldPath + ".sep", out var rows))
            return null;

        // Distinct keeps the first-seen order, so the rows "^#" and "#" give "^#".
        return new string(rows.SelectMany(r => r.Value).Distinct().ToArray());
    }

    /// <summary>
    /// Puts the separator of the most frequent value first, followed by the other observed separators.
    /// </summary>
    private static string? BuildComponentSeparators(Dictionary<string, List<SourceUniqueValue>> sourceByPath, string fieldPath, SourceUniqueValue? first)
    {
        var observed = GetObservedSeparators(sourceByPath, fieldPath);
        // When there is no first value, or it has no recorded separator, the observed string is
        // returned as it is, which may be null.
        if (first?.ComponentSeparator is not char primary)
            return observed;

        // Moves the primary separator to the front and removes its other copies, so primary '#'
        // with observed "^#" gives "#^".
        return primary + (observed ?? "").Replace(primary.ToString(), "");
    }

    /// <summary>
    /// Component indexes below 1 have no role and 1 is always the data value. The discriminator
    /// positions depend on whether the segment and field hold practitioner values.
    /// </summary>
    private static CxXcnRole ClassifyComponentRole(string segment, int fieldIndex, int componentIndex)
    {
        if (componentIndex <= 0)
            return CxXcnRole.None;
        if (componentIndex == 1)
            return CxXcnRole.DataValue;

        if (IsXcnPosition(segment, fieldIndex))
        {
            // For practitioner positions only components 9 and 13 are discriminators, so
            // components 4 and 5 there count as context only.
            if (componentIndex == 9 || componentIndex == 13)
                return CxXcnRole.Discriminator;
        }
        else if (componentIndex == 4 || componentIndex == 5)
        {
            return CxXcnRole.Discriminator;
        }

        // Every other positive component index counts as context only.
        return CxXcnRole.ContextOnly;
    }

    /// <summary>
    /// Naming is chosen by role first, and only context components use the component name table,
    /// with an empty name when that table has none.
    /// </summary>
    private static string GetSourceOnlyFieldName(string dataType, int componentIndex, CxXcnRole role)
    {
        var isXcn = string.Equals(dataType, StringTable.kF(), StringComparison.OrdinalIgnoreCase);

        if (role == CxXcnRole.DataValue)
            return isXcn ? StringTable.lO() : StringTable.Vc();

        if (role == CxXcnRole.Discriminator)
        {
            // The discriminator label depends on the component index: 13 for practitioner data and
            // 5 otherwise get StringTable.Ve(), any other discriminator gets StringTable.VE().
            if (isXcn)
                return componentIndex == 13 ? StringTable.Ve() : StringTable.VE();
            return componentIndex == 5 ? StringTable.Ve() : StringTable.VE();
        }

        return Hl7FieldNames.GetComponentName(dataType, componentIndex, null) ?? "";
    }

    /// <summary>
    /// Segment fields that carry practitioner (XCN) values.
    /// </summary>
    private static bool IsXcnPosition(string segment, int fieldIndex)
    {
        // Segment names are compared exactly and case-sensitively against the StringTable values,
        // and only the listed field numbers of each segment qualify.
        return (segment == StringTable.ie() && fieldIndex is 7 or 8 or 9 or 17 or 52 or 76) ||
               (segment == StringTable.@if() && fieldIndex == 13) ||
               (segment == StringTable.ir() && (fieldIndex is >= 10 and <= 12 || fieldIndex == 19)) ||
               (segment == StringTable.@is() && fieldIndex is 10 or 16 or 17 or 28 or 32 or 33 or 34 or 35) ||
               (segment == StringTable.it() && fieldIndex == 16) ||
               (segment == StringTable.iv() && fieldIndex == 4) ||
               (segment == StringTable.ic() && fieldIndex == 4);
    }

    private static bool TryParseSegmentField(string fieldPath, out string segment, out int fieldIndex)
    {
        segment = "";
        fieldIndex = 0;
        if (string.IsNullOrEmpty(fieldPath))
            return false;

        // A path needs at least one character on each side of the first dash, so "-3" and "PID-"
        // both fail.
        var dash = fieldPath.IndexOf('-');
        if (dash <= 0 || dash >= fieldPath.Length - 1)
            return false;

        segment = fieldPath.Substring(0, dash);
        var rest = fieldPath.Substring(dash + 1);
        var dot = rest.IndexOf('.');
        // The field number ends at the first dot, so "PID-3.5" gives PID and 3, and "PID-3" gives
        // PID and 3 as well.
        return int.TryParse(dot < 0 ? rest : rest.Substring(0, dot), out fieldIndex);
    }

    private static int ParseComponentIndex(string fieldPath)
    {
        if (string.IsNullOrEmpty(fieldPath))
            return 0;

        // Everything after the first dot must be one integer, so "PID-3.5" gives 5, while
        // "PID-3.5.1", "PID-3.sep" and "PID-3" all give 0.
        var dot = fieldPath.IndexOf('.');
        if (dot < 0 || dot >= fieldPath.Length - 1)
            return 0;

        return int.TryParse(fieldPath.AsSpan(dot + 1), out var componentIndex) ? componentIndex : 0;
    }

    /// <summary>
    /// Counts every non-blank component value of a segment field under "segment-field.component" paths
    /// and records the component separator for each value.
    /// </summary>
    internal static void CollectComponentValues(
        string[] lines,
        string segmentName,
        int fieldIndex,
        Dictionary<string, Dictionary<string, int>> valuesByPath,
        Hl7EncodingCharacters enc,
        SeparatorTracker? separators = null)
    {
        // Matches only segments with this exact name at the start of the line, followed by the
        // field separator.
        var prefix = segmentName + enc.FieldSeparator;

        foreach (var line in lines)
        {
            if (!line.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var fields = line.Split(enc.FieldSeparator);
            if (fieldIndex >= fields.Length) continue;

            var fieldValue = fields[fieldIndex];
            if (string.IsNullOrWhiteSpace(fieldValue)) continue;

            // Every repetition adds to the same component paths, so a field with two repetitions
            // counts component 1 twice.
            foreach (var rep in fieldValue.Split(enc.RepetitionSeparator))
            {
                var components = rep.Split(enc.ComponentSeparator);
                for (var c = 0; c < components.Length; c++)
                {
                    var component = components[c];
                    if (string.IsNullOrWhiteSpace(component)) continue;

                    // Component paths are one-based, so "123^^^HOSP^MR" records 123 under .1, HOSP
                    // under .4 and MR under .5, and skips blank components.
                    var path = $"{segmentName}-{fieldIndex}.{c + 1}";
                    if (!valuesByPath.TryGetValue(path, out var counts))
                    {
                        counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        valuesByPath[path] = counts;
                    }

                    // At the cap only new entries are skipped in this call's loop; counting
                    // resumes for other paths.
                    if (counts.Count >= MaxUniqueValuesPerField) continue;

                    var value = component.Trim();
                    var isNew = !counts.TryGetValue(value, out var previous);
                    counts[value] = previous + 1;
                    // The tracker is optional, and when it is given, isNew lets a value keep its
                    // own separator only on its first sighting.
                    separators?.Record(path, value, enc.ComponentSeparator, isNew);
                }
            }
        }
    }

    /// <summary>
    /// Counts the type code carried by each repetition of a field that repeats or has components.
    /// </summary>
    internal static void CollectRepetitionTypeCodes(string[] lines, SpecField spec, Dictionary<string, Dictionary<string, int>> countsByPath, Hl7EncodingCharacters enc)
    {
        // When a field matches both tests, the use and equipment rule wins, because the
        // practitioner test runs only when the first one fails.
        var isXccField = IsXccField(spec);
        var isXcnField = !isXccField && IsXcnField(spec);
        var prefix = spec.Segment + enc.FieldSeparator;

        foreach (var line in lines)
        {
            if (!line.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var fields = line.Split(enc.FieldSeparator);
            if (spec.FieldIndex >= fields.Length) continue;

            var fieldValue = fields[spec.FieldIndex];
            if (string.IsNullOrWhiteSpace(fieldValue)) continue;

            var repetitions = fieldValue.Split(enc.RepetitionSeparator);
            // A field with one repetition and no component separator carries no type code, so it
            // is skipped and creates no entry for the path.
            if (repetitions.Length <= 1 && !fieldValue.Contains(enc.ComponentSeparator)) continue;

            if (!countsByPath.ContainsKey(spec.FieldPath))
                countsByPath[spec.FieldPath] = new(StringComparer.OrdinalIgnoreCase);
            var counts = countsByPath[spec.FieldPath];

            foreach (var rep in repetitions)
            {
                var components = rep.Split(enc.ComponentSeparator);
                string? key;

                if (isXccField)
                {
                    // Second and third components (indexes 1 and 2) give the use code and the
                    // equipment type; a repetition with no equipment type adds no key.
                    var use = components.Length > 1 && !string.IsNullOrWhiteSpace(components[1]) ? components[1] : "";
                    var equipment = components.Length > 2 && !string.IsNullOrWhiteSpace(components[2]) ? components[2] : "";
                    if (!string.IsNullOrEmpty(equipment))
                    {
                        // Known equipment types are compared in upper case and replaced with their
                        // labels; an unknown type is kept in its original spelling.
                        var upper = equipment.ToUpperInvariant();
                        string label;
                        if (upper == StringTable.aKW()) label = StringTable.Sf();
                        else if (upper == StringTable.kQ()) label = StringTable.aKx();
                        else if (upper == StringTable.aBO()) label = StringTable.aKY();
                        else if (upper == StringTable.aKw()) label = StringTable.aKy();
                        else if (upper == StringTable.aKX()) label = StringTable.aKZ();
                        else label = equipment;

                        // The use code, when present, is added to the label between the
                        // StringTable.aJ() and StringTable.ai() strings, so the same equipment
                        // with different uses is counted separately.
                        key = !string.IsNullOrEmpty(use)
                            ? label + StringTable.aJ() + use + StringTable.ai()
                            : label;
                    }
                    else
                    {
                        key = null;
                    }
                }
                else if (isXcnField)
                {
                    // Component 13 (index 12) is preferred and component 9 (index 8) is the
                    // fallback, so a repetition that has both is counted under component 13.
                    key = components.Length > 12 && !string.IsNullOrWhiteSpace(components[12]) ? components[12]
                        : components.Length > 8 && !string.IsNullOrWhiteSpace(components[8]) ? components[8]
                        : null;
                }
                else
                {
                    // Other fields take component 5 (index 4); repetitions without it add no key.
                    key = components.Length > 4 && !string.IsNullOrWhiteSpace(components[4]) ? components[4] : null;
                }

                if (key != null)
                    counts[key] = counts.GetValueOrDefault(key) + 1;
            }
        }
    }

    /// <summary>
    /// Check if a spec field is an identifier or a practitioner field.
    /// </summary>
    private static bool IsIdentifierOrPractitionerField(SpecField spec)
    {
        // These are the fields that get type code and component collection in the scan and
        // discriminator handling in the comparison.
        return IsIdentifierField(spec) || IsXcnField(spec);
    }

    /// <summary>
    /// Check if a spec field is an identifier field.
    /// </summary>
    private static bool IsIdentifierField(SpecField spec)
    {
        // A declared data type equal to StringTable.Kr() is enough; otherwise only the fixed
        // segment and field positions qualify.
        if (string.Equals(spec.DataType, StringTable.Kr(), StringComparison.OrdinalIgnoreCase)) return true;
        return (spec.Segment == StringTable.ib() && (spec.FieldIndex == 3 || spec.FieldIndex == 4)) ||
               (spec.Segment == StringTable.Jf() && (spec.FieldIndex == 1 || spec.FieldIndex == 4 || spec.FieldIndex == 7));
    }

    /// <summary>
    /// Check if a spec field is a practitioner (XCN) field.
    /// </summary>
    private static bool IsXcnField(SpecField spec)
    {
        // A declared data type equal to StringTable.kF() is enough, so the same field may qualify
        // by type or by position.
        if (string.Equals(spec.DataType, StringTable.kF(), StringComparison.OrdinalIgnoreCase)) return true;
        return IsXcnPosition(spec.Segment, spec.FieldIndex);
    }

    /// <summary>
    /// Check if a spec field carries a use code and an equipment type in its second and third components.
    /// </summary>
    private static bool IsXccField(SpecField spec)
    {
        // A null data type counts as no match here, so only the fixed positions can apply.
        if (spec.DataType?.Equals(StringTable.kD(), StringComparison.OrdinalIgnoreCase) == true) return true;
        return (spec.Segment == StringTable.ib() && (spec.FieldIndex == 13 || spec.FieldIndex == 14)) ||
               (spec.Segment == StringTable.id() && (spec.FieldIndex == 5 || spec.FieldIndex == 6));
    }

    /// <summary>
    /// Narrows the message type acceptable values to the given event type.
    /// </summary>
    private static List<string>? FilterAcceptableValuesForEventType(
        List<string>? values,
        SpecField spec,
        string? eventTypeCode,
        List<SpecField>? allSpecFields = null)
    {
        // Nothing is narrowed without both values and an event code, and fields other than MSH-9
        // are returned unchanged.
        if (values == null || values.Count == 0 || string.IsNullOrEmpty(eventTypeCode))
            return values;

        if (spec.Segment == "MSH" && spec.FieldIndex == 9)
        {
            // The first component is limited to the event code itself, even when the spec lists
            // none that start with it.
            if (spec.ComponentIndex == 1)
                return new List<string> { eventTypeCode };

            if (spec.ComponentIndex == 2)
            {
                // Keeps values that start with the event code followed by either StringTable.aco()
                // or StringTable.FK(), and keeps the part after the first '^' where there is one.
                var triggers = values
                    .Where(v => v.StartsWith(eventTypeCode + StringTable.aco(), StringComparison.OrdinalIgnoreCase) ||
                                v.StartsWith(eventTypeCode + StringTable.FK(), StringComparison.OrdinalIgnoreCase))
                    .Select(v => v.Contains('^') ? v.Split('^')[1] : v)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // When nothing matches, the unfiltered list is returned rather than an empty one.
                return triggers.Count == 0 ? values : triggers;
            }

            // Other MSH-9 entries keep the values that start with the event code; for ADT, the
            // values ADT^A01, ADT^A04 and ORM^O01 become ADT^A01 and ADT^A04.
            var matching = values
                .Where(v => v.StartsWith(eventTypeCode, StringComparison.OrdinalIgnoreCase))
                .ToList();
            return matching.Count <= 0 ? values : matching;
        }

        return values;
    }

    /// <summary>
    /// Orders results by segment, then field index, then the last numeric part of the path.
    /// </summary>
    public static List<AnalysisResult> SortBySegmentOrder(List<AnalysisResult> results)
    {
        // Segments not listed in SegmentOrder get 99 and so sort after all known segments. LINQ
        // ordering is stable, so rows that tie on all three keys keep their input order.
        return results
            .OrderBy(r => SegmentOrder.TryGetValue(r.FieldPath.Split('-')[0], out var order) ? order : 99)
            .ThenBy(r =>
            {
                // The field number is the second part after splitting on both '-' and '.', so
                // "MSH-9.2" gives 9; a path without it sorts as 0.
                var parts = r.FieldPath.Split('-', '.');
                return parts.Length > 1 && int.TryParse(parts[1], out var fieldIndex) ? fieldIndex : 0;
            })
            .ThenBy(r =>
            {
                // The component is the last dot-separated part, so "MSH-9.2" gives 2. Suffixed
                // paths such as "PID-3.sep" give 0 and sort before component 1.
                var parts = r.FieldPath.Split('.');
                return parts.Length > 1 && int.TryParse(parts[^1], out var componentIndex) ? componentIndex : 0;
            })
            .ToList();
    }

    /// <summary>
    /// Ranks used by SortBySegmentOrder, compared case-insensitively. The indexer initializer means
    /// a repeated key would silently take the later rank.
    /// </summary>
    private static readonly Dictionary<string, int> SegmentOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MSH"] = 0,
        [StringTable.Gt()] = 1,
        [StringTable.ib()] = 2,
        [StringTable.ic()] = 3,
        [StringTable.id()] = 4,
        [StringTable.ie()] = 5,
        [StringTable.@if()] = 6,
        [StringTable.Jf()] = 7,
        [StringTable.ig()] = 8,
        [StringTable.ih()] = 9,
        [StringTable.ij()] = 10,
        [StringTable.ik()] = 11,
        [StringTable.il()] = 12,
        [StringTable.im()] = 13,
        [StringTable.ir()] = 14,
        [StringTable.@is()] = 15,
        [StringTable.it()] = 16,
        [StringTable.iu()] = 17,
        [StringTable.Ji()] = 18,
        [StringTable.io()] = 19,
        [StringTable.ip()] = 20,
        [StringTable.iq()] = 21
    };

    /// <summary>
    /// Tracks the component separators seen per path. The first separator seen is the path's default;
    /// values first seen with another separator keep their own.
    /// </summary>
    internal sealed class SeparatorTracker
    {
        /// <summary>
        /// Per path, every separator seen, in first-seen order; the first character is the default
        /// that GetSeparator falls back to.
        /// </summary>
        private readonly Dictionary<string, string> separatorsByPath = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per path, the values whose first sighting used a separator other than the path's
        /// default.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, char>> exceptionsByPath = new(StringComparer.OrdinalIgnoreCase);

        public IReadOnlyDictionary<string, string> ByPath => separatorsByPath;

        /// <summary>
        /// Callers pass isNewValue as true only on a value's first sighting in their own counts, so
        /// a value's separator is fixed by that first sighting.
        /// </summary>
        public void Record(string fieldPath, string value, char separator, bool isNewValue)
        {
            // An unseen path starts as an empty string, and the first separator recorded becomes
            // its default.
            var seen = separatorsByPath.GetValueOrDefault(fieldPath, "");
            if (seen.IndexOf(separator) < 0)
            {
                seen += separator;
                separatorsByPath[fieldPath] = seen;
            }

            // The string is never empty here because the separator was appended above if missing.
            // For example, after '^' is the default, a new value first seen with '#' is stored as
            // an exception.
            if (isNewValue && separator != seen[0])
            {
                if (!exceptionsByPath.TryGetValue(fieldPath, out var byValue))
                    exceptionsByPath[fieldPath] = byValue = new Dictionary<string, char>(StringComparer.OrdinalIgnoreCase);
                byValue[value] = separator;
            }
        }

        public char? GetSeparator(string fieldPath, string value)
        {
            // An exception recorded for the value wins over the path default.
            if (exceptionsByPath.TryGetValue(fieldPath, out var byValue) && byValue.TryGetValue(value, out var separator))
                return separator;

            // Returns null for a path on which no separator was ever recorded.
            return separatorsByPath.TryGetValue(fieldPath, out var seen) ? seen[0] : null;
        }
    }
}
