/*
 * Derives the five HL7 delimiter characters from the start of an MSH segment and substitutes the
 * standard character for each one the header does not supply. FromLines locates the first MSH line
 * and hands it to FromMessage, which does the reading. Default is returned whenever no usable
 * header exists.
 */
using System;
using System.Linq;

namespace WelviRo
{
    /// <summary>
    /// HL7 encoding / delimiter characters derived from <c>MSH-1</c> (field separator) and
    /// <c>MSH-2</c> (component, repetition, escape, subcomponent characters).
    /// </summary>
    /// <param name="FieldSeparator"><c>|</c> — MSH-1.</param>
    /// <param name="ComponentSeparator"><c>^</c> — first char of MSH-2.</param>
    /// <param name="RepetitionSeparator"><c>~</c> — second char of MSH-2.</param>
    /// <param name="EscapeCharacter"><c>\</c> — third char of MSH-2.</param>
    /// <param name="SubComponentSeparator"><c>&amp;</c> — fourth char of MSH-2.</param>
    public record Hl7EncodingCharacters(
        char FieldSeparator      = '|',
        char ComponentSeparator  = '^',
        char RepetitionSeparator = '~',
        char EscapeCharacter     = '\\',
        char SubComponentSeparator = '&')
    {
        /// <summary>Canonical HL7 v2 defaults — used when MSH is absent or cannot be parsed.</summary>
        public static Hl7EncodingCharacters Default { get; } = new();

        /// <summary>
        /// Scans <paramref name="lines"/>, finds the first line starting with <c>MSH</c>,
        /// and derives encoding characters from it.
        /// Returns <see cref="Default"/> when the array is null or no MSH line is found.
        /// </summary>
        public static Hl7EncodingCharacters FromLines(string[] lines)
        {
            if (lines == null) return Default;
            foreach (var line in lines)
            {
                // Null entries are skipped and only the first MSH line is used, even if later
                // lines also start with MSH.
                if (line != null && line.StartsWith("MSH", StringComparison.Ordinal))
                    return FromMessage(line);
            }
            return Default;
        }

        /// <summary>
        /// Reads MSH-1 and MSH-2 directly from the raw message string and returns the derived characters.
        /// Characters missing from MSH-2 fall back to the standard encoding-char set.
        /// </summary>
        public static Hl7EncodingCharacters FromMessage(string? rawMessage)
        {
            // Eight characters is the length of a full header start such as "MSH|^~\&"; anything
            // shorter falls back to Default, including its '|' field separator.
            if (string.IsNullOrEmpty(rawMessage) || rawMessage.Length < 8)
                return Default;
            if (!rawMessage.StartsWith("MSH"))
                return Default;
            char fs = rawMessage[3];
            // MSH-2 ends at the next field separator: in "MSH|^~\&|A" that is index 8, giving
            // "^~\&". An empty MSH-2, as in "MSH||A", gives an empty segment and all four
            // defaults.
            int mshEndIdx = rawMessage.IndexOf(fs, 4);
            if (mshEndIdx < 0)
                mshEndIdx = Math.Min(rawMessage.Length, 4 + 4);   // no separator after MSH-2: take up to 4 chars
            string encSeg = rawMessage.Substring(4, mshEndIdx - 4);
            return new Hl7EncodingCharacters(
                FieldSeparator:      fs,
                ComponentSeparator:  encSeg.Length > 0 ? encSeg[0] : '^',
                RepetitionSeparator: encSeg.Length > 1 ? encSeg[1] : '~',
                EscapeCharacter:     encSeg.Length > 2 ? encSeg[2] : '\\',
                SubComponentSeparator: encSeg.Length > 3 ? encSeg[3] : '&');
        }
    }
}
