/*
 * Compares two feed definitions level by level. Message types are matched by trimmed name,
 * ignoring case. Within each shared type, segments are matched by name and fields by field path.
 * Every baseline-driven change passes through AddIfBaselineIsConfident, which either suppresses it
 * for an Ignore expectation, parks it as low confidence for a thin baseline sample, or files it as
 * a finding. Items found only in the candidate are added directly as Info findings. The report is
 * shared mutable state passed down through every helper, and its findings are sorted once, after
 * all message types have been walked.
 */
namespace WelviRo;

using ApiPayloads;

/// <summary>
/// Compares a candidate <see cref="FeedDefinition"/> against a baseline and produces a
/// <see cref="ComparisonReport"/>: what changed, what's gone, and how severe, honouring items whose
/// expectation is <see cref="DefinitionExpectation.Ignore"/>.
///
/// A change is reported when it crosses one of two thresholds:
///   • <b>presence-rate drop</b> — a segment or field that appeared at least
///     <see cref="ComparisonOptions.DropTolerancePoints"/> points less often than it did in the baseline; or
///   • <b>cardinality shift</b> — a segment whose observed maximum repeat count changed (e.g. a message type
///     that carried two <c>DG1</c> segments now carries at most one).
///
/// See <see cref="ComparisonOptions.ReportIncreases"/> for the symmetric "got more common" findings. An ignored
/// item is suppressed, but still counted (<see cref="ComparisonReport.SuppressedByIgnoreCount"/>) so the operator
/// sees how much was filtered. Items with a thin baseline sample are pushed to
/// <see cref="ComparisonReport.LowConfidence"/> rather than shown as failures.
/// </summary>
public static class FeedDefinitionComparer
{
    public static ComparisonReport Compare(FeedDefinition baseline, FeedDefinition candidate, ComparisonOptions? options = null)
    {
        // A null baseline or candidate throws ArgumentNullException, while a null options argument
        // falls back to the defaults below.
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(candidate);
        // With no options given, the defaults apply: a 10-point tolerance, a floor of 20 baseline
        // observations, and increases reported.
        var comparisonOptions = options ?? new ComparisonOptions();
        // A definition without provenance reports a total of zero messages rather than failing,
        // and ComparedUtc records when this call ran, not when either definition was captured.
        var report = new ComparisonReport
        {
            BaselineName = baseline.Name,
            CandidateName = candidate.Name,
            BaselineCapturedUtc = baseline.CapturedUtc,
            CandidateCapturedUtc = candidate.CapturedUtc,
            BaselineTotalMessages = baseline.Provenance?.TotalMessages ?? 0,
            CandidateTotalMessages = candidate.Provenance?.TotalMessages ?? 0,
            BaselineProvenance = baseline.Provenance,
            CandidateProvenance = candidate.Provenance,
            Options = comparisonOptions,
            ComparedUtc = DateTime.UtcNow
        };

        // Both maps skip null or blank message types and any type the capture filter matches, so
        // such types never appear in the report at all.
        var baselineTypes = BuildMessageTypeMap(baseline);
        var candidateTypes = BuildMessageTypeMap(candidate);

        // In this baseline-driven pass, a type present in both definitions gets the segment and
        // field comparison, and a type only in the baseline is reported as missing or parked as
        // low confidence.
        foreach (var baselineType in baselineTypes)
        {
            if (candidateTypes.TryGetValue(baselineType.Key, out var candidateType))
            {
                CompareMessageType(baselineType.Value, candidateType, comparisonOptions, report);
            }
            else
            {
                CompareMissingMessageType(baselineType.Value, comparisonOptions, report);
            }
        }

        // Candidate-only types are always Info and bypass the Ignore and minimum-count checks,
        // since there is no baseline item to supply an expectation or a sample size.
        foreach (var candidateType in candidateTypes)
        {
            if (!baselineTypes.ContainsKey(candidateType.Key))
            {
                report.Findings.Add(new ComparisonFinding
                {
                    Kind = ComparisonFindingKind.NewMessageType,
                    ItemKind = ComparisonItemKind.MessageType,
                    Severity = ComparisonSeverity.Info,
                    MessageType = candidateType.Value.MessageType,
                    ItemPath = candidateType.Value.MessageType,
                    CandidateCount = candidateType.Value.MessageCount,
                    Summary = $"{candidateType.Value.MessageType} (new message type, {Pluralizer.FormatWithCount(candidateType.Value.MessageCount, "message", null)})"
                });
            }
        }

        // Sorting happens once at the end so that findings from every message type are ranked
        // together, while the LowConfidence list keeps the order in which items were met.
        SortFindings(report.Findings);
        return report;
    }

