/*
 * Shows an available release, downloads it on request and then hands control to the installer. The
 * constructor fills the version labels and turns the release notes into a list of feature lines.
 * Download_Click runs the download while a timer-driven carousel cycles those lines with fade
 * animations, and a Progress<int> reports the percentage. When the download succeeds, the same
 * button becomes "Restart & Install", which leads to LaunchInstaller. _isDownloading and
 * _downloadedPath together decide what each button does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WelviRo
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateService _updateService;
        private readonly UpdateInfo _updateInfo;
        /// <summary>
        /// Lines shown by the carousel, filled by ParseReleaseNotes; after construction the list is
        /// never empty because a generic line is added when nothing else is found.
        /// </summary>
        private List<string> _features = new();
        /// <summary>
        /// True only while the download is awaited; it blocks re-entry, turns the left button into
        /// Cancel, and makes carousel ticks do nothing once it is cleared.
        /// </summary>
        private bool _isDownloading;
        /// <summary>
        /// Non-null after a successful download, so the next Download_Click launches the installer
        /// instead of downloading again; ResetDownloadUI clears it.
        /// </summary>
        private string? _downloadedPath;
        /// <summary>
        /// Fires on a thread-pool thread, so its callback has to marshal to the UI thread.
        /// </summary>
        private System.Threading.Timer? _featureTimer;
        private int _currentFeatureIndex;
        /// <summary>
        /// Chosen by feature index modulo the array length, so with five entries the sixth feature
        /// reuses the first icon.
        /// </summary>
        private readonly string[] _featureIcons = new[] { "\u2728", "\ud83d\ude80", "\ud83d\udd27", "\ud83d\udca1", "\u2b50" };

        public UpdateWindow(UpdateInfo updateInfo, UpdateService updateService)
        {
            InitializeComponent();
            ApiPayloads.WindowHelper.a(this);

            Loaded += (_, _) => App.ApplyTitleBarTheme(this, AppTheme.Dark);

            _updateInfo = updateInfo;
            _updateService = updateService;
            // Only the first three version components are shown.
            CurrentVersionText.Text = UpdateService.GetCurrentVersion().ToString(3);
            NewVersionText.Text = updateInfo.Version;

            // Parse release notes into feature highlights
            ParseReleaseNotes(updateInfo.ReleaseNotes);

            if (!string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes))
            {
                ReleaseNotesText.Text = updateInfo.ReleaseNotes
                    .Replace("\r\n", "\n");
            }
            else
            {
                ReleaseNotesText.Text = "This update includes bug fixes and performance improvements.";
            }

            if (!string.IsNullOrWhiteSpace(updateInfo.ReleaseDate))
            {
                // Set only when a date is present; otherwise the line stays empty.
                VersionInfoText.Text = "Ready to install \u2014 released " + updateInfo.ReleaseDate + ".";
            }
        }

        private void ParseReleaseNotes(string? releaseNotes)
        {
            // Cleared first so that parsing again never duplicates entries.
            _features.Clear();
            
            if (string.IsNullOrWhiteSpace(releaseNotes))
            {
                _features.Add("Performance improvements and bug fixes");
                return;
            }

            // Split by newlines and clean up bullet points
            var lines = releaseNotes.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // TrimStart removes any run of leading bullet marks, then the final Trim drops the
                // space after them, e.g. "  - Faster parsing" becomes "Faster parsing" and "-- x"
                // becomes "x".
                var cleaned = line.Trim().TrimStart('•', '-', '*', '·', '►', '→').Trim();
                if (!string.IsNullOrEmpty(cleaned))
                {
                    _features.Add(cleaned);
                }
            }

            // If no features extracted, add a generic one
            if (_features.Count == 0)
            {
                _features.Add("Performance improvements and bug fixes");
            }
        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            if (_isDownloading) return;
            // After a successful download this button is the install button.
            if (_downloadedPath != null)
            {
                LaunchInstaller();
                return;
            }

            _isDownloading = true;
            DownloadButton.Content = "Downloading\u2026";
            DownloadButton.IsEnabled = false;
            RemindLaterButton.Content = "Cancel";
            DownloadProgressPanel.Visibility = Visibility.Visible;

            // Start animated feature display
            StartFeatureCarousel();

            // Progress<int> is created on the UI thread and posts its callbacks back to it, so
            // UpdateProgress can touch controls directly.
            var progress = new Progress<int>(UpdateProgress);
            try
            {
                // On success the returned path is kept, which switches the button's meaning to
                // install.
                _downloadedPath = await _updateService.DownloadUpdateAsync(_updateInfo, progress);

                // Stop animation
                StopFeatureCarousel();

                DownloadStatusText.Text = "Download complete. Click \u201cRestart & Install\u201d to apply the update.";
                DownloadButton.Content = "Restart & Install";
                DownloadButton.IsEnabled = true;
                RemindLaterButton.Content = "Remind Me Later";

                // Show completion in feature display
                ShowCompletionMessage();
            }
            catch (OperationCanceledException)
            {
                StopFeatureCarousel();
                ResetDownloadUI();
            }
            catch (FileLockedException ex)
            {
                StopFeatureCarousel();
                // Locking processes are listed one per line, or a generic phrase when none are
                // known; the advice line then picks its wording from the count (one, several or
                // zero).
                var procs = ex.LockingProcesses.Count > 0
                    ? string.Join("\n", ex.LockingProcesses.Select(c => $"  - {c}"))
                    : "an unknown process";
                MessageBox.Show(
                    $"Update downloaded successfully.\n\nHowever, the downloaded file could not be verified because it is locked by:\n{procs}\n\n" +
                    $"The integrity check has been skipped due to this file lock.\n" +
                    $"{(ex.LockingProcesses.Count == 1 ? "Please close the application and re-download the update." : ex.LockingProcesses.Count > 1 ? "Please close the applications and re-download the update." : "Please close all third-party applications and re-download the update.")}",
                    "Update Downloaded (Verification Skipped)",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                ResetDownloadUI();
            }
            catch (Exception ex)
            {
                StopFeatureCarousel();
                MessageBox.Show("Download failed: " + ex.Message, "Update Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ResetDownloadUI();
            }
            finally
            {
                // Runs on every path, so the flag is clear before the user can click again and
                // carousel ticks stop having any effect.
                _isDownloading = false;
            }
        }

        private void StartFeatureCarousel()
        {
            // Each download starts the carousel from the first feature.
            _currentFeatureIndex = 0;
            // The notes and the carousel share one grid cell, so only one of them is visible at a
            // time.
            ReleaseNotesText.Visibility = Visibility.Collapsed;
            FeatureCarouselPanel.Visibility = Visibility.Visible;
            FeatureCarouselPanel.Opacity = 1;

            // Show first feature
            ShowFeature(_currentFeatureIndex);

            // Start timer for cycling features
            _featureTimer = new System.Threading.Timer(_ =>
            {
                // The first tick comes 2.5 s after start and then every 2.5 s.
                Dispatcher.Invoke(CycleToNextFeature);
            }, null, TimeSpan.FromSeconds(2.5), TimeSpan.FromSeconds(2.5));
        }

        private void StopFeatureCarousel()
        {
            _featureTimer?.Dispose();
            _featureTimer = null;
        }

        private void CycleToNextFeature()
        {
            // With a single feature there is nothing to cycle, and ticks after the download has
            // ended are ignored.
            if (!_isDownloading || _features.Count <= 1) return;

            // Fade out current feature
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
            // The text is swapped only after the fade-out finishes, so the change is never seen at
            // full opacity. With 3 features the index runs 0, 1, 2, 0.
            fadeOut.Completed += (_, _) =>
            {
                // Move to next feature
                _currentFeatureIndex = (_currentFeatureIndex + 1) % _features.Count;
                ShowFeature(_currentFeatureIndex);

                // Fade back in
                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
                FeatureCarouselPanel.BeginAnimation(OpacityProperty, fadeIn);
            };
            FeatureCarouselPanel.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void ShowFeature(int index)
        {
            // Out-of-range indexes leave the current text and icon unchanged.
            if (index >= 0 && index < _features.Count)
            {
                FeatureText.Text = _features[index];
                FeatureIcon.Text = _featureIcons[index % _featureIcons.Length];
            }
        }

        private void ShowCompletionMessage()
        {
            FeatureIcon.Text = "✓";
            // Falls back to green when the SuccessBrush resource is not found.
            FeatureIcon.Foreground = TryFindResource("SuccessBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Green;
            FeatureText.Text = "Ready to install! Click 'Restart & Install' to apply the update immediately.";
            
            // Starts from 0, so the message fades in whatever opacity the carousel left behind.
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400));
            FeatureCarouselPanel.BeginAnimation(OpacityProperty, fadeIn);
        }

        private void UpdateProgress(int percent)
        {
            // The percentage maps directly onto the bar's 0–100 range.
            DownloadProgress.Value = percent;
            DownloadStatusText.Text = "Downloading\u2026 " + percent + "%";
        }

        private void RemindLater_Click(object sender, RoutedEventArgs e)
        {
            // During a download this button only requests cancellation; the window stays open, and
            // the cancel branch of Download_Click resets the UI.
            if (_isDownloading)
            {
                _updateService.CancelDownload();
                return;
            }
            // Reports to the caller of ShowDialog that the update was deferred.
            DialogResult = false;
            Close();
        }

        private void LaunchInstaller()
        {
            if (_downloadedPath == null) return;
            var confirm = MessageBox.Show(
                "The application will close and the installer will restart it automatically when the update is complete.\n\nProceed?",
                "Install Update",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // Kept in a local so the path is fixed before the main-window steps run.
            var path = _downloadedPath;

            // Check for unsaved changes before closing
            var mainWin = Owner as MainWindow
                       ?? Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWin == null)
            {
                AppLogger.Warn("LaunchInstaller: MainWindow not found; skipping unsaved-changes check and session save.");
            }
            // If the user keeps unsaved changes, installing stops here with the download kept, so
            // it can be retried.
            if (mainWin != null && !mainWin.ConfirmDiscardUnsavedChanges()) return;

            // Save session state before installing
            try { mainWin?.SaveSessionState(forInstaller: false); } catch (Exception ex)
            {
                AppLogger.Error("Failed to save session state before update installation", ex);
            }

            try
            {
                // If the installer cannot start, the app stays open and the message shows where
                // the file is.
                UpdateService.StartInstaller(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to start the installer: " + ex.Message + "\n\nThe update file was saved to:\n" + path,
                    "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The process exits only after the installer has been started.
            Environment.Exit(0);
        }

        private void ResetDownloadUI()
        {
            // Clearing the path sends the next click back to downloading.
            _downloadedPath = null;
            DownloadButton.Content = "Download & Install";
            DownloadButton.IsEnabled = true;
            RemindLaterButton.Content = "Remind Me Later";
            DownloadProgressPanel.Visibility = Visibility.Collapsed;
            DownloadProgress.Value = 0;
            DownloadStatusText.Text = "Downloading\u2026 0%";
            ReleaseNotesText.Visibility = Visibility.Visible;
            FeatureCarouselPanel.Visibility = Visibility.Collapsed;
            // Restores the icon colour that ShowCompletionMessage changed.
            FeatureIcon.Foreground = TryFindResource("AccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.DodgerBlue;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            StopFeatureCarousel();
            // Closing mid-download stops the carousel and cancels the transfer.
            if (_isDownloading) _updateService.CancelDownload();
            base.OnClosing(e);
        }
    }
}
