/*
 * Cuts extracted specification text at headings whose captured event type is in a known set,
 * returning an untyped preamble followed by one section per heading, each running to the next
 * heading or to the end. Text with fewer than two recognised headings comes back whole as a single
 * untyped section.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

/// <summary>
/// Splits specification text into sections, one per recognised HL7 event type heading.
/// </summary>
public static class SpecSectionDetector
{
    public static readonly HashSet<string> KnownHl7EventTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        UiStrings.aKa(), UiStrings.aKB(), UiStrings.aKb(), UiStrings.akJ(), UiStrings.akj(),
        UiStrings.akK(), UiStrings.akk(), UiStrings.akL(), UiStrings.akl(), UiStrings.aKC(),
        UiStrings.akM(), UiStrings.akm(), UiStrings.WQ(), UiStrings.aKc(), UiStrings.akN(),
        UiStrings.akn(), UiStrings.akO(), UiStrings.aKd(), UiStrings.aKD(), UiStrings.Ho(),
        UiStrings.ako(), UiStrings.akP(), UiStrings.akp(), UiStrings.akQ(), UiStrings.akq(),
        UiStrings.akR(), UiStrings.akr(), UiStrings.akS(), UiStrings.aks(), UiStrings.akT(),
        UiStrings.akt(), UiStrings.akU(), UiStrings.aku(), UiStrings.akV(), UiStrings.akv(),
        UiStrings.akW(), UiStrings.akw(), UiStrings.akX(), UiStrings.akx(), UiStrings.akY(),
        UiStrings.aky()
    };

    /// <summary>
    /// The first capture group of the resource pattern must hold the event type; matches whose
    /// capture is not in the known set are ignored.
    /// </summary>
    private static readonly Regex SectionHeaderPattern = new(UiStrings.akZ(), RegexOptions.Compiled);

    public static List<Section> Detect(string documentText)
    {
        if (string.IsNullOrEmpty(documentText))
        {
            return new List<Section> { new Section(null, documentText ?? UiStrings.al()) };
        }

        var markers = new List<(int Index, string EventType)>();
        foreach (Match match in SectionHeaderPattern.Matches(documentText))
        {
            // Upper-cased so every section reports its event type in one form, whatever the
            // heading's case.
            string eventType = match.Groups[1].Value.ToUpperInvariant();
            if (KnownHl7EventTypes.Contains(eventType))
            {
                markers.Add((match.Index, eventType));
            }
        }

        if (markers.Count < 2)
        {
            return new List<Section> { new Section(null, documentText) };
        }

        var sections = new List<Section>();
        // Text before the first heading is kept only when it is not blank.
        if (markers[0].Index > 0)
        {
            string preamble = documentText.Substring(0, markers[0].Index).Trim();
            if (preamble.Length > 0)
            {
                sections.Add(new Section(null, preamble));
            }
        }

        for (int i = 0; i < markers.Count; i++)
        {
            int start = markers[i].Index;
            // Example: headings at 0, 120 and 300 in 500 characters give sections covering 0–120,
            // 120–300 and 300–500, each trimmed.
            int end = i + 1 < markers.Count ? markers[i + 1].Index : documentText.Length;
            string text = documentText.Substring(start, end - start).Trim();
            if (text.Length != 0)
            {
                sections.Add(new Section(markers[i].EventType, text));
            }
        }

        return sections;
    }

    /// <summary>
    /// EventType is null for the preamble and for undivided text.
    /// </summary>
    public readonly record struct Section(string? EventType, string Text);
}