    // A baseline message type that was never seen in the candidate. A thin baseline sample is filed as low
    // confidence rather than reported as a failure.
    private static void CompareMissingMessageType(DefinitionMessageType baselineType, ComparisonOptions options, ComparisonReport report)
    {
        // The whole type's message count is the sample size here: a type seen in 12 baseline
        // messages, under the default floor of 20, is parked and no finding is raised.
        if (baselineType.MessageCount < options.MinimumObservedCount)
        {
            report.LowConfidence.Add(new LowConfidenceItem
            {
                MessageType = baselineType.MessageType,
                ItemKind = ComparisonItemKind.MessageType,
                ItemPath = baselineType.MessageType,
                BaselineCount = baselineType.MessageCount,
                WouldHaveBeen = ComparisonFindingKind.MissingMessageType
            });
            return;
        }

        // A missing message type is always Fail, whatever the expectations of its segments and
        // fields, and its contents are not compared any further.
        report.Findings.Add(new ComparisonFinding
        {
            Kind = ComparisonFindingKind.MissingMessageType,
            ItemKind = ComparisonItemKind.MessageType,
            Severity = ComparisonSeverity.Fail,
            MessageType = baselineType.MessageType,
            ItemPath = baselineType.MessageType,
            BaselineCount = baselineType.MessageCount,
            CandidateCount = 0,
            Summary = $"{baselineType.MessageType} is missing from the candidate ({Pluralizer.FormatWithCount(baselineType.MessageCount, "message", null)})"
        });
    }

    /// <summary>
    /// Compares one message type that appears in both catalogues, looking at its segments and then its fields.
    /// </summary>
    private static void CompareMessageType(DefinitionMessageType baselineType, DefinitionMessageType candidateType, ComparisonOptions options, ComparisonReport report)
    {
        CompareSegments(baselineType, candidateType, options, report);
        CompareFields(baselineType, candidateType, options, report);
    }

    /// <summary>
    /// Compares the segments of one message type. Each segment the baseline knew about is checked for presence rate
    /// and for a change in its maximum repeat count.
    /// </summary>
    private static void CompareSegments(DefinitionMessageType baselineType, DefinitionMessageType candidateType, ComparisonOptions options, ComparisonReport report)
    {
        // Candidate segments are keyed by trimmed name, ignoring case, and when a name repeats the
        // first entry wins.
        var candidateSegments = IndexItems(candidateType.Segments, segment => segment.Name, nullSafeKeyOf: segment => segment?.Name);

        // A null segment list is treated as empty, so the type adds no segment findings and no
        // unchanged counts.
        foreach (var baselineSegment in baselineType.Segments ?? new List<DefinitionSegment>())
        {
            if (baselineSegment == null || string.IsNullOrWhiteSpace(baselineSegment.Name))
            {
                continue;
            }

            // For a segment the name serves as both path and display name, and the baseline count
            // and rate are what the thresholds are judged against.
            var item = new ItemIdentity(baselineType.MessageType, ComparisonItemKind.Segment, baselineSegment.Name, baselineSegment.Name,
                baselineSegment.Expectation, baselineSegment.MessagesWithSegment, baselineSegment.PercentPresent);

            // The baseline name is trimmed before lookup to match the way the index keys were
            // built.
            if (!candidateSegments.TryGetValue(baselineSegment.Name.Trim(), out var candidateSegment))
            {
                // A missing segment is recorded with a candidate rate and count of zero, and its
                // severity follows its expectation.
                AddIfBaselineIsConfident(report, options, item, ComparisonFindingKind.MissingSegment, 0, 0,
                    $"{baselineSegment.Name} is missing in {baselineType.MessageType} (seen in {Percent(baselineSegment.PercentPresent)}% of baseline messages, {Pluralizer.FormatWithCount(baselineSegment.MessagesWithSegment, "message", null)})");
                continue;
            }

            // The non-short-circuit | makes both emitters run, so one segment can yield both a
            // presence drop and a cardinality shift. The item counts as unchanged only when both
            // return false, and suppressed or parked outcomes also return true.
            if (!(EmitPresenceDrop(report, options, item, candidateSegment.PercentPresent, candidateSegment.MessagesWithSegment) |
                  EmitCardinalityChange(report, options, item, baselineType, candidateType, baselineSegment, candidateSegment)))
            {
                report.UnchangedCount++;
            }
        }

        // New segments are found against a fresh index of the baseline list, and like new message
        // types they are Info and skip the Ignore and minimum-count checks.
        CompareNewItems(report, baselineType.MessageType, ComparisonItemKind.Segment,
            IndexItems(baselineType.Segments, s => s.Name, nullSafeKeyOf: s => s?.Name), candidateType.Segments, s => s.Name,
            s => new ComparisonFinding
            {
                Kind = ComparisonFindingKind.NewSegment,
                ItemKind = ComparisonItemKind.Segment,
                Severity = ComparisonSeverity.Info,
                MessageType = baselineType.MessageType,
                ItemPath = s.Name,
                CandidateRate = s.PercentPresent,
                CandidateCount = s.MessagesWithSegment,
                Summary = $"{s.Name} is new in {baselineType.MessageType} (seen in {Percent(s.PercentPresent)}% of candidate messages)"
            });
    }

