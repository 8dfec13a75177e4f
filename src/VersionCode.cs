/*
 * Checks that a token has the shape of a dotted numeric version ID and keeps it exactly as
 * received; no vocabulary is consulted. TryParse does the checks and allocates the string only on
 * success. Create wraps text without any check.
 */
namespace WelviRo;

/// <summary>
/// An HL7v2 version ID as a closed object. It models the
/// <i>structural syntax</i> of a version ID, not the HL7 vocabulary.
/// </summary>
/// <remarks>
/// <para>Version IDs are dotted numeric: <c>2.4</c>, <c>2.5.1</c>, <c>2.7</c> all share this one
/// grammar: at most twelve characters, starting and ending with a digit, with no two dots
/// in a row.</para>
///
/// <para><b>Grammar is validated as received, not normalised.</b></para>
/// </remarks>
public readonly record struct VersionCode
{
    private readonly string? value;

    private VersionCode(string value)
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

    // Checks only that the token is a plausible version ID, not what its components are.
    internal static bool TryParse(ReadOnlySpan<char> span, out VersionCode code)
    {
        // Set first so every early return leaves the default, empty code.
        code = default;
        // Length and the first and last digit are checked up front, so the loop only has to reject
        // doubled dots and non-digits; e.g. 2.5. and .2 fail here.
        if (span.IsEmpty || span.Length > 12 || !char.IsAsciiDigit(span[0]) || !char.IsAsciiDigit(span[^1]))
        {
            return false;
        }

        // Tracks whether the previous character was a dot; 2..5 fails at its second dot.
        bool LastWasDot = false;
        foreach (char Character in span)
        {
            if (Character == '.')
            {
                if (LastWasDot)
                {
                    return false;
                }

                LastWasDot = true;
                continue;
            }

            if (char.IsAsciiDigit(Character))
            {
                LastWasDot = false;
                continue;
            }

            // Any other character, such as the letter in 2.5a1 or a space, rejects the token.
            return false;
        }

        // Not normalised: 02.5 passes and keeps its leading zero, so it does not equal 2.5.
        code = new VersionCode(span.ToString());
        return true;
    }

    // Wraps a string as a version code without validating it.
    internal static VersionCode Create(string raw) => new(raw);
}
