/*
 * Implements the remote file service over SFTP with one SSH.NET client per instance; ConnectAsync
 * creates the client, and DisconnectAsync or Dispose releases it. Listing, downloading and
 * uploading throw InvalidOperationException unless that client exists and is connected. Host keys
 * are pinned per host and port in a process-wide dictionary on first contact. The SSH.NET calls
 * are synchronous, so most methods return already-completed tasks, and only the upload body runs
 * on the thread pool. Transfers report per-file progress and record their byte counts with
 * NetworkUsageTracker.
 */
using System.Collections.Concurrent;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace WelviRo;

/// <summary>
/// Remote file service using SFTP (SSH File Transfer Protocol).
/// Delegates networking and file transfer to SSH.NET.
/// </summary>
public sealed class SftpRemoteFileService : IRemoteFileService
{
    private SftpClient? _client;
    /// <summary>
    /// Static, so the pins are shared by every instance in the process and last until it exits;
    /// keys are stored as Base64 text under "host:port".
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> KnownHostKeys = new();

    public bool IsConnected => _client?.IsConnected ?? false;

    public Task ConnectAsync(RemoteConnectionProfile profile, string password, CancellationToken ct)
    {
        // Uses password authentication, with the host, port and username taken from the profile.
        _client = new SftpClient(profile.Host, profile.Port, profile.Username, password);
        var hostId = $"{profile.Host}:{profile.Port}";
        // The first key seen for a host:port is stored and trusted; later connections to it are
        // trusted only if they present the identical key.
        _client.HostKeyReceived += (_, e) =>
        {
            var key = Convert.ToBase64String(e.HostKey);
            e.CanTrust = KnownHostKeys.GetOrAdd(hostId, key) == key;
        };
        // The connection and each operation give up after 30 seconds.
        _client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
        _client.OperationTimeout = TimeSpan.FromSeconds(30);
        // Connect blocks the calling thread, so the returned task is already complete.
        _client.Connect();
        return Task.CompletedTask;
    }

    public Task DisconnectAsync()
    {
        // Does nothing when no client exists, so a second call has no effect.
        if (_client != null)
        {
            _client.Disconnect();
            _client.Dispose();
            _client = null;
        }
        return Task.CompletedTask;
    }

    public Task<List<RemoteFileInfo>> ListDirectoryAsync(string path, CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("Not connected");

        var rawEntries = _client.ListDirectory(path);

        // Drops the '.' and '..' entries, lists directories first (true sorts above false when
        // descending), then orders each group by name.
        var results = rawEntries
            .Where(item => item.Name != "." && item.Name != "..")
            .Select(item => new RemoteFileInfo(
                item.Name,
                item.FullName,
                item.Length,
                item.LastWriteTime,
                item.IsDirectory))
            .OrderByDescending(f => f.IsDirectory)
            .ThenBy(f => f.Name)
            .ToList();

        return Task.FromResult(results);
    }

    public async Task<string[]> DownloadFilesAsync(
        string[] remotePaths, string localTempDirectory,
        IProgress<RemoteDownloadProgress>? progress, CancellationToken ct,
        long[]? knownFileSizes = null)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("Not connected");

        Directory.CreateDirectory(localTempDirectory);
        var localPaths = new List<string>();

        int i = 0;
        foreach (var remotePath in remotePaths)
        {
            ct.ThrowIfCancellationRequested();

            var fileName = Path.GetFileName(remotePath);
            // Only the file name is kept, so two remote paths ending in the same name map to one
            // local path, and File.Create replaces the earlier download.
            var localPath = Path.Combine(localTempDirectory, fileName);
            // The size comes from knownFileSizes at the same index when that value is present and
            // positive; otherwise the server is asked, e.g. sizes [500, 0] give 500 for the first
            // file and a GetAttributes call for the second.
            var fileSize = (knownFileSizes != null && i < knownFileSizes.Length)
                ? knownFileSizes[i]
                : 0L;
            if (fileSize <= 0)
            {
                var attr = _client.GetAttributes(remotePath);
                fileSize = attr.Size;
            }

            // Files are counted from 1, e.g. the second of three reports 2 of 3.
            progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, 0, fileSize, "Downloading"));

            await using var localStream = File.Create(localPath);
            // The callback captures i, which is only incremented after the download returns, so
            // each report carries this file's number.
            _client.DownloadFile(remotePath, localStream, downloaded =>
            {
                progress?.Report(new RemoteDownloadProgress(
                    i + 1, remotePaths.Length, fileName, (long)downloaded, fileSize,
                    "Downloading"));
            });

            // Records the expected size rather than a count of bytes actually received.
            NetworkUsageTracker.ReportBytesReceived(fileSize);
            localPaths.Add(localPath);
            i++;
        }

        progress?.Report(new RemoteDownloadProgress(
            remotePaths.Length, remotePaths.Length, "", 0, 0, "Completed"));

        return localPaths.ToArray();
    }

    public async Task UploadFileAsync(
        string localPath, string remotePath,
        IProgress<RemoteUploadProgress>? progress, CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("Not connected");

        var fileName = Path.GetFileName(localPath);
        // The length is read up front so every progress report shares one total.
        var totalBytes = new FileInfo(localPath).Length;

        progress?.Report(new RemoteUploadProgress(1, 1, fileName, 0, totalBytes, "Uploading"));

        await using var localStream = File.OpenRead(localPath);
        // The token only stops the upload from starting, because UploadFile itself isn't given it.
        await Task.Run(() =>
        {
            // Passing true allows an existing remote file to be overwritten.
            _client.UploadFile(localStream, remotePath, true, uploaded =>
            {
                progress?.Report(new RemoteUploadProgress(
                    1, 1, fileName, (long)uploaded, totalBytes,
                    "Uploading"));
            });
        }, ct);

        NetworkUsageTracker.ReportBytesSent(totalBytes);
        progress?.Report(new RemoteUploadProgress(
            1, 1, fileName, totalBytes, totalBytes, "Completed"));
    }

    public void Dispose()
    {
        // Disposes the client without the explicit Disconnect that DisconnectAsync performs.
        _client?.Dispose();
        _client = null;
    }
}