    /// <summary>
    /// Compares how often each field appears in the baseline and in the candidate.
    /// </summary>
    private static void CompareFields(DefinitionMessageType baselineType, DefinitionMessageType candidateType, ComparisonOptions options, ComparisonReport report)
    {
        // Fields are keyed by field path rather than field name, so two fields that share a name
        // but differ in path stay separate.
        var candidateFields = IndexItems(candidateType.Fields, field => field.FieldPath, nullSafeKeyOf: field => field?.FieldPath);

        foreach (var baselineField in baselineType.Fields ?? new List<DefinitionField>())
        {
            if (baselineField == null || string.IsNullOrWhiteSpace(baselineField.FieldPath))
            {
                continue;
            }

            var item = new ItemIdentity(baselineType.MessageType, ComparisonItemKind.Field, baselineField.FieldPath, baselineField.FieldName,
                baselineField.Expectation, baselineField.MessagesWithField, baselineField.PercentPresent);

            if (!candidateFields.TryGetValue(baselineField.FieldPath.Trim(), out var candidateField))
            {
                AddIfBaselineIsConfident(report, options, item, ComparisonFindingKind.MissingField, 0, 0,
                    $"{baselineField.FieldPath} is missing in {baselineType.MessageType} (present in {Percent(baselineField.PercentPresent)}% of baseline messages, {Pluralizer.FormatWithCount(baselineField.MessagesWithField, "message", null)})");
                continue;
            }

            // Fields are checked for presence rate only, since repeat counts are compared for
            // segments alone.
            if (!EmitPresenceDrop(report, options, item, candidateField.PercentPresent, candidateField.MessagesWithField))
            {
                report.UnchangedCount++;
            }
        }

        // New fields take their display name from the candidate, because there is no baseline item
        // to supply one.
        CompareNewItems(report, baselineType.MessageType, ComparisonItemKind.Field,
            IndexItems(baselineType.Fields, f => f.FieldPath, nullSafeKeyOf: f => f?.FieldPath), candidateType.Fields, f => f.FieldPath,
            f => new ComparisonFinding
            {
                Kind = ComparisonFindingKind.NewField,
                ItemKind = ComparisonItemKind.Field,
                Severity = ComparisonSeverity.Info,
                MessageType = baselineType.MessageType,
                ItemPath = f.FieldPath,
                ItemName = f.FieldName,
                CandidateRate = f.PercentPresent,
                CandidateCount = f.MessagesWithField,
                Summary = $"{f.FieldPath} is new in {baselineType.MessageType} (present in {Percent(f.PercentPresent)}% of candidate messages)"
            });
    }

    /// <summary>Flags a presence-rate drop — the "it got less common in production" signal.</summary>
    private static bool EmitPresenceDrop(ComparisonReport report, ComparisonOptions options, ItemIdentity item, double candidatePercent, long candidateCount)
    {
        // Rates are percentages, so delta is in percentage points. Going from 95 to 80 gives −15,
        // which is a drop under the default tolerance of 10. Going from 95 to 88 gives −7, which
        // is neither a drop nor an increase.
        var delta = candidatePercent - item.BaselineRate;
        if (delta <= -options.DropTolerancePoints)
        {
            return AddIfBaselineIsConfident(report, options, item, ComparisonFindingKind.PresenceRateDrop, candidatePercent, candidateCount,
                $"{item.ItemPath} presence dropped from {Percent(item.BaselineRate)}% to {Percent(candidatePercent)}% of {item.MessageType} messages ({Shift(delta)})");
        }

        // Increases use the same tolerance mirrored: going from 40 to 55 gives +15, which is filed
        // at Info severity, and only when ReportIncreases is on.
        if (options.ReportIncreases && delta >= options.DropTolerancePoints)
        {
            return AddIfBaselineIsConfident(report, options, item, ComparisonFindingKind.PresenceRateIncrease, candidatePercent, candidateCount,
                $"{item.ItemPath} presence rose from {Percent(item.BaselineRate)}% to {Percent(candidatePercent)}% of {item.MessageType} messages ({Shift(delta)})",
                ComparisonSeverity.Info);
        }

        // False tells the caller that nothing was filed, suppressed or parked, which is what lets
        // it count the item as unchanged.
        return false;
    }

