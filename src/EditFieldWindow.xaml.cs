/*
 * Edits one field value in a modal dialog and reports whether the value should apply only to the
 * current message or to every message the filter matches. The caller reads NewValue and
 * ApplyToAllMessages after ShowDialog returns true. The Cancel button does not set DialogResult to
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using ApiPayloads;

namespace WelviRo
{
    public partial class EditFieldWindow : Window
    {
        public EditFieldWindow(string fieldLabel, string currentValue, long totalMessages)
        {
            InitializeComponent();
            WindowHelper.Attach(this);

            Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);

            FieldLabel.Text = $"Field: {fieldLabel}";
            ValueTextBox.Text = currentValue;

            // Only show the scope options when there is more than one message to apply to
            if (totalMessages <= 1)
            {
                // With the card hidden, the default "This message only" stays checked, so
                // ApplyToAllMessages is false.
                ScopeCard.Visibility = Visibility.Collapsed;
            }
            else
            {
                // N0 adds group separators for the current culture: for example, 12345 shows
                // "(12,345 total, including this one)".
                AllMessagesDescription.Text = $"Apply this same value to every other message the filter matches ({totalMessages:N0} total, including this one).";
            }

            ValueTextBox.Focus();
            ValueTextBox.SelectAll();
        }

        public string NewValue => ValueTextBox.Text;

        /// <summary>
        /// True if the user chose to apply the change to every message matching the current filter,
        /// rather than only the message currently displayed.
        /// </summary>
        public bool ApplyToAllMessages => AllMessagesRadio.IsChecked == true;

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
