/*
 * Wraps a data-type code that is accepted only by exact, case-sensitive membership in the
 * vocabulary's data-type table, with no Z-code fallback. TryParse calls
 * VocabularyCache.TryGetDataType and wraps the returned string; on a miss it yields the default
 * code with an empty Value. Create bypasses that check.
 */
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// An HL7v2 data-type code — the type a field or component carries, such as <c>HD</c>,
/// <c>EI</c>, or <c>TS</c> — as a closed object. Resolution is by exact
/// match against the loaded vocabulary; there is no
/// pattern-based acceptance.
/// </summary>
/// <remarks>The default code has an <b>empty <see cref="Value" /></b>: a
/// type code the vocabulary does not contain is not retained as a recognised code.</remarks>
public readonly record struct DataTypeCode
{
    /// <summary>
    /// Null only in the default struct.
    /// </summary>
    private readonly string? value;

    private DataTypeCode(string value)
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
    /// Converts the code to its string value.
    /// </summary>
    /// <returns>The code's <see cref="Value" />.</returns>
    public override string ToString() => Value;

    /// <summary>
    /// E.g. HD resolves if the reference data lists it, while hd fails because the table is
    /// ordinal.
    /// </summary>
    internal static bool TryParse(ReadOnlySpan<char> span, VocabularyCache vocabulary, out DataTypeCode code)
    {
        if (vocabulary.TryGetDataType(span, out string symbol))
        {
            code = new DataTypeCode(symbol);
            return true;
        }

        // Default keeps every failure equal to an uninitialised code.
        code = default;
        return false;
    }

    /// <summary>
    /// Wraps a string as a data-type code without consulting the vocabulary.
    /// </summary>
    internal static DataTypeCode Create(string symbol) => new(symbol);
}