    /// <summary>
    /// Flags a segment whose observed maximum repeat count changed — a cardinality shift, e.g. a <c>DG1</c>
    /// group seen at up to two repeats in the baseline but now only ever one. Only a fall in a candidate that
    /// does not hold fewer messages than the baseline carries the expectation's severity.
    /// </summary>
    private static bool EmitCardinalityChange(ComparisonReport report, ComparisonOptions options, ItemIdentity item,
        DefinitionMessageType baselineType, DefinitionMessageType candidateType, DefinitionSegment baselineSegment, DefinitionSegment candidateSegment)
    {
        // Equal maxima, including both being zero, mean no cardinality finding, and the unchanged
        // decision is left to the presence check.
        if (baselineSegment.MaxOccurrences == candidateSegment.MaxOccurrences)
        {
            return false;
        }

        var fell = candidateSegment.MaxOccurrences < baselineSegment.MaxOccurrences;
        var candidateHasFewerMessages = candidateType.MessageCount < baselineType.MessageCount;
        // Take a Required segment whose maximum falls from 2 to 1. If the candidate type has 500
        // messages against the baseline's 400, the fall is Fail. With only 300 candidate messages
        // the same fall is Info, and any growth is always Info.
        var severity = fell && !candidateHasFewerMessages ? ToSeverity(item.Expectation) : ComparisonSeverity.Info;
        var direction = fell ? "fell" : "grew";
        var effect = fell && !candidateHasFewerMessages ? "a real change in how the message is built" : "background noise";

        // The finding records the candidate segment's presence rate and count, and it still goes
        // through the Ignore and minimum-count checks.
        return AddIfBaselineIsConfident(report, options, item, ComparisonFindingKind.CardinalityShift, candidateSegment.PercentPresent, candidateSegment.MessagesWithSegment,
            $"{baselineSegment.Name} maximum repeats {direction} from {baselineSegment.MaxOccurrences} to {candidateSegment.MaxOccurrences} — {effect}",
            severity);
    }

    /// <summary>
    /// Files a finding unless the item is ignored (then it is counted as suppressed) or its baseline count is below
    /// <see cref="ComparisonOptions.MinimumObservedCount"/> (then it is filed under <see cref="ComparisonReport.LowConfidence"/>).
    /// </summary>
    private static bool AddIfBaselineIsConfident(ComparisonReport report, ComparisonOptions options, ItemIdentity item,
        ComparisonFindingKind kind, double candidatePercent, long candidateCount, string summary, ComparisonSeverity? severity = null)
    {
        // Ignore is checked first, so an ignored item with a thin sample is counted as suppressed
        // rather than parked as low confidence.
        if (item.Expectation == DefinitionExpectation.Ignore)
        {
            report.SuppressedByIgnoreCount++;
            // Every branch returns true, so a suppressed or parked item is never counted as
            // unchanged by the caller.
            return true;
        }

        // The floor applies to the item's own baseline count, not the message type's: a field seen
        // in 15 of 1,000 baseline messages is parked under the default floor of 20.
        if (item.BaselineCount < options.MinimumObservedCount)
        {
            report.LowConfidence.Add(new LowConfidenceItem
            {
                MessageType = item.MessageType,
                ItemKind = item.ItemKind,
                ItemPath = item.ItemPath,
                BaselineCount = item.BaselineCount,
                BaselineRate = item.BaselineRate,
                CandidateRate = candidatePercent,
                WouldHaveBeen = kind
            });
            return true;
        }

        // A severity passed in by the caller overrides the expectation-based one, which is how
        // cardinality and increase findings come out as Info.
        report.Findings.Add(new ComparisonFinding
        {
            Kind = kind,
            ItemKind = item.ItemKind,
            Severity = severity ?? ToSeverity(item.Expectation),
            MessageType = item.MessageType,
            ItemPath = item.ItemPath,
            ItemName = item.ItemName,
            Expectation = item.Expectation,
            BaselineRate = item.BaselineRate,
            BaselineCount = item.BaselineCount,
            CandidateRate = candidatePercent,
            CandidateCount = candidateCount,
            Summary = summary
        });
        return true;
    }

