/*
 * Texts of the main view model, the reference lookup, the import progress and the definitions
 * window (in Dutch, as the window's own texts are). W looks a dotted key up and WF formats the
 * found text with the caller's arguments; an unknown key comes back as itself.
 */
using System.Globalization;

namespace WelviRo;

/// <summary>
/// Besides fixed constants, W and WF look up the Dutch texts by key, without throwing on an unknown
/// key.
/// </summary>
public static class AppStrings
{
    public const string ReadyStatus = "Ready";
    public const string Dash = "-";
    public const string StorageDash = "-";
    public const string NoSearchIndexAvailable = "No search index is available.";

    public const string ScanningInputFiles = "Scanning input files";
    public const string ImportingHtmArchive = "Importing HTM archive";
    public const string ImportingStoredTurbo = "Importing stored messages";
    public const string ImportCompleted = "Import completed";

    public const string LookupCrumbHome = "Home";
    /// <summary>
    /// These lookup constants are fragments that keep their own leading and trailing spaces and
    /// punctuation.
    /// </summary>
    public const string LookupNoMatches = "No matches for '";
    public const string LookupInAlso = "Not in ";
    public const string LookupRouteArrow = " → ";
    public const string LookupShowMorePrefix = "Show all ";
    public const string LookupShowMoreVersionsMid = " ";
    public const string LookupVersionNotStoredPrefix = "Version ";
    public const string LookupVersionNotStoredReason = " was not stored: ";
    public const string LookupVersionDeclared = "The message declares no version; read on ";
    public const string LookupReadOnLastPrefix = " is not known; read on ";
    public const string LookupReadOnLastSuffix = ", the last version.";
    public const string LookupReadJointly = " is not in ";
    public const string LookupReadJointlyMid = ".";

    /// <summary>
    /// Keys use the dictionary's default comparer, so they match exactly and are case-sensitive. A
    /// {0} in a text is filled in by WF.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["def.lib"] = "Definitiebibliotheek",
        ["def.list.unnamed"] = "(naamloos)",
        ["def.captured"] = "Vastgelegd {0}",
        ["def.item.segment"] = "Segment",
        ["def.item.field"] = "Veld",
        ["def.item.repeats"] = "herhaalt",
        ["def.badge.required"] = "Verplicht",
        ["def.badge.optional"] = "Optioneel",
        ["def.badge.ignored"] = "Genegeerd",
        ["def.compare"] = "Definities vergelijken",
        ["def.exportpdf"] = "PDF exporteren",
        ["def.exportpdf.working"] = "PDF exporteren...",
        ["def.exportpdf.preview"] = "Definitie {0}",
        ["def.exportpdf.failed"] = "PDF exporteren mislukt: {0}",
        ["common.pdf.ready"] = "PDF ready",
    };

    /// <summary>
    /// An unknown key comes back unchanged, so a missing text shows its key instead of failing. For
    /// example, W("def.lib") gives "Definitiebibliotheek" and W("def.none") gives "def.none".
    /// </summary>
    public static string W(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Formats with the current culture. WF("def.captured", x) gives "Vastgelegd " followed by x.
    /// An unknown key has no placeholders, so its arguments are ignored.
    /// </summary>
    public static string WF(string key, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, W(key), args);
}
