/*
 * Rewrites LF-based HL7 line endings as single CRs so every message uses one segment terminator.
 */
namespace WelviRo
{
    /// <summary>
    /// Normalizes HL7 line endings to CR-only ('\r'), the wire-format standard.
    /// Converts LF (\n) and LFLF (\n\n) to CR (\r) so every consumer sees
    /// a single, consistent terminator that mLLP clients expect.
    /// </summary>
    public static class Hl7LineEndings
    {
        /// <summary>
        /// Replaces "\r\n" with "\r", then "\n\n" with "\r", then any remaining "\n" with "\r".
        /// No-op on null/empty strings and when no "\n" is present.
        /// </summary>
        public static string Normalize(string raw)
        {
            if (string.IsNullOrEmpty(raw) || raw.IndexOf('\n') < 0)
                return raw;
            // A double LF becomes one CR before single LFs are replaced. For example, "A\n\nB\nC"
            // becomes "A\rB\rC".
            return raw.Replace("\r\n", "\r").Replace("\n\n", "\r").Replace('\n', '\r');
        }
    }
}
