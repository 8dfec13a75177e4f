namespace WelviRo;

/// <summary>
/// Picks the singular or plural form of a word for a count; without a plural form an "s" is added.
/// </summary>
public static class Pluralizer
{
    public static string ChooseForm(long count, string singular, string? plural) =>
        count == 1 ? singular : plural ?? singular + "s";

    public static string FormatWithCount(long count, string singular, string? plural) =>
        $"{count:N0} {ChooseForm(count, singular, plural)}";
}