    /// <summary>
    /// Only Required maps to Fail, and every other expectation yields Info.
    /// </summary>
    private static ComparisonSeverity ToSeverity(DefinitionExpectation expectation)
        => expectation == DefinitionExpectation.Required ? ComparisonSeverity.Fail : ComparisonSeverity.Info;

    /// <summary>
    /// A candidate item counts as new when its trimmed key is absent from the baseline index, which
    /// ignores case. Null items and blank keys are skipped.
    /// </summary>
    private static void CompareNewItems<T>(ComparisonReport report, string messageType, ComparisonItemKind itemKind,
        Dictionary<string, T> baselineItems, List<T>? candidateItems, Func<T, string> keyOf, Func<T, ComparisonFinding> build)
    {
        foreach (var candidateItem in candidateItems ?? new List<T>())
        {
            if (candidateItem == null)
            {
                continue;
            }

            var key = keyOf(candidateItem);
            if (string.IsNullOrWhiteSpace(key) || baselineItems.ContainsKey(key.Trim()))
            {
                continue;
            }

            report.Findings.Add(build(candidateItem));
        }
    }

    private static Dictionary<string, DefinitionMessageType> BuildMessageTypeMap(FeedDefinition feed)
    {
        // Trimmed keys that ignore case let the two definitions match types whose names differ
        // only in case or surrounding spaces.
        var map = new Dictionary<string, DefinitionMessageType>(StringComparer.OrdinalIgnoreCase);
        foreach (var messageType in feed.MessageTypes ?? new List<DefinitionMessageType>())
        {
            if (messageType == null || string.IsNullOrWhiteSpace(messageType.MessageType) || FeedDefinitionCapture.MatchesMessageTypeFilter(messageType.MessageType))
            {
                continue;
            }

            // TryAdd keeps the first entry when a type name repeats, so later duplicates are
            // dropped rather than throwing.
            map.TryAdd(messageType.MessageType.Trim(), messageType);
        }

        return map;
    }

    /// <summary>
    /// Builds a case-insensitive map of an item list, dropping null entries and blank keys. The case-insensitive
    /// key lets the comparison treat <c>PID.3 [MRN]</c> and <c>PID.3 [mrn]</c> as the same item rather than as a
    /// missing field and a brand-new one.
    /// </summary>
    private static Dictionary<string, T> IndexItems<T>(List<T>? items, Func<T, string?> keyOf, Func<T?, string?> nullSafeKeyOf)
    {
        var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items ?? new List<T>())
        {
            // The null-safe selector supplies the key, so a null item yields a null key and is
            // skipped along with blank keys.
            var key = nullSafeKeyOf(item);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // Keys are trimmed, and a duplicate key keeps the first item.
            map.TryAdd(key.Trim(), item);
        }

        return map;
    }

    private static void SortFindings(List<ComparisonFinding> findings)
    {
        // Findings are ranked by severity in descending enum order, then by message type, finding
        // kind and item path. The ordinal string comparisons keep the order independent of
        // culture.
        findings.Sort(static (a, b) =>
        {
            var bySeverity = b.Severity.CompareTo(a.Severity);
            if (bySeverity != 0)
            {
                return bySeverity;
            }

            var byType = string.CompareOrdinal(a.MessageType, b.MessageType);
            if (byType != 0)
            {
                return byType;
            }

            var byKind = a.Kind.CompareTo(b.Kind);
            return byKind != 0 ? byKind : string.CompareOrdinal(a.ItemPath, b.ItemPath);
        });
    }

    /// <summary>
    /// Every summary formats its rates through PercentFormat, so the same percentage reads the same
    /// way in every message.
    /// </summary>
    private static string Percent(double value) => PercentFormat.Format(value);

    private static string Shift(double delta) => PercentFormat.FormatDelta(delta);

    /// <summary>
    /// The fields of a single compared item, carried together so a drop or a cardinality shift can be reported
    /// with the right identity without threading a long positional list through every emitter.
    /// </summary>
    private readonly record struct ItemIdentity(string MessageType, ComparisonItemKind ItemKind, string ItemPath, string ItemName,
        DefinitionExpectation Expectation, long BaselineCount, double BaselineRate);
}
