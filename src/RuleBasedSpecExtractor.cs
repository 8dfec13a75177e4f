/*
 * Turns a document's text into specification rows by having SpecSectionDetector split it into
 * sections and scanning each section's text. Every section is scanned for SEG-N field tokens
 * first; then each section emits its unique field paths, followed by bare segment rows for known
 * segments that had no field token. One SortOrder counter runs across all sections, so rows keep
 * document order. The result also holds one PlanEventType per distinct event type and the text of
 * every section that has an event type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace WelviRo;

/// <summary>
/// Pure-code walker over each section emitted by
/// <see cref="SpecSectionDetector"/>. Produces <see cref="SpecField"/> rows for
/// every <c>SEG-N</c> token (with optional <c>.comp</c>/<c>.sub</c> components)
/// and for bare segment-name rows of known segments.
///
/// The extractor is intentionally conservative: it only emits fields whose
/// token appears in the section text.
/// </summary>
public static class RuleBasedSpecExtractor
{
    /// <summary>
    /// Field-level row: <c>SEG-N</c> with optional <c>.comp(.sub)</c>.
    /// </summary>
    private static readonly Regex FieldRowRegex = new(
        @"(?<seg>[A-Z][A-Z0-9]{2})-(?<f>[0-9]+)(?:\.(?<comp>[0-9]+))?(?:\.(?<sub>[0-9]+))?(?<rep>\((?<repn>[0-9]+)\))?",
        RegexOptions.Compiled);

    /// <summary>
    /// Bare segment row: a segment token with no <c>-</c>/<c>.</c> path,
    /// followed by the segment name.
    /// </summary>
    private static readonly Regex BareSegmentRowRegex = new(
        @"^\s*(?<seg>[A-Z][A-Z0-9]{2})\s*[—–-]?\s*(?<name>[A-Za-z][A-Za-z0-9/'’\-\.,&() \t]*)",
        RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>Fields, event types and event-typed sections found in a document.</summary>
    public readonly record struct ExtractionOutcome(
        List<SpecField> Fields,
        List<PlanEventType> EventTypes,
        List<SectionPayload> Sections);

    /// <summary>The text of one section that carries an event type.</summary>
    public readonly record struct SectionPayload(string EventType, string Text);

    /// <summary>
    /// Returns three parallel results: the field rows, the distinct event types (first spelling
    /// seen wins, since the dictionary ignores case) and the sections that carry an event type.
    /// </summary>
    public static ExtractionOutcome Extract(string documentText)
    {
        // Null or whitespace input returns three empty lists without calling the detector.
        if (string.IsNullOrWhiteSpace(documentText))
        {
            return new ExtractionOutcome(new List<SpecField>(), new List<PlanEventType>(), new List<SectionPayload>());
        }

        var sections = SpecSectionDetector.Detect(documentText);
        var fields = new List<SpecField>();
        var eventTypes = new Dictionary<string, PlanEventType>(StringComparer.OrdinalIgnoreCase);
        // The field matches are gathered for all sections before any rows are built, and each
        // section's event type and text travel with its matches.
        var scanned = new List<(string? EventType, string Text, List<Match> Matches)>();

        foreach (var section in sections)
        {
            var matches = FieldRowRegex.Matches(section.Text).Cast<Match>().ToList();
            scanned.Add((section.EventType, section.Text, matches));
        }

        var sortOrder = 0;
        // Duplicate checks are scoped to one section. The same path in two sections yields two
        // rows, each tagged with its own section's event type.
        foreach (var (eventType, text, matches) in scanned)
        {
            var seenPaths = new HashSet<(string, int, int, int)>();
            var segmentsWithFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var match in matches)
            {
                var seg = match.Groups["seg"].Value;
                // A field number too large for int fails TryParse, and that match is skipped. For
                // example, PID-99999999999 produces no row.
                if (!int.TryParse(match.Groups["f"].Value, out var fieldIndex))
                {
                    continue;
                }

                // A missing component or sub-component group becomes 0. PID-3.1 gives (PID, 3, 1,
                // 0), and PID-3 gives (PID, 3, 0, 0).
                var compIndex = match.Groups["comp"].Success && int.TryParse(match.Groups["comp"].Value, out var comp) ? comp : 0;
                var subIndex = match.Groups["sub"].Success && int.TryParse(match.Groups["sub"].Value, out var sub) ? sub : 0;

                // A repeated token such as PID-3 mentioned twice in one section keeps only the
                // first match. The repetition suffix "(n)" is not part of the key.
                if (!seenPaths.Add((seg, fieldIndex, compIndex, subIndex)))
                {
                    continue;
                }

                segmentsWithFields.Add(seg);
                var name = match.Groups["name"].Value.Trim();
                var optionality = match.Groups["opt"].Value.ToUpperInvariant();

                // SortOrder increments for every emitted row, field or bare, across all sections.
                fields.Add(new SpecField
                {
                    Segment = seg,
                    FieldIndex = fieldIndex,
                    ComponentIndex = compIndex,
                    SubComponentIndex = subIndex,
                    FieldPath = BuildFieldPath(seg, fieldIndex, compIndex, subIndex),
                    FieldName = name,
                    Optionality = ParseOptionality(optionality),
                    DataType = ResolveDataType(seg, fieldIndex, compIndex),
                    IsRepeating = ResolveRepeating(seg, fieldIndex),
                    MessageTypes = eventType == null ? null : new List<string> { eventType },
                    SortOrder = sortOrder++
                });
            }

            // A line such as "MSH Message Header" matches with seg MSH and name "Message Header".
            // A line "PID-3 …" does not match, because the name must start with a letter right
            // after the optional dash.
            foreach (Match match in BareSegmentRowRegex.Matches(text))
            {
                var seg = match.Groups["seg"].Value;
                // A bare row is skipped if its segment already produced field rows in this section
                // or is unknown to Hl7FieldNames. The second check drops lines that merely start
                // with three capitals, such as "THE". The (seg,0,0,0) key allows at most one bare
                // row per segment per section.
                if (segmentsWithFields.Contains(seg)
                    || string.IsNullOrEmpty(Hl7FieldNames.GetSegmentName(seg))
                    || !seenPaths.Add((seg, 0, 0, 0)))
                {
                    continue;
                }

                var name = match.Groups["name"].Value.Trim();
                var optionality = match.Groups["opt"].Value.ToUpperInvariant();

                fields.Add(new SpecField
                {
                    Segment = seg,
                    FieldIndex = 0,
                    ComponentIndex = 0,
                    SubComponentIndex = 0,
                    FieldPath = BuildFieldPath(seg, 0, 0, 0),
                    FieldName = name,
                    Optionality = ParseOptionality(optionality),
                    DataType = null,
                    IsRepeating = false,
                    MessageTypes = eventType == null ? null : new List<string> { eventType },
                    SortOrder = sortOrder++
                });
            }

            // A section without an event type adds no PlanEventType. A display name that cannot be
            // mapped falls back to the raw token.
            if (eventType != null && !eventTypes.ContainsKey(eventType))
            {
                eventTypes[eventType] = new PlanEventType
                {
                    EventType = eventType,
                    DisplayName = DeriveEventTypeDisplayName(eventType) ?? eventType,
                    IsSelected = false
                };
            }
        }

        // Only sections with an event type are returned as payloads, in detection order, so two
        // sections with the same type both appear.
        return new ExtractionOutcome(
            fields,
            eventTypes.Values.ToList(),
            scanned
                .Where(s => s.EventType != null)
                .Select(s => new SectionPayload(s.EventType!, s.Text))
                .ToList());
    }

    /// <summary>Builds <c>SEG</c>, <c>SEG-N</c>, <c>SEG-N.C</c> or <c>SEG-N.C.S</c>.</summary>
    private static string BuildFieldPath(string seg, int fieldIndex, int compIndex, int subIndex)
    {
        // Field index 0 marks a bare segment row, so the path is just the segment, for example
        // "PID".
        if (fieldIndex <= 0)
        {
            return seg;
        }

        var sb = new StringBuilder();
        sb.Append(seg).Append('-').Append(fieldIndex);
        // The sub-component is written only when a component is present. (PID, 3, 0, 2) yields
        // "PID-3", and (PID, 3, 1, 2) yields "PID-3.1.2".
        if (compIndex > 0)
        {
            sb.Append('.').Append(compIndex);
            if (subIndex > 0)
            {
                sb.Append('.').Append(subIndex);
            }
        }
        return sb.ToString();
    }

    /// <summary>Maps an uppercase optionality token.</summary>
    private static FieldOptionality ParseOptionality(string token)
    {
        // The match is exact and case-sensitive on the uppercased token. An empty token or any
        // value other than the four listed, such as "R", maps to Optional.
        return token switch
        {
            "REQ" => FieldOptionality.Required,
            "RE" => FieldOptionality.RequiredButEmpty,
            "C" => FieldOptionality.Conditional,
            "O" => FieldOptionality.Optional,
            _ => FieldOptionality.Optional
        };
    }

    /// <summary>
    /// Resolve the data type of a field from <see cref="Hl7FieldNames"/>;
    /// null when the lookup fails.
    /// </summary>
    private static string? ResolveDataType(string seg, int fieldIndex, int compIndex)
    {
        // The lookup key uses a dot, as in "PID.3", not the dash form used in FieldPath. Any
        // exception from the lookup becomes a null data type.
        try
        {
            var path = $"{seg}.{fieldIndex}";
            return Hl7FieldNames.GetDataTypeForField(path, null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A fixed table keyed on segment and field number only, so the component does not matter:
    /// PID-3.1 counts as repeating like PID-3. Any pair not listed, such as OBX-3, is false.
    /// </summary>
    private static bool ResolveRepeating(string seg, int fieldIndex)
    {
        if (seg == "PID" && (fieldIndex == 3 || fieldIndex == 4 || fieldIndex == 5 || fieldIndex == 6 ||
                             fieldIndex == 11 || fieldIndex == 13 || fieldIndex == 14))
        {
            return true;
        }
        if (seg == "OBR" && (fieldIndex == 17 ||
                             fieldIndex == 52))
        {
            return true;
        }
        if (seg == "OBR" && (fieldIndex == 16 || fieldIndex == 28 || fieldIndex == 32 || fieldIndex == 33))
        {
            return true;
        }
        if (seg == "OBX" && fieldIndex == 5)
        {
            return true;
        }
        if (seg == "ORC" && (fieldIndex == 10 || fieldIndex == 12 || fieldIndex == 14 || fieldIndex == 19))
        {
            return true;
        }
        if (seg == "SPM" && (fieldIndex == 5 || fieldIndex == 6))
        {
            return true;
        }
        if (seg == "AL1" && fieldIndex == 3)
        {
            return true;
        }
        return seg == "IAM" && fieldIndex == 3;
    }

    /// <summary>Map a message-type token to a display name.</summary>
    private static string? DeriveEventTypeDisplayName(string? eventType)
    {
        // The match is exact and case-sensitive, so "oru" returns null and the caller shows the
        // raw token instead.
        return eventType switch
        {
            "ORU" => "Observation Results / Lab Result",
            "ORM" => "Order / Lab Order",
            "SIU" => "Scheduling / Radiology Order",
            "DFT" => "Charge / Financial",
            "ADT" => "Admit / Discharge / Transfer",
            "MDM" => "Medical Document Management",
            _ => null
        };
    }
}
