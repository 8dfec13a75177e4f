/*
 * Wraps a message-structure name found in the vocabulary's structure table, the only table
 * compared without regard to case. TryParse keeps the stored spelling, so tokens that differ only
 * in case produce equal codes.
 */
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// A resolved handle into the vocabulary's structure table.
/// </summary>
public readonly record struct StructureCode
{
    private readonly string? value;

    private StructureCode(string value)
    {
        this.value = value;
    }

    /// <summary>
    /// The code's text value, or an empty string for the unknown code.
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
    /// No Z fallback applies; a miss yields the default code with an empty Value.
    /// </summary>
    internal static bool TryParse(ReadOnlySpan<char> span, VocabularyCache vocabulary, out StructureCode code)
    {
        if (vocabulary.TryGetStructure(span, out string symbol))
        {
            code = new StructureCode(symbol);
            return true;
        }

        code = default;
        return false;
    }
}
