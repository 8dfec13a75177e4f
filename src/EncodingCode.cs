/*
 * Validates the MSH field separator and the MSH-2 encoding characters and combines them into one
 * string, field separator first. TryParse first defers to Hl7Parser.IsPlausibleFieldSeparator and
 * then checks the encoding characters itself, allocating the combined string only on success.
 * FieldSeparator and EncodingCharacters split that string again, returning '\0' and empty text for
 * the default code.
 */
namespace WelviRo;

/// <summary>
/// An HL7v2 encoding-characters string — the field separator followed by the characters
/// on MSH-2, usually <c>^~\&amp;</c> — as a closed object. It models the
/// <i>structural syntax</i> of MSH-1/MSH-2, not the HL7 vocabulary.
/// </summary>
/// <remarks>
/// <para>The encoding-characters string is <b>case-exact</b> and <b>freeform within its grammar</b>:
/// one to five distinct printable ASCII characters, not alphanumeric and distinct from the
/// field separator. There is no vocabulary path here.</para>
///
/// <para><b>Grammar is validated as received, not normalised.</b> A code is admitted only
/// when the field separator is plausible and the encoding characters pass the checks above.
/// A token that fails either check carries empty <see cref="Value" />.</para>
/// </remarks>
public readonly record struct EncodingCode
{
    private readonly string? value;

    private EncodingCode(string value)
    {
        this.value = value;
    }

    /// <summary>
    /// The code's text value &#8212; the field separator followed by the encoding
    /// characters &#8212; or an empty string when the code is <see cref="IsEmpty" />.
    /// Never <see langword="null" />.
    /// </summary>
    public string Value => value ?? string.Empty;

    /// <summary>
    /// <see langword="true" /> when the code carries no value.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(value);

    /// <summary>
    /// The field separator, or <c>'\0'</c> when the code is <see cref="IsEmpty" />.
    /// </summary>
    public char FieldSeparator => Value.Length > 0 ? Value[0] : '\0';

    /// <summary>
    /// The encoding characters, or an empty string when the code is <see cref="IsEmpty" />
    /// or holds only the field separator.
    /// </summary>
    public string EncodingCharacters => Value.Length > 1 ? Value[1..] : string.Empty;

    /// <summary>
    /// Converts the code to its string value.
    /// </summary>
    /// <returns>The code's <see cref="Value" />.</returns>
    public override string ToString() => Value;

    // The field separator and the encoding characters come from different tokens,
    // so they are passed separately.
    internal static bool TryParse(char fieldSeparator, ReadOnlySpan<char> encodingCharacters, out EncodingCode code)
    {
        // Default first, so every rejection leaves an empty code.
        code = default;
        if (!Hl7Parser.IsPlausibleFieldSeparator(fieldSeparator))
        {
            return false;
        }

        // Empty input, or input over five characters, is rejected before the per-character loop.
        // This bounds the duplicate check below to at most ten comparisons.
        if (encodingCharacters.IsEmpty || encodingCharacters.Length > 5)
        {
            return false;
        }

        for (int Index = 0; Index < encodingCharacters.Length; Index++)
        {
            char Character = encodingCharacters[Index];
            // '!' to '~' is printable ASCII without the space, and letters, digits and the field
            // separator are also excluded. With '|' as separator, each of ^~\& passes, while ^A
            // fails on A and ^| fails on the separator.
            if (Character is < '!' or > '~' ||
                char.IsAsciiLetterOrDigit(Character) ||
                Character == fieldSeparator)
            {
                return false;
            }

            // Compares only against earlier characters, so each pair is checked once; ^~^ fails
            // when its third character meets the first.
            for (int EarlierIndex = 0; EarlierIndex < Index; EarlierIndex++)
            {
                if (encodingCharacters[EarlierIndex] == Character)
                {
                    return false;
                }
            }
        }

        // A char plus a string concatenates, so '|' and ^~\& give |^~\&, which FieldSeparator and
        // EncodingCharacters later split at index 1.
        code = new EncodingCode(fieldSeparator + new string(encodingCharacters));
        return true;
    }
}
