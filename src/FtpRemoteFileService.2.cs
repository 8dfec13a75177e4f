/*
 * Connects to an FTP or FTPS server through FluentFTP's AsyncFtpClient, lists remote folders,
 * downloads a batch of files into a local folder and uploads single files. ConnectAsync must run
 * first: it builds the one shared client, sets timeouts, passive binary transfers and the
 * encryption mode, and for TLS modes attaches a certificate check driven by the profile. Listing
 * and both transfer methods throw InvalidOperationException unless that client exists and reports
 * itself connected. DisconnectAsync and Dispose drop the client, so later calls need a new
 * ConnectAsync. Transferred byte counts are passed to NetworkUsageTracker.
 */
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using FluentFTP;

namespace WelviRo;

/// <summary>
/// IRemoteFileService implementation wrapping FluentFTP.
/// Handles FTP, FTPS-Explicit, and FTPS-Implicit with configurable certificate validation.
/// </summary>
public sealed class FtpRemoteFileService : IRemoteFileService, IDisposable
{
    /// <summary>
    /// Null before ConnectAsync and again after DisconnectAsync or Dispose; every other member
    /// checks it.
    /// </summary>
    private AsyncFtpClient? _client;

    /// <summary>
    /// False both when no client exists and when the client reports a lost connection.
    /// </summary>
    public bool IsConnected => _client?.IsConnected == true;

    public async Task ConnectAsync(RemoteConnectionProfile profile, string password, CancellationToken ct)
    {
        // Timeouts below are in milliseconds: 30 seconds to open control and data connections, 60
        // seconds for reads.
        _client = new AsyncFtpClient(profile.Host, profile.Username, password, profile.Port);

        _client.Config.ConnectTimeout = 30_000;
        _client.Config.DataConnectionConnectTimeout = 30_000;
        _client.Config.DataConnectionReadTimeout = 60_000;
        _client.Config.ReadTimeout = 60_000;
        // Passive mode has the client open each data connection; binary types keep file bytes
        // unchanged in both directions.
        _client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        _client.Config.DownloadDataType = FtpDataType.Binary;
        _client.Config.UploadDataType = FtpDataType.Binary;

        // Explicit and Implicit map to FluentFTP's matching modes; any other value, None included,
        // gives plain FTP.
        _client.Config.EncryptionMode = profile.FtpEncryption switch
        {
            FtpEncryptionMode.Explicit => FluentFTP.FtpEncryptionMode.Explicit,
            FtpEncryptionMode.Implicit => FluentFTP.FtpEncryptionMode.Implicit,
            _ => FluentFTP.FtpEncryptionMode.None
        };

        if (profile.FtpEncryption != FtpEncryptionMode.None)
        {
            // Checks run in order: a chain with no policy errors is accepted at once; otherwise
            // the failure is logged, then the certificate is accepted if its thumbprint matches
            // the profile's pinned one, or if the profile sets TrustServerCertificate, and
            // rejected in every other case.
            _client.ValidateCertificate += (control, e) =>
            {
                if (e.PolicyErrors == SslPolicyErrors.None)
                {
                    e.Accept = true;
                    return;
                }

                // Hex string of the certificate hash, the same form the pinned thumbprint is
                // compared against, ignoring case.
                var thumbprint = e.Certificate?.GetCertHashString() ?? "unknown";

                AppLogger.Warn($"FTPS certificate validation failed for {profile.Host}: " +
                               $"Errors={e.PolicyErrors}, Thumbprint={thumbprint}");

                // Pinned certificate: accept if thumbprint matches
                if (!string.IsNullOrEmpty(profile.TrustedCertificateThumbprint) &&
                    string.Equals(thumbprint, profile.TrustedCertificateThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info($"Accepting previously trusted certificate for {profile.Host}");
                    e.Accept = true;
                    return;
                }

                // Blanket trust: per-profile opt-in for servers with self-signed certs
                if (profile.TrustServerCertificate)
                {
                    AppLogger.Warn($"Accepting untrusted certificate for {profile.Host} " +
                                   $"(TrustServerCertificate is enabled - this is insecure)");
                    e.Accept = true;
                    return;
                }

                AppLogger.Error($"Rejecting untrusted certificate for {profile.Host}. " +
                               $"Enable 'Trust server certificate' in the connection profile if this server uses a self-signed certificate.");
                e.Accept = false;
            };
        }

        // The handler is attached before connecting so it runs during the TLS handshake.
        await _client.Connect(ct);
    }

    public async Task DisconnectAsync()
    {
        // A second call does nothing, because the first sets _client to null.
        if (_client != null)
        {
            await _client.Disconnect();
            _client.Dispose();
            _client = null;
        }
    }

    public async Task<List<RemoteFileInfo>> ListDirectoryAsync(string path, CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("Not connected");

        // OrderByDescending on a bool puts true first, so folders lead; for example folder "z",
        // "b.txt" and "A.txt" come out as z, A.txt, b.txt.
        var items = await _client.GetListing(path, ct);

        // Directories first, then files, alphabetically within each group
        return items
            .Select(item => new RemoteFileInfo(
                item.Name,
                item.FullName,
                item.Size,
                item.Modified,
                item.Type == FtpObjectType.Directory))
            .OrderByDescending(f => f.IsDirectory)
            .ThenBy(f => f.Name)
            .ToList();
    }

    /// <summary>
    /// Files are fetched one at a time in input order; the returned local paths line up with
    /// remotePaths by index, and knownFileSizes is matched by index as well.
    /// </summary>
    public async Task<string[]> DownloadFilesAsync(
        string[] remotePaths,
        string localTempDirectory,
        IProgress<RemoteDownloadProgress>? progress,
        CancellationToken ct,
        long[]? knownFileSizes = null)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("Not connected");

        Directory.CreateDirectory(localTempDirectory);
        var localPaths = new List<string>();

        for (int i = 0; i < remotePaths.Length; i++)
        {
            // Cancellation is checked between files as well as inside each read.
            ct.ThrowIfCancellationRequested();

            var remotePath = remotePaths[i];
            var fileName = Path.GetFileName(remotePath);
            var localPath = Path.Combine(localTempDirectory, fileName);

            // Get file size — prefer cached value to avoid slow per-file SIZE round-trips
            long fileSize = (knownFileSizes != null && i < knownFileSizes.Length) ? knownFileSizes[i] : 0;
            // A missing, zero or negative cached size triggers a SIZE query; with three paths and
            // two sizes, the third file is queried.
            if (fileSize <= 0)
            {
                // A failed query leaves fileSize at 0, which is reported as the total while the
                // download still goes ahead.
                try { fileSize = await _client.GetFileSize(remotePath, token: ct); } catch { /* server may not support SIZE */ }
            }

            progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, 0, fileSize > 0 ? fileSize : 0, "Downloading"));

