/*
 * A modal progress dialog for a cancellable search: the caller takes a token from
 * GetCancellationToken, and the dialog closes with false when the user cancels or with true
 * through CloseWithSuccess.
 */
using System.Threading;
using System.Windows;

namespace WelviRo;

public partial class SearchProgressWindow : Window
{
    private CancellationTokenSource? _cts;

    public SearchProgressWindow(string searchDescription)
    {
        InitializeComponent();
        SearchDescriptionText.Text = searchDescription;
    }

    public CancellationToken GetCancellationToken()
    {
        // Each call replaces the source, so Cancel only reaches tokens from the latest call.
        _cts = new CancellationTokenSource();
        return _cts.Token;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        DialogResult = false;
        Close();
    }

    public void CloseWithSuccess()
    {
        DialogResult = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _cts?.Dispose();
        base.OnClosed(e);
    }
}
