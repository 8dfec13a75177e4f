/*
 * Builds the about dialog. The constructor reads the executing assembly's version, fills the
 * licence panel from App.LicenseService, then binds the changelog list and preselects the entry
 * for that version. _currentVersionString links the version read to the changelog preselection, so
 * it must be set before PopulateChangelog runs. Picking a list entry goes through
 * VersionListBox_SelectionChanged to DisplayChangelogEntry, which fills the detail panel.
 */
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelviRo;

/// <summary>
/// About window showing version, licence status and version history
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// Stays null when the assembly carries no version; no changelog entry can then match, so the
    /// first entry is selected instead.
    /// </summary>
    private string? _currentVersionString;

    public AboutWindow()
    {
        InitializeComponent();
        // The title-bar theme is applied only once the window has loaded, not here in the
        // constructor.
        Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
        
        // Get version
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        if (version != null)
        {
            _currentVersionString = $"{version.Major}.{version.Minor}.{version.Build}";
            VersionText.Text = $"Version {_currentVersionString}";
        }
        
        UpdateLicenseInfo();
        // Must follow the version read above, because it matches entries against
        // _currentVersionString.
        PopulateChangelog();
    }

    #region Changelog Tab

    private void PopulateChangelog()
    {
        VersionListBox.ItemsSource = Changelog.Entries;
        
        // Select current version
        var currentEntry = Changelog.Entries.FirstOrDefault(e => e.Version == _currentVersionString);
        // Falls back to the first entry when no entry matches the running version; an empty
        // changelog leaves the selection null.
        VersionListBox.SelectedItem = currentEntry ?? Changelog.Entries.FirstOrDefault();
    }

    private void VersionListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The type check skips a null selection, which leaves the previously shown entry in place.
        if (VersionListBox.SelectedItem is ChangelogEntry entry)
        {
            DisplayChangelogEntry(entry);
        }
    }

    private void DisplayChangelogEntry(ChangelogEntry entry)
    {
        SelectedVersionText.Text = $"Version {entry.Version}";
        SelectedVersionTitle.Text = entry.Title ?? string.Empty;
        // A null or empty title collapses the row, so no blank line is left in the panel.
        SelectedVersionTitle.Visibility = string.IsNullOrEmpty(entry.Title) ? Visibility.Collapsed : Visibility.Visible;
        SelectedVersionDate.Text = entry.ReleaseDate;
        ChangesItemsControl.ItemsSource = entry.Changes;
    }

    #endregion

    #region License Tab

    private void UpdateLicenseInfo()
    {
        var license = App.LicenseService.GetLicense();
        
        // Every type other than Registered is handled as a trial.
        if (license.Type == LicenseType.Registered)
        {
            LicenseStatusText.Text = "Licensed";
            LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0x30, 0xD1, 0x58));
            
            var details = $"Registered to: {license.DisplayName}\n" +
                         $"Email: {license.Email}\n" +
                         $"Registration: {license.RegistrationNumber}\n" +
                         $"Machines: {license.MachinesUsed} of {license.MachinesAllowed}";
            LicenseDetailsText.Text = details;
            PurchaseLinkPanel.Visibility = Visibility.Collapsed;
        }
        else
        {
            var daysRemaining = license.TrialDaysRemaining;
            // Expiry is checked first, so an expired trial shows no day count.
            if (license.IsTrialExpired)
            {
                LicenseStatusText.Text = "Trial Expired";
                LicenseStatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x45, 0x3A));
                LicenseDetailsText.Text = "Please purchase a license to continue.";
            }
            else
            {
                LicenseStatusText.Text = "Free Trial";
                var trialColor = daysRemaining <= 7 
                    ? Color.FromRgb(0xFF, 0x95, 0x00)
                    : Color.FromRgb(0xFF, 0x95, 0x00);
                LicenseStatusText.Foreground = new SolidColorBrush(trialColor);
                // Only exactly 1 gets the singular wording; 0 reads "0 days remaining".
                LicenseDetailsText.Text = daysRemaining == 1 
                    ? $"1 day remaining in your trial." 
                    : $"{daysRemaining} days remaining in your trial.";
            }
            // The purchase link is shown in both trial states and hidden only for registered
            // licences.
            PurchaseLinkPanel.Visibility = Visibility.Visible;
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the operating system open the URI with its default handler; without
        // it, .NET Core tries to run the URI as an executable.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marking the event handled stops the hyperlink from also trying to navigate inside the
        // window.
        e.Handled = true;
    }

    #endregion

    #region Close Button

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    #endregion
}
