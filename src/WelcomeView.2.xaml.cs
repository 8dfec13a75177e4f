/*
 * Start page control that does no work itself: each of its three buttons raises a matching event
 * with no data, leaving any subscriber to open files, connect remotely or create a document.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelviRo;

public partial class WelcomeView : UserControl
{
    public event EventHandler? OpenLocalFilesRequested;
    public event EventHandler? ConnectRemoteRequested;
    public event EventHandler? NewDocumentRequested;

    public WelcomeView()
    {
        InitializeComponent();
    }

    private void OpenLocalFiles_Click(object sender, RoutedEventArgs e)
    {
        OpenLocalFilesRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ConnectRemote_Click(object sender, RoutedEventArgs e)
    {
        ConnectRemoteRequested?.Invoke(this, EventArgs.Empty);
    }

    private void NewDocument_Click(object sender, RoutedEventArgs e)
    {
        NewDocumentRequested?.Invoke(this, EventArgs.Empty);
    }
}
