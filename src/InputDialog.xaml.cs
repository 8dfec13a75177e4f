/*
 * Asks for one non-blank line of text in a modal window and returns it trimmed through ResultText,
 * which stays null when the user cancels or closes the window.
 */
using System.Windows;
using LangG = WelviRo.Properties.Strings;

namespace WelviRo;

/// <summary>
/// Reusable single-line input dialog.
/// Returns the entered text in <see cref="ResultText"/> when <see cref="DialogResult"/> is true.
/// </summary>
public partial class InputDialog : Window
{
    /// <summary>
    /// The text entered by the user. Valid only when <see cref="Window.DialogResult"/> is true.
    /// </summary>
    public string? ResultText { get; private set; }

    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        InitializeComponent();
        ApiPayloads.WindowHelper.Apply(this);
        Title            = title;
        PromptText.Text  = prompt;
        InputBox.Text    = defaultValue;

        // Focus and selection wait for Loaded, so typing replaces the default value at once.
        Loaded += (s, e) =>
        {
            App.ApplyCurrentTitleBarTheme(this);

            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        string text = InputBox.Text?.Trim() ?? "";
        // Whitespace-only input counts as empty: a warning is shown and the dialog stays open.
        if (string.IsNullOrEmpty(text))
        {
            MessageBox.Show(this, LangG.InputDialogMsgEmpty, Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ResultText      = text;
        DialogResult    = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
