/*
 * Backs a remote Save As dialog: form fields describe a connection target, saved profiles fill and
 * persist those fields, and a remote file service opens a session, lists folders and yields the
 * final save location. An open session is recorded as an identity string, and comparing it with
 * the identity of the current form fields decides whether the form is locked, whether Connect is
 * offered and whether Save is enabled. Almost every setter raises change notifications for these
 * computed flags, so bound controls update as the user types. Connect and each directory listing
 * share one cancellation source with a 30-second timeout, and starting a new operation cancels the
 * previous one.
 */
#nullable enable
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WelviRo;

/// <summary>
/// Indicates whether the viewer is currently connected to a remote server.
/// </summary>
public enum RemoteConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Failed,
}

/// <summary>
/// View model for the Save As dialog with remote server support.
/// </summary>
public class RemoteSaveAsViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Reads and writes the stored profile list; it is injected through the internal constructor or
    /// created by the parameterless one.
    /// </summary>
    private readonly ConnectionProfileService _profileService;
    /// <summary>
    /// Null whenever no session is open; a new instance is built for each connection attempt.
    /// </summary>
    private IRemoteFileService? _remoteFileService;
    /// <summary>
    /// Shared by ConnectAsync and RefreshDirectoryAsync, so a new operation cancels whichever one
    /// is still pending.
    /// </summary>
    private CancellationTokenSource? _cts;
    
    private RemoteConnectionProfile? _selectedProfile;
    private string _profileName = string.Empty;
    private RemoteProtocol _selectedProtocol = RemoteProtocol.SFTP;
    private FtpEncryptionMode _ftpEncryption = FtpEncryptionMode.None;
    private string _host = string.Empty;
    /// <summary>
    /// Starts at 22 to match the initial SFTP protocol.
    /// </summary>
    private int _port = 22;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private bool _rememberPassword;
    private string _defaultDirectory = "/";
    private string _currentDirectory = "/";
    private string _fileName = string.Empty;
    /// <summary>
    /// Set only through SetConnectedEndpoint and only after a successful connect; IsConnected,
    /// CanSave and the form lock are all computed from it.
    /// </summary>
    private string? _connectedIdentity;
    private bool _isConnecting;
    private RemoteConnectionState _connectionState = RemoteConnectionState.Disconnected;
    /// <summary>
    /// Backs ConnectedIdentity, which records the target of the latest attempt and keeps it even
    /// when that attempt fails, unlike _connectedIdentity.
    /// </summary>
    private string? _attemptedIdentity = string.Empty;
    private string _statusText = string.Empty;
    
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Uses a default profile service; the internal overload lets a different one be supplied.
    /// </summary>
    public RemoteSaveAsViewModel() : this(new ConnectionProfileService())
    {
    }

    internal RemoteSaveAsViewModel(ConnectionProfileService profileService)
    {
        _profileService = profileService;
        SavedProfiles = new ObservableCollection<RemoteConnectionProfile>();
        RemoteFiles = new ObservableCollection<RemoteFileInfo>();
    }

    #region Observable Collections

    public ObservableCollection<RemoteConnectionProfile> SavedProfiles { get; }
    public ObservableCollection<RemoteFileInfo> RemoteFiles { get; }

    #endregion

    #region Profile Properties

    public RemoteConnectionProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // LoadProfile runs only for a non-null value, so setting null keeps the current field
            // values.
            _selectedProfile = value;
            if (value != null) LoadProfile(value);
            OnPropertyChanged(nameof(HasSelectedProfile));
            OnPropertyChanged("DeleteProfileCommand");
        }
    }

    public bool HasSelectedProfile => _selectedProfile != null;

    public string ProfileName
    {
        get => _profileName;
        set { _profileName = value; OnPropertyChanged(); }
    }

    #endregion

    #region Connection Settings

    public RemoteProtocol SelectedProtocol
    {
        get => _selectedProtocol;
        set
        {
            _selectedProtocol = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsFtpProtocol));
            RaiseConnectionCommandsChanged();
            // IsFormEditable is read after the new protocol is stored, so it already reflects the
            // identity built with that protocol.
            if (IsFormEditable)
            {
                // Apply protocol-default ports:
                // SFTP → 22, FTP plain → 21, FTPS implicit → 990.
                if (value == RemoteProtocol.SFTP)
                    Port = 22;
                else
                    Port = FtpEncryption == FtpEncryptionMode.Implicit ? 990 : 21;
            }
        }
    }

    public FtpEncryptionMode FtpEncryption
    {
        get => _ftpEncryption;
        set
        {
            _ftpEncryption = value;
            OnPropertyChanged();
            RaiseConnectionCommandsChanged();
            // Swap the FTP port between implicit FTPS (990) and the other modes (21) when
            // the user changes the encryption mode on an FTP profile.
            if (IsFormEditable && SelectedProtocol == RemoteProtocol.FTP)
            {
                // For example, switching from None to Implicit sets 990, and switching back to
                // Explicit or None sets 21.
                Port = value == FtpEncryptionMode.Implicit ? 990 : 21;
            }
        }
    }

    public bool IsFtpProtocol => SelectedProtocol == RemoteProtocol.FTP;

    public string Host
    {
        get => _host;
        set { _host = value; OnPropertyChanged(); RaiseConnectionCommandsChanged(); }
    }

    public int Port
    {
        get => _port;
        set { _port = value; OnPropertyChanged(); RaiseConnectionCommandsChanged(); }
    }

    public string Username
    {
        get => _username;
        set { _username = value; OnPropertyChanged(); RaiseConnectionCommandsChanged(); }
    }

    public string Password
    {
        get => _password;
        set { _password = value; OnPropertyChanged(); RaiseConnectionCommandsChanged(); }
    }

    public bool RememberPassword
    {
        get => _rememberPassword;
        set { _rememberPassword = value; OnPropertyChanged(); }
    }

    public string DefaultDirectory
    {
        get => _defaultDirectory;
        set { _defaultDirectory = value; OnPropertyChanged(); }
    }

    #endregion

    #region Navigation State

    public string CurrentDirectory
    {
        get => _currentDirectory;
        set { _currentDirectory = value; OnPropertyChanged(); }
    }

    public string FileName
    {
        get => _fileName;
        set { _fileName = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanSave)); }
    }

    #endregion

    #region Connection State

    /// <summary>
    /// True only between a successful connect and the next disconnect or failure.
    /// </summary>
    public bool IsConnected => _connectedIdentity != null;

    internal void SetConnectedEndpoint(string? identity)
    {
        // Records the identity of the open session (null when none is open).
        _connectedIdentity = identity;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(IsViewingConnectedEndpoint));
        RaiseConnectionCommandsChanged();
    }

    public bool IsNotConnected => !IsConnected;

    public bool IsConnecting
    {
        get => _isConnecting;
        private set
        {
            _isConnecting = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(CanSave));
        }
    }

    /// <summary>
    /// Canonical identity of the currently-entered connection target (form fields), built from
    /// the user name, host, port, protocol and FTP encryption mode.
    /// </summary>
    public string CurrentIdentity => RemoteConnectionViewModel.BuildIdentity(Username, Host, Port, SelectedProtocol, FtpEncryption);

    /// <summary>
    /// True when a session is open and the form targets that SAME endpoint.
    /// </summary>
    public bool IsViewingConnectedEndpoint =>
        _connectedIdentity != null
        && string.Equals(CurrentIdentity, _connectedIdentity, StringComparison.Ordinal);

    /// <summary>
    /// Whether the connection form should accept edits: not while it targets the endpoint
    /// of the open session.
    /// </summary>
    public bool IsFormEditable => !IsViewingConnectedEndpoint;

    /// <summary>
    /// Connect stays disabled while the form already targets the open session, while an attempt is
    /// running, or while host, user name or password is blank.
    /// </summary>
    public bool CanConnect => !IsViewingConnectedEndpoint
        && !IsConnecting
        && !string.IsNullOrWhiteSpace(Host)
        && !string.IsNullOrWhiteSpace(Username)
        && !string.IsNullOrWhiteSpace(Password);

    // Single raise point for the computed properties that depend on the connection form.
    private void RaiseConnectionCommandsChanged()
    {
        OnPropertyChanged(nameof(IsFormEditable));
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanSave));
        OnPropertyChanged(nameof(IsViewingConnectedEndpoint));
    }

    /// <summary>
    /// Requires an open session and a non-blank file name; the session must match the current
    /// form fields.
    /// </summary>
    public bool CanSave => IsViewingConnectedEndpoint && !string.IsNullOrWhiteSpace(FileName);

    public RemoteConnectionState ConnectionState
    {
        get => _connectionState;
        private set
        {
            // Skips the notification when the state does not change.
            if (_connectionState == value)
                return;
            _connectionState = value;
            OnPropertyChanged(nameof(ConnectionState));
        }
    }

    /// <summary>
    /// Identity of the endpoint targeted by the most recent connection attempt.
    /// </summary>
    public string? ConnectedIdentity
    {
        get => _attemptedIdentity;
        private set
        {
            _attemptedIdentity = value;
            OnPropertyChanged(nameof(ConnectedIdentity));
        }
    }

    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Full remote path for the current file.
    /// </summary>
    public string FullRemotePath
    {
        get
        {
            // Trailing slashes are trimmed so the join below adds exactly one: "/data/out/" with
            // "a.hl7" gives "/data/out/a.hl7", and "/" gives "/a.hl7".
            var dir = CurrentDirectory.TrimEnd('/');
            if (string.IsNullOrEmpty(dir))
                dir = string.Empty;
            return $"{dir}/{FileName}";
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Creates a DocumentSourceInfo for the current remote save location.
    /// </summary>
    public DocumentSourceInfo CreateSourceInfo()
    {
        // Carries host, port, protocol, user name and encryption mode but no password;
        // RemoteProfileId is null when no saved profile is selected.
        return new DocumentSourceInfo
        {
            IsRemote = true,
            OriginalPath = FullRemotePath,
            SaveFileName = FileName,
            WasGzipped = false,
            Directory = CurrentDirectory,
            RemoteHost = Host,
            RemotePort = Port,
            RemoteProtocol = SelectedProtocol,
            RemoteUsername = Username,
            RemoteFtpEncryption = FtpEncryption,
            RemoteProfileId = _selectedProfile?.Id
        };
    }

    /// <summary>
    /// Loads all saved connection profiles.
    /// </summary>
    public async Task LoadProfilesAsync()
    {
        var settings = await _profileService.LoadAsync();
        SavedProfiles.Clear();
        // The list is cleared and refilled in name order, so any references held to earlier items
        // are dropped.
        foreach (var profile in settings.Profiles.OrderBy(p => p.Name))
            SavedProfiles.Add(profile);
    }

    /// <summary>
    /// Loads a profile into the form fields.
    /// </summary>
    public void LoadProfile(RemoteConnectionProfile profile)
    {
        // Protocol and encryption are assigned before Port, so the defaults their setters may
        // apply are then overwritten by the profile's own port.
        ProfileName = profile.Name;
        SelectedProtocol = profile.Protocol;
        FtpEncryption = profile.FtpEncryption;
        Host = profile.Host;
        Port = profile.Port;
        Username = profile.Username;
        RememberPassword = profile.RememberPassword;
        DefaultDirectory = profile.DefaultDirectory;

        // When no password was remembered, the field is emptied so a password typed for another
        // profile does not carry over.
        if (profile.RememberPassword && !string.IsNullOrEmpty(profile.EncryptedPassword))
            Password = ConnectionProfileService.DecryptPassword(profile.EncryptedPassword);
        else
            Password = string.Empty;
    }

    /// <summary>
    /// Saves the current form values as a connection profile.
    /// </summary>
    public async Task SaveCurrentProfileAsync()
    {
        // Editing a selected profile updates it in place under the same Id; with nothing selected,
        // a new profile is created.
        var profile = _selectedProfile ?? new RemoteConnectionProfile();
        // A blank name falls back to host and port, e.g. host "srv1" with port 2222 gives
        // "srv1:2222".
        profile.Name = !string.IsNullOrWhiteSpace(ProfileName) ? ProfileName : $"{Host}:{Port}";
        profile.Protocol = SelectedProtocol;
        profile.FtpEncryption = FtpEncryption;
        profile.Host = Host;
        profile.Port = Port;
        profile.Username = Username;
        profile.RememberPassword = RememberPassword;
        // While browsing the session this form describes, the folder being viewed becomes the
        // profile's default directory.
        profile.DefaultDirectory = IsViewingConnectedEndpoint && !string.IsNullOrWhiteSpace(CurrentDirectory)
            ? CurrentDirectory
            : DefaultDirectory;
        // Unchecking Remember password stores null, which removes any previously saved password.
        profile.EncryptedPassword = RememberPassword ? ConnectionProfileService.EncryptPassword(Password) : null;

        await _profileService.SaveProfileAsync(profile);
        await LoadProfilesAsync();
        // The list was just rebuilt from storage, so the profile is found again by Id; going
        // through the setter also reloads the form from it.
        SelectedProfile = SavedProfiles.FirstOrDefault(p => p.Id == profile.Id);
        StatusText = "Profile saved.";
    }

    /// <summary>
    /// Deletes the currently selected profile.
    /// </summary>
    public async Task DeleteSelectedProfileAsync()
    {
        // Does nothing when no profile is selected.
        if (_selectedProfile == null) return;
        await _profileService.DeleteProfileAsync(_selectedProfile.Id);
        await LoadProfilesAsync();
        ClearForm();
        StatusText = "Profile deleted.";
    }

    /// <summary>
    /// Clears the form for a new connection.
    /// </summary>
    public void ClearForm()
    {
        // Assigned to the field directly, so the setter's LoadProfile call is skipped.
        _selectedProfile = null;
        OnPropertyChanged(nameof(HasSelectedProfile));
        ProfileName = string.Empty;
        SelectedProtocol = RemoteProtocol.SFTP;
        FtpEncryption = FtpEncryptionMode.None;
        Host = string.Empty;
        // Set after SelectedProtocol, so it wins over any port default that setter applied.
        Port = 22;
        Username = string.Empty;
        Password = string.Empty;
        RememberPassword = false;
        DefaultDirectory = "/";
    }

    /// <summary>
    /// Connects to the remote server with the current settings.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(Host)) { StatusText = "Please enter a host."; return; }
        // If the disconnect throws, the fallback below still drops the service and clears the
        // connected state before the new attempt.
        if (IsConnected)
        {
            // Tear down the existing session before connecting again.
            try
            {
                await DisconnectAsync();
            }
            catch
            {
                _remoteFileService?.Dispose();
                _remoteFileService = null;
                SetConnectedEndpoint(null);
                ConnectionState = RemoteConnectionState.Disconnected;
            }
        }

        IsConnecting = true;
        ConnectionState = RemoteConnectionState.Connecting;
        // Captured before any await, so edits made to the form while connecting do not change the
        // identity recorded on success.
        var identity = RemoteConnectionViewModel.BuildIdentity(Username, Host, Port, SelectedProtocol, FtpEncryption);
        // Set before the attempt so the target stays visible even if the connect fails.
        ConnectedIdentity = identity;
        StatusText = string.Empty;

        try
        {
            _cts?.Cancel();
            _cts?.Dispose();
            // Replaces any pending operation's token; the connect and the listing that follows
            // each get their own 30-second limit.
            _cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            _remoteFileService?.Dispose();
            _remoteFileService = RemoteFileServiceFactory.Create(SelectedProtocol);

            // The password is passed separately rather than stored on this temporary profile.
            var tempProfile = new RemoteConnectionProfile
            {
                Host = Host,
                Port = Port,
                Username = Username,
                Protocol = SelectedProtocol,
                FtpEncryption = FtpEncryption,
                TrustServerCertificate = _selectedProfile?.TrustServerCertificate ?? false,
                TrustedCertificateThumbprint = _selectedProfile?.TrustedCertificateThumbprint
            };

            await _remoteFileService.ConnectAsync(tempProfile, Password, _cts.Token);
            // Only reached if ConnectAsync returned without throwing; this is what makes
            // IsConnected true and locks the form.
            SetConnectedEndpoint(identity);
            ConnectionState = RemoteConnectionState.Connected;
            StatusText = string.Empty;

            // Mark this profile as used.
            if (_selectedProfile != null)
            {
                _selectedProfile.LastUsed = DateTime.Now;
                // Settings are loaded fresh before the last-used Id is written. An exception here
                // falls into the catch below and tears down the session that was just opened.
                var settings = await _profileService.LoadAsync();
                settings.LastUsedProfileId = _selectedProfile.Id;
                await _profileService.SaveAsync(settings);
            }

            // Navigate to default directory.
            CurrentDirectory = string.IsNullOrWhiteSpace(DefaultDirectory) ? "/" : DefaultDirectory;
            // Listing errors are caught inside RefreshDirectoryAsync, so a bad default directory
            // shows an error status but keeps the session open.
            await RefreshDirectoryAsync();
        }
        catch (Exception ex)
        {
            // Any failure, including a timeout from the 30-second token, resets to a failed,
            // disconnected state and disposes the partly opened service.
            StatusText = GetUserScaleConnectFailureMessage(ex);
            SetConnectedEndpoint(null);
            ConnectionState = RemoteConnectionState.Failed;
            _remoteFileService?.Dispose();
            _remoteFileService = null;
        }
        finally
        {
            // Runs on success and on failure so Connect can be enabled again.
            IsConnecting = false;
        }
    }

    /// <summary>
    /// Disconnects from the remote server.
    /// </summary>
    public async Task DisconnectAsync()
    {
        // The field is cleared before awaiting so other methods see no service during the
        // disconnect.
        var svc = _remoteFileService;
        _remoteFileService = null;
        if (svc != null)
        {
            try
            {
                // Disconnect errors are only logged; the local state below is reset in every case.
                await svc.DisconnectAsync();
            }
            catch (Exception ex)
            {
                AppLogger.Info($"Non-fatal remote error during disconnect: {AppLogger.Describe(ex)}");
            }

            try { svc.Dispose(); }
            catch { /* best-effort dispose during disconnect */ }
        }
        // Runs even when there was no service, so calling this twice leaves the same disconnected
        // state.
        SetConnectedEndpoint(null);
        ConnectionState = RemoteConnectionState.Disconnected;
        RemoteFiles.Clear();
        StatusText = string.Empty;
    }

    /// <summary>
    /// Refreshes the current directory listing.
    /// </summary>
    public async Task RefreshDirectoryAsync()
    {
        // Returns silently without an open session.
        if (_remoteFileService == null || !IsConnected) return;

        try
        {
            _cts?.Cancel();
            _cts?.Dispose();
            // Cancels any listing still pending, so only the latest navigation can fill
            // RemoteFiles.
            _cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            var files = await _remoteFileService.ListDirectoryAsync(CurrentDirectory, _cts.Token);
            // Cleared only after the listing succeeds, so a failed listing keeps the previous
            // entries on screen.
            RemoteFiles.Clear();
            foreach (var f in files)
                RemoteFiles.Add(f);

            // For example, 1 entry gives "1 item" and 0 or 3 entries give "0 items" and "3 items".
            StatusText = $"{files.Count} item{(files.Count == 1 ? "" : "s")}";
        }
        catch (Exception ex)
        {
            StatusText = $"Error: {GetUserScaleConnectFailureMessage(ex)}";
        }
    }

    /// <summary>
    /// Navigates to a subdirectory.
    /// </summary>
    public async Task NavigateToDirectoryAsync(string path)
    {
        // The directory is changed before the listing, so it stays changed even if the listing
        // fails.
        CurrentDirectory = path;
        await RefreshDirectoryAsync();
    }

    /// <summary>
    /// Navigates up one directory level.
    /// </summary>
    public async Task NavigateUpAsync()
    {
        // Already at the root, or no directory is set: nothing to do.
        if (CurrentDirectory == "/" || CurrentDirectory == "") return;
        // Backslashes are normalised on the way in and out, since Path may return backslash
        // separators: "/data/in" gives "/data".
        var parent = Path.GetDirectoryName(CurrentDirectory.Replace('\\', '/'))?.Replace('\\', '/');
        // Covers parents that come back empty, such as the parent of a top-level folder.
        if (string.IsNullOrEmpty(parent)) parent = "/";
        await NavigateToDirectoryAsync(parent);
    }

    #endregion

    /// <summary>
    /// Walks the whole inner-exception chain and keeps the deepest message that does not refer the
    /// reader to an inner exception, e.g. outer "Connect failed", inner "See the inner exception",
    /// innermost "Host not found" gives "Host not found".
    /// </summary>
    private static string GetUserScaleConnectFailureMessage(Exception ex)
    {
        var message = ex.Message;
        for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
        {
            if (!inner.Message.Contains("See the inner exception")
                && !inner.Message.Contains("inner exception"))
                message = inner.Message;
        }

        return message;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // CallerMemberName supplies the calling property's name when no name is passed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    #region IDisposable

    public void Dispose()
    {
        // Cancels any pending operation and disposes the service without calling DisconnectAsync
        // first.
        _cts?.Cancel();
        _cts?.Dispose();
        _remoteFileService?.Dispose();
    }

    #endregion
}
