/*
 * Title of the message box that reports a failed copy from the tree.
 */
namespace WelviRo;

public static class PageLayout_Strings
{
    public const string CopyErrorTitle = "Copy error";
}
