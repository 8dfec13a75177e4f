/*
 * Indeterminate progress dialog for a search. The worker takes a token from GetCancellationToken,
 * Cancel signals it and closes with false, and CloseWithSuccess closes with true. The source is
 * disposed when the window closes.
 */
using System;
using System.Threading;
using System.Windows;
using ApiPayloads;

namespace WelviRo
{
    public partial class SearchProgressWindow : Window
    {
        private CancellationTokenSource? _cts;

        public SearchProgressWindow(string searchDescription)
        {
            InitializeComponent();

            WindowHelper.a(this);

            SearchDescriptionText.Text = searchDescription;
        }

        public CancellationToken GetCancellationToken()
        {
            // Each call makes a new source and drops the earlier one, so the button cancels only
            // the latest token.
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
            // Uses no dispatcher, so it must be called on the window's thread.
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            _cts?.Dispose();
            base.OnClosed(e);
        }
    }
}
