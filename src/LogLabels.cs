/*
 * Log prefixes and titles of the main window's search command.
 */
namespace WelviRo;

public static class LogLabels
{
    public const string AdvancedSearchInitFailed = "Advanced search init failed: ";
    public const string SearchTitle = "Search";
}
