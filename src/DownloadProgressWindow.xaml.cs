/*
 * Shows the progress of a download that runs elsewhere and lets the user stop it. The caller
 * passes in its CancellationTokenSource, then calls the update methods from any thread, and each
 * one hands its change to the window's dispatcher. The bar starts indeterminate and switches to a
 * determinate fraction on the first progress report.
 */
using System.Threading;
using System.Windows;
using ApiPayloads;

namespace WelviRo
{
    public partial class DownloadProgressWindow : Window
    {
        private CancellationTokenSource _cts;
        private string _detail = "";

        public DownloadProgressWindow()
        {
            InitializeComponent();
            WindowHelper.Attach(this);
        }

        /// <summary>
        /// Until this is called, Cancel only closes the window and signals nothing.
        /// </summary>
        public void SetCancellationTokenSource(CancellationTokenSource cts)
        {
            _cts = cts;
        }

        public void UpdateStatus(string status)
        {
            // Dispatcher.Invoke is synchronous, so a worker thread calling this waits until the UI
            // thread has applied the text.
            Dispatcher.Invoke(() => StatusText.Text = status);
        }

        /// <summary>
        /// Shows the current file name being downloaded
        /// </summary>
        public void UpdateFileName(string fileName)
        {
            Dispatcher.Invoke(() => FileNameText.Text = fileName ?? "");
        }

        /// <summary>
        /// Shows detailed transfer info
        /// </summary>
        public void UpdateDetail(string detail)
        {
            Dispatcher.Invoke(() => TransferDetailText.Text = detail ?? "");
        }

        /// <summary>
        /// Updates the progress bar value
        /// </summary>
        public void UpdateProgress(double progress)
        {
            // Maximum is 1 in the XAML, so progress is a fraction: for example, 0.25 fills a
            // quarter of the bar. Once a value has been reported, the bar stays determinate unless
            // SetIndeterminate(true) is called.
            Dispatcher.Invoke(() =>
            {
                var bar = ProgressBar;

                if (bar.IsIndeterminate)
                {
                    bar.IsIndeterminate = false;
                }

                bar.Value = progress;
            });
        }

        /// <summary>
        /// A remote download report: the bar takes the batch percentage, the texts the file and
        /// its bytes.
        /// </summary>
        public void UpdateProgress(double percentComplete, (string CurrentFileName, int FileIndex, int TotalFiles, long BytesDownloaded, long TotalBytes) details)
        {
            UpdateProgress(percentComplete / 100);
            UpdateFileName(details.CurrentFileName);
            _detail = $"{details.FileIndex}/{details.TotalFiles}: {ProgressEstimator.FormatBytes(details.BytesDownloaded)} / {ProgressEstimator.FormatBytes(details.TotalBytes)}";
            UpdateDetail(_detail);
        }

        /// <summary>
        /// Adds the transfer speed to the detail line; null (not measured yet) leaves it as it is.
        /// </summary>
        public void UpdateSpeed(double? bytesPerSecond)
        {
            if (bytesPerSecond is { } speed)
                UpdateDetail($"{_detail}  ({ProgressEstimator.FormatBytes((long)speed)}/s)");
        }

        public void SetIndeterminate(bool isIndeterminate)
        {
            Dispatcher.Invoke(() => ProgressBar.IsIndeterminate = isIndeterminate);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            Close();
        }
    }
}
