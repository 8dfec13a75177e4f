/*
 * Deletes or duplicates one occurrence of a named segment in an HL7 message and returns the edited
 * text. Both public methods follow the same path. They validate the arguments, normalize line
 * endings, read the field separator from the message and split on the carriage return. They then
 * find the wanted line by counting lines that begin with the name plus that separator. Deletion
 * also rejects messages with at most one segment line. Both rebuild the result by joining lines
 * with carriage returns, so the output carries the normalized endings, not the caller's originals.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WelviRo;

/// <summary>
/// Pure, WPF-free helpers for editing segment occurrences inside a decoded
/// HL7 message string. The message is a sequence of segment lines separated
/// by the HL7 segment terminator (carriage return, 0x0D). Line endings are
/// normalized before the message is split into segment lines.
/// </summary>
/// <remarks>
/// <para>
/// Operations are identified by segment name plus a 1-based repetition
/// number: for example, the second <c>OBX</c> segment in a message is
/// segment <c>OBX</c>, repetition <c>2</c>.
/// </para>
/// <para>
/// Mutating methods return <c>null</c> when the request itself is invalid
/// (a null or empty message; a null, empty, or whitespace-only segment
/// name; a repetition number below one; or a missing occurrence),
/// signalling to the caller that no change was possible.
/// </para>
/// </remarks>
public static class Hl7SegmentEditor
{
    /// <summary>
    /// Returns a copy of <paramref name="raw"/> with the
    /// <paramref name="segmentRepetition"/>-th occurrence of
    /// <paramref name="segmentName"/> removed. Every other line is kept in
    /// order, joined by the segment terminator.
    /// </summary>
    /// <returns>
    /// The modified message, or <c>null</c> when the request is invalid,
    /// no occurrence exists, or the message holds no more than one segment.
    /// </returns>
    public static string DeleteSegment(string raw, string segmentName, int segmentRepetition)
    {
        if (string.IsNullOrEmpty(raw) || string.IsNullOrWhiteSpace(segmentName) || segmentRepetition < 1)
        {
            return null;
        }

        string text = NormalizeLineEndings(raw);
        // The same separator decides both which lines match the segment name and which lines count
        // as segments.
        char separator = Hl7EncodingCharacters.FromMessage(text).FieldSeparator;
        // StringSplitOptions.None keeps empty entries, so a trailing terminator yields a final
        // empty line that is written back out but never matched as a segment.
        string[] lines = text.Split('\r', StringSplitOptions.None);
        int index = FindSegmentLineIndex(lines, segmentName, segmentRepetition, separator);
        if (index < 0)
        {
            return null;
        }

        // This check runs only after the occurrence is found, and blank lines are not counted, so
        // "MSH|a\r" splits into two lines yet counts as one segment and returns null.
        if (CountSegmentLines(lines, separator) <= 1)
        {
            return null;
        }

        StringBuilder stringBuilder = new StringBuilder(raw.Length);
        bool first = true;
        for (int i = 0; i < lines.Length; i++)
        {
            if (i != index)
            {
                if (!first)
                {
                    stringBuilder.Append('\r');
                }

                stringBuilder.Append(lines[i]);
                first = false;
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Returns a copy of <paramref name="raw"/> with the
    /// <paramref name="segmentRepetition"/>-th occurrence of
    /// <paramref name="segmentName"/> immediately followed by an exact,
    /// identical copy of that same segment line.
    /// </summary>
    /// <returns>
    /// The modified message, or <c>null</c> when the request is invalid or
    /// no occurrence exists.
    /// </returns>
    public static string DuplicateSegment(string raw, string segmentName, int segmentRepetition)
    {
        if (string.IsNullOrEmpty(raw) || string.IsNullOrWhiteSpace(segmentName) || segmentRepetition < 1)
        {
            return null;
        }

        string text = NormalizeLineEndings(raw);
        char separator = Hl7EncodingCharacters.FromMessage(text).FieldSeparator;
        string[] lines = text.Split('\r', StringSplitOptions.None);
        int index = FindSegmentLineIndex(lines, segmentName, segmentRepetition, separator);
        if (index < 0)
        {
            return null;
        }

        // The extra slot holds the inserted copy.
        List<string> list = new List<string>(lines.Length + 1);
        list.AddRange(lines);
        // Inserting right after the original shifts every later line by one, so duplicating OBX
        // repetition 2 turns the former third OBX into the fourth.
        list.Insert(index + 1, lines[index]);
        return string.Join('\r', list);
    }

    private static string NormalizeLineEndings(string raw)
    {
        return Hl7LineEndings.Normalize(raw);
    }

    /// <summary>
    /// Returns the zero-based index of the <paramref name="repetition"/>-th
    /// line (1-based) whose content starts with the given segment name
    /// followed by the field separator, or negative one when no such line
    /// exists.
    /// </summary>
    private static int FindSegmentLineIndex(string[] lines, string segmentName, int repetition, char separator)
    {
        int count = 0;
        for (int i = 0; i < lines.Length; i++)
        {
            if (IsSegmentLine(lines[i], segmentName, separator))
            {
                count++;
                // Example: for lines MSH, OBX, NTE, OBX and repetition 2, the count reaches 2 at i
                // equal to 3, which is returned.
                if (count == repetition)
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the number of lines in <paramref name="lines"/> that contain
    /// the field separator at index one or later, which are counted as
    /// segment lines.
    /// </summary>
    private static int CountSegmentLines(string[] lines, char separator)
    {
        int count = 0;
        foreach (string text in lines)
        {
            // Requiring the separator at index one or later excludes empty lines and lines that
            // begin with the separator itself.
            if (text.IndexOf(separator) >= 1)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Returns <c>true</c> only when the line starts with the given
    /// segment name followed directly by the field separator.
    /// Uses ordinal case-insensitive comparison.
    /// </summary>
    private static bool IsSegmentLine(string line, string segmentName, char separator)
    {
        ReadOnlySpan<char> value = segmentName;
        char c = separator;
        // The name is used as given, without trimming, so "obx" matches "OBX|" but " OBX" does
        // not, and "OBX" never matches "OBXX|" because the separator must follow the name
        // directly.
        return line.StartsWith(string.Concat(value, new ReadOnlySpan<char>(in c)), StringComparison.OrdinalIgnoreCase);
    }
}
