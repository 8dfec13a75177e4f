/*
 * Wraps a segment code string that came either from the shared vocabulary lookup or from a direct
 * Create call. A non-empty value therefore means the token was in the segment table or was a
 * well-formed Z code, unless Create supplied it. TryParse delegates to
 * VocabularyCache.TryGetSegment and builds the struct from the returned string; failure yields the
 * default, whose Value is empty.
 */
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// An HL7v2 segment code — the three-character identifier such as <c>MSH</c>,
/// <c>PID</c>, or <c>OBX</c> — as a closed object.
/// </summary>
/// <remarks>
/// <para>The default code has an <b>empty <see cref="Value" /></b>: a token that is not in
/// the vocabulary is never carried as a segment code.</para></remarks>
public readonly record struct SegmentCode
{
    /// <summary>
    /// Null in the default struct; Value and IsEmpty map that to empty text.
    /// </summary>
    private readonly string? value;

    /// <summary>
    /// Private, so non-empty codes arise only through TryParse or Create.
    /// </summary>
    private SegmentCode(string value)
    {
        this.value = value;
    }

    /// <summary>
    /// The code's text value, or an empty string when the code is <see cref="IsEmpty" />.
    /// Never <see langword="null" />.
    /// </summary>
    public string Value => value ?? string.Empty;

    /// <summary>
    /// <see langword="true" /> when the code carries no value.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(value);

    /// <summary>
    /// <see langword="true" /> when the code is a three-character <c>Z</c> segment.
    /// </summary>
    public bool IsZ => Value.Length == 3 && Value[0] == 'Z';

    /// <summary>
    /// Converts the code to its string value.
    /// </summary>
    /// <returns>The code's <see cref="Value" />.</returns>
    public override string ToString() => Value;

    /// <summary>
    /// Resolves a raw token to a segment code, or returns <see langword="false" /> —
    /// leaving <paramref name="code" /> with an
    /// empty <c>Value</c> — if it is not in the vocabulary. Z-segments are accepted when
    /// the token uses the HL7 <c>Z</c> first character and uppercase alphanumeric
    /// suffix.
    /// </summary>
    /// <remarks>Zero-allocation: the span is resolved against the alternate-lookup
    /// tables with no string materialisation.</remarks>
    internal static bool TryParse(ReadOnlySpan<char> span, VocabularyCache vocabulary, out SegmentCode code)
    {
        if (vocabulary.TryGetSegment(span, out string symbol))
        {
            // symbol is the table's stored string or the cached Z string, so repeated parses share
            // one instance.
            code = new SegmentCode(symbol);
            return true;
        }

        // Using default leaves value null, so under record equality every failed parse equals
        // every other one and an uninitialised field.
        code = default;
        return false;
    }

    /// <summary>
    /// Wraps a string as a segment code without consulting the vocabulary.
    /// </summary>
    internal static SegmentCode Create(string symbol) => new(symbol);
}
