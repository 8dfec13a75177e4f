/*
 * Message-box texts of the main window's import and search commands. Prefixes and suffixes meet
 * the search description or field key the caller inserts.
 */
namespace WelviRo;

public static class MessageStrings
{
    public const string LowDiskSpaceTitle = "Low disk space";
    public const string DefaultMergedFileName = "merged.hl7";
    public const string AdvancedSearchInitFailed = "The advanced search could not be opened.";
    public const string NoMatchesPrefix = "No messages match: ";
    public const string AdvancedSearchNoMatchTitle = "No matches";
    public const string FieldFilterSearchPrefix = "Messages with ";
    public const string FieldFilterSearchSuffix = " present";
    public const string NoFieldFilterMatchesPrefix = "No messages contain ";
    public const string NoFieldFilterMatchesSuffix = ".";
    public const string NoFieldFilterMatchesTitle = "No matches";
}
