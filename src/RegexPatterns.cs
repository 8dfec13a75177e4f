/*
 * Patterns the document view applies to field labels.
 */
namespace WelviRo;

internal static class RegexPatterns
{
    /// <summary>A parenthesized name after a field path, with the spaces before it: "PID-3 (NAME)".</summary>
    public const string ParenthesizedTooltip = @"\s*\([^)]*\)";
}