            try
            {
                // Stream directly to file in 81920-byte chunks, so only one buffer is in memory at a time.
                long bytesDownloaded = 0;
                var lastProgressReport = DateTime.UtcNow;

                await using var remoteStream = await _client.OpenRead(remotePath, token: ct);
                // FileMode.Create truncates any existing file with the same name in the folder.
                await using var localStream = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);

                var buffer = new byte[81920];
                int bytesRead;
                while ((bytesRead = await remoteStream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await localStream.WriteAsync(buffer, 0, bytesRead, ct);
                    bytesDownloaded += bytesRead;
                    NetworkUsageTracker.ReportBytesReceived(bytesRead);

                    // Report progress only every 100ms instead of on every chunk
                    var now = DateTime.UtcNow;
                    // Throttling is by elapsed time only: with a chunk every 20 ms, about every
                    // fifth chunk produces a report.
                    if ((now - lastProgressReport).TotalMilliseconds >= 100)
                    {
                        progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, bytesDownloaded, fileSize, "Downloading"));
                        lastProgressReport = now;
                    }
                }

                // The final report uses bytesDownloaded as the total, so it reads complete even
                // when the size was unknown.
                progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, bytesDownloaded, bytesDownloaded, "Downloaded"));
            }
            catch (OperationCanceledException)
            {
                // The streams were declared inside the try block and are already disposed here, so
                // the partial file can be deleted; delete errors are swallowed so the original
                // exception propagates.
                try { File.Delete(localPath); } catch { }
                throw;
            }
            catch (Exception ex)
            {
                try { File.Delete(localPath); } catch { }
                // Files finished before this one stay on disk, and no path list is returned.
                throw new IOException($"Failed to download file '{fileName}': {ex.Message}", ex);
            }

            localPaths.Add(localPath);
        }

        progress?.Report(new RemoteDownloadProgress(remotePaths.Length, remotePaths.Length, "", 0, 0, "Completed"));
        return localPaths.ToArray();
    }

    public async Task UploadFileAsync(
        string localPath,
        string remotePath,
        IProgress<RemoteUploadProgress>? progress,
        CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected)
            throw new InvalidOperationException("Not connected");

        var fileName = Path.GetFileName(localPath);
        var fileInfo = new FileInfo(localPath);
        // Read before the try, so a missing local file surfaces as FileNotFoundException without
        // the IOException wrapper.
        var totalBytes = fileInfo.Length;

        progress?.Report(new RemoteUploadProgress(1, 1, fileName, 0, totalBytes, "Uploading"));

        try
        {
            // The whole file is held in memory and sent with FtpRemoteExists.Overwrite, replacing
            // any remote file at that path.
            var fileBytes = await File.ReadAllBytesAsync(localPath, ct);
            var uploadStatus = await _client.UploadBytes(fileBytes, remotePath, FtpRemoteExists.Overwrite, true, null, ct);
            // Any status other than Success, such as Failed or Skipped, counts as an error.
            if (uploadStatus != FtpStatus.Success)
                throw new IOException($"Failed to upload file: {uploadStatus}");
            
            NetworkUsageTracker.ReportBytesSent(fileBytes.Length);
            
            progress?.Report(new RemoteUploadProgress(1, 1, fileName, totalBytes, totalBytes, "Completed"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unchanged; everything else, including the IOException
            // thrown above, is wrapped with the file name.
            throw new IOException($"Failed to upload file '{fileName}': {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Releases the client without sending a disconnect first, unlike DisconnectAsync.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
        _client = null;
    }
}
