using System.Runtime.InteropServices;
using System.Windows;

namespace WelviRo;

/// <summary>
/// Clipboard access that never throws: the clipboard can be held open by another program, and a
/// failed read or write is logged and reported as null or false.
/// </summary>
public static class ClipboardHelper
{
    public static bool TrySetText(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex) when (ex is COMException or ExternalException)
        {
            AppLogger.Warn("Clipboard write failed: " + AppLogger.Describe(ex));
            return false;
        }
    }

    public static string? TryGetText()
    {
        try
        {
            return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        }
        catch (Exception ex) when (ex is COMException or ExternalException)
        {
            AppLogger.Warn("Clipboard read failed: " + AppLogger.Describe(ex));
            return null;
        }
    }
}
