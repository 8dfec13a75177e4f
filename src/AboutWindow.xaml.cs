/*
 * Fills an About window from the running assembly's version, the saved result of the last update
 * check and the license service, then loads the changelog list. The constructor sets the version
 * string before the other steps because the changelog step uses it to choose which entry to select
 * first. The update-check and license text are worked out once, in the constructor. Selecting a
 * list entry fills the detail pane through the selection handler, links open their URI through the
 * shell, and the notices link opens a modal child window.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;
using ApiPayloads;

namespace WelviRo
{
    public partial class AboutWindow : Window
    {
        /// <summary>
        /// Stays null when the assembly has no version, so the changelog lookup then falls back to
        /// the first entry unless an entry's Version is also null.
        /// </summary>
        private string _currentVersionString;

        public AboutWindow()
        {
            InitializeComponent();
            WindowHelper.Apply(this);

            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            if (version != null)
            {
                _currentVersionString = $"{version.Major}.{version.Minor}.{version.Build}";
                VersionText.Text = $"Version {_currentVersionString}";
            }

            // PopulateChangelog must stay after the version is read, since it matches entries
            // against _currentVersionString.
            UpdateCheckInfo();
            UpdateLicenseInfo();
            PopulateChangelog();
        }

        #region Changelog tab

        private void PopulateChangelog()
        {
            VersionListBox.ItemsSource = Changelog.Entries;

            // Select the current version by default, or the first entry
            var currentEntry = Changelog.Entries
                .FirstOrDefault(e => e.Version == _currentVersionString);
            // Setting SelectedItem raises SelectionChanged, which fills the detail pane; with no
            // entries nothing is selected and the pane stays blank.
            VersionListBox.SelectedItem = currentEntry ?? Changelog.Entries.FirstOrDefault();
        }

        private void VersionListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The type test skips a null selection, so a cleared list leaves the last shown entry
            // in place.
            if (VersionListBox.SelectedItem is ChangelogEntry entry)
                DisplayChangelogEntry(entry);
        }

        private void DisplayChangelogEntry(ChangelogEntry entry)
        {
            SelectedVersionText.Text = $"Version {entry.Version}";

            if (!string.IsNullOrEmpty(entry.Title))
            {
                SelectedVersionTitle.Text       = entry.Title;
                SelectedVersionTitle.Visibility = Visibility.Visible;
            }
            else
            {
                // Clearing and collapsing stops a previous entry's title from showing under an
                // entry that has none.
                SelectedVersionTitle.Text       = string.Empty;
                SelectedVersionTitle.Visibility = Visibility.Collapsed;
            }

            SelectedVersionDate.Text    = entry.ReleaseDate;
            ChangesItemsControl.ItemsSource = entry.Changes;
        }

        #endregion

        private void UpdateCheckInfo()
        {
            try
            {
                var settings = App.SettingsService.Load();

                if (settings.LastUpdateCheckDate == null)
                {
                    UpdateCheckText.Text = "Never checked for updates";
                    return;
                }

                var localDate = settings.LastUpdateCheckDate.Value.ToLocalTime();
                // A check 90 minutes ago has TotalMinutes 90 and TotalHours 1.5, so it reads "1 hr
                // ago"; a stored time in the future gives a negative span and reads "just now".
                var ago       = DateTime.Now - localDate;

                string timeText;
                if (ago.TotalMinutes < 1)   timeText = "just now";
                else if (ago.TotalMinutes < 60)  timeText = $"{(int)ago.TotalMinutes} min ago";
                else if (ago.TotalHours < 24)    timeText = $"{(int)ago.TotalHours} hr ago";
                else                             timeText = localDate.ToString("MMM d, yyyy");

                // A null or unknown result falls to the discard arm, so the line ends with the
                // dash and no result text.
                string resultText = settings.LastUpdateCheckResult switch
                {
                    "UpToDate"        => "You're up to date",
                    "UpdateAvailable" => settings.LastUpdateCheckDetail ?? "Update available",
                    "CheckFailed"     => "Check failed: " + (settings.LastUpdateCheckDetail ?? "Unknown error"),
                    _                 => ""
                };

                UpdateCheckText.Text = $"Last checked: {timeText} — {resultText}";
            }
            catch
            {
                // Any failure while loading settings blanks the line instead of letting the
                // exception leave the constructor.
                UpdateCheckText.Text = string.Empty;
            }
        }

        private void UpdateLicenseInfo()
        {
            var license = App.LicenseService.GetLicense();

            if (license.Type == LicenseType.Registered)
            {
                LicenseStatusText.Text       = "✓  Registered";
                LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(48, 209, 88));

                // Four lines, the last showing machine use such as "2 of 3".
                var details = $"{license.DisplayName}\n" +
                              $"{license.Email}\n" +
                              $"{license.RegistrationNumber}\n" +
                              $"{license.MachinesUsed} of {license.MachinesAllowed}";

                LicenseDetailsText.Text = details;
                PurchaseLinkPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                int daysLeft = license.TrialDaysRemaining;

                if (license.IsTrialExpired)
                {
                    LicenseStatusText.Text       = "⚠  Trial Expired";
                    LicenseStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(255, 69, 58));
                }
                else
                {
                    LicenseStatusText.Text       = "⏱  Trial";
                    LicenseStatusText.Foreground = daysLeft <= 7
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 149, 0))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 149, 0));
                }

                // An expired trial wins over any day count; otherwise 1 day reads "Trial: 1 day
                // remaining" and 5 reads "5 days remaining".
                LicenseDetailsText.Text      = license.IsTrialExpired
                    ? "Trial period has ended."
                    : daysLeft == 1 ? "Trial: 1 day remaining" : $"{daysLeft} days remaining";

                // Every license that is not Registered gets the purchase link.
                PurchaseLinkPanel.Visibility = Visibility.Visible;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser, since
            // Process.Start cannot run a URL as a program.
            Process.Start(new ProcessStartInfo 
            { 
                FileName    = e.Uri.AbsoluteUri, 
                UseShellExecute = true 
            });
            // Marking the event handled stops WPF from trying to navigate the URI itself.
            e.Handled = true;
        }

        private void ThirdPartyNotices_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var win = new HelpWindow("ThirdPartyNotices");
                // Setting Owner keeps the notices window above this one; ShowDialog blocks until
                // it closes, and a failure is only logged.
                win.Owner = this;
                win.ShowDialog();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("About: failed to open Third-Party Notices - " + AppLogger.Describe(ex));
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
