/*
 * Progress dialog for a save that runs off the UI thread. The worker gets a token through
 * GetCancellationToken, or supplies its own source first. It then reports through UpdateStatus,
 * UpdateProgress and SetComplete, each marshalled onto the window's thread with Dispatcher.Invoke,
 * and finishes with CloseWithSuccess. Cancel signals the shared source and closes with a false
 * result.
 */
using System.Threading;
using System.Windows;
using System.IO;
using System.Windows.Interop;
using ApiPayloads;

namespace WelviRo
{
    public partial class SaveProgressWindow : Window
    {
        /// <summary>
        /// Shared between the worker and the Cancel button. It is null until one of the two methods
        /// below supplies it.
        /// </summary>
        private CancellationTokenSource? _cts;

        public SaveProgressWindow()
        {
            InitializeComponent();

            WindowHelper.a(this);
        }

        public void SetCancellationTokenSource(CancellationTokenSource cts)
        {
            _cts = cts;
        }

        /// <summary>
        /// Creates the source lazily, so repeated calls return tokens of one source.
        /// </summary>
        public CancellationToken GetCancellationToken()
        {
            if (_cts == null)
            {
                _cts = new CancellationTokenSource();
            }

            return _cts.Token;
        }

        public void UpdateStatus(string status)
        {
            Dispatcher.Invoke(() => StatusText.Text = status);
        }

        public void UpdateProgress(int messagesExported, int totalMessages, int filesCreated, string currentFile)
        {
            Dispatcher.Invoke(() =>
            {
                ProgressText.Text = $"{messagesExported:N0} of {totalMessages:N0} {Pluralizer.ChooseForm(totalMessages, Resources2.UiStrings.aEl(), null)}";

                if (filesCreated > 1)
                {
                    FileNameText.Text = $"{Resources2.UiStrings.BoD()}{filesCreated}{Resources2.UiStrings.ac()}{Path.GetFileName(currentFile)}";
                }
                else
                {
                    FileNameText.Text = Path.GetFileName(currentFile);
                }

                if (totalMessages > 0)
                {
                    // The bar runs from 0 to 1, so the value is a fraction: 250 of 1,000 gives
                    // 0.25. The guard avoids dividing by a zero total.
                    ProgressBar.Value = (double)messagesExported / totalMessages;
                }
            });
        }

        public void SetComplete(int totalMessages, int filesCreated)
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = Resources2.UiStrings.Bod();
                ProgressText.Text = $"{totalMessages:N0} {(totalMessages == 1 ? Resources2.UiStrings.aEl() : Resources2.UiStrings.aIn())}{Resources2.UiStrings.BoE()}{filesCreated} {(filesCreated == 1 ? Resources2.UiStrings.aNI() : Resources2.UiStrings.aNh())}";
                ProgressBar.Value = 1.0; // 100%
            });
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            DialogResult = false;
            Close();
        }

        public void CloseWithSuccess()
        {
            Dispatcher.Invoke(() =>
            {
                // DialogResult can be set only on a window opened with ShowDialog, so it is set
                // only in a modal state. Otherwise the window just closes.
                if (ComponentDispatcher.IsThreadModal)
                {
                    DialogResult = true;
                }
                Close();
            });
        }
    }
}
