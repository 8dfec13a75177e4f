/*
 * Status texts of the tree's copy commands. CopiedFormat names what was copied.
 */
namespace WelviRo;

public static class Application_Strings
{
    public const string CopiedToClipboard = "Copied to clipboard";
    public const string CopyFailedPrefix = "Copy failed: ";

    public static string CopiedFormat(string text) => $"Copied {text} to clipboard";
}
