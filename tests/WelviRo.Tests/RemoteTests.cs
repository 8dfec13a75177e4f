/*
 * Tests the SFTP and FTP/FTPS file services and their view models against local servers, plus
 * profile saving, which needs no server. Each instance creates a fresh run folder on the server's
 * disk and a local temp folder, and Dispose removes both. Test code writes and reads the server
 * folder directly through the file system while the services go over the network, so the servers
 * must serve a local path. Host keys and FTPS certificates are trusted only through pinned
 * thumbprints, and the tests check both refusal and acceptance.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FluentFTP.Exceptions;
using Renci.SshNet.Common;
using WelviRo;

namespace WelviRo.Tests;

/// <summary>
/// Runs against the real local servers that .ci/remote-servers.sh starts (SFTP from openssh-server,
/// FTP/FTPS from vsftpd); the REMOTE_TEST_* variables it documents override the defaults below.
/// Without those servers the tests are reported as skipped, except under CI=true, where they run
/// and fail.
/// </summary>
public sealed class RemoteFactAttribute : FactAttribute
{
    /// <summary>
    /// The servers are probed when xUnit builds the attribute for each test. Setting Skip reports
    /// the test as skipped instead of running it.
    /// </summary>
    public RemoteFactAttribute()
    {
        if (RemoteTests.ServersMissing()) Skip = RemoteTests.SkipReason;
    }
}

public sealed class RemoteTheoryAttribute : TheoryAttribute
{
    public RemoteTheoryAttribute()
    {
        if (RemoteTests.ServersMissing()) Skip = RemoteTests.SkipReason;
    }
}

/// <summary>
/// Server-dependent tests use the Remote attributes. The plain Fact for profiles runs everywhere,
/// since it only uses the local folder.
/// </summary>
public sealed class RemoteTests : IDisposable
{
    internal const string SkipReason = "No local SFTP/FTP test servers: run .ci/remote-servers.sh (as root) first.";

    /// <summary>
    /// An empty variable counts as unset, so the fallback applies.
    /// </summary>
    private static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;
    private static readonly string Host = Env("REMOTE_TEST_HOST", "127.0.0.1");
    private static readonly int SftpPort = int.Parse(Env("REMOTE_TEST_SFTP_PORT", "2222"));
    private static readonly int FtpPort = int.Parse(Env("REMOTE_TEST_FTP_PORT", "2121"));
    private static readonly string User = Env("REMOTE_TEST_USER", "welvirotest");
    private static readonly string Password = Env("REMOTE_TEST_PASSWORD", "welvirotest-pw");
    private static readonly string ServerDir = Env("REMOTE_TEST_DIR", "/srv/welviro-remote/files");
    private static readonly string HostKeyFile = Env("REMOTE_TEST_SFTP_HOSTKEY", "/srv/welviro-remote/ssh_host_ed25519_key.pub");
    private static readonly string FtpsCertFile = Env("REMOTE_TEST_FTPS_CERT", "/srv/welviro-remote/ftps.crt");

    private const string MessageA = "MSH|^~\\&|LAB|H1|EHR|H2|20240101120000||ORU^R01|A1|P|2.5\rPID|1||111\r";
    private const string MessageB = "MSH|^~\\&|ADT|H1|EHR|H2|20240102120000||ADT^A01|B1|P|2.5\rPID|1||222\r";

    /// <summary>
    /// CI=true always reports the servers as present, so missing servers fail the run there.
    /// Otherwise only the SFTP port is probed, with a 1-second wait. A timeout returns true, and a
    /// refused connection makes Wait throw, which the catch also turns into true.
    /// </summary>
    internal static bool ServersMissing()
    {
        if (Environment.GetEnvironmentVariable("CI") == "true") return false;
        try
        {
            using var tcp = new TcpClient();
            return !tcp.ConnectAsync(Host, SftpPort).Wait(1000);
        }
        catch { return true; }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the server's public key blob, read from the server's own key file.
    /// </summary>
    private static string HostKeyThumbprint() =>
        Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(File.ReadAllText(HostKeyFile).Split(' ')[1])));

    /// <summary>
    /// This is a path on the server's own file system under ServerDir, not a remote URL.
    /// </summary>
    private readonly string _folder;
    /// <summary>
    /// Downloads and the profiles.json settings file go into this folder.
    /// </summary>
    private readonly string _local = Directory.CreateTempSubdirectory("remote-test-").FullName;

    /// <summary>
    /// A fresh folder on the server holding a.hl7, b.hl7 and an empty sub-folder.
    /// </summary>
    public RemoteTests()
    {
        // The folder name is set even when the servers are missing, so Dispose always has a path.
        // A folder that was never created only makes the delete throw into the empty catch.
        _folder = Path.Combine(ServerDir, "run-" + Guid.NewGuid().ToString("N")[..8]);
        if (ServersMissing()) return;
        Directory.CreateDirectory(Path.Combine(_folder, "sub"));
        // 0x1FF is rwx for owner, group and others. The servers' login account must be able to
        // write here, because the upload test creates up.hl7 through the service.
        const UnixFileMode all = (UnixFileMode)0x1FF;
        File.SetUnixFileMode(_folder, all);
        // b.hl7 is written before a.hl7, so the name-ordered listing asserted later cannot come
        // from creation order alone.
        File.WriteAllText(Path.Combine(_folder, "b.hl7"), MessageB);
        File.WriteAllText(Path.Combine(_folder, "a.hl7"), MessageA);
    }

    /// <summary>
    /// Cleanup errors are swallowed so they never replace a test's own failure.
    /// </summary>
    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch { }
        try { Directory.Delete(_local, true); } catch { }
    }

    /// <summary>
    /// For SFTP, a missing thumbprint argument becomes the server's real key thumbprint. For FTP,
    /// the argument passes through, so null means nothing is pinned.
    /// </summary>
    private static RemoteConnectionProfile Profile(RemoteProtocol protocol, string? thumbprint = null) => new()
    {
        Protocol = protocol,
        Host = Host,
        Port = protocol == RemoteProtocol.SFTP ? SftpPort : FtpPort,
        Username = User,
        TrustedCertificateThumbprint = protocol == RemoteProtocol.SFTP ? thumbprint ?? HostKeyThumbprint() : thumbprint,
    };

    [RemoteTheory]
    [InlineData(RemoteProtocol.SFTP)]
    [InlineData(RemoteProtocol.FTP)]
    public async Task ServiceListsDownloadsAndUploads(RemoteProtocol protocol)
    {
        // The theory drives both protocols through the same factory-made service interface.
        using var service = RemoteFileServiceFactory.Create(protocol);
        await service.ConnectAsync(Profile(protocol), Password, CancellationToken.None);
        Assert.True(service.IsConnected);

        var listing = await service.ListDirectoryAsync(_folder, CancellationToken.None);
        // The listing puts the directory first, then the files by name.
        Assert.Equal(["sub", "a.hl7", "b.hl7"], listing.Select(f => f.Name));
        Assert.True(listing[0].IsDirectory);
        // MessageA is ASCII, so its length is its size in bytes.
        Assert.Equal(MessageA.Length, listing[1].Size);

        var downloaded = await service.DownloadFilesAsync(
            [listing[1].FullPath, listing[2].FullPath], _local, null, CancellationToken.None);
        // Files land in the target folder under their remote names, returned in request order.
        Assert.Equal([Path.Combine(_local, "a.hl7"), Path.Combine(_local, "b.hl7")], downloaded);
        Assert.Equal(MessageA, File.ReadAllText(downloaded[0]));
        Assert.Equal(MessageB, File.ReadAllText(downloaded[1]));

        var sent = new List<RemoteUploadProgress>();
        File.WriteAllText(downloaded[0], MessageA + "PV1|1|I\r");
        // SyncProgress collects every report before the upload returns, so sent[^1] is the final
        // report.
        await service.UploadFileAsync(downloaded[0], _folder + "/up.hl7", new SyncProgress<RemoteUploadProgress>(sent.Add), CancellationToken.None);
        // The uploaded content is checked on the server's disk directly.
        Assert.Equal(MessageA + "PV1|1|I\r", File.ReadAllText(Path.Combine(_folder, "up.hl7")));
        Assert.Equal(sent[^1].TotalBytes, sent[^1].BytesUploaded);

        await service.DisconnectAsync();
        Assert.False(service.IsConnected);
        // A disconnected service throws InvalidOperationException rather than reconnecting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.ListDirectoryAsync(_folder, CancellationToken.None));
    }

    [RemoteFact]
    public async Task WrongPasswordIsRefusedByBothServices()
    {
        using var sftp = RemoteFileServiceFactory.Create(RemoteProtocol.SFTP);
        // Authentication failures surface as the underlying library's own exception types.
        await Assert.ThrowsAsync<SshAuthenticationException>(
            () => sftp.ConnectAsync(Profile(RemoteProtocol.SFTP), "wrong", CancellationToken.None));
        Assert.False(sftp.IsConnected);

        using var ftp = RemoteFileServiceFactory.Create(RemoteProtocol.FTP);
        await Assert.ThrowsAsync<FtpAuthenticationException>(
            () => ftp.ConnectAsync(Profile(RemoteProtocol.FTP), "wrong", CancellationToken.None));
        Assert.False(ftp.IsConnected);
    }

    [RemoteFact]
    public async Task SftpHostKeyIsRefusedUnlessItsThumbprintIsTrusted()
    {
        var unknown = Profile(RemoteProtocol.SFTP);
        unknown.TrustedCertificateThumbprint = null;
        // A pinned thumbprint wins over the trust-everything flag.
        var wrongPin = Profile(RemoteProtocol.SFTP, new string('0', 64));
        wrongPin.TrustServerCertificate = true;
        foreach (var profile in new[] { unknown, wrongPin })
        {
            using var refused = RemoteFileServiceFactory.Create(RemoteProtocol.SFTP);
            await Assert.ThrowsAsync<SshConnectionException>(() => refused.ConnectAsync(profile, Password, CancellationToken.None));
            Assert.False(refused.IsConnected);
        }

        using var trusted = RemoteFileServiceFactory.Create(RemoteProtocol.SFTP);
        // A lowercase thumbprint is accepted, so the comparison ignores case.
        await trusted.ConnectAsync(Profile(RemoteProtocol.SFTP, HostKeyThumbprint().ToLowerInvariant()), Password, CancellationToken.None);
        Assert.True(trusted.IsConnected);
    }

    [RemoteFact]
    public async Task FtpsSelfSignedCertificateIsRefusedUnlessItsThumbprintIsPinned()
    {
        var refusedProfile = Profile(RemoteProtocol.FTP);
        refusedProfile.FtpEncryption = FtpEncryptionMode.Explicit;
        using var refused = RemoteFileServiceFactory.Create(RemoteProtocol.FTP);
        // Any exception type is accepted, since the unpinned self-signed certificate is refused
        // during the TLS handshake.
        await Assert.ThrowsAnyAsync<Exception>(() => refused.ConnectAsync(refusedProfile, Password, CancellationToken.None));
        Assert.False(refused.IsConnected);

        // X509Certificate2.Thumbprint is the certificate's SHA-1 hex. FTPS pins therefore use that
        // form, while SFTP pins use the SHA-256 of the key blob.
        var pin = X509Certificate2.CreateFromPem(File.ReadAllText(FtpsCertFile)).Thumbprint;
        var pinned = Profile(RemoteProtocol.FTP, pin);
        pinned.FtpEncryption = FtpEncryptionMode.Explicit;
        using var service = RemoteFileServiceFactory.Create(RemoteProtocol.FTP);
        await service.ConnectAsync(pinned, Password, CancellationToken.None);
        Assert.Equal(3, (await service.ListDirectoryAsync(_folder, CancellationToken.None)).Count);
    }

    [RemoteFact]
    public async Task ConnectionViewModelConnectsBrowsesAndDownloadsTheSelectedFiles()
    {
        using var vm = new RemoteConnectionViewModel
        {
            SelectedProtocol = RemoteProtocol.FTP,
            Host = Host,
            Port = FtpPort,
            Username = User,
            Password = "wrong",
            DefaultDirectory = _folder,
        };
        // The view model catches the failure and reports it through StatusText instead of
        // throwing.
        await vm.ConnectAsync();
        Assert.False(vm.IsConnected);
        Assert.StartsWith("Connection failed", vm.StatusText);

        vm.Password = Password;
        await vm.ConnectAsync();
        Assert.True(vm.IsConnected);
        // After connecting, browsing starts in DefaultDirectory.
        Assert.Equal(_folder, vm.CurrentDirectory);
        Assert.Equal(["sub", "a.hl7", "b.hl7"], vm.Files.Select(f => f.Name));

        // Entering "sub" lists nothing, and going up returns to the run folder.
        await vm.NavigateToDirectoryAsync(vm.Files[0].FullPath);
        Assert.Empty(vm.Files);
        await vm.NavigateUpAsync();
        Assert.Equal(_folder, vm.CurrentDirectory);

        vm.SelectedFiles.Add(vm.Files[0]);
        vm.NotifySelectionChanged();
        // A selection holding only the directory cannot be downloaded, while adding the two files
        // makes it downloadable.
        Assert.False(vm.CanDownload);
        vm.SelectedFiles.AddRange(vm.Files.Skip(1));
        Assert.True(vm.CanDownload);

        // Downloads go to a new folder under RemoteDownloadsRoot, which the finally block removes.
        var paths = await vm.DownloadSelectedFilesAsync(CancellationToken.None);
        try
        {
            Assert.Equal(["a.hl7", "b.hl7"], paths.Select(Path.GetFileName));
            Assert.Equal(MessageB, File.ReadAllText(paths[1]));
            Assert.StartsWith(AppPaths.RemoteDownloadsRoot, paths[0]);
        }
        finally { Directory.Delete(Path.GetDirectoryName(paths[0])!, true); }

        await vm.DisconnectAsync();
        Assert.False(vm.IsConnected);
        // Disconnecting also clears the file list.
        Assert.Empty(vm.Files);
    }

    [Fact]
    public async Task ConnectionViewModelSavesSelectsAndDeletesProfiles()
    {
        var settingsPath = Path.Combine(_local, "profiles.json");
        using var vm = new RemoteConnectionViewModel(new ConnectionProfileService(settingsPath))
        {
            SelectedProtocol = RemoteProtocol.FTP,
            Host = "files.example",
            Port = 2121,
            Username = "me",
            DefaultDirectory = "/in",
        };
        // A profile saved without a name is named "host:port" and becomes the selected profile.
        await vm.SaveCurrentProfileAsync();
        var saved = Assert.Single(vm.SavedProfiles);
        Assert.Same(saved, vm.SelectedProfile);
        Assert.Equal("files.example:2121", saved.Name);

        vm.ClearForm();
        Assert.Null(vm.SelectedProfile);
        // ClearForm resets to SFTP on port 22 with an empty host.
        Assert.Equal((RemoteProtocol.SFTP, 22, ""), (vm.SelectedProtocol, vm.Port, vm.Host));

        using var reopened = new RemoteConnectionViewModel(new ConnectionProfileService(settingsPath));
        await reopened.LoadProfilesAsync();
        // Selecting a profile loaded from the same file copies its settings back into the form.
        reopened.SelectedProfile = reopened.SavedProfiles[0];
        Assert.Equal((RemoteProtocol.FTP, "files.example", 2121, "me", "/in"),
            (reopened.SelectedProtocol, reopened.Host, reopened.Port, reopened.Username, reopened.DefaultDirectory));

        await reopened.DeleteSelectedProfileAsync();
        Assert.Empty(reopened.SavedProfiles);
        // The deletion is written to the settings file, not only removed from the list.
        Assert.Empty((await new ConnectionProfileService(settingsPath).LoadAsync()).Profiles);

        // A settings file that cannot be read is not overwritten by a later save.
        File.AppendAllText(settingsPath, "{");
        var unreadable = File.ReadAllText(settingsPath);
        // The save fails with a JsonException on the corrupted file and leaves its content
        // unchanged.
        await Assert.ThrowsAnyAsync<System.Text.Json.JsonException>(() => vm.SaveCurrentProfileAsync());
        Assert.Equal(unreadable, File.ReadAllText(settingsPath));
    }

    [RemoteFact]
    public async Task ConnectionViewModelTrustsTheHostKeyPinnedInTheSelectedProfile()
    {
        var service = new ConnectionProfileService(Path.Combine(_local, "profiles.json"));
        var pinned = Profile(RemoteProtocol.SFTP);
        pinned.Name = "pinned";
        pinned.DefaultDirectory = _folder;
        await service.SaveProfileAsync(pinned);

        using var vm = new RemoteConnectionViewModel(service);
        await vm.LoadProfilesAsync();
        vm.SelectedProfile = vm.SavedProfiles[0];
        vm.Password = Password;
        // Connecting works because the view model uses the thumbprint stored in the selected
        // profile.
        await vm.ConnectAsync();

        Assert.True(vm.IsConnected, vm.StatusText);
        Assert.Equal(3, vm.Files.Count);
        // A successful connection records the profile as last used in the settings file.
        Assert.Equal(pinned.Id, (await service.LoadAsync()).LastUsedProfileId);
    }

    [RemoteFact]
    public async Task SaveAsViewModelConnectsWithThePinnedProfileAndNamesTheTarget()
    {
        var service = new ConnectionProfileService(Path.Combine(_local, "profiles.json"));
        var pinned = Profile(RemoteProtocol.SFTP);
        pinned.DefaultDirectory = _folder;
        await service.SaveProfileAsync(pinned);

        using var vm = new RemoteSaveAsViewModel(service);
        await vm.LoadProfilesAsync();
        vm.SelectedProfile = vm.SavedProfiles[0];
        vm.Password = Password;
        vm.FileName = "out.hl7";
        await vm.ConnectAsync();

        Assert.True(vm.CanSave, vm.StatusText);
        // Once connected, the form is locked and saving is enabled.
        Assert.False(vm.IsFormEditable);
        Assert.Equal(3, vm.RemoteFiles.Count);
        var target = vm.CreateSourceInfo();
        // The target path joins the directory and file name with '/' and carries the profile's ID
        // and protocol.
        Assert.Equal((_folder + "/out.hl7", _folder, pinned.Id, RemoteProtocol.SFTP),
            (target.OriginalPath, target.Directory, target.RemoteProfileId, target.RemoteProtocol));
    }

    /// <summary>
    /// Reports on the calling thread, so the list is complete when the upload returns.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        /// <summary>
        /// Report calls the callback synchronously, unlike Progress&lt;T&gt;, which posts to a
        /// synchronisation context.
        /// </summary>
        public void Report(T value) => report(value);
    }
}
