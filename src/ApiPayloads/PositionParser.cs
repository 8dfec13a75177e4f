/*
 * Decides whether a raw position value holds data, is an explicit null, or is empty. It scans the
 * characters and skips whitespace and the active separators. Any other character, or a quote that
 * does not form a lone "" pair, makes the value Populated at once. Otherwise the result is Null if
 * at least one such pair was seen, and NoData if none was.
 */
using System;

namespace ApiPayloads;

/// <summary>Classifies position values as populated, explicitly null or empty.</summary>
internal static class PositionParser
{
    /// <summary>Classifies a full position value (all repetitions/components/
    /// sub-components joined). Whitespace- and separator-only → NoData; "" → Null.</summary>
    internal static WelviRo.PositionState Classify(ReadOnlySpan<char> value, char csc, char sscc = '\0',
        char rc = '\0', int lcc = 0)
    {
        // Set once any valid "" pair has been consumed.
        bool ld = false;
        int i = 0;
        while (i < value.Length)
        {
            char c = value[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            // Only the first lcc of the supplied separators count here; with lcc 0, none do.
            if (IsSeparator(c, csc, sscc, rc, lcc)) { i++; continue; }
            if (c != '"')
                return WelviRo.PositionState.Populated;
            // a quote must be doubled to form the explicit null
            if (i + 1 >= value.Length || value[i + 1] != '"')
                return WelviRo.PositionState.Populated;
            // Worked case with csc '^' and lcc 1: in `""^""` the pair at 0 is followed by '^', so
            // it counts; the pair at 3 ends the value, giving Null. `""x` gives Populated.
            int j = i + 2;
            // the pair counts as null only if followed by a separator or the end
            while (j < value.Length && char.IsWhiteSpace(value[j])) j++;
            if (j < value.Length && !IsSeparator(value[j], csc, sscc, rc, lcc))
                return WelviRo.PositionState.Populated;
            ld = true;
            // Jumping to j skips the whitespace already scanned after the pair.
            i = j; // continue after the pair
        }
        return ld ? WelviRo.PositionState.Null : WelviRo.PositionState.NoData;
    }

    /// <summary>
    /// No separators are active, so "^^" is Populated and only whitespace and "" pairs can make a
    /// value NoData or Null.
    /// </summary>
    internal static WelviRo.PositionState Classify(ReadOnlySpan<char> value)
        => Classify(value, '\0', '\0', '\0', 0);

    /// <summary>Is <paramref name="c"/> one of the first <paramref name="lcc"/> supplied separators?</summary>
    /// <param name="c">The character to test.</param>
    /// <param name="csc">component separator.</param>
    /// <param name="sscc">subcomponent separator.</param>
    /// <param name="rc">repetition separator.</param>
    /// <param name="lcc">number of separators to accept.</param>
    /// <returns><c>true</c> if <paramref name="c"/> is a separator; <c>false</c> otherwise.</returns>
    private static bool IsSeparator(char c, char csc, char sscc, char rc, int lcc)
    {
        bool result;
        // lcc picks a prefix of csc, sscc, rc in that order, and values of 3 or more accept all
        // three.
        if (lcc <= 0)
            result = false;
        else if (lcc == 1)
            result = c == csc;
        else if (lcc == 2)
            result = c == csc || c == sscc;
        else
            result = c == csc || c == sscc || c == rc;
        return result;
    }
}
