/*
 * Shows the licence state read once when the window opens, and offers three ways to finish: online
 * activation, importing a licence file, or continuing an unexpired trial. Each successful path
 * sets Accepted and DialogResult before calling Close. OnClosing checks Accepted and, for an
 * expired trial, asks for confirmation first. SetLoading locks the inputs while the asynchronous
 * verification runs.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using ApiPayloads;

namespace WelviRo;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _licenseService;
    private readonly LicenseInfo _license;

    /// <summary>
    /// Set to true before every successful Close, so OnClosing can tell an accepted close from a
    /// plain dismissal.
    /// </summary>
    public bool Accepted { get; private set; }

    public LicenseWindow(LicenseService licenseService)
    {
        InitializeComponent();
        WindowHelper.Apply(this);

        _licenseService = licenseService;
        // Read once here. The banner and the expiry checks in ContinueTrial_Click and OnClosing
        // all use this copy, which is never re-read.
        _license = licenseService.GetLicense();

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var versionStr = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "";
        Title = $"{Strings.Title_LicenseActivation}{versionStr}{Strings.Suffix_Close}";

        UpdateTrialStatus();
    }

    private void UpdateTrialStatus()
    {
        // Registered is tested first, so a registered copy takes this branch whatever its trial
        // fields hold.
        if (_license.Type == LicenseType.Registered)
        {
            TrialStatusText.Text = Strings.Status_Registered;
            TrialStatusText.Foreground = ThemeBrush(AppColors.StatusSuccess, System.Windows.Media.Brushes.Green);
            TrialDaysText.Text = $"{Strings.Prefix_LicensedTo}{_license.DisplayName}";
            ContinueTrialButton.Content = Strings.Btn_Continue;
        }
        else if (_license.IsTrialExpired)
        {
            TrialStatusText.Text = Strings.Title_TrialExpired;
            TrialStatusText.Foreground = ThemeBrush(AppColors.StatusError, System.Windows.Media.Brushes.Red);
            TrialDaysText.Text = Strings.Status_TrialExpired;
            // Hiding the button is one guard; ContinueTrial_Click checks expiry again on its own.
            ContinueTrialButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            var days = _license.TrialDaysRemaining;
            TrialStatusText.Text = Strings.Status_Trial;
            TrialStatusText.Foreground = ThemeBrush(AppColors.StatusWarning, System.Windows.Media.Brushes.Orange);
            // Only exactly 1 uses the singular text. Any other count is prefixed to the plural
            // suffix, so 5 gives "5" followed by Status_TrialDaysRemaining.
            TrialDaysText.Text = days == 1 ? Strings.Status_TrialDayRemaining : $"{days}{Strings.Status_TrialDaysRemaining}";
        }
    }

    private System.Windows.Media.Brush ThemeBrush(string key, System.Windows.Media.Brush fallback)
        => TryFindResource(key) as System.Windows.Media.Brush ?? fallback;

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // The email is trimmed but the password is used exactly as typed, spaces included.
        var email = EmailTextBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrEmpty(email))
        {
            ShowError(Strings.Error_AdminEmailRequired);
            EmailTextBox.Focus();
            return;
        }

        if (string.IsNullOrEmpty(password))
        {
            ShowError(Strings.Error_LicensePasswordRequired);
            PasswordBox.Focus();
            return;
        }

        // The inputs are disabled before the await, so a second click cannot start a parallel
        // verification while the first is pending.
        SetLoading(true);
        HideError();

        var result = await _licenseService.VerifyRegistrationAsync(email, password);

        // The await resumes on the UI thread, which is why the controls can be touched directly
        // here.
        SetLoading(false);

        if (result.Success)
        {
            System.Windows.MessageBox.Show(
                this,
                Strings.Msg_LicenseActivation + result.License?.DisplayName + Strings.Suffix_Excl,
                Strings.Status_Registered,
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Accepted must be set before Close, or OnClosing would show the exit prompt for an
            // expired trial.
            Accepted = true;
            DialogResult = true;
            Close();
        }
        else
        {
            // The service's own message wins; the generic text is used only when it returns none.
            ShowError(result.ErrorMessage ?? Strings.Error_LicenseActivationFailed);
        }
    }

    private void ContinueTrial_Click(object sender, RoutedEventArgs e)
    {
        if (_license.IsTrialExpired)
        {
            System.Windows.MessageBox.Show(
                this,
                Strings.Msg_TrialExpiredContact,
                Strings.Title_TrialExpired,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        Accepted = true;
        DialogResult = true;
        Close();
    }

    private void ImportLicense_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = Strings.Title_ImportLicense,
            Filter = Strings.LicenseFileFilter,
            DefaultExt = Strings.LicenseFileExtension
        };

        // ShowDialog returns a nullable bool, and only true counts. Cancelling leaves the window
        // and any shown error unchanged.
        if (dialog.ShowDialog(this) == true)
        {
            HideError();
            // This call runs synchronously on the UI thread, without the loading overlay.
            var result = _licenseService.ImportLicenseFile(dialog.FileName);

            if (result.Success)
            {
                System.Windows.MessageBox.Show(
                    this,
                    Strings.LicenseImportedSuccess + result.License?.DisplayName + Strings.Suffix_Excl,
                    Strings.Status_Registered,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                Accepted = true;
                DialogResult = true;
                Close();
            }
            else
            {
                ShowError(result.ErrorMessage ?? Strings.Error_LicenseImportFailed);
            }
        }
    }

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // UseShellExecute must be true to open a URL, because the link is not an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = e.Uri.AbsoluteUri,
            UseShellExecute = true
        });
        // Marking the event handled stops the Hyperlink from trying to navigate itself.
        e.Handled = true;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void SetLoading(bool isLoading)
    {
        LoadingOverlay.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        ActivateButton.IsEnabled = !isLoading;
        ContinueTrialButton.IsEnabled = !isLoading;
        ImportLicenseButton.IsEnabled = !isLoading;
        EmailTextBox.IsEnabled = !isLoading;
        PasswordBox.IsEnabled = !isLoading;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Covers every close path, including the title-bar button. Yes lets the close go ahead; No
        // cancels it and keeps the window open.
        if (_license.IsTrialExpired && !Accepted)
        {
            var result = System.Windows.MessageBox.Show(
                this,
                Strings.Msg_ExitAppConfirm,
                Strings.Title_TrialExpired,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.No)
            {
                e.Cancel = true;
                return;
            }
        }

        base.OnClosing(e);
    }
}
