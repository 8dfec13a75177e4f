/*
 * Three-button modal dialog whose two save buttons both return true and differ only in
 * SaveLocally. Cancel returns false, so callers check DialogResult before reading SaveLocally.
 */
using System.Windows;
using ApiPayloads;

namespace WelviRo
{
    public partial class SaveAsChoiceDialog : Window
    {
        /// <summary>
        /// Stays false after a cancel or a frame close, so it has meaning only after a true result.
        /// </summary>
        public bool SaveLocally { get; private set; }

        public SaveAsChoiceDialog()
        {
            InitializeComponent();

            WindowHelper.a(this);
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
        }

        void SaveLocally_Click(object sender, RoutedEventArgs e)
        {
            SaveLocally = true;
            DialogResult = true;
            Close();
        }

        void SaveRemote_Click(object sender, RoutedEventArgs e)
        {
            SaveLocally = false;
            DialogResult = true;
            Close();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
