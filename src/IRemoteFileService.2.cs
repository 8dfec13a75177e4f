using System.Collections.Concurrent;

namespace WelviRo;

/// <summary>
/// Abstraction over FTP and SFTP (SSH) connections.
/// </summary>
public interface IRemoteFileService : IDisposable
{
    /// <summary>
    /// Connect to the remote server using the given profile and password.
    /// </summary>
    Task ConnectAsync(RemoteConnectionProfile profile, string? password, CancellationToken ct);

    /// <summary>
    /// Disconnect from the remote server.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// List HL7 files in the given directory.
    /// </summary>
    Task<List<RemoteFileInfo>> ListDirectoryAsync(string path, CancellationToken ct);

    /// <summary>
    /// Download selected files to a local temp directory.
    /// </summary>
    Task<string[]> DownloadFilesAsync(
        string[] remotePaths,
        string localTempDirectory,
        IProgress<RemoteDownloadProgress>? progress,
        CancellationToken ct,
        long[]? knownFileSizes = null);

    /// <summary>
    /// Upload a local file to a remote path. Overwrites if it already exists.
    /// </summary>
    Task UploadFileAsync(string localPath, string remotePath, IProgress<RemoteUploadProgress>? progress, CancellationToken ct);

    /// <summary>
    /// Whether the service is currently connected to a server.
    /// </summary>
    bool IsConnected { get; }
}
