/*
 * Drives the update dialog: it shows the current and offered versions, downloads the installer
 * through UpdateService with percent progress, and then offers to launch it. While a download
 * runs, the release notes are split into lines and shown one at a time in a fading carousel. A
 * thread-pool timer drives the carousel and marshals each tick onto the UI thread. The
 * _isDownloading flag is the shared state: it blocks a second download, makes the remind button
 * cancel instead of close, and makes closing the window cancel the download. A successful download
 * stores _downloadedPath, so the next click on the download button launches the installer.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace WelviRo;

public partial class UpdateWindow : Window
{
    private readonly UpdateService _updateService;
    private readonly UpdateInfo _updateInfo;
    /// <summary>
    /// Set before the await in Download_Click and cleared in its finally block, so it is true only
    /// while DownloadUpdateAsync is pending.
    /// </summary>
    private bool _isDownloading;
    /// <summary>
    /// Null until a download succeeds; ResetDownloadUI clears it again after a failure or
    /// cancellation.
    /// </summary>
    private string? _downloadedPath;
    private List<string> _features = [];
    /// <summary>
    /// Created by StartFeatureCarousel and disposed by StopFeatureCarousel; its callback runs on a
    /// thread-pool thread, not the UI thread.
    /// </summary>
    private System.Threading.Timer? _featureTimer;
    private int _currentFeatureIndex;

    /// <summary>
    /// Icons cycled through for each feature shown in the carousel.
    /// </summary>
    private readonly string[] _featureIcons = ["✦", "◆", "●", "★", "◉"];

    public UpdateWindow(UpdateInfo updateInfo, UpdateService updateService)
    {
        InitializeComponent();
        
        // Apply dark mode title bar on load
        Loaded += (s, e) => App.ApplyTitleBarTheme(this, AppTheme.Dark);
        
        _updateInfo = updateInfo;
        _updateService = updateService;

        // Populate UI
        CurrentVersionText.Text = UpdateService.GetCurrentVersion().ToString(3);
        NewVersionText.Text = updateInfo.Version;
        
        // Parse release notes into features for carousel
        ParseReleaseNotes(updateInfo.ReleaseNotes);
        
        // Set fallback release notes text
        if (!string.IsNullOrWhiteSpace(updateInfo.ReleaseNotes))
        {
            // The notes may hold the two characters backslash and n instead of real line breaks;
            // they are turned into line breaks here, as ParseReleaseNotes also does.
            ReleaseNotesText.Text = updateInfo.ReleaseNotes.Replace("\\n", "\n");
        }
        else
        {
            ReleaseNotesText.Text = "Bug fixes and performance improvements.";
        }

        if (!string.IsNullOrWhiteSpace(updateInfo.ReleaseDate))
        {
            VersionInfoText.Text = $"A new version of WelviRo is available (released {updateInfo.ReleaseDate}).";
        }
    }

    /// <summary>
    /// Fills _features with one entry per non-blank line, after trimming whitespace and leading
    /// bullet characters. For example, the lines "• Faster load" and "- Fixed crash" give "Faster
    /// load" and "Fixed crash". A line made only of bullets is dropped, and if nothing remains the
    /// default text is used, so _features is never empty.
    /// </summary>
    private void ParseReleaseNotes(string? releaseNotes)
    {
        _features.Clear();
        
        if (string.IsNullOrWhiteSpace(releaseNotes))
        {
            _features.Add("Bug fixes and performance improvements");
            return;
        }

        // Split by newlines and clean up each feature
        var lines = releaseNotes.Replace("\\n", "\n")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries);

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // Remove common bullet prefixes
            trimmed = trimmed.TrimStart('•', '-', '*', '·', '►', '→').Trim();
            
            if (!string.IsNullOrEmpty(trimmed))
            {
                _features.Add(trimmed);
            }
        }

        if (_features.Count == 0)
        {
            _features.Add("Bug fixes and performance improvements");
        }
    }

    /// <summary>
    /// Handles three cases: a click during a download is ignored, a click after a finished download
    /// launches the installer, and any other click starts a download.
    /// </summary>
    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_isDownloading) return;

        // If already downloaded, launch installer
        if (_downloadedPath != null)
        {
            LaunchInstaller();
            return;
        }

        _isDownloading = true;
        DownloadButton.Content = "Downloading...";
        DownloadButton.IsEnabled = false;
        RemindLaterButton.Content = "Cancel";
        DownloadProgressPanel.Visibility = Visibility.Visible;

        // Start the feature carousel animation
        StartFeatureCarousel();

        // Progress<T> captures the UI context when created here, so this callback runs on the UI
        // thread and can update the controls directly.
        var progress = new Progress<int>(percent =>
        {
            DownloadProgress.Value = percent;
            DownloadStatusText.Text = $"Downloading... {percent}%";
        });

        try
        {
            _downloadedPath = await _updateService.DownloadUpdateAsync(_updateInfo, progress);
            
            // Stop carousel
            StopFeatureCarousel();
            
            DownloadStatusText.Text = "Download complete!";
            DownloadButton.Content = "Install Now";
            DownloadButton.IsEnabled = true;
            RemindLaterButton.Content = "Install Later";
            
            // Show completion message in the carousel area
            ShowCompletionMessage();
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows no message; the dialog simply returns to its starting state.
            StopFeatureCarousel();
            ResetDownloadUI();
        }
        catch (FileLockedException flex)
        {
            StopFeatureCarousel();
            // Puts each locking process on its own bulleted line, or a single "Unknown process"
            // line when none were reported.
            var processInfo = flex.LockingProcesses.Count > 0
                ? string.Join("\n", flex.LockingProcesses.Select(p => $"  • {p}"))
                : "  • Unknown process";
                
            MessageBox.Show(
                $"Failed to download update - the installer file is locked.\n\n" +
                $"Locked by:\n{processInfo}\n\n" +
                $"Try closing the listed application(s) and try again. " +
                $"This is often caused by antivirus software scanning the file.",
                "Download Error - File Locked",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            ResetDownloadUI();
        }
        catch (Exception ex)
        {
            StopFeatureCarousel();
            MessageBox.Show(
                $"Failed to download update: {ex.Message}",
                "Download Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            ResetDownloadUI();
        }
        finally
        {
            // Cleared in every outcome. After a success _downloadedPath is already set, so the
            // next click goes to LaunchInstaller.
            _isDownloading = false;
        }
    }

    /// <summary>
    /// Shows the first feature at once, then advances every 2.5 seconds. The timer fires on a
    /// thread-pool thread, so each tick uses Dispatcher.Invoke to run CycleToNextFeature on the UI
    /// thread.
    /// </summary>
    private void StartFeatureCarousel()
    {
        _currentFeatureIndex = 0;
        
        // Hide the original release notes, show the carousel panel
        ReleaseNotesText.Visibility = Visibility.Collapsed;
        
        // Show first feature immediately
        FeatureCarouselPanel.Visibility = Visibility.Visible;
        FeatureCarouselPanel.Opacity = 1;
        
        // Update the first feature
        ShowFeature(_currentFeatureIndex);

        // Start cycling timer (every 2.5 seconds)
        _featureTimer = new System.Threading.Timer(
            _ => Dispatcher.Invoke(CycleToNextFeature),
            null,
            TimeSpan.FromSeconds(2.5),
            TimeSpan.FromSeconds(2.5));
    }

    private void StopFeatureCarousel()
    {
        _featureTimer?.Dispose();
        // Setting the field to null makes later calls do nothing.
        _featureTimer = null;
    }

    private void CycleToNextFeature()
    {
        // Stops cycling once the download has ended, and never cycles when there is only one
        // feature to show.
        if (!_isDownloading || _features.Count <= 1) return;

        // Fade out animation
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(300));
        // The index and text change only after the 300 ms fade-out ends, and then a 300 ms fade-in
        // follows, so one change takes 600 ms of each 2.5 s interval.
        fadeOut.Completed += (_, _) =>
        {
            // Modulo wraps the index: with 3 features it runs 0, 1, 2, 0.
            _currentFeatureIndex = (_currentFeatureIndex + 1) % _features.Count;
            ShowFeature(_currentFeatureIndex);
            
            // Fade in animation
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300));
            FeatureCarouselPanel.BeginAnimation(OpacityProperty, fadeIn);
        };
        FeatureCarouselPanel.BeginAnimation(OpacityProperty, fadeOut);
    }

    private void ShowFeature(int index)
    {
        if (index >= 0 && index < _features.Count)
        {
            FeatureText.Text = _features[index];
            
            // Update icon to rotate through icons for variety
            FeatureIcon.Text = _featureIcons[index % _featureIcons.Length];
        }
    }

    /// <summary>
    /// Replaces the carousel content with a green ready message; ResetDownloadUI later restores the
    /// blue icon colour.
    /// </summary>
    private void ShowCompletionMessage()
    {
        FeatureIcon.Text = "✓";
        FeatureIcon.Foreground = new SolidColorBrush(Color.FromRgb(48, 209, 88)); // Green color
        FeatureText.Text = "Ready to install! Click 'Install Now' to update.";
        
        // Fade in to show completion
        var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400));
        // Starting a new animation on Opacity replaces any carousel fade still running.
        FeatureCarouselPanel.BeginAnimation(OpacityProperty, fadeIn);
    }

    private void RemindLater_Click(object sender, RoutedEventArgs e)
    {
        // While a download runs this button reads "Cancel", so it cancels the download and the
        // window stays open.
        if (_isDownloading)
        {
            _updateService.CancelDownload();
            return;
        }

        DialogResult = false;
        Close();
    }

    private void LaunchInstaller()
    {
        if (_downloadedPath == null) return;

        var result = MessageBox.Show(
            "The application will close to install the update. Continue?",
            "Install Update",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        // Only a Yes answer proceeds. If the launch throws, the message shows the downloaded path
        // so the installer can be run by hand.
        if (result == MessageBoxResult.Yes)
        {
            try
            {
                UpdateService.LaunchInstallerAndExit(_downloadedPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to launch installer: {ex.Message}\n\nYou can manually run the installer from:\n{_downloadedPath}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Returns the window to its pre-download state. Clearing _downloadedPath makes the next click
    /// start a fresh download.
    /// </summary>
    private void ResetDownloadUI()
    {
        _downloadedPath = null;
        DownloadButton.Content = "Download & Install";
        DownloadButton.IsEnabled = true;
        RemindLaterButton.Content = "Remind Me Later";
        DownloadProgressPanel.Visibility = Visibility.Collapsed;
        DownloadProgress.Value = 0;
        DownloadStatusText.Text = "Downloading... 0%";
        
        // Reset carousel UI
        ReleaseNotesText.Visibility = Visibility.Visible;
        FeatureCarouselPanel.Visibility = Visibility.Collapsed;
        FeatureIcon.Foreground = new SolidColorBrush(Color.FromRgb(90, 200, 250)); // Reset to blue
    }

    /// <summary>
    /// The carousel timer is stopped first so no ticks are invoked onto a closing window. A
    /// download still running is cancelled.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        StopFeatureCarousel();
        
        if (_isDownloading)
        {
            _updateService.CancelDownload();
        }
        base.OnClosing(e);
    }
}
