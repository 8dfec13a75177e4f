using System.Windows;

namespace WelviRo;

/// <summary>
/// Asks for one line of text in the app's input dialog, owned by the window of the calling view.
/// The answer is null when the dialog is cancelled.
/// </summary>
public static class CustomInputDialog
{
    public static Task<string?> ShowAsync(FrameworkElement owner, string title, string prompt, int labelWidth = 0)
    {
        var dialog = new InputDialog(title, prompt) { Owner = Window.GetWindow(owner) };
        return Task.FromResult(dialog.ShowDialog() == true ? dialog.ResultText : null);
    }
}
