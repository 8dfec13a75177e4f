/*
 * Wires the dialog's controls to a view model set as DataContext, and copies the password box and
 * both combo boxes to and from it by hand because the XAML binds neither. On load it subscribes to
 * view model changes and loads profiles. When given a previous destination, it picks a matching
 * profile or fills the fields, restores the password, connects and returns to the earlier
 * directory. Button handlers call async view model methods and scroll the file grid to the top
 * after a listing changes. The caller reads the outcome from SaveToLocal, RemoteSourceInfo and
 * Password; closing always disconnects and disposes the view model.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ApiPayloads;

namespace WelviRo
{
    /// <summary>
    /// Save As dialog with Local/Remote toggle, remote connection management, and file browser.
    /// </summary>
    public partial class RemoteSaveAsDialog : Window
    {
        /// <summary>
        /// Every XAML binding resolves against this instance. It is assigned only after
        /// InitializeComponent, so control events raised during InitializeComponent see it as null.
        /// </summary>
        private readonly RemoteSaveAsViewModel _vm;
        /// <summary>
        /// Captured by the constructor and read only in OnLoaded to restore a previous remote
        /// destination.
        /// </summary>
        private readonly DocumentSourceInfo? _initialSourceInfo;
        private readonly string? _initialPassword;

        /// <summary>
        /// The selected save destination (null = local).
        /// </summary>
        public DocumentSourceInfo? RemoteSourceInfo { get; private set; }

        /// <summary>
        /// True if user chose to save locally.
        /// </summary>
        public bool SaveToLocal { get; private set; }

        /// <summary>
        /// Gets the password entered (for session use).
        /// </summary>
        public string? Password => _vm.Password;

        /// <summary>
        /// Passes no initial remote state, so OnLoaded takes its plain branch and connects nothing.
        /// </summary>
        public RemoteSaveAsDialog(string defaultFileName = "")
            : this(defaultFileName, null, null)
        {
        }

        /// <summary>
        /// Creates the dialog with an optional initial remote state so reopening after a failed
        /// save restores the source, password, and directory without a fresh reconnect.
        /// </summary>
        /// <param name="defaultFileName">Initial filename.</param>
        /// <param name="initialSourceInfo">Optional initial remote source info.</param>
        /// <param name="initialPassword">Optional initial session password.</param>
        public RemoteSaveAsDialog(string defaultFileName, DocumentSourceInfo? initialSourceInfo,
            string? initialPassword = null)
        {
            InitializeComponent();
            WindowHelper.Configure(this);
            // A double-click passes the clicked row's item to FileGrid_DoubleClick.
            FileGrid.AddDoubleClickAction(FileGrid_DoubleClick);

            _vm = new RemoteSaveAsViewModel();
            DataContext = _vm;
            _initialSourceInfo = initialSourceInfo;
            _initialPassword = initialPassword;

            // A blank or whitespace-only default leaves the view model's FileName as it is.
            if (!string.IsNullOrWhiteSpace(defaultFileName))
            {
                _vm.FileName = defaultFileName;
            }

            // Load profiles when dialog opens.
            Loaded += OnLoaded;
            // The Closing handler disconnects and disposes the view model, whichever button closed
            // the window.
            Closing += OnClosing;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            App.ApplyCurrentTitleBarTheme(this);

            // Subscribing before any state is restored means that setting SelectedProfile below
            // runs OnVmPropertyChanged, which pushes the profile's password and combo values into
            // the controls.
            _vm.PropertyChanged += OnVmPropertyChanged;

            // PasswordBox does not bind in WPF; keep it in sync and drive Remember-password
            // persistence from user input.
            PasswordBox.PasswordChanged += (_, _) =>
            {
                // The inequality check breaks the echo loop. Writing _vm.Password can call
                // OnVmPropertyChanged, which writes the box back only when the two differ, so each
                // change settles after one round.
                if (_vm.Password != PasswordBox.Password)
                {
                    _vm.Password = PasswordBox.Password;

                    // Auto-enable password saving when password changes
                    if (!string.IsNullOrEmpty(PasswordBox.Password) && !_vm.RememberPassword)
                    {
                        _vm.RememberPassword = true;
                    }
                }
            };

            // Profiles must be loaded before the restore step looks one up by Id or by host and
            // user.
            await _vm.LoadProfilesAsync();

            if (_initialSourceInfo != null)
            {
                // Reopening after a save failure: restore the remote destination with its stored
                // credentials and current directory so the user doesn't reconnect manually.
                RemoteConnectionProfile? profile = null;
                // Matching tries the exact profile Id first and then host plus username, ignoring
                // case. For example, a source with host "HOST.example" and user "USER" matches a
                // profile with "host.example" and "user".
                if (!string.IsNullOrEmpty(_initialSourceInfo.RemoteProfileId))
                {
                    profile = _vm.SavedProfiles.FirstOrDefault(p => p.Id == _initialSourceInfo.RemoteProfileId);
                }
                profile ??= _vm.SavedProfiles.FirstOrDefault(p =>
                    string.Equals(p.Host, _initialSourceInfo.RemoteHost, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(p.Username, _initialSourceInfo.RemoteUsername, StringComparison.OrdinalIgnoreCase));

                if (profile != null)
                {
                    // Raises a SelectedProfile change, which OnVmPropertyChanged turns into a
                    // password and combo resync.
                    _vm.SelectedProfile = profile;
                }
                else
                {
                    // When no profile matches, the fields come straight from the source info:
                    // missing host or user become empty, and a missing protocol defaults to SFTP.
                    _vm.Host = _initialSourceInfo.RemoteHost ?? "";
                    _vm.Port = _initialSourceInfo.RemotePort;
                    _vm.Username = _initialSourceInfo.RemoteUsername ?? "";
                    _vm.SelectedProtocol = _initialSourceInfo.RemoteProtocol ?? RemoteProtocol.SFTP;
                    _vm.FtpEncryption = _initialSourceInfo.RemoteFtpEncryption;
                }

                _vm.DefaultDirectory = _initialSourceInfo.Directory ?? "";

                // A password passed in for the session overrides whatever the profile supplied; a
                // null or empty one leaves the profile's password in place.
                if (!string.IsNullOrEmpty(_initialPassword))
                {
                    _vm.Password = _initialPassword;
                }

                // The controls are set explicitly here because the no-profile branch never raises
                // SelectedProfile and so never ran the resync.
                PasswordBox.Password = _vm.Password;
                SyncEncryptionCombo();
                SyncProtocolCombo();

                // Connects only after every field is set. It navigates only if the connection
                // succeeded and a directory was recorded.
                await _vm.ConnectAsync();

                if (_vm.IsConnected && !string.IsNullOrEmpty(_initialSourceInfo.Directory))
                {
                    await _vm.NavigateToDirectoryAsync(_initialSourceInfo.Directory);
                }

                ScrollFileGridToTop();
            }
            else
            {
                // Without a previous destination, nothing is connected; the controls just take the
                // view model's state after profiles load.
                PasswordBox.Password = _vm.Password;
                SyncEncryptionCombo();
                SyncProtocolCombo();
            }

            if (!string.IsNullOrEmpty(_vm.FileName))
            {
                FileNameTextBox.Focus();
            }
        }

        /// <summary>
        /// Maps view model property names onto the three controls that are not bound, and touches
        /// the password box only when its text differs.
        /// </summary>
        private void OnVmPropertyChanged(object? s, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(RemoteSaveAsViewModel.Password) &&
                PasswordBox.Password != _vm.Password)
            {
                PasswordBox.Password = _vm.Password;
            }
            else if (args.PropertyName == nameof(RemoteSaveAsViewModel.SelectedProfile))
            {
                if (PasswordBox.Password != _vm.Password)
                {
                    PasswordBox.Password = _vm.Password;
                }
                SyncEncryptionCombo();
                SyncProtocolCombo();
            }
            else if (args.PropertyName == nameof(RemoteSaveAsViewModel.FtpEncryption))
            {
                SyncEncryptionCombo();
            }
            else if (args.PropertyName == nameof(RemoteSaveAsViewModel.SelectedProtocol))
            {
                SyncProtocolCombo();
            }
        }

        private void SyncEncryptionCombo()
        {
            // The indices follow the item order in the XAML: None is 0, Explicit is 1, Implicit is
            // 2, and any other mode shows None. Reordering those items also requires changing the
            // tag switch in Encryption_SelectionChanged.
            EncryptionCombo.SelectedIndex = _vm.FtpEncryption switch
            {
                FtpEncryptionMode.Explicit => 1,
                FtpEncryptionMode.Implicit => 2,
                _ => 0
            };
        }

        private void SyncProtocolCombo()
        {
            // FTP is index 1; any other protocol shows SFTP at index 0.
            ProtocolCombo.SelectedIndex = _vm.SelectedProtocol == RemoteProtocol.FTP ? 1 : 0;
        }

        /// <summary>
        /// WPF gets control back at the first await, so the window closes without waiting.
        /// Disconnect and dispose finish afterwards, and any exception from them is only logged.
        /// </summary>
        private async void OnClosing(object? sender, CancelEventArgs e)
        {
            try
            {
                await _vm.DisconnectAsync();
                _vm.Dispose();
            }
            catch (Exception ex)
            {
                AppLogger.Warn($"RemoteSaveAsDialog: cleanup error: {AppLogger.Describe(ex)}");
            }
        }

        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            _vm.ClearForm();
        }

        private async void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            // With no profile selected there is nothing to delete. Deletion happens only after the
            // user answers Yes.
            if (_vm.SelectedProfile == null)
            {
                return;
            }

            var result = MessageBox.Show(this,
                $"Delete the profile '{_vm.SelectedProfile.Name}'?",
                "Delete Profile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                await _vm.DeleteSelectedProfileAsync();
            }
        }

        private void Protocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skip during InitializeComponent before _vm is assigned
            if (_vm == null)
            {
                return;
            }

            if (ProtocolCombo.SelectedItem is ComboBoxItem item)
            {
                // Only the tag "SFTP" selects SFTP; any other tag, including a missing one,
                // selects FTP.
                _vm.SelectedProtocol = item.Tag?.ToString() == "SFTP"
                    ? RemoteProtocol.SFTP
                    : RemoteProtocol.FTP;
            }
        }

        private void Encryption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skip during InitializeComponent before _vm is assigned
            if (_vm == null)
            {
                return;
            }

            if (EncryptionCombo.SelectedItem is ComboBoxItem item)
            {
                // An unknown or missing tag maps to no encryption.
                _vm.FtpEncryption = item.Tag?.ToString() switch
                {
                    "EXPLICIT" => FtpEncryptionMode.Explicit,
                    "IMPLICIT" => FtpEncryptionMode.Implicit,
                    _ => FtpEncryptionMode.None
                };
            }
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Copies the box's current text first so the connection uses exactly what is shown.
            _vm.Password = PasswordBox.Password;
            await _vm.ConnectAsync();
            ScrollFileGridToTop();
        }

        private async void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            await _vm.DisconnectAsync();
        }

        private async void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            // The typed password is kept before saving. If the save leaves the view model's
            // password empty while Remember password is on, it is put back so the session still
            // has it; the box is then resynced either way.
            var savedPassword = PasswordBox.Password;
            _vm.Password = savedPassword;
            await _vm.SaveCurrentProfileAsync();

            // Preserve password across RemoteSaveAs flow
            if (_vm.RememberPassword && string.IsNullOrEmpty(_vm.Password))
            {
                _vm.Password = savedPassword;
            }
            PasswordBox.Password = _vm.Password;
        }

        private async void NavigateUp_Click(object sender, RoutedEventArgs e)
        {
            await _vm.NavigateUpAsync();
            ScrollFileGridToTop();
        }

        private async void NavigateTo_Click(object sender, RoutedEventArgs e)
        {
            await _vm.RefreshDirectoryAsync();
            ScrollFileGridToTop();
        }

        private void ScrollFileGridToTop()
        {
            // The guard skips the scroll when the listing is empty, since there is no first row to
            // show.
            if (FileGrid.Items.Count > 0)
            {
                FileGrid.ScrollIntoView(FileGrid.Items[0]);
            }
        }

        private async void FileGrid_DoubleClick(object item)
        {
            // Only directory rows navigate; double-clicking a file row does nothing.
            if (item is RemoteFileInfo { IsDirectory: true } directory)
            {
                await _vm.NavigateToDirectoryAsync(directory.FullPath);
                ScrollFileGridToTop();
            }
        }

        private void FileGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Update filename when selecting a file (not directory)
            if (FileGrid.SelectedItem is RemoteFileInfo { IsDirectory: false } file)
            {
                _vm.FileName = file.Name;
            }
        }

        private void SaveLocally_Click(object sender, RoutedEventArgs e)
        {
            // Reports a local save to the caller with no remote destination; the dialog itself
            // writes nothing.
            SaveToLocal = true;
            RemoteSourceInfo = null;
            DialogResult = true;
            Close();
        }

        private void SaveToRemote_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: connection, then file name, then the overwrite prompt. Each
            // failure keeps the dialog open. The open session must be the one the form names.
            if (!_vm.IsConnected || !_vm.IsViewingConnectedEndpoint)
            {
                MessageBox.Show(this, "Please connect to a remote server first.",
                    "Not Connected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(_vm.FileName))
            {
                MessageBox.Show(this, "Please enter a filename.",
                    "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                FileNameTextBox.Focus();
                return;
            }

            // Check if file exists
            var existingFile = _vm.RemoteFiles.FirstOrDefault(f =>
                !f.IsDirectory && f.Name.Equals(_vm.FileName, StringComparison.OrdinalIgnoreCase));

            if (existingFile != null)
            {
                var result = MessageBox.Show(this,
                    $"The file '{_vm.FileName}' already exists on the remote server. Overwrite?",
                    "Confirm Overwrite",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            SaveToLocal = false;
            // The destination comes from CreateSourceInfo; the caller reads the password
            // separately through Password.
            RemoteSourceInfo = _vm.CreateSourceInfo();
            DialogResult = true;
            Close();
        }
    }
}
