using System.Globalization;

namespace WelviRo;

/// <summary>
/// Picks the Portuguese or the English wording of a message by the user-interface language.
/// </summary>
public static class LocalizedText
{
    public static string Sl(string en, string pt)
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt" ? pt : en;
}
