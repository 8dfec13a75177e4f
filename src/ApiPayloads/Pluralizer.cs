using System.Globalization;

namespace ApiPayloads;

/// <summary>
/// Count-aware nouns: exactly 1 takes the singular, any other count the plural, which is the
/// given one or else the singular with an "s" added.
/// </summary>
public static class Pluralizer
{
    public static string ChooseForm(long count, string singular, string? plural)
        => count == 1 ? singular : plural ?? singular + "s";

    /// <summary>The count with thousands separators, a space, and the matching noun.</summary>
    public static string FormatWithCount(long count, string singular, string? plural)
        => count.ToString("N0", CultureInfo.InvariantCulture) + " " + ChooseForm(count, singular, plural);
}
