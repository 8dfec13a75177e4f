/*
 * Parts of the question asked before deleting the messages above or below one message:
 * start + where + middle + scope + end.
 */
namespace WelviRo;

public static class Dialog_Strings
{
    public const string DeleteAboveOrBelowStart = "Do you want to ";
    public const string DeleteAboveOrBelowMiddle = " in ";
    public const string DeleteScopeFiltered = "the filtered list";
    public const string DeleteScopeAll = "the whole file";
    public const string DeleteAboveOrBelowEnd = "?";
}
