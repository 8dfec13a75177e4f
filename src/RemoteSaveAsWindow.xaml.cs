/*
 * Modal dialog that shows a remote directory and a proposed file name, then reports one of three
 * outcomes through Choice and DialogResult. The caller shows it modally and afterwards reads
 * Choice and RemoteFileName. Only SaveRemote requires a nonblank name, so a local save or a cancel
 * can close with the text box empty.
 */
using System;
using System.Windows;
using ApiPayloads;

namespace WelviRo
{
    public partial class RemoteSaveAsWindow : Window
    {
        public enum SaveAsChoice
        {
            Cancel,
            SaveRemote,
            SaveLocal
        }

        /// <summary>
        /// Starts at Cancel, so closing the window by its frame leaves Choice at Cancel even though
        /// no button handler ran.
        /// </summary>
        public SaveAsChoice Choice { get; private set; } = SaveAsChoice.Cancel;

        /// <summary>
        /// Trimmed on every read, so "  out.hl7 " yields "out.hl7".
        /// </summary>
        public string RemoteFileName => FileNameTextBox.Text.Trim();

        public RemoteSaveAsWindow(
            string remoteDirectory,
            string defaultFileName)
        {
            InitializeComponent();

            WindowHelper.a(this);

            RemotePathText.Text = remoteDirectory;
            FileNameTextBox.Text = defaultFileName;

            // Focus is set in Loaded because the text box cannot take keyboard focus before the
            // window is shown. Selecting all lets typing replace the default name.
            Loaded += (s, e) =>
            {
                App.ApplyCurrentTitleBarTheme(this);
                FileNameTextBox.Focus();
                FileNameTextBox.SelectAll();
            };
        }

        void SaveRemote_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(FileNameTextBox.Text))
            {
                MessageBox.Show(this, Resources2.UiStrings.aYE(), Resources2.UiStrings.aYe(), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Choice = SaveAsChoice.SaveRemote;
            DialogResult = true;
            Close();
        }

        void SaveLocally_Click(object sender, RoutedEventArgs e)
        {
            Choice = SaveAsChoice.SaveLocal;
            DialogResult = true;
            Close();
        }

        void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Choice = SaveAsChoice.Cancel;
            DialogResult = false;
            Close();
        }
    }
}
