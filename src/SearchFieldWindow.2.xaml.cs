/*
 * A modal prompt that collects one non-blank search term for a named field; the caller reads
 * SearchValue once the dialog returns true.
 */
using System.Windows;

namespace WelviRo;

public partial class SearchFieldWindow : Window
{
    public string SearchValue { get; private set; }

    public SearchFieldWindow(string fieldLabel)
    {
        InitializeComponent();
        Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
        Title = $"Search in {fieldLabel}";
        TitleText.Text = $"Search in {fieldLabel}:";
    }

    private void Search_Click(object sender, RoutedEventArgs e)
    {
        // Empty or whitespace-only input keeps the dialog open with a hint; otherwise the trimmed
        // text is stored before DialogResult closes it.
        var value = SearchTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            MessageBox.Show(this, "Please enter a search value.", "Search", MessageBoxButton.OK, MessageBoxImage.Information);
            SearchTextBox.Focus();
            return;
        }
        SearchValue = value;
        DialogResult = true;
        Close();
    }
}
