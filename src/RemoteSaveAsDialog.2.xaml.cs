/*
 * Runs the Save As window: a view model holds the connection, browsing and file-name state, and
 * this code-behind links it to the controls that aren't bound (the password box and the protocol
 * and encryption combos). On load it wires two-way password and combo syncing and loads saved
 * profiles. When an existing remote source is passed in, it picks a matching profile or copies the
 * source's connection fields, then connects and opens that directory. Button and grid handlers
 * forward to the view model and scroll the file list back to the top after each directory change.
 * Callers read SaveToLocal, RemoteSourceInfo and Password after a true DialogResult, and every
 * close disconnects and disposes the view model.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelviRo;

/// <summary>
/// Dialog for the Save As flow: the server/directory browser and Save Locally / Save to Remote.
/// </summary>
public partial class RemoteSaveAsDialog : Window
{
    /// <summary>
    /// Assigned after InitializeComponent, so any handler raised while the XAML loads sees it as
    /// null.
    /// </summary>
    private readonly RemoteSaveAsViewModel _vm;
    /// <summary>
    /// When non-null, OnLoaded preselects this source's server and directory and connects
    /// automatically.
    /// </summary>
    private readonly DocumentSourceInfo? _initialSourceInfo;
    private readonly string? _initialPassword;

    /// <summary>
    /// Stays null for a local save or a cancelled dialog; it is set only when Save to Remote passes
    /// all its checks.
    /// </summary>
    public DocumentSourceInfo? RemoteSourceInfo { get; private set; }
    public bool SaveToLocal { get; private set; }
    /// <summary>
    /// Reads the view model, so it reflects the password box as last synced, including values
    /// loaded from a profile.
    /// </summary>
    public string Password => _vm.Password;

    /// <summary>
    /// Chains with no source info, so no automatic connection happens on load.
    /// </summary>
    public RemoteSaveAsDialog(string defaultFileName = "")
        : this(defaultFileName, null) { }

    public RemoteSaveAsDialog(string defaultFileName, DocumentSourceInfo? initialSourceInfo, string? initialPassword = null)
    {
        InitializeComponent();

        _vm = new RemoteSaveAsViewModel();
        DataContext = _vm;
        _initialSourceInfo = initialSourceInfo;
        _initialPassword = initialPassword;

        // A blank or whitespace name keeps whatever file name the view model starts with.
        if (!string.IsNullOrWhiteSpace(defaultFileName))
            _vm.FileName = defaultFileName;

        // Profile loading and connecting are deferred to Loaded, which can await, unlike the
        // constructor.
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        App.ApplyCurrentTitleBarTheme(this);
        // Pushes view model changes into the unbound controls; a profile switch can change the
        // password, protocol and encryption at once.
        _vm.PropertyChanged += (s, args) =>
        {
            if (args.PropertyName == nameof(RemoteSaveAsViewModel.Password))
            {
                // The inequality check stops a feedback loop, since setting the box raises
                // PasswordChanged, which writes back to the view model.
                if (PasswordBox.Password != _vm.Password)
                    PasswordBox.Password = _vm.Password;
            }

            if (args.PropertyName == nameof(RemoteSaveAsViewModel.SelectedProfile))
            {
                if (PasswordBox.Password != _vm.Password)
                    PasswordBox.Password = _vm.Password;

                SyncEncryptionCombo();
                SyncProtocolCombo();
            }

            if (args.PropertyName == nameof(RemoteSaveAsViewModel.FtpEncryption))
                SyncEncryptionCombo();

            if (args.PropertyName == nameof(RemoteSaveAsViewModel.SelectedProtocol))
                SyncProtocolCombo();
        };

        // Typing any non-empty password switches RememberPassword on; clearing the box leaves that
        // flag as it is.
        PasswordBox.PasswordChanged += (s, args) =>
        {
            if (_vm.Password != PasswordBox.Password)
            {
                _vm.Password = PasswordBox.Password;
                if (!string.IsNullOrEmpty(PasswordBox.Password) && !_vm.RememberPassword)
                    _vm.RememberPassword = true;
            }
        };

        // Profiles must be loaded first because the matching below searches SavedProfiles.
        await _vm.LoadProfilesAsync();

        if (_initialSourceInfo != null)
        {
            RemoteConnectionProfile? matchedProfile = null;

            // Matching tries the profile id first, then the first profile whose host and username
            // equal the source's ignoring case, e.g. host 'SRV1' with user 'Admin' matches a
            // profile holding 'srv1' and 'admin'.
            if (!string.IsNullOrEmpty(_initialSourceInfo.RemoteProfileId))
                matchedProfile = _vm.SavedProfiles.FirstOrDefault(p => p.Id == _initialSourceInfo.RemoteProfileId);

            matchedProfile ??= _vm.SavedProfiles.FirstOrDefault(p =>
                string.Equals(p.Host, _initialSourceInfo.RemoteHost, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(p.Username, _initialSourceInfo.RemoteUsername, StringComparison.OrdinalIgnoreCase));

            if (matchedProfile != null)
            {
                _vm.SelectedProfile = matchedProfile;
            }
            else
            {
                // With no matching profile the form is filled from the source directly, and a
                // source without a protocol falls back to SFTP.
                _vm.Host = _initialSourceInfo.RemoteHost ?? "";
                _vm.Port = _initialSourceInfo.RemotePort;
                _vm.Username = _initialSourceInfo.RemoteUsername ?? "";
                _vm.SelectedProtocol = _initialSourceInfo.RemoteProtocol ?? RemoteProtocol.SFTP;
                _vm.FtpEncryption = _initialSourceInfo.RemoteFtpEncryption;
            }

            _vm.DefaultDirectory = _initialSourceInfo.Directory ?? "";

            // A supplied password overrides whatever the selected profile put into the view model.
            if (!string.IsNullOrEmpty(_initialPassword))
                _vm.Password = _initialPassword;

            // Resyncs the three unbound controls once every field is set, whichever path filled
            // them.
            PasswordBox.Password = _vm.Password;
            SyncEncryptionCombo();
            SyncProtocolCombo();

            // Navigation to the source directory runs only if this connection succeeded and the
            // source names a directory.
            await _vm.ConnectAsync();

            if (_vm.IsConnected && !string.IsNullOrEmpty(_initialSourceInfo.Directory))
                await _vm.NavigateToDirectoryAsync(_initialSourceInfo.Directory);

            ScrollFileGridToTop();
        }
        else
        {
            // Without a source the controls are only aligned with the view model's starting
            // values, and no connection is attempted.
            PasswordBox.Password = _vm.Password;
            SyncEncryptionCombo();
            SyncProtocolCombo();
        }

        // Focus moves to the name box only when a name is already filled in.
        if (!string.IsNullOrEmpty(_vm.FileName))
            FileNameTextBox.Focus();
    }

    private void SyncEncryptionCombo()
    {
        // Indexes follow the order None, Explicit, Implicit; any other value shows the first
        // entry.
        EncryptionCombo.SelectedIndex = _vm.FtpEncryption switch
        {
            FtpEncryptionMode.None     => 0,
            FtpEncryptionMode.Explicit => 1,
            FtpEncryptionMode.Implicit => 2,
            _ => 0
        };
    }

    private void SyncProtocolCombo()
    {
        // SFTP selects index 1, and every other protocol selects index 0.
        ProtocolCombo.SelectedIndex = _vm.SelectedProtocol == RemoteProtocol.SFTP ? 1 : 0;
    }

    /// <summary>
    /// The close doesn't wait for this: the async void handler returns at the first await, and
    /// Dispose runs only after DisconnectAsync completes.
    /// </summary>
    private async void OnClosing(object? sender, CancelEventArgs e)
    {
        await _vm.DisconnectAsync();
        _vm.Dispose();
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        _vm.ClearForm();
    }

    private async void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selected profile, and deletion runs only after a Yes.
        if (_vm.SelectedProfile == null) return;

        var result = MessageBox.Show(this,
            $"Delete connection profile '{_vm.SelectedProfile.Name}'?",
            "Delete Profile", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
            await _vm.DeleteSelectedProfileAsync();
    }

    private void Protocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against selection events raised during InitializeComponent, before _vm is
        // assigned.
        if (_vm == null) return;
        // Only a Tag of exactly 'FTP' maps to FTP; any other tag, or none, means SFTP.
        if (ProtocolCombo.SelectedItem is ComboBoxItem item)
            _vm.SelectedProtocol = item.Tag?.ToString() == "FTP" ? RemoteProtocol.FTP : RemoteProtocol.SFTP;
    }

    private void Encryption_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null) return;
        if (EncryptionCombo.SelectedItem is ComboBoxItem item)
        {
            // Unrecognised or missing tags map to no encryption.
            _vm.FtpEncryption = item.Tag?.ToString() switch
            {
                "Explicit" => FtpEncryptionMode.Explicit,
                "Implicit" => FtpEncryptionMode.Implicit,
                _          => FtpEncryptionMode.None
            };
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // Copies the box value so the connection uses exactly what the box shows.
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
        var passwordToSave = PasswordBox.Password;
        _vm.Password = passwordToSave;
        await _vm.SaveCurrentProfileAsync();

        // Profile save can reload profile data; re-apply current UI password
        // so disconnected state still remembers what the user typed.
        if (_vm.RememberPassword && string.IsNullOrEmpty(_vm.Password))
            _vm.Password = passwordToSave;

        // Shows the final password, whether it was kept, restored above or reloaded by the save.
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
        // Skipped on an empty listing, where Items[0] would throw.
        if (FileGrid.Items.Count > 0)
            FileGrid.ScrollIntoView(FileGrid.Items[0]);
    }

    private async void FileGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only directories navigate; double-clicking a file does nothing here.
        if (FileGrid.SelectedItem is RemoteFileInfo file && file.IsDirectory)
        {
            await _vm.NavigateToDirectoryAsync(file.FullPath);
            ScrollFileGridToTop();
        }
    }

    private void FileGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selecting a file copies its name into the file name, while selecting a directory leaves
        // the name alone.
        if (FileGrid.SelectedItem is RemoteFileInfo file && !file.IsDirectory)
            _vm.FileName = file.Name;
    }

    private void SaveLocally_Click(object sender, RoutedEventArgs e)
    {
        // RemoteSourceInfo is cleared so callers see no remote target for a local save.
        SaveToLocal = true;
        RemoteSourceInfo = null;
        DialogResult = true;
        Close();
    }

    private void SaveToRemote_Click(object sender, RoutedEventArgs e)
    {
        // Checks run in order (connection, non-blank name, overwrite confirmation), and any
        // failure returns with the dialog still open.
        if (!_vm.IsConnected)
        {
            MessageBox.Show(this,
                "Please connect to a server first.",
                "Not Connected", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(_vm.FileName))
        {
            MessageBox.Show(this,
                "Please enter a file name.",
                "File Name Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            FileNameTextBox.Focus();
            return;
        }

        // Only the currently listed entries are checked, ignoring case, so 'Notes.TXT' matches a
        // listed 'notes.txt'; a directory with that name doesn't count.
        var existingFile = _vm.RemoteFiles
            .FirstOrDefault(f => !f.IsDirectory && f.Name.Equals(_vm.FileName, StringComparison.OrdinalIgnoreCase));
        if (existingFile != null)
        {
            var result = MessageBox.Show(this,
                $"A file named '{_vm.FileName}' already exists in this directory.\n\n" +
                "Do you want to replace it?",
                "Confirm Overwrite", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
                return;
        }

        SaveToLocal = false;
        // Built before Close, because closing disposes the view model.
        RemoteSourceInfo = _vm.CreateSourceInfo();
        DialogResult = true;
        Close();
    }
}
