/*
 * Reads delimiter-aware values from the first MSH segment and the first PID segment of a raw
 * message, returning null for anything missing or blank. The header is split on the character
 * right after "MSH", so each message's own field separator is used.
 * Hl7EncodingCharacters.FromMessage supplies the component and repetition separators for the finer
 * splits. MessageTypeIs calls ParseMshFields only when no stored type is given, and GetVersion
 * reuses GetMshField.
 */
using System;

namespace WelviRo;

/// <summary>
/// Parsed PID segment fields needed across the UI.
/// </summary>
/// <param name="PatientName">Formatted patient name (PID-5), if present.</param>
/// <param name="PatientId">Patient identifier (PID-3), if present.</param>
public sealed record PidFields(string? PatientName, string? PatientId);

/// <summary>
/// HL7 helper utilities — MSH extraction, version detection, and PID extraction.
/// </summary>
public static class Hl7Msh
{
    /// <summary>
    /// Extracts MSH-7, MSH-9, and MSH-10 from the first segment of <paramref name="rawMessage"/> in one parse.
    /// Uses the field delimiter at MSH-1 and the component separator from MSH-2.
    /// </summary>
    public static MshFields ParseMshFields(string? rawMessage)
    {
        rawMessage = Hl7LineEndings.Normalize(rawMessage);
        // Only the text up to the first carriage return is examined; a message with no carriage
        // return is treated as a single MSH line.
        int segEndIdx = rawMessage.IndexOf('\r');
        string mshLine = segEndIdx >= 0
            ? rawMessage.Substring(0, segEndIdx)
            : rawMessage;
        // MSH-1 is the field delimiter (char at position 3); MSH-2 is encoding chars (positions 4+).
        if (!mshLine.StartsWith("MSH", StringComparison.Ordinal) || mshLine.Length < 4)
        {
            return new MshFields(null, null, null, null);
        }
        // Because the separator itself is MSH-1, numbering shifts by one: in "MSH|^~\&|A|B|C|D|T",
        // parts[6] is "T", the MSH-7 value.
        char fs = mshLine[3];
        string[] parts = mshLine.Split(fs);
        // parts[0]="MSH", parts[1]=MSH-2, parts[2]=MSH-3, ...
        // MSH-n value = parts[n-1].
        string? msh7 = MshField(7);
        string? msgType = MshField(9);
        string? controlId = MshField(10);
        // Use MSH-2 chars for component disambiguation in case they differ from '^'.
        var enc = Hl7EncodingCharacters.FromMessage(mshLine);
        // Rewrites the type in '^' form so MessageTypeIs compares the same way for every delimiter
        // set: MSH-9 "ADT*A01" under a '*' component separator becomes "ADT^A01".
        if (msgType != null && enc.ComponentSeparator != '^')
        {
            msgType = msgType.Replace(enc.ComponentSeparator, '^');
        }
        // S maps blank values to null but does not trim non-blank ones; MshRaw keeps the unsplit
        // header line for later GetMshField calls.
        return new MshFields(S(msh7), S(msgType), S(controlId), mshLine);

        string? MshField(int n)
        {
            // MSH-1 is the field separator itself.
            if (n == 1)
            {
                return fs.ToString();
            }
            int idx = n - 1;
            // A short header yields null rather than throwing, e.g. a segment with only eight
            // fields has no MSH-9 or MSH-10.
            if (parts.Length <= idx)
            {
                return null;
            }
            return parts[idx];
        }
    }

    /// <summary>
    /// Determines whether this message is of the requested type (<c>""</c> matches messages without a type).
    /// <para>
    /// Uses the cached <paramref name="storedType"/> when provided (avoids a full MSH field split on every
    /// message-list query). Falls back to <see cref="ParseMshFields"/> when <paramref name="storedType"/> is null.
    /// </para>
    /// </summary>
    public static bool MessageTypeIs(string mshLine, string? storedType, string type)
    {
        // A non-null storedType wins even when empty, so "" means untyped without any parsing;
        // only a null storedType triggers ParseMshFields, and an empty mshLine then also counts as
        // untyped.
        string effectiveType = storedType ?? (string.IsNullOrEmpty(mshLine) ? null : ParseMshFields(mshLine).MsgType) ?? "";
        if (type == "")
        {
            return effectiveType.Length == 0;
        }
        return string.Equals(effectiveType, type, StringComparison.Ordinal);
    }

    /// <summary>Gets MSH-n, splitting on the MSH-1 field separator at line index 3.</summary>
    public static string? GetMshField(string? mshLine, int fieldNumber)
    {
        if (string.IsNullOrEmpty(mshLine) || fieldNumber < 1)
        {
            return null;
        }
        if (!mshLine.StartsWith("MSH", StringComparison.Ordinal) || mshLine.Length < 4)
        {
            return null;
        }
        char fs = mshLine[3];
        if (fieldNumber == 1)
        {
            return fs.ToString();
        }
        string[] parts = mshLine.Split(fs);
        int idx = fieldNumber - 1;
        if (parts.Length <= idx)
        {
            return null;
        }
        return S(parts[idx]);
    }

