/*
 * Start screen that raises one of three events for the hosting window to act on; it opens nothing
 * itself. The drag handlers only show the drop overlay while files are dragged over it and hide it
 * again on leave or drop; dropped files are not read here.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace WelviRo
{
    public partial class WelcomeView : UserControl
    {
        public event EventHandler? OpenLocalFilesRequested;
        public event EventHandler? ConnectRemoteRequested;
        public event EventHandler? NewDocumentRequested;

        public WelcomeView()
        {
            InitializeComponent();
        }

        private void WelcomeView_DragEnter(object sender, DragEventArgs e)
        {
            // Only file drags show the overlay; other data leaves it hidden.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                DropOverlay.Visibility = Visibility.Visible;
        }

        private void WelcomeView_DragLeave(object sender, DragEventArgs e)
        {
            DropOverlay.Visibility = Visibility.Collapsed;
        }

        private void WelcomeView_Drop(object sender, DragEventArgs e)
        {
            DropOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void OpenLocalFiles_Click(object sender, RoutedEventArgs e)
            => OpenLocalFilesRequested?.Invoke(this, EventArgs.Empty);

        private void ConnectRemote_Click(object sender, RoutedEventArgs e)
            => ConnectRemoteRequested?.Invoke(this, EventArgs.Empty);

        private void NewDocument_Click(object sender, RoutedEventArgs e)
            => NewDocumentRequested?.Invoke(this, EventArgs.Empty);
    }
}
