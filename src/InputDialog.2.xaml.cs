/*
 * Asks for one line of text: it shows the prompt and default value, focuses the box with its text
 * selected on load, and on OK returns the trimmed text in ResultText with DialogResult true.
 */
using System.Windows;

namespace WelviRo;

/// <summary>
/// Simple input dialog for entering a name/text value.
/// </summary>
public partial class InputDialog
{
    public string? ResultText { get; private set; }

    public InputDialog(string title, string prompt, string defaultValue = "")
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        InputBox.Text = defaultValue;
        Loaded += (s, e) =>
        {
            App.ApplyCurrentTitleBarTheme(this);
            InputBox.Focus();
            InputBox.SelectAll();
        };
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input trims to empty and is rejected with a warning, so the dialog stays
        // open and ResultText keeps its earlier value.
        var text = InputBox.Text?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            MessageBox.Show(this, "Please enter a name.", Title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        ResultText = text;
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
