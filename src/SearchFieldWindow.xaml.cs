/*
 * Modal prompt for a value to search within one field. The field label is appended to both the
 * window title and the heading. SearchValue holds the trimmed input only when DialogResult is
 * true.
 */
using System.Windows;
using ApiPayloads;

namespace WelviRo
{
    public partial class SearchFieldWindow : Window
    {
        public string? SearchValue { get; private set; }

        public SearchFieldWindow(string fieldLabel)
        {
            InitializeComponent();

            WindowHelper.a(this);
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);

            Title = Resources2.UiStrings.aYm() + fieldLabel;
            TitleText.Text = Resources2.UiStrings.aYm() + fieldLabel + Resources2.UiStrings.fo();
        }

        private void Search_Click(object sender, RoutedEventArgs e)
        {
            var value = SearchTextBox.Text?.Trim();

            // Blank or whitespace input shows a message and returns focus to the box. The dialog
            // stays open instead of closing with an empty value.
            if (string.IsNullOrEmpty(value))
            {
                MessageBox.Show(
                    this,
                    Resources2.UiStrings.aYN(),
                    Resources2.UiStrings.aTc(),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
                SearchTextBox.Focus();
                return;
            }

            SearchValue = value;
            DialogResult = true;
            Close();
        }
    }
}
