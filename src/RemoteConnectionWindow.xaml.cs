/*
 * Code-behind for the remote file dialog: it sets a RemoteConnectionViewModel as DataContext and
 * routes button, combo, grid and key events into its async calls. A caller may call
 * PreFillConnection before the window loads; the values wait in fields until OnLoaded applies them
 * after profiles load, optionally followed by an automatic connect. The PasswordBox and both combo
 * boxes are not bound, so they are synced with the view model by hand in both directions. A
 * successful download fills DownloadedFiles and DownloadedRemoteFiles, sets DialogResult to true
 * and closes; any other close clears both, cancels the current download token and disconnects.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ApiPayloads;

namespace WelviRo
{
    public partial class RemoteConnectionWindow : Window
    {
        private readonly RemoteConnectionViewModel _vm;
        /// <summary>
        /// Replaced by a new source on every download; OnClosing signals cancellation on whichever
        /// one is current.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        /// <summary>
        /// Set while an Enter-triggered directory navigation is awaited, so further Enter presses
        /// during it are swallowed instead of starting a second navigation.
        /// </summary>
        private bool _enterNavigating;
        /// <summary>
        /// The prefill fields hold PreFillConnection's arguments until OnLoaded consumes them; this
        /// flag marks that a prefill was requested and is cleared once applied.
        /// </summary>
        private bool _preFillPending;
        private string? _preFillHost;
        private int _preFillPort;
        private RemoteProtocol _preFillProtocol;
        private string? _preFillUsername;
        private FtpEncryptionMode _preFillEncryption;
        private string? _preFillProfileId;
        private string? _preFillDirectory;
        private bool _preFillAutoConnect;

        /// <summary>
        /// Nulled on close unless DialogResult is true, so callers should read these only after a
        /// true result.
        /// </summary>
        public string[]? DownloadedFiles { get; private set; }
        /// <summary>
        /// One entry per downloaded file, pairing its local path with the remote path and the
        /// connection settings in effect when the download finished.
        /// </summary>
        public RemoteFileInfo2[]? DownloadedRemoteFiles { get; private set; }

        /// <summary>
        /// Read-through accessors that let the caller read the final connection state after the
        /// dialog closes.
        /// </summary>
        public string CurrentDirectory => _vm.CurrentDirectory;
        public string Host => _vm.Host;
        public int Port => _vm.Port;
        public RemoteProtocol SelectedProtocol => _vm.SelectedProtocol;
        public string Username => _vm.Username;
        public FtpEncryptionMode FtpEncryption => _vm.FtpEncryption;
        public string? SelectedProfileId => _vm.SelectedProfile?.Id;

        /// <summary>
        /// InitializeComponent must run before FileGrid is handed to the double-click binder; _vm
        /// is assigned afterwards, which is why the combo handlers check it for null.
        /// </summary>
        public RemoteConnectionWindow()
        {
            InitializeComponent();
            WindowHelper.Apply(this);
            SelectorDoubleClickBinder.Attach(FileGrid, FileGrid_DoubleClick);
            _vm = new RemoteConnectionViewModel();
            DataContext = _vm;
            Loaded += OnLoaded;
            Closing += OnClosing;
            Loaded += (_, _) => App.ApplyCurrentTitleBarTheme(this);
        }

        /// <summary>
        /// Only stores values; nothing reaches the view model until OnLoaded, so a call made after
        /// the window has loaded has no effect.
        /// </summary>
        public void PreFillConnection(string host, int port, RemoteProtocol protocol, string username,
            FtpEncryptionMode ftpEncryption, string? profileId, string? startingDirectory, bool autoConnect = false)
        {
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

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Pushes view-model changes into the unbound controls; comparing before assigning the
            // password avoids writing the same value back and re-raising PasswordChanged.
            _vm.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(_vm.Password) && PasswordBox.Password != _vm.Password)
                    PasswordBox.Password = _vm.Password;
                // A profile switch can change password, encryption and protocol together, so all
                // three controls are resynced.
                if (args.PropertyName == nameof(_vm.SelectedProfile))
                {
                    if (PasswordBox.Password != _vm.Password)
                        PasswordBox.Password = _vm.Password;
                    SyncEncryptionCombo();
                    SyncProtocolCombo();
                }
                if (args.PropertyName == nameof(_vm.FtpEncryption))
                    SyncEncryptionCombo();
                if (args.PropertyName == nameof(_vm.SelectedProtocol))
                    SyncProtocolCombo();
            };

            // Typing a non-empty password also ticks RememberPassword; clearing the box never
            // unticks it.
            PasswordBox.PasswordChanged += (s, args) =>
            {
                if (_vm.Password != PasswordBox.Password)
                {
                    _vm.Password = PasswordBox.Password;
                    if (!string.IsNullOrEmpty(PasswordBox.Password) && !_vm.RememberPassword)
                        _vm.RememberPassword = true;
                }
            };

            // Profiles must be loaded first so the prefill's profile id can be matched in
            // SavedProfiles.
            await _vm.LoadProfilesAsync();

            if (_preFillPending)
            {
                _preFillPending = false;
                if (!string.IsNullOrEmpty(_preFillProfileId))
                {
                    var match = _vm.SavedProfiles.FirstOrDefault(p => p.Id == _preFillProfileId);
                    if (match != null)
                        _vm.SelectedProfile = match;
                }
                // These writes come after the profile selection, so the prefilled values take
                // precedence over anything selecting the profile set; an unmatched id just leaves
                // the selection alone.
                _vm.Host = _preFillHost ?? "";
                _vm.Port = _preFillPort;
                _vm.SelectedProtocol = _preFillProtocol;
                _vm.Username = _preFillUsername ?? "";
                _vm.FtpEncryption = _preFillEncryption;
                // A null starting directory falls back to the root "/".
                _vm.DefaultDirectory = _preFillDirectory ?? "/";
            }

            // Resynced unconditionally so the controls match the view model even when no change
            // notification fired.
            PasswordBox.Password = _vm.Password;
            SyncEncryptionCombo();
            SyncProtocolCombo();

            // Auto-connect proceeds only when a password is already available; otherwise the user
            // must enter one and press Connect.
            if (_preFillAutoConnect && !string.IsNullOrEmpty(_vm.Password))
            {
                _vm.Password = PasswordBox.Password;
                await _vm.ConnectAsync();
                ScrollFileGridToTop();
            }
        }

        private void SyncEncryptionCombo()
        {
            // Indices follow the XAML item order None, Explicit, Implicit; an unknown value shows
            // as None.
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
            // Any protocol other than Sftp shows as FTP at index 0.
            ProtocolCombo.SelectedIndex = _vm.SelectedProtocol == RemoteProtocol.SFTP ? 1 : 0;
        }

        /// <summary>
        /// e.Cancel is never set, so the close goes ahead while the disconnect continues
        /// asynchronously; cleanup failures are only logged.
        /// </summary>
        private async void OnClosing(object? sender, CancelEventArgs e)
        {
            _downloadCts?.Cancel();
            // A dialog closed any other way never hands back results, even if a download had
            // already set them.
            if (DialogResult != true)
            {
                DownloadedFiles = null;
                DownloadedRemoteFiles = null;
            }
            try
            {
                await _vm.DisconnectAsync();
                _vm.Dispose();
            }
            catch (Exception exDisc)
            {
                AppLogger.Warn("RemoteConnectionWindow.OnClosing: cleanup failed. " + AppLogger.Describe(exDisc));
            }
        }

        private void NewProfile_Click(object sender, RoutedEventArgs e) => _vm.ClearForm();

        private async void DeleteProfile_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a selected profile, and deletes only after an explicit Yes.
            if (_vm.SelectedProfile == null) return;
            if (MessageBox.Show(this, $"Delete profile '{_vm.SelectedProfile.Name}'?",
                "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                await _vm.DeleteSelectedProfileAsync();
            }
        }

        private void Protocol_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null) return;
            if (ProtocolCombo.SelectedItem is ComboBoxItem item)
            {
                // The item Tag, not its display text, chooses the protocol; anything other than
                // "sftp" means FTP.
                _vm.SelectedProtocol = (item.Tag?.ToString() == "sftp")
                    ? RemoteProtocol.SFTP : RemoteProtocol.FTP;
            }
        }

        private void Encryption_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_vm == null) return;
            if (EncryptionCombo.SelectedItem is ComboBoxItem item)
            {
                _vm.FtpEncryption = item.Tag?.ToString() switch
                {
                    "explicit" => FtpEncryptionMode.Explicit,
                    "implicit" => FtpEncryptionMode.Implicit,
                    _ => FtpEncryptionMode.None
                };
            }
        }

        private async void Connect_Click(object sender, RoutedEventArgs e)
        {
            // The PasswordBox is unbound, so its text is copied in before every connect.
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
            // The typed password is kept aside; if the save leaves Password empty while
            // RememberPassword is set, it is restored, and the box is refreshed from the view
            // model either way.
            var savedPassword = PasswordBox.Password;
            _vm.Password = savedPassword;

            await _vm.SaveCurrentProfileAsync();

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
            // Skipped on an empty list, where Items[0] would be out of range.
            if (FileGrid.Items.Count > 0)
                FileGrid.ScrollIntoView(FileGrid.Items[0]);
        }

        private void FileGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedFiles is rebuilt from the grid on every change rather than patched with the
            // added and removed items.
            _vm.SelectedFiles.Clear();
            foreach (var item in FileGrid.SelectedItems.Cast<RemoteFileInfo>())
                _vm.SelectedFiles.Add(item);
            _vm.NotifySelectionChanged();
            // Only files count: two files plus one folder selected shows "2 files selected", one
            // file shows "1 file selected", and folders alone show nothing.
            int realFileCount = _vm.SelectedFiles.Count(f => !f.IsDirectory);
            SelectionCountText.Text = realFileCount > 0
                ? $"{realFileCount} file{(realFileCount == 1 ? "" : "s")} selected"
                : "";
        }

        private async void FileGrid_DoubleClick(object item)
        {
            // Only directories react to a double-click; files are downloaded through the button or
            // Enter.
            if (item is RemoteFileInfo file && file.IsDirectory)
            {
                await _vm.NavigateToDirectoryAsync(file.FullPath);
                ScrollFileGridToTop();
            }
        }

        private async void FileGrid_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Other keys pass through untouched; for Enter, repeats and presses during a download
            // are swallowed, a single selected directory is opened, and otherwise a download
            // starts if allowed.
            if (e.Key != Key.Return)
                return;

            if (e.IsRepeat)
            {
                e.Handled = true;
                return;
            }

            if (_vm.IsDownloading)
            {
                e.Handled = true;
                return;
            }

            if (FileGrid.SelectedItems.Count == 1 &&
                FileGrid.SelectedItem is RemoteFileInfo selected &&
                selected.IsDirectory)
            {
                e.Handled = true;
                // A second Enter while this navigation is awaited is marked handled but ignored.
                if (_enterNavigating)
                    return;

                _enterNavigating = true;
                try
                {
                    await _vm.NavigateToDirectoryAsync(selected.FullPath);
                    ScrollFileGridToTop();
                }
                finally
                {
                    _enterNavigating = false;
                }
                return;
            }

            // When CanDownload is false, Enter stays unhandled so the grid's default handling
            // applies.
            if (_vm.CanDownload)
            {
                e.Handled = true;
                await DownloadAndLoadAsync();
            }
        }

        private async void DownloadAndLoad_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndLoadAsync();
        }

        private async Task DownloadAndLoadAsync()
        {
            // Directories are filtered out here too, so a selection of folders only shows the No
            // Selection message.
            var remoteFiles = _vm.SelectedFiles.Where(f => !f.IsDirectory).ToArray();
            if (remoteFiles.Length == 0)
            {
                MessageBox.Show(this, "Select files to download.", "No Selection",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            _downloadCts = new CancellationTokenSource();
            try
            {
                var result = await _vm.DownloadSelectedFilesAsync(_downloadCts.Token);
                DownloadedFiles = result;
                // The dialog closes only when at least one local path comes back; otherwise it
                // stays open for another attempt.
                if (DownloadedFiles.Length > 0)
                {
                    // Zip pairs by position and stops at the shorter array: three selected files
                    // but two returned paths give two entries, matched with the first two remote
                    // files.
                    DownloadedRemoteFiles = DownloadedFiles.Zip(remoteFiles,
                        (localPath, remoteFile) => new RemoteFileInfo2
                        {
                            LocalPath = localPath,
                            RemotePath = remoteFile.FullPath,
                            Host = _vm.Host,
                            Port = _vm.Port,
                            Protocol = _vm.SelectedProtocol,
                            Username = _vm.Username,
                            FtpEncryption = _vm.FtpEncryption,
                            ProfileId = _vm.SelectedProfile?.Id
                        }).ToArray();
                    DialogResult = true;
                    Close();
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                AppLogger.Warn("RemoteConnectionWindow.DownloadAndLoadAsync: download failed. " + AppLogger.Describe(ex));
                MessageBox.Show(this, $"Download failed: {ex.Message}", "Download Failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
