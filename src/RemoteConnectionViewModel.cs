/*
 * Backs the remote connection dialog: the connection form, the saved profiles (ConnectionProfileService),
 * one open session through RemoteFileServiceFactory, browsing its folders, and downloading the
 * selected files into a fresh folder under AppPaths.RemoteDownloadsRoot. Failures are not thrown
 * to the dialog: they end up in StatusText.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

public sealed class RemoteConnectionViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly ConnectionProfileService _profileService;
    private IRemoteFileService? _service;
    private RemoteConnectionProfile? _selectedProfile;
    private RemoteProtocol _selectedProtocol = RemoteProtocol.SFTP;
    private FtpEncryptionMode _ftpEncryption = FtpEncryptionMode.None;
    private string _host = string.Empty;
    private int _port = 22;
    private string _username = string.Empty;
    private string _password = string.Empty;
    private bool _rememberPassword;
    private string _defaultDirectory = "/";
    private string _currentDirectory = "/";
    private bool _isDownloading;
    private string _statusText = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public RemoteConnectionViewModel() : this(new ConnectionProfileService())
    {
    }

    internal RemoteConnectionViewModel(ConnectionProfileService profileService)
    {
        _profileService = profileService;
    }

    public ObservableCollection<RemoteConnectionProfile> SavedProfiles { get; } = new();
    public ObservableCollection<RemoteFileInfo> Files { get; } = new();
    public List<RemoteFileInfo> SelectedFiles { get; } = new();

    /// <summary>
    /// Selecting a profile fills the form from it; null keeps the form as it is.
    /// </summary>
    public RemoteConnectionProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            _selectedProfile = value;
            if (value != null)
            {
                SelectedProtocol = value.Protocol;
                FtpEncryption = value.FtpEncryption;
                Host = value.Host;
                Port = value.Port;
                Username = value.Username;
                RememberPassword = value.RememberPassword;
                DefaultDirectory = value.DefaultDirectory;
                Password = value.RememberPassword && !string.IsNullOrEmpty(value.EncryptedPassword)
                    ? ConnectionProfileService.DecryptPassword(value.EncryptedPassword)
                    : string.Empty;
            }
            OnPropertyChanged();
        }
    }

    public RemoteProtocol SelectedProtocol
    {
        get => _selectedProtocol;
        set { _selectedProtocol = value; OnPropertyChanged(); }
    }

    public FtpEncryptionMode FtpEncryption
    {
        get => _ftpEncryption;
        set { _ftpEncryption = value; OnPropertyChanged(); }
    }

    public string Host
    {
        get => _host;
        set { _host = value; OnPropertyChanged(); }
    }

    public int Port
    {
        get => _port;
        set { _port = value; OnPropertyChanged(); }
    }

    public string Username
    {
        get => _username;
        set { _username = value; OnPropertyChanged(); }
    }

    public string Password
    {
        get => _password;
        set { _password = value ?? string.Empty; OnPropertyChanged(); }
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

    /// <summary>
    /// The folder being listed; the dialog lets the user type another one and press Go.
    /// </summary>
    public string CurrentDirectory
    {
        get => _currentDirectory;
        set { _currentDirectory = value; OnPropertyChanged(); }
    }

    public bool IsConnected => _service?.IsConnected == true;

    public bool IsDownloading
    {
        get => _isDownloading;
        private set { _isDownloading = value; OnPropertyChanged(); OnPropertyChanged(nameof(CanDownload)); }
    }

    /// <summary>
    /// A session is open, nothing is downloading and at least one file (not folder) is selected.
    /// </summary>
    public bool CanDownload => IsConnected && !IsDownloading && SelectedFiles.Any(f => !f.IsDirectory);

    public string StatusText
    {
        get => _statusText;
        private set { _statusText = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Canonical text of a connection target, so two forms that name the same endpoint compare
    /// equal: host without case, the encryption mode only for FTP.
    /// </summary>
    public static string BuildIdentity(string username, string host, int port, RemoteProtocol protocol, FtpEncryptionMode ftpEncryption)
    {
        var identity = $"{protocol}://{username?.Trim()}@{host?.Trim().ToLowerInvariant()}:{port}";
        return protocol == RemoteProtocol.FTP ? $"{identity}/{ftpEncryption}" : identity;
    }

    public void NotifySelectionChanged() => OnPropertyChanged(nameof(CanDownload));

    public async Task LoadProfilesAsync()
    {
        var settings = await _profileService.LoadAsync();
        SavedProfiles.Clear();
        foreach (var profile in settings.Profiles.OrderBy(p => p.Name))
            SavedProfiles.Add(profile);
    }

    public void ClearForm()
    {
        _selectedProfile = null;
        OnPropertyChanged(nameof(SelectedProfile));
        SelectedProtocol = RemoteProtocol.SFTP;
        FtpEncryption = FtpEncryptionMode.None;
        Host = string.Empty;
        Port = 22;
        Username = string.Empty;
        Password = string.Empty;
        RememberPassword = false;
        DefaultDirectory = "/";
    }

    /// <summary>
    /// Saves the form into the selected profile, or into a new one named after host and port.
    /// </summary>
    public async Task SaveCurrentProfileAsync()
    {
        var profile = _selectedProfile ?? new RemoteConnectionProfile { Name = $"{Host}:{Port}" };
        profile.Protocol = SelectedProtocol;
        profile.FtpEncryption = FtpEncryption;
        profile.Host = Host;
        profile.Port = Port;
        profile.Username = Username;
        profile.RememberPassword = RememberPassword;
        profile.DefaultDirectory = IsConnected && !string.IsNullOrWhiteSpace(CurrentDirectory) ? CurrentDirectory : DefaultDirectory;
        profile.EncryptedPassword = RememberPassword ? ConnectionProfileService.EncryptPassword(Password) : string.Empty;

        await _profileService.SaveProfileAsync(profile);
        await LoadProfilesAsync();
        SelectedProfile = SavedProfiles.FirstOrDefault(p => p.Id == profile.Id);
    }

    public async Task DeleteSelectedProfileAsync()
    {
        if (_selectedProfile == null) return;
        await _profileService.DeleteProfileAsync(_selectedProfile.Id);
        await LoadProfilesAsync();
        ClearForm();
    }

    /// <summary>
    /// Opens a session with the form's values (and the selected profile's trust settings), then
    /// lists the default folder.
    /// </summary>
    public async Task ConnectAsync()
    {
        if (string.IsNullOrWhiteSpace(Host)) { StatusText = "Please enter a host."; return; }
        await DisconnectAsync();

        StatusText = $"Connecting to {Host}...";
        var service = RemoteFileServiceFactory.Create(SelectedProtocol);
        var profile = new RemoteConnectionProfile
        {
            Host = Host,
            Port = Port,
            Username = Username,
            Protocol = SelectedProtocol,
            FtpEncryption = FtpEncryption,
            TrustServerCertificate = _selectedProfile?.TrustServerCertificate ?? false,
            TrustedCertificateThumbprint = _selectedProfile?.TrustedCertificateThumbprint
        };
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await service.ConnectAsync(profile, Password, cts.Token);
            if (_selectedProfile != null)
            {
                var settings = await _profileService.LoadAsync();
                settings.LastUsedProfileId = _selectedProfile.Id;
                settings.Profiles.Find(p => p.Id == _selectedProfile.Id)?.LastUsed = DateTime.Now;
                await _profileService.SaveAsync(settings);
            }
        }
        catch (Exception ex)
        {
            service.Dispose();
            AppLogger.Warn("RemoteConnectionViewModel.ConnectAsync: " + AppLogger.Describe(ex));
            StatusText = $"Connection failed: {ex.Message}";
            return;
        }
        _service = service;
        OnPropertyChanged(nameof(IsConnected));

        await NavigateToDirectoryAsync(string.IsNullOrWhiteSpace(DefaultDirectory) ? "/" : DefaultDirectory);
    }

    public async Task DisconnectAsync()
    {
        var service = _service;
        _service = null;
        if (service != null)
        {
            try { await service.DisconnectAsync(); }
            catch (Exception ex) { AppLogger.Info("RemoteConnectionViewModel.DisconnectAsync: " + AppLogger.Describe(ex)); }
            service.Dispose();
        }
        Files.Clear();
        SelectedFiles.Clear();
        StatusText = string.Empty;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(CanDownload));
    }

    /// <summary>
    /// Lists CurrentDirectory; a failed listing keeps the previous entries and reports the error.
    /// </summary>
    public async Task RefreshDirectoryAsync()
    {
        if (_service == null || !_service.IsConnected) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var files = await _service.ListDirectoryAsync(CurrentDirectory, cts.Token);
            Files.Clear();
            foreach (var f in files)
                Files.Add(f);
            SelectedFiles.Clear();
            NotifySelectionChanged();
            StatusText = $"{files.Count} item{(files.Count == 1 ? "" : "s")}";
        }
        catch (Exception ex)
        {
            StatusText = $"Error: {ex.Message}";
        }
    }

    public async Task NavigateToDirectoryAsync(string path)
    {
        CurrentDirectory = path;
        await RefreshDirectoryAsync();
    }

    /// <summary>
    /// "/data/in" goes to "/data"; a top-level folder goes to "/"; the root stays.
    /// </summary>
    public async Task NavigateUpAsync()
    {
        var current = CurrentDirectory.Replace('\\', '/').TrimEnd('/');
        if (current.Length == 0) return;
        int slash = current.LastIndexOf('/');
        await NavigateToDirectoryAsync(slash > 0 ? current[..slash] : "/");
    }

    /// <summary>
    /// Downloads the selected files (folders left out) into a new folder of their own and returns
    /// the local paths in the order of the selection; an empty array when nothing came down.
    /// </summary>
    public async Task<string[]> DownloadSelectedFilesAsync(CancellationToken ct)
    {
        var files = SelectedFiles.Where(f => !f.IsDirectory).ToArray();
        if (_service == null || files.Length == 0) return [];

        IsDownloading = true;
        try
        {
            string folder = Path.Combine(AppPaths.RemoteDownloadsRoot, Guid.NewGuid().ToString()[..8]);
            var progress = new Progress<RemoteDownloadProgress>(p =>
                StatusText = $"{p.Stage} {p.CurrentFileName} ({p.FileIndex}/{p.TotalFiles})");
            var paths = await _service.DownloadFilesAsync(
                files.Select(f => f.FullPath).ToArray(), folder, progress, ct, files.Select(f => f.Size).ToArray());
            StatusText = $"{paths.Length} file{(paths.Length == 1 ? "" : "s")} downloaded";
            return paths;
        }
        catch (OperationCanceledException)
        {
            StatusText = "Download cancelled.";
            return [];
        }
        catch (Exception ex)
        {
            AppLogger.Warn("RemoteConnectionViewModel.DownloadSelectedFilesAsync: " + AppLogger.Describe(ex));
            StatusText = $"Download failed: {ex.Message}";
            return [];
        }
        finally
        {
            IsDownloading = false;
        }
    }

    public void Dispose()
    {
        _service?.Dispose();
        _service = null;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
