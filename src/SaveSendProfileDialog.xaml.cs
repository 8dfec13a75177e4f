/*
 * Modal dialog that asks for a send profile name and exposes the trimmed result in ProfileName
 * once DialogResult is true. Blank input disables Save while typing and is refused again on click.
 */
using System.Windows;
using System.Windows.Controls;
using ApiPayloads;

namespace WelviRo
{
    public partial class SaveSendProfileDialog : Window
    {
        public string ProfileName { get; private set; } = Resources2.UiStrings.al();

        public SaveSendProfileDialog(string? initialName = null)
        {
            InitializeComponent();

            WindowHelper.a(this);
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);

            if (!string.IsNullOrWhiteSpace(initialName))
            {
                // Setting Text raises TextChanged, so the button state follows the prefilled name.
                NameTextBox.Text = initialName;
                NameTextBox.SelectAll();
            }
        }

        private void NameTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SaveButton.IsEnabled = !string.IsNullOrWhiteSpace(NameTextBox.Text);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var name = NameTextBox.Text?.Trim();

            // Guards a click made before any TextChanged has disabled the button.
            if (string.IsNullOrEmpty(name))
                return;

            ProfileName = name;
            DialogResult = true;
            Close();
        }
    }
}
