/*
 * Texts of the advanced search: the "any" choices of the field and component lists and the words
 * that describe a criteria group and the whole search, e.g. "(PID.3 must exist with phrase 'x')".
 */
namespace WelviRo;

public static class BoundTextStrings
{
    public const string Advanced_AnyField = "(Any field)";
    public const string Advanced_AnyComponent = "(Any component)";
    public const string Advanced_MustExist = " must exist";
    public const string Advanced_MustNotExist = " must not exist";
    public const string Advanced_WithPhrase = " with phrase '";
    public const string Advanced_PhraseEndQuote = "'";
    public const string Advanced_CaseInsensitive = " (case-insensitive)";
    public const string Advanced_GroupPrefix = "(";
    public const string Advanced_GroupSuffix = ")";
    public const string Advanced_AndWithSpaces = " AND ";
    public const string Advanced_OrWithSpaces = " OR ";
    public const string Results_None = "None";
}
