/*
 * Keeps a per-session memo from (kind, original) pairs to replacement strings, plus a second set
 * of token and phrase renames that are applied to free text. Map draws a candidate outside the
 * lock, then checks the memo again and redraws collisions while holding the lock. MapName wraps
 * Map with a filter that rejects any candidate containing a recorded known token.
 * AddTokenReplacement and AddPhraseReplacement fill the rename maps and a leading-word index, and
 * ApplyReplacements uses that index to scan text and swap the longest match on word boundaries.
 * Every collection is shared state guarded by one lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelviRo;

/// <summary>
/// A session-lived, thread-safe memo for PHI anonymization: maps each original value to its single
/// replacement for the whole run, so the same value always comes out as the same synthetic value.
/// The map lives in memory only and evaporates with the process.
///
/// Name replacements are checked against the run's known real tokens: a candidate that contains any
/// known token of 3+ characters as a substring is redrawn. Recorded token and phrase replacements can
/// then be applied to free text word by word.
/// </summary>
public sealed class PhiAnonymizationMap
{
    public PhiAnonymizationMap()
    {
    }

    /// <summary>
    /// Every distinct word (3+ characters) of every original value recorded through
    /// <see cref="AddKnownTokens"/>, plus each whole trimmed value. A name replacement that contains
    /// any of these as a substring is regenerated rather than emitted.
    /// All access goes through <see cref="Lock"/>.
    /// </summary>
    private readonly HashSet<string> knownTokens = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Memo: (kind, original) → its replacement. All access through <see cref="Lock"/>.</summary>
    private readonly Dictionary<(string Kind, string Original), string> replacements = new();

    /// <summary>Replacements already issued, per kind. All access through <see cref="Lock"/>.</summary>
    private readonly Dictionary<string, HashSet<string>> issuedByKind = new();

    /// <summary>Renamable tokens: original token → its replacement.</summary>
    private readonly Dictionary<string, string> renameMap = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Free-text index: leading word (or leading character) of a token -&gt; the tokens starting with it,
    /// longest first. Maintained incrementally by <see cref="RegisterProtectedWordIndex"/>.
    /// </summary>
    private readonly Dictionary<string, List<string>> renameIndex = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Renamable phrases (4+ characters): original phrase -&gt; its replacement.
    /// </summary>
    private readonly Dictionary<string, string> renameWordIndex = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Lock guarding every map, index and set above.</summary>
    private readonly object Lock = new();

    /// <summary>
    /// Separators used by AddKnownTokens to split names: for "O'Neil, Mary-Ann" the words are O,
    /// Neil, Mary and Ann, and O is then dropped for being under three characters.
    /// </summary>
    private static readonly char[] HumanNameWordSeparators = { ' ', '.', ',', '-', '\'' };

    /// <summary>Cap on drawn name replacements that keep landing on a known token.</summary>
    private const int UniquenessAttempts = 48;

    /// <summary>Cap on invented fallback replacements that keep landing on a known token.</summary>
    private const int InventRegenerations = 1000;

    /// <summary>Cap on redraws while a candidate equals its original or was already issued for its kind.</summary>
    private const int IssuedRetryLimit = 12;

    /// <summary>Minimum length of a known token or a renamable token.</summary>
    private const int MinTokenLength = 3;

    /// <summary>Minimum length of a renamable phrase.</summary>
    private const int MinPhraseLength = 4;

    /// <summary>
    /// Returns the replacement for <paramref name="original"/>, generating via <paramref name="generate"/>
    /// the first time this run sees it and memoizing the result thereafter. A candidate that equals the
    /// original or was already issued for the same kind is redrawn, a bounded number of times, so two
    /// different originals don't collapse to one replacement.
    /// </summary>
    public string Map(string kind, string original, Func<string, string> generate)
    {
        // Null or empty originals are returned as they are and are never memoized or counted.
        if (string.IsNullOrEmpty(original))
            return original;

        lock (Lock)
        {
            // A memo hit returns without calling generate, which keeps the same original mapping
            // to the same replacement for the whole session.
            if (this.replacements.TryGetValue((kind, original), out var cached))
                return cached;
        }

        // Draw the candidate OUTSIDE the lock; only the memo and the issued set need the lock.
        var candidate = generate(original);              // random draw: no lock held
        lock (Lock)
        {
            // The memo is checked again because another thread may have stored a replacement
            // between the two lock blocks; the first stored value wins and this thread's candidate
            // is discarded.
            if (this.replacements.TryGetValue((kind, original), out var cachedAfter))
                return cachedAfter;                      // another thread claimed it while we drew

            if (!this.issuedByKind.TryGetValue(kind, out var issued))
                this.issuedByKind[kind] = issued = new HashSet<string>(StringComparer.Ordinal);

            // Redraw while the candidate matches the original or was already issued for this kind.
            for (int i = 1; i < PhiAnonymizationMap.IssuedRetryLimit && (candidate == original || issued.Contains(candidate)); candidate = generate(original), i++)
                ;

            // Recording the candidate as issued is what lets later originals of the same kind
            // detect a collision with it and redraw.
            issued.Add(candidate);
            replacements[(kind, original)] = candidate;
            return candidate;
        }
    }

    // ――― Renamable tokens: every occurrence of the original becomes the same rename ――― //

    /// <summary>
    /// Like <see cref="Map"/>, but first records <paramref name="original"/> as a known token and only
    /// accepts a replacement that passes <see cref="IsUsableReplacement"/>: up to
    /// <see cref="UniquenessAttempts"/> draws from <paramref name="draw"/>, then invented values from
    /// <paramref name="invent"/> up to <see cref="InventRegenerations"/> times.
    /// </summary>
    public string MapName(string kind, string original, Func<string, string> draw, Func<string, string> invent)
    {
        // A null / empty token isn't a name to rename — pass it through unchanged. Mirrors Map()'s guard.
        if (string.IsNullOrEmpty(original))
            return original;
        // The original is recorded before any draw, so its own words already count as known tokens
        // when candidates are checked.
        AddKnownTokens([original]);
        return Map(kind, original, s =>
        {
            // Drawn candidates come first; invent is only used after all 48 draws have failed the
            // check.
            for (int i = 0; i < PhiAnonymizationMap.UniquenessAttempts; i++)
            {
                var c = draw(s);
                if (IsUsableReplacement(c, s)) return c;
            }
            var fb = invent(s);
            // Counting the first invented value, up to 1000 are tried, and the last one is
            // returned whether or not it passed.
            for (int i = 1; i < PhiAnonymizationMap.InventRegenerations && !IsUsableReplacement(fb, s); i++)
                fb = invent(s);
            return fb;
        });
    }

    /// <summary>
    /// Records every word of each part (split on spaces and name punctuation) plus the whole trimmed
    /// part as known tokens, keeping only those of 3+ characters.
    /// </summary>
    internal void AddKnownTokens(IEnumerable<string> parts)
    {
        lock (Lock)
        {
            foreach (var part in parts)
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                // The whole trimmed part is added as well, so a multi-word value such as a full
                // name is matched as one substring as well as word by word.
                foreach (var word in part.Split(PhiAnonymizationMap.HumanNameWordSeparators, StringSplitOptions.RemoveEmptyEntries).Append(part.Trim()))
                {
                    // The set's comparer ignores case, so "ANN" and "ann" become one entry.
                    if (word.Length >= MinTokenLength)
                        this.knownTokens.Add(word);
                }
            }
        }
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> may replace <paramref name="original"/>: it must be non-empty,
    /// differ from the original (ignoring case and surrounding whitespace), and contain no known token
    /// of 3+ characters as a substring.
    /// </summary>
    internal bool IsUsableReplacement(string candidate, string original)
    {
        if (string.IsNullOrEmpty(candidate))
            return false;
        // The comparison ignores case and surrounding whitespace, so " ann " cannot replace "Ann".
        if (original != null && string.Equals(candidate.Trim(), original.Trim(), StringComparison.OrdinalIgnoreCase))
            return false;
        lock (Lock)
        {
            // Every substring of three or more characters is looked up, so the cost grows with the
            // square of the candidate length; with the known token "Ann", the candidate "Joannie"
            // is rejected at start 2, length 3.
            for (int start = 0; start + MinTokenLength <= candidate.Length; start++)
            {
                for (int length = MinTokenLength; start + length <= candidate.Length; length++)
                {
                    if (this.knownTokens.Contains(candidate.Substring(start, length)))
                        return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Records the replacement of a renamable token (3+ characters) for <see cref="ApplyReplacements"/>.
    /// </summary>
    internal void AddTokenReplacement(string original, string candidate)
    {
        if (string.IsNullOrWhiteSpace(original) || original.Length < MinTokenLength) return;
        if (string.IsNullOrEmpty(candidate)) return; // nothing drawn — nothing to record
        lock (Lock)
        {
            // Each original is indexed only once, whether it was first recorded as a token or as a
            // phrase; a later call just overwrites its replacement.
            if (!this.renameMap.ContainsKey(original) && !this.renameWordIndex.ContainsKey(original))
                RegisterProtectedWordIndex(original);
            this.renameMap[original] = candidate;
        }
    }

    /// <summary>Records the replacement of a renamable phrase (4+ characters), applied by
    /// <see cref="ApplyReplacements"/> only when phrases are included.</summary>
    internal void AddPhraseReplacement(string original, string candidate)
    {
        // Phrases need four or more characters, one more than tokens.
        if (string.IsNullOrWhiteSpace(original) || original.Length < MinPhraseLength) return;
        if (string.IsNullOrEmpty(candidate)) return;
        lock (Lock)
        {
            if (!this.renameMap.ContainsKey(original) && !this.renameWordIndex.ContainsKey(original))
                RegisterProtectedWordIndex(original);
            this.renameWordIndex[original] = candidate;
        }
    }

    /// <summary>
    /// Adds <paramref name="word"/> to <see cref="renameIndex"/> under its leading word (or its leading
    /// character when it doesn't start with a letter or digit), ahead of any shorter entry.
    /// </summary>
    private void RegisterProtectedWordIndex(string word)
    {
        // Caller holds this.Lock.
        var key = IsWordChar(word[0]) ? word.Substring(0, WordLength(word, 0)) : word.Substring(0, 1);
        // Entries are grouped under the run of ASCII letters and digits at their start, which
        // matches the keyLength that ApplyReplacements computes at each text position; "Ann Lee"
        // is filed under "Ann", and "-x" under "-".
        if (!this.renameIndex.TryGetValue(key, out var entries))
            this.renameIndex[key] = entries = new List<string>();

        // The new word goes before the first shorter entry and after any entry of equal or greater
        // length, keeping the list longest first; with ["Ann Lee", "Ann"], adding "Ann Marie" puts
        // it at index 0.
        int index = entries.FindIndex(entry => entry.Length < word.Length);
        entries.Insert(index < 0 ? entries.Count : index, word);
    }

    /// <summary>
    /// Replaces every recorded token (and, when <paramref name="includePhrases"/> is set, every recorded
    /// phrase) that occurs in <paramref name="text"/> on word boundaries, ignoring case; the longest
    /// match at a position wins. Returns the same string when nothing matched.
    /// </summary>
    internal string ApplyReplacements(string text, bool includePhrases)
    {
        if (string.IsNullOrEmpty(text))
            return text;

        lock (Lock)
        {
            // An empty index means nothing was recorded, so the text is returned without scanning.
            if (this.renameIndex.Count == 0)
                return text;

            // The alternate lookup queries the dictionary with a span of the text, using the same
            // case-insensitive comparer, so no substring is allocated per position.
            var lookup = this.renameIndex.GetAlternateLookup<ReadOnlySpan<char>>();
            // The builder is only created on the first match, so text with no matches comes back
            // as the same instance with no copying.
            StringBuilder builder = null;
            int copied = 0;
            int pos = 0;
            while (pos < text.Length)
            {
                // A match only starts where the previous character isn't part of a word.
                if (pos > 0 && IsWordChar(text[pos - 1]))
                {
                    // Positions inside a word are stepped over one character at a time.
                    pos++;
                    continue;
                }

                // With renameMap "Ann" to "Bea" and the text "Ann's note": at 0 the key "Ann"
                // finds its list and the match ends before the apostrophe, so "Bea" is appended
                // and pos and copied become 3. Position 3 follows a word character and is skipped,
                // and "s" and "note" find no key, so the result is "Bea's note".
                int keyLength = IsWordChar(text[pos]) ? WordLength(text, pos) : 1;
                if (lookup.TryGetValue(text.AsSpan(pos, keyLength), out var entries)
                    && TryMatchAt(text, pos, entries, includePhrases, out var matchedLength, out var replacement))
                {
                    builder ??= new StringBuilder(text.Length + 16);
                    // The unmatched text between the previous match and this one is copied before
                    // the replacement.
                    builder.Append(text, copied, pos - copied).Append(replacement);
                    pos += matchedLength;
                    copied = pos;
                }
                else
                {
                    // On a miss the whole leading word is skipped, since no entry can start inside
                    // it.
                    pos += keyLength;
                }
            }

            if (builder == null)
                return text;
            // The tail after the last match is appended.
            return builder.Append(text, copied, text.Length - copied).ToString();
        }
    }

    private bool TryMatchAt(string text, int pos, List<string> entries, bool includePhrases, out int matchedLength, out string replacement)
    {
        // Caller holds this.Lock.
        foreach (var entry in entries)
        {
            int end = pos + entry.Length;
            // An entry that would run past the end of the text cannot match.
            if (end > text.Length)
                continue;
            // The match must end on a word boundary, so "Ann" does not match the start of "Anna".
            if (end < text.Length && IsWordChar(text[end]))
                continue;
            if (string.Compare(text, pos, entry, 0, entry.Length, StringComparison.OrdinalIgnoreCase) != 0)
                continue;
            // A token rename takes precedence over a phrase rename for the same original. An entry
            // recorded only as a phrase is passed over when includePhrases is false, which lets a
            // shorter entry such as "Ann" match in place of "Ann Lee".
            if (this.renameMap.TryGetValue(entry, out var found) || includePhrases && this.renameWordIndex.TryGetValue(entry, out found))
            {
                matchedLength = entry.Length;
                replacement = found;
                return true;
            }
        }

        // The caller only reads these out values when true is returned.
        matchedLength = 0;
        replacement = Resources2.UiStrings.al();
        return false;
    }

    /// <summary>
    /// Only ASCII letters and digits count as word characters, so accented letters and underscores
    /// act as boundaries, both for index keys and for matching.
    /// </summary>
    private static bool IsWordChar(char c) =>
        (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');

    private static int WordLength(string text, int start)
    {
        int end = start;
        while (end < text.Length && IsWordChar(text[end]))
            end++;
        return end - start;
    }

    public int Count
    {
        // Only memoized (kind, original) pairs from Map and MapName are counted; token and phrase
        // renames are not included.
        get { lock (Lock) return replacements.Count; }
    }
}
