/*
 * Window titles read as Windows.X.
 */
namespace WelviRo;

public static class Windows
{
    public const string Export_ExportFilteredMessages = "Export filtered messages";
}
