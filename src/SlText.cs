/*
 * The Sl(english, portuguese) helper of the remote-file classes: the Portuguese text when the
 * user's UI language is Portuguese, otherwise the English one.
 */
using System.Globalization;

namespace WelviRo;

internal static class SlText
{
    internal static string Sl(string en, string pt) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pt" ? pt : en;
}
