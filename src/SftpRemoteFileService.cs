/*
 * Opens an SFTP session with SSH.NET, decides whether to trust the host key from the profile
 * during the connect handshake, then lists, downloads and uploads over that session. ConnectAsync
 * must succeed first: it stores the live client in the one shared field, and every other operation
 * checks that field and refuses to run without a connected client. Each blocking SSH.NET call runs
 * on a worker thread via Task.Run. Progress goes to the caller's IProgress, and transferred byte
 * counts go to NetworkUsageTracker. DisconnectAsync and Dispose clear the field so IsConnected
 * reads false afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;
using static WelviRo.LocalizedText;

namespace WelviRo;

/// <summary>
/// SFTP implementation of the remote file service using the SSH.NET library.
/// Wraps the synchronous SshNet API in Task.Run for async compatibility.
/// Includes host-key verification matching the HL7 SSL thumbprint pattern.
/// </summary>
public sealed class SftpRemoteFileService : IRemoteFileService
{
    /// <summary>
    /// Assigned only after Connect returns, so a failed or rejected handshake never leaves a
    /// half-open client here.
    /// </summary>
    private SftpClient? _client;

    public bool IsConnected => _client?.IsConnected ?? false;

    public async Task ConnectAsync(RemoteConnectionProfile profile, string password, CancellationToken ct)
    {
        var client = new SftpClient(profile.Host, profile.Port, profile.Username, password);
        // Both the connect timeout and the per-operation timeout are 30 seconds, which bounds how
        // long a worker thread can block on an unresponsive server.
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(30);
        client.OperationTimeout = TimeSpan.FromSeconds(30);

        client.HostKeyReceived += (_, e) =>
        {
            // The fingerprint is the uppercase hex of the SHA-256 of the raw host key bytes, 64
            // characters long.
            var hostKeyHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(e.HostKey));

            // Thumbprint-based trust (preferred — like the HL7 SSL cert thumbprint)
            if (!string.IsNullOrEmpty(profile.TrustedCertificateThumbprint))
            {
                // A configured thumbprint takes precedence, so TrustServerCertificate is ignored
                // even when true. The case-insensitive comparison also accepts a thumbprint
                // written in lowercase hex.
                var trusted = string.Equals(
                    hostKeyHash,
                    profile.TrustedCertificateThumbprint,
                    StringComparison.OrdinalIgnoreCase);
                // Setting CanTrust to false makes SSH.NET abort the handshake, so Connect throws
                // and the field below is never assigned.
                e.CanTrust = trusted;
                if (trusted)
                    AppLogger.Info($"SFTP: Host key fingerprint matches trusted thumbprint for {profile.Host}.");
                else
                    AppLogger.Error(
                        $"SFTP: Host key rejected for \"{profile.Host}\". "
                        + $"Expected thumbprint: {profile.TrustedCertificateThumbprint} — Got: {hostKeyHash}. "
                        + $"Connection dropped. Possible man-in-the-middle attack.");
            }
            // Legacy TrustServerCertificate toggle
            else if (profile.TrustServerCertificate)
            {
                // Accepts any host key, but logs its fingerprint so it can be copied into the
                // thumbprint setting.
                AppLogger.Warn($"SFTP: Accepting host key for \"{profile.Host}\" via legacy TrustServerCertificate — fingerprint: {hostKeyHash}");
                e.CanTrust = true;
            }
            else
            {
                AppLogger.Error(
                    $"SFTP: Host key not trusted for \"{profile.Host}\". Connection dropped. Fingerprint (SHA-256): {hostKeyHash}. "
                    + "Set this value as the trusted thumbprint after verifying it with the server administrator.");
                // With neither setting present, every host key is rejected, and the logged
                // fingerprint is the value to configure.
                e.CanTrust = false; // Rejected; user should set thumbprint after verifying
            }
        };

        // Wrap synchronous Connect in Task.Run to avoid blocking the caller
        try
        {
            await Task.Run(() => client.Connect(), ct).ConfigureAwait(false);
        }
        catch
        {
            try { client.Dispose(); } catch { }
            throw;
        }
        try { _client?.Dispose(); } catch { }
        _client = client;
    }

    public async Task DisconnectAsync()
    {
        if (_client is not null)
        {
            // The field is cleared before the slow teardown, so IsConnected and the not-connected
            // checks fail at once while Disconnect runs on a worker thread. Errors from either
            // call are swallowed, so teardown always completes.
            var c = _client;
            _client = null;
            await Task.Run(() =>
            {
                try { c.Disconnect(); } catch { }
                try { c.Dispose(); } catch { }
            }).ConfigureAwait(false);
        }
    }

    public async Task<List<RemoteFileInfo>> ListDirectoryAsync(string path, CancellationToken ct)
    {
        if (_client is null || !_client.IsConnected)
            throw new InvalidOperationException(Sl("Not connected to SFTP server.", "Não conectado ao servidor SFTP."));

        // The local copy keeps the lambda on this client even if the field is cleared meanwhile.
        var client = _client;

        // Wrap synchronous ListDirectory in Task.Run
        var files = await Task.Run(() => client.ListDirectory(path).ToList(), ct).ConfigureAwait(false);
        // Drops the "." and ".." entries, then lists directories first (true sorts above false in
        // descending order) and orders each group by name. For example, b.txt, logs and a.txt come
        // out as logs, a.txt, b.txt.
        return files
            .Where(f => f.Name is not "." and not "..")
            .Select(f => new RemoteFileInfo(
                f.Name,
                f.FullName,
                f.Length,
                f.LastWriteTime,
                f.IsDirectory))
            .OrderByDescending(f => f.IsDirectory)
            .ThenBy(f => f.Name)
            .ToList();
    }

    public async Task<string[]> DownloadFilesAsync(
        string[] remotePaths,
        string localTempDirectory,
        IProgress<RemoteDownloadProgress>? progress,
        CancellationToken ct,
        long[]? knownFileSizes = null)
    {
        if (_client is null || !_client.IsConnected)
            throw new InvalidOperationException(Sl("Not connected to SFTP server.", "Não conectado ao servidor SFTP."));

        // Creates the directory and any missing parents, and does nothing if it already exists.
        Directory.CreateDirectory(localTempDirectory);

        var localPaths = new List<string>();
        var client = _client;

        for (int i = 0; i < remotePaths.Length; i++)
        {
            ct.ThrowIfCancellationRequested();

            var remotePath = remotePaths[i];
            var fileName = Path.GetFileName(remotePath);
            // Only the file name is kept, so two remote paths with the same name in different
            // folders map to one local path, and the later download replaces the earlier file.
            var localPath = Path.Combine(localTempDirectory, fileName);

            // A known file size saves the attribute round-trip for this file.
            long fileSize = knownFileSizes is not null && i < knownFileSizes.Length ? knownFileSizes[i] : 0;
            if (fileSize <= 0)
            {
                // Determine file size for progress reporting
                fileSize = await Task.Run(() =>
                {
                    var attrs = client.GetAttributes(remotePath);
                    return attrs.Size;
                }, ct).ConfigureAwait(false);
            }

            // The first report for each file shows 0 of fileSize bytes with a one-based index, so
            // the second of three files reports 2 of 3.
            progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, 0, fileSize,
                Sl("Downloading", "Baixando")));

            // On any failure, including cancellation, the partial local file is deleted before the
            // exception propagates. Files already finished stay on disk, but no paths are
            // returned.
            try
            {
                // Synchronous SFTP download wrapped in Task.Run
                await Task.Run(() =>
                {
                    // The stream is disposed when the lambda exits, even on error, so the handle
                    // is released before the catch block tries to delete the file.
                    using var fs = File.Create(localPath);
                    // The callback receives the cumulative byte count on the worker thread, and
                    // the IProgress implementation decides where each report is delivered.
                    client.DownloadFile(remotePath, fs, (ulong bytesDownloaded) =>
                    {
                        progress?.Report(new RemoteDownloadProgress(
                            i + 1, remotePaths.Length, fileName,
                            (long)bytesDownloaded, fileSize,
                            Sl("Downloading", "Baixando")));
                    });
                }, ct).ConfigureAwait(false);
            }
            catch
            {
                // Clean up partial download
                try { if (File.Exists(localPath)) File.Delete(localPath); } catch { }
                throw;
            }

            // Track bytes received for network usage statistics
            NetworkUsageTracker.ReportBytesReceived(fileSize);

            localPaths.Add(localPath);
        }

        // The closing report has zero byte counts and an index equal to the total, which marks the
        // whole batch as finished.
        progress?.Report(new RemoteDownloadProgress(
            remotePaths.Length, remotePaths.Length,
            Sl("Complete", "Concluído"), 0, 0,
            Sl("Downloaded", "Baixado")));

        // Paths are returned in the same order as remotePaths.
        return localPaths.ToArray();
    }

    public async Task UploadFileAsync(
        string localPath,
        string remotePath,
        IProgress<RemoteUploadProgress>? progress,
        CancellationToken ct)
    {
        if (_client is null || !_client.IsConnected)
            throw new InvalidOperationException(Sl("Not connected to SFTP server.", "Não conectado ao servidor SFTP."));

        var fileName = Path.GetFileName(localPath);
        var fileInfo = new FileInfo(localPath);
        // The size is read before the upload, so every progress report shares a fixed total.
        var fileSize = fileInfo.Length;

        progress?.Report(new RemoteUploadProgress(1, 1, fileName, 0, fileSize,
            Sl("Uploading", "Enviando")));

        // The stream stays open until the method returns, which is after the upload task has
        // finished.
        await using var fs = File.OpenRead(localPath);

        // Synchronous SFTP upload wrapped in Task.Run
        await Task.Run(() =>
        {
            // canOverride set to true replaces any existing remote file at remotePath.
            _client.UploadFile(fs, remotePath, canOverride: true, (ulong uploaded) =>
            {
                progress?.Report(new RemoteUploadProgress(
                    1, 1, fileName,
                    (long)uploaded, fileSize,
                    Sl("Uploading", "Enviando")));
            });
        }, ct);

        // Track bytes sent for network usage statistics
        NetworkUsageTracker.ReportBytesSent(fileSize);

        // The final report shows the full size as transferred.
        progress?.Report(new RemoteUploadProgress(1, 1, fileName,
            fileSize, fileSize, Sl("Complete", "Concluído")));
    }

    public void Dispose()
    {
        // Disposes the underlying SSH connection + clears the SftpClient reference
        // so subsequent IsConnected reads return false.
        _client?.Dispose();
        _client = null;
    }
}
