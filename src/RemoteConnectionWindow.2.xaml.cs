/*
 * Code-behind for a dialog that lets the user pick or edit a saved connection profile, connect,
 * browse remote folders and download selected files, returning their local paths and remote
 * origins when it closes successfully. Connection, profile and transfer work is done by
 * RemoteConnectionViewModel; this class moves values between it and the PasswordBox and two combo
 * boxes by hand, in both directions. PreFillConnection stores values that OnLoaded applies after
 * saved profiles load, optionally followed by an automatic connect. Closing cancels a running
 * download, clears results unless DialogResult is true, then disconnects and disposes the view
 * model.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WelviRo;

public partial class RemoteConnectionWindow : Window
{
    private readonly RemoteConnectionViewModel _vm;
    /// <summary>
    /// Created on each download click; OnClosing cancels it if a download is running.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    // Pre-fill state
    private bool _preFillPending;
    private string? _preFillHost;
    private int _preFillPort;
    private RemoteProtocol _preFillProtocol;
    private string? _preFillUsername;
    private FtpEncryptionMode _preFillEncryption;
    private string? _preFillProfileId;
    private string? _preFillDirectory;
    /// <summary>
    /// Honoured only if a password is available once loading and pre-fill are done.
    /// </summary>
    private bool _preFillAutoConnect;

    /// <summary>
    /// Local paths of downloaded files; set back to null on close unless the dialog ended with
    /// DialogResult true.
    /// </summary>
    public string[]? DownloadedFiles { get; private set; }
    /// <summary>
    /// Same length and order as DownloadedFiles, pairing each local path with its remote source and
    /// connection details.
    /// </summary>
    public RemoteFileInfo2[]? DownloadedRemoteFiles { get; private set; }
    /// <summary>
    /// These read the view model live, so they show its state at the moment they are read,
    /// including after close.
    /// </summary>
    public string CurrentDirectory => _vm.CurrentDirectory;
    public string Host => _vm.Host;
    public int Port => _vm.Port;
    public RemoteProtocol SelectedProtocol => _vm.SelectedProtocol;
    public string Username => _vm.Username;
    public FtpEncryptionMode FtpEncryption => _vm.FtpEncryption;
    public string? SelectedProfileId => _vm.SelectedProfile?.Id;

    public RemoteConnectionWindow()
    {
        InitializeComponent();
        _vm = new RemoteConnectionViewModel();
        DataContext = _vm;

        Loaded += OnLoaded;
        Closing += OnClosing;
        // WPF runs Loaded handlers in the order added, so theming runs once OnLoaded reaches its
        // first await.
        Loaded += (s, e) => App.ApplyCurrentTitleBarTheme(this);
    }

    /// <summary>
    /// Pre-fills the connection fields before the window is shown.
    /// </summary>
    public void PreFillConnection(string host, int port, RemoteProtocol protocol,
        string? username, FtpEncryptionMode ftpEncryption, string? profileId,
        string? startingDirectory, bool autoConnect = false)
    {
        // Only stores values; nothing reaches the view model until OnLoaded, so a call after the
        // window has loaded has no effect.
        _preFillPending = true;
        _preFillHost = host;
        _preFillPort = port;
        _preFillProtocol = protocol;
        _preFillUsername = username;
        _preFillEncryption = ftpEncryption;
        _preFillProfileId = profileId;
        _preFillDirectory = startingDirectory;
        _preFillAutoConnect = autoConnect;
    }

    /// <summary>
    /// Order matters: sync handlers are wired first, profiles load, pre-fill overrides them,
    /// controls are pushed from the view model, then an optional connect.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Write-only PasswordBox: sync VM→PasswordBox when Password changes programmatically (profile load/clear)
        _vm.PropertyChanged += (s, args) =>
        {
            // Setting PasswordBox.Password raises PasswordChanged, which writes back to the view
            // model; the inequality checks in both handlers stop that loop.
            if (args.PropertyName == nameof(RemoteConnectionViewModel.Password)
                && PasswordBox.Password != _vm.Password)
            {
                PasswordBox.Password = _vm.Password;
            }
            // A profile change re-syncs the password box and both combos from the view model.
            if (args.PropertyName == nameof(RemoteConnectionViewModel.SelectedProfile))
            {
                if (PasswordBox.Password != _vm.Password)
                    PasswordBox.Password = _vm.Password;
                SyncEncryptionCombo();
                SyncProtocolCombo();
            }
            if (args.PropertyName == nameof(RemoteConnectionViewModel.FtpEncryption))
                SyncEncryptionCombo();
            if (args.PropertyName == nameof(RemoteConnectionViewModel.SelectedProtocol))
                SyncProtocolCombo();
        };

        // PasswordBox→VM: auto-check RememberPassword when user types a password
        PasswordBox.PasswordChanged += (s, args) =>
        {
            if (_vm.Password != PasswordBox.Password)
            {
                _vm.Password = PasswordBox.Password;
                // Typing a non-empty password switches RememberPassword on; clearing the box
                // leaves it as it is.
                if (!string.IsNullOrEmpty(PasswordBox.Password) && !_vm.RememberPassword)
                    _vm.RememberPassword = true;
            }
        };

        // Profiles must be loaded before the pre-filled profile id can be looked up in
        // SavedProfiles.
        await _vm.LoadProfilesAsync();

        // Apply pre-fill (takes priority over last-used profile restore)
        if (_preFillPending)
        {
            _preFillPending = false;
            if (!string.IsNullOrEmpty(_preFillProfileId))
            {
                // An unknown id keeps the current selection; either way the fields below overwrite
                // what the profile set, because they are assigned afterwards.
                var match = _vm.SavedProfiles.FirstOrDefault(p => p.Id == _preFillProfileId);
                if (match != null)
                    _vm.SelectedProfile = match;
            }

            _vm.Host = _preFillHost ?? "";
            _vm.Port = _preFillPort;
            _vm.SelectedProtocol = _preFillProtocol;
            _vm.Username = _preFillUsername ?? "";
            _vm.FtpEncryption = _preFillEncryption;
            // A null starting directory becomes "/".
            _vm.DefaultDirectory = _preFillDirectory ?? "/";
        }

        // Runs whether or not pre-fill happened, so the controls reflect whatever profile or
        // values are now loaded.
        PasswordBox.Password = _vm.Password;
        SyncEncryptionCombo();
        SyncProtocolCombo();

        // Auto-connect if pre-fill requested it and we have a password
        if (_preFillAutoConnect && !string.IsNullOrEmpty(_vm.Password))
        {
            _vm.Password = PasswordBox.Password;
            await _vm.ConnectAsync();
            ScrollFileGridToTop();
        }
    }

    private void SyncEncryptionCombo()
    {
        // Indexes must follow the combo's item order: 0 None, 1 Explicit, 2 Implicit. Setting
        // SelectedIndex raises Encryption_SelectionChanged, which writes the same value back.
        EncryptionCombo.SelectedIndex = _vm.FtpEncryption switch
        {
            FtpEncryptionMode.None => 0,
            FtpEncryptionMode.Explicit => 1,
            FtpEncryptionMode.Implicit => 2,
            _ => 0
        };
    }

    private void SyncProtocolCombo()
    {
        // Any protocol other than FTP selects index 1.
        ProtocolCombo.SelectedIndex = _vm.SelectedProtocol == RemoteProtocol.FTP ? 0 : 1;
    }

    /// <summary>
    /// Closing is not held back while the async disconnect runs; the handler returns at its first
    /// await.
    /// </summary>
    private async void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        _downloadCts?.Cancel();
        // DialogResult is true only after a successful download in DownloadAndLoad_Click.
        if (DialogResult != true)
        {
            DownloadedFiles = null;
            DownloadedRemoteFiles = null;
        }
        await _vm.DisconnectAsync();
        _vm.Dispose();
    }

    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        _vm.ClearForm();
    }

    private async void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedProfile == null)
            return;

        var result = MessageBox.Show(this,
            $"Delete connection profile '{_vm.SelectedProfile.Name}'?",
            "Delete Profile", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result == MessageBoxResult.Yes)
            await _vm.DeleteSelectedProfileAsync();
    }

    private void Protocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, before the constructor assigns
        // _vm.
        if (_vm == null) return;
        if (ProtocolCombo.SelectedItem is ComboBoxItem item)
        {
            // A tag of "FTP" selects FTP; any other tag, or none, selects SFTP.
            _vm.SelectedProtocol = item.Tag?.ToString() == "FTP"
                ? RemoteProtocol.FTP : RemoteProtocol.SFTP;
        }
    }

    private void Encryption_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_vm == null) return;
        if (EncryptionCombo.SelectedItem is ComboBoxItem item)
        {
            _vm.FtpEncryption = item.Tag?.ToString() switch
            {
                "Explicit" => FtpEncryptionMode.Explicit,
                "Implicit" => FtpEncryptionMode.Implicit,
                _ => FtpEncryptionMode.None
            };
        }
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        // The PasswordBox is not bound, so its value is copied into the view model before every
        // connect.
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
        string passwordToSave = PasswordBox.Password;
        _vm.Password = passwordToSave;
        await _vm.SaveCurrentProfileAsync();
        // If saving left the view model password empty while RememberPassword is on, the typed
        // password is put back.
        if (_vm.RememberPassword && string.IsNullOrEmpty(_vm.Password))
        {
            // Profile was newly created — restore password and update in-place
            _vm.Password = passwordToSave;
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
        // Items[0] would fail on an empty grid.
        if (FileGrid.Items.Count > 0)
        {
            FileGrid.ScrollIntoView(FileGrid.Items[0]);
        }
    }

    private void FileGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Rebuilt from the grid's current selection on each change; the foreach cast expects every
        // selected row to be a RemoteFileInfo.
        _vm.SelectedFiles.Clear();
        foreach (RemoteFileInfo f in FileGrid.SelectedItems)
        {
            _vm.SelectedFiles.Add(f);
        }
        _vm.NotifySelectionChanged();
        // Folders are not counted: two files and one folder show "2 file(s) selected", and folders
        // alone show nothing.
        int fileCount = _vm.SelectedFiles.Count(f => !f.IsDirectory);
        SelectionCountText.Text = fileCount > 0 ? $"{fileCount} file(s) selected" : "";
    }

    private async void FileGrid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileGrid.SelectedItem is RemoteFileInfo f)
        {
            // Double-clicking a file does nothing; only folders are opened.
            if (f.IsDirectory)
            {
                await _vm.NavigateToDirectoryAsync(f.FullPath);
                ScrollFileGridToTop();
            }
        }
    }

    private async void DownloadAndLoad_Click(object sender, RoutedEventArgs e)
    {
        // Folders are dropped, so selecting only folders shows the message below.
        var selectedFiles = _vm.SelectedFiles.Where(f => !f.IsDirectory).ToArray();
        if (selectedFiles.Length == 0)
        {
            MessageBox.Show(this, "Please select at least one file to download.",
                "No Files Selected", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _downloadCts = new CancellationTokenSource();

        try
        {
            // Zip pairs by position and stops at the shorter array, so the returned paths must be
            // in the same order as selectedFiles.
            DownloadedFiles = await _vm.DownloadSelectedFilesAsync(_downloadCts.Token);

            // With no files returned the dialog stays open.
            if (DownloadedFiles.Length > 0)
            {
                // Preserve remote path, host, and protocol for round-trip
                DownloadedRemoteFiles = DownloadedFiles
                    .Zip(selectedFiles, (localPath, remoteFile) => new RemoteFileInfo2
                    {
                        LocalPath = localPath,
                        RemotePath = remoteFile.FullPath,
                        Host = _vm.Host,
                        Port = _vm.Port,
                        Protocol = _vm.SelectedProtocol,
                        Username = _vm.Username,
                        FtpEncryption = _vm.FtpEncryption,
                        ProfileId = _vm.SelectedProfile?.Id
                    })
                    .ToArray();
                // Setting DialogResult true keeps both result arrays when OnClosing runs.
                DialogResult = true;
                Close();
            }
        }
        catch (OperationCanceledException)
        {
            // User cancellation — stay in dialog
        }
        catch (Exception ex)
        {
            // Any other failure is shown and the dialog stays open for another try.
            MessageBox.Show(this, $"Download failed: {ex.Message}",
                "Download Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
