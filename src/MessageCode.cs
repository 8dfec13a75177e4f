/*
 * Wraps either a message-type code or a trigger-event code, both resolved through the shared
 * vocabulary. TryParse consults the message-type table and TryParseEvent the trigger table. Each
 * falls back to a three-character Z code and wraps the returned string, or yields the default on a
 * miss. The struct keeps no record of which table produced it, so an equal Value from either path
 * compares equal.
 */
using ApiPayloads;

namespace WelviRo;

/// <summary>
/// An HL7v2 message-type code — such as <c>ADT</c> or <c>ORM</c> — as a closed object.
/// Resolution is by exact match against the loaded vocabulary, with a
/// parallel <see cref="TryParseEvent" /> path for the trigger-event code that shares the same
/// closed code type.
/// </summary>
/// <remarks>The default code has an <b>empty <see cref="Value" /></b>: a
/// type or trigger code the vocabulary does not contain is not carried as a
/// recognised value.</remarks>
public readonly record struct MessageCode
{
    private readonly string? value;

    private MessageCode(string value)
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

    internal static bool TryParse(ReadOnlySpan<char> span, VocabularyCache vocabulary, out MessageCode code)
    {
        if (vocabulary.TryGetMessageType(span, out string symbol))
        {
            code = new MessageCode(symbol);
            return true;
        }

        // Failures return default, whose Value is empty.
        code = default;
        return false;
    }

    internal static bool TryParseEvent(ReadOnlySpan<char> span, VocabularyCache vocabulary, out MessageCode code)
    {
        // Trigger lookup is ordinal: a01 fails wherever A01 would succeed.
        if (vocabulary.TryGetEventCode(span, out string symbol))
        {
            code = new MessageCode(symbol);
            return true;
        }

        code = default;
        return false;
    }
}
