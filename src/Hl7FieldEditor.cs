/*
 * Edits one field of a raw HL7 message by rewriting its list of repetitions. Each public method
 * hands a small mutation to Edit. Edit checks the arguments, finds the segment with FindSegment,
 * splits the field into repetitions, applies the mutation, then joins fields and segments back
 * together. A mutation returning false, like any failed lookup, makes the whole call return null,
 * so callers get either a complete new message or nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviRo
{
    /// <summary>
    /// Structural edits to a single HL7 field of a raw message: delete a field instance,
    /// duplicate a field instance, or add a field repetition. All methods normalize
    /// line endings, locate the target segment by its ordinal occurrence (MSH in field
    /// positions), perform the edit on the raw text, and return the re-joined message — or
    /// null when the target doesn't exist / is protected.
    /// </summary>
    public static class Hl7FieldEditor
    {
        /// <summary>
        /// Removes a repetition of a field. MSH-1/MSH-2 are protected. Removing the only repetition
        /// of a field clears it to empty instead.
        /// </summary>
        /// <param name="fieldRepetitionIndex">1-based repetition to remove; 0 or 1 = first.</param>
        public static string? DeleteField(string raw, string segment, int segmentRepetition, int fieldIndex, int fieldRepetitionIndex)
        {
            // Example: field "A~B~C" with repetition 2 drops index 1 and gives "A~C". A lone
            // repetition is set to empty rather than removed, leaving the field present but blank,
            // and an index past the last repetition returns null.
            return Edit(raw, segment, segmentRepetition, fieldIndex, fieldRepetitionIndex, static (reps, rep) =>
            {
                if (rep < 0 || rep >= reps.Count)
                    return false;
                if (reps.Count == 1)
                    reps[0] = "";
                else
                    reps.RemoveAt(rep);
                return true;
            });
        }

        /// <summary>
        /// Inserts a copy of the addressed repetition directly after it. MSH-1/MSH-2 are protected.
        /// </summary>
        /// <param name="fieldRepetitionIndex">1-based repetition to duplicate; 0 or 1 = first.</param>
        public static string? DuplicateField(string raw, string segment, int segmentRepetition, int fieldIndex, int fieldRepetitionIndex)
        {
            // An empty repetition is refused and the call returns null. Example: "A~B" with
            // repetition 1 becomes "A~A~B".
            return Edit(raw, segment, segmentRepetition, fieldIndex, fieldRepetitionIndex, static (reps, rep) =>
            {
                if (rep < 0 || rep >= reps.Count)
                    return false;
                if (reps[rep].Length == 0)
                    return false;
                reps.Insert(rep + 1, reps[rep]);
                return true;
            });
        }

        /// <summary>
        /// Inserts <paramref name="newValue"/> (empty when null) as a new repetition after the addressed one.
        /// A field with a single empty repetition takes the value in place; an index past the
        /// current count appends. MSH-1/MSH-2 are protected.
        /// </summary>
        public static string? AddFieldRepetition(string raw, string segment, int segmentRepetition, int fieldIndex, int fieldRepetitionIndex, string? newValue)
        {
            // The lambda is not static because it reads and replaces the captured newValue. With
            // "A~B" and value "X", repetition 1 gives "A~X~B", and repetition 5, past the end,
            // appends to give "A~B~X". An empty field takes "X" directly instead of becoming "~X".
            return Edit(raw, segment, segmentRepetition, fieldIndex, fieldRepetitionIndex, (reps, rep) =>
            {
                if (newValue == null)
                    newValue = "";
                if (reps.Count == 1 && reps[0].Length == 0)
                    reps[0] = newValue;
                else
                {
                    if (rep < 0 || rep >= reps.Count)
                        rep = reps.Count - 1;
                    reps.Insert(rep + 1, newValue);
                }
                return true;
            });
        }

        private static string? Edit(string raw, string segment, int segmentRepetition, int fieldIndex, int fieldRepetitionIndex,
            Func<List<string>, int, bool> mutate)
        {
            // Segment repetition and field number are 1-based, and a value below 1 returns null.
            if (string.IsNullOrEmpty(raw) || string.IsNullOrWhiteSpace(segment) || segmentRepetition < 1 || fieldIndex < 1)
                return null;
            var isMsh = segment.Equals("MSH", StringComparison.OrdinalIgnoreCase);
            if (isMsh && fieldIndex <= 2)
                return null; // MSH-1/MSH-2 are protected
            var text = Hl7LineEndings.Normalize(raw);
            var enc = Hl7EncodingCharacters.FromMessage(text);
            // Splitting on '\r' relies on Normalize having put that separator between segments;
            // the result is joined back with '\r' whatever endings the input used.
            var segments = text.Split('\r');
            int segIndex = FindSegment(segments, segment, segmentRepetition, enc.FieldSeparator);
            if (segIndex < 0)
                return null;
            var fields = segments[segIndex].Split(enc.FieldSeparator);
            // In MSH the first field separator is itself MSH-1, so splitting puts MSH-n at index
            // n-1, while other segments put field n at index n. Example: MSH-9 is fields[8] and
            // PID-3 is fields[3].
            int fieldPos = isMsh ? fieldIndex - 1 : fieldIndex;
            // A field past the last separator in the segment returns null, because fields are
            // never padded out.
            if (fieldPos < 0 || fieldPos >= fields.Length)
                return null;
            var reps = fields[fieldPos].Split(enc.RepetitionSeparator).ToList();
            // Zero and negative values address the first repetition, the same as 1.
            int repPos = fieldRepetitionIndex > 0 ? fieldRepetitionIndex - 1 : 0;
            if (!mutate(reps, repPos))
                return null;
            fields[fieldPos] = string.Join(enc.RepetitionSeparator, reps);
            segments[segIndex] = string.Join(enc.FieldSeparator, fields);
            return string.Join('\r', segments);
        }

        /// <summary>Index of the Nth occurrence (1-based) of a segment id followed by the field separator; -1 if absent.</summary>
        private static int FindSegment(string[] lines, string segment, int occurrence, char fieldSeparator)
        {
            var count = 0;
            for (var i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                // Adding the field separator stops "PID" from matching a longer id such as "PIDX".
                // The match ignores case, and a line holding only the segment id is never found.
                if (line.StartsWith(segment + fieldSeparator, StringComparison.OrdinalIgnoreCase))
                {
                    count++;
                    if (count == occurrence)
                        return i;
                }
            }
            return -1;
        }
    }
}