    /// <summary>
    /// Extracts MSH-12 (Version ID) from <paramref name="rawMessage"/> and returns the version
    /// string, e.g. <c>"2.4"</c>, <c>"2.3"</c>, <c>"2.2"</c>.
    /// Only the first component of the field is returned.
    /// Returns <c>null</c> when MSH-12 is absent or empty.
    /// </summary>
    public static string? GetVersion(string? rawMessage)
    {
        if (string.IsNullOrEmpty(rawMessage))
        {
            return null;
        }
        // Cuts at the first CR or LF without normalizing, so the header is isolated whichever line
        // ending the message uses.
        int lb = rawMessage.IndexOfAny(MshLineBreakChars);
        string mshSeg = lb >= 0 ? rawMessage.Substring(0, lb) : rawMessage;
        if (!mshSeg.StartsWith("MSH", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        string? version = GetMshField(mshSeg, fieldNumber: 12);
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }
        // Only the first component is the version number; further components are ignored.
        var enc = Hl7EncodingCharacters.FromMessage(rawMessage);
        // Example: MSH-12 "2.5^USA" yields "2.5"; a value made only of spaces was already rejected
        // above.
        string trimmed = version.Split(enc.ComponentSeparator)[0].Trim();
        return trimmed.Length > 0 ? trimmed : null;
    }

    /// <summary>
    /// Extracts PID-5 (formatted patient name) and PID-3 (first patient ID).
    /// Delimiters are read from the message itself (MSH-1 and MSH-2).
    /// </summary>
    public static PidFields ParsePidFields(string? rawMessage)
    {
        rawMessage = Hl7LineEndings.Normalize(rawMessage);
        var enc = Hl7EncodingCharacters.FromMessage(rawMessage);
        string[] lines = rawMessage.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        string? pid = null;
        foreach (string line in lines)
        {
            // Matching "PID" plus the field separator skips segments that merely begin with those
            // letters; only the first PID segment is used.
            if (line.StartsWith("PID" + enc.FieldSeparator, StringComparison.Ordinal))
            {
                pid = line;
                break;
            }
        }
        if (pid == null)
        {
            return new PidFields(null, null);
        }
        // Unlike MSH, PID fields are not shifted: cols[0] is "PID", so PID-3 is cols[3].
        string[] cols = pid.Split(enc.FieldSeparator);
        string? pid3 = cols.Length > 3 ? cols[3] : null;
        string? pid5 = cols.Length > 5 ? cols[5] : null;
        string? patientId = null;
        if (!string.IsNullOrEmpty(pid3))
        {
            string[] reps = pid3.Split(enc.RepetitionSeparator);
            // Prefer the repetition that declares MR as its identifier type.
            string? mrRep = null;
            foreach (string r in reps)
            {
                // The MR marker is searched with the component separator on both sides, one being
                // appended so a trailing MR also counts. Example:
                // "A1^^^X^PI~B2^^^X^MR^Y" picks the second repetition and returns "B2".
                if ((r + enc.ComponentSeparator).IndexOf($"{enc.ComponentSeparator}MR{enc.ComponentSeparator}", StringComparison.OrdinalIgnoreCase) >= 0) { mrRep = r; break; }
            }
            // Split always yields at least one element, so reps[0] exists when no MR repetition is
            // found.
            string chosen = mrRep ?? reps[0];
            // Take only the first ID component — subsequent components are assigning authority,
            // identifier type code, etc. which shouldn't be shown as part of the patient ID.
            int firstComp = chosen.IndexOf(enc.ComponentSeparator);
            patientId = firstComp >= 0 ? chosen.Substring(0, firstComp) : chosen;
        }
        string? patientName = null;
        if (!string.IsNullOrEmpty(pid5))
        {
            // Only the first name repetition is read; family is component 1 and given is component
            // 2, so "SMITH^JOHN^Q" gives "SMITH JOHN" and "^JOHN" gives "JOHN".
            int firstRep = pid5.IndexOf(enc.RepetitionSeparator);
            string nameSource = firstRep >= 0 ? pid5.Substring(0, firstRep) : pid5;
            string[] n = nameSource.Split(enc.ComponentSeparator);
            string fam = n.Length > 0 ? n[0] : "";
            string giv = n.Length > 1 ? n[1] : "";
            if (!string.IsNullOrWhiteSpace(fam) && !string.IsNullOrWhiteSpace(giv))
            {
                patientName = fam + " " + giv;
            }
            else if (!string.IsNullOrWhiteSpace(fam))
            {
                patientName = fam;
            }
            else if (!string.IsNullOrWhiteSpace(giv))
            {
                patientName = giv;
            }
        }
        return new PidFields(S(patientName), S(patientId));
    }

    private static readonly char[] MshLineBreakChars = ['\r', '\n'];

    private static string? S(string? v)
    {
        return !string.IsNullOrWhiteSpace(v) ? v : null;
    }
}
