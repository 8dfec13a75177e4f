/*
 * Modal dialog that asks whether patient data is removed from the selected message or messages, or
 * from all messages. The caller reads RemoveFromAllMessages after DialogResult is true, and the
 * constructor arguments decide which scope options appear.
 */
using System.Windows;
using ApiPayloads;

namespace WelviRo
{
    public partial class RemovePhiWindow : Window
    {
        public RemovePhiWindow(long totalMessages, int selectedCount)
        {
            InitializeComponent();

            WindowHelper.a(this);
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);

            // With one message or none there is nothing to choose, so the scope panel is hidden
            // and the answer is forced to all messages.
            if (totalMessages <= 1)
            {
                ScopePanel.Visibility = Visibility.Collapsed;
                AllMessagesRadio.IsChecked = true;
                return;
            }

            AllMessagesDescription.Text =
                $"{Resources2.UiStrings.aYh()}{totalMessages:N0}{Resources2.UiStrings.aYI()}";

            // A selected count of 1 leaves the first option's texts untouched. Above 1 it is
            // relabelled with the count, and 0 disables it and selects all messages instead.
            if (selectedCount > 1)
            {
                SelectedMessagesTitle.Text = Resources2.UiStrings.aYi();
                SelectedMessagesDescription.Text =
                    $"{Resources2.UiStrings.aYJ()}{selectedCount:N0}{Resources2.UiStrings.aFc()}";
            }
            else if (selectedCount < 1)
            {
                SingleMessageRadio.IsEnabled = false;
                AllMessagesRadio.IsChecked = true;
            }
        }

        public bool RemoveFromAllMessages => AllMessagesRadio.IsChecked == true;

        void RemovePhi_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
