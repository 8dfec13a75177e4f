/*
 * Connects to a remote server over plain FTP or FTPS through FluentFTP's AsyncFtpClient, lists
 * folders, downloads files into a local folder with throttled progress, and uploads single files.
 * All operations share one client field, so ConnectAsync must run first; listing, download and
 * upload throw InvalidOperationException while no connected client exists. DisconnectAsync and
 * Dispose clear that field, and the next ConnectAsync builds a fresh client. Downloads stream in
 * 81,920-byte chunks and feed byte counts to NetworkUsageTracker, while uploads read the whole
 * local file into memory and send it in one call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace WelviRo;

/// <summary>
/// Plain FTP / explicit FTPS / implicit FTPS implementation on top of
/// <see cref="AsyncFtpClient"/>.
/// </summary>
public sealed class FtpRemoteFileService : IRemoteFileService
{
    /// <summary>
    /// Null until ConnectAsync runs and again after DisconnectAsync or Dispose.
    /// </summary>
    private AsyncFtpClient _client;

    /// <summary>
    /// Internal and settable; it bounds both the cancellation token and the wait in
    /// DisconnectAsync, so a hung disconnect costs at most this long.
    /// </summary>
    internal static TimeSpan DisconnectTimeout { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A null client makes the comparison null == true, which is false, so this never throws.
    /// </summary>
    public bool IsConnected => _client?.IsConnected == true;

    /// <summary>
    /// All configuration and the certificate handler are set before Connect, because the TLS
    /// handshake and its certificate check happen during Connect.
    /// </summary>
    public async Task ConnectAsync(RemoteConnectionProfile profile, string password, CancellationToken ct)
    {
        // Host kept in the closure for certificate-warning log messages.

        try { _client?.Dispose(); } catch { }
        _client = new AsyncFtpClient(profile.Host, profile.Username, password, profile.Port);
        // The values are milliseconds: 30 s to open control and data connections, 60 s for reads
        // on either.
        _client.Config.ConnectTimeout = 30000;   // ms
        _client.Config.DataConnectionConnectTimeout = 30000;
        _client.Config.DataConnectionReadTimeout = 60000;
        _client.Config.ReadTimeout = 60000;
        // PASV is required in practically every internet-facing FTP deployment (NAT).
        // ACTIVE mode (PORT) would require the client to be publicly reachable.
        _client.Config.DataConnectionType = FtpDataConnectionType.PASV;
        // Binary/image transfers — HL7 files are often not pure ASCII (and even when they are,
        // ASCII transfer does newline conversion that would mangle CRLF payloads).
        _client.Config.DownloadDataType = FtpDataType.Binary;
        _client.Config.UploadDataType = FtpDataType.Binary;

        var cfg = _client.Config;
        // Maps the profile's own encryption enum onto FluentFTP's; any value other than Explicit
        // or Implicit falls back to plain FTP.
        cfg.EncryptionMode = profile.FtpEncryption switch
        {
            FtpEncryptionMode.Explicit => FluentFTP.FtpEncryptionMode.Explicit,
            FtpEncryptionMode.Implicit => FluentFTP.FtpEncryptionMode.Implicit,
            _ => FluentFTP.FtpEncryptionMode.None,
        };
        // The handler is attached only for encrypted modes, since plain FTP never presents a
        // certificate.
        if (profile.FtpEncryption != FtpEncryptionMode.None)
        {
            _client.ValidateCertificate += (d, e) =>
            {
                // A certificate that passes normal chain and name validation is accepted at once,
                // without consulting the pin or the trust flag.
                if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None) { e.Accept = true; return; }
                // With no certificate the thumbprint is empty, and the non-empty check below keeps
                // an empty value from ever matching a pin.
                string thumb = e.Certificate?.GetCertHashString() ?? "";
                AppLogger.Warn($"[FTP] TLS certificate issue on {profile.Host}: {e.PolicyErrors}, thumbprint {thumb}");
                // The pin is matched case-insensitively against the hex hash string and is checked
                // before the trust flag, so a pinned match is logged as info rather than as an
                // unvalidated warning.
                if (!string.IsNullOrEmpty(profile.TrustedCertificateThumbprint) &&
                    string.Equals(thumb, profile.TrustedCertificateThumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Info("[FTP] Accepting certificate by pinned thumbprint: " + profile.Host);
                    e.Accept = true; return;
                }
                // Accepts any certificate with errors when the profile opts in; it is reached only
                // when no pin matched.
                if (profile.TrustServerCertificate)
                {
                    AppLogger.Warn($"[FTP] Accepting {profile.Host} certificate by trust-server-certificate flag (NOT VALIDATED).");
                    e.Accept = true; return;
                }
                AppLogger.Error($"[FTP] Rejecting {profile.Host} certificate. Pin the thumbprint in Manage Connections or enable trust.");
                e.Accept = false;
            };
        }
        // A refused login leaves FluentFTP's control connection open; dropping the client keeps
        // IsConnected false after any failed connect.
        try { await _client.Connect(ct); }
        catch { _client.Dispose(); _client = null; throw; }
    }

    public async Task DisconnectAsync()
    {
        // The field is cleared before awaiting, so IsConnected and the other methods see no client
        // while the disconnect is pending, and a second call returns immediately.
        var client = _client;
        _client = null;
        if (client == null) return;
        // Bounded by a timeout because FluentFTP can sit in its idle loop for 30s+ after
        // Cancel/Dispose. The task we're awaiting may never resolve — we just stop waiting.
        using var cts = new CancellationTokenSource(DisconnectTimeout);
        Task disconnectTask = null;
        try
        {
            // The token asks the library to stop, and WaitAsync throws TimeoutException if the
            // task still has not finished; either way control reaches the catch below.
            disconnectTask = client.Disconnect(cts.Token);
            await disconnectTask.WaitAsync(DisconnectTimeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every disconnect failure, including the timeout, is only logged, so this method does
            // not throw from the disconnect step.
            AppLogger.Info("[FTP] Disconnect ignored: " + AppLogger.Describe(ex) + " — aborting socket.");
        }
        finally
        {
            // If the disconnect task faulted after we stopped waiting, observe it silently
            // so it doesn't surface later as an UnobservedTaskException.
            disconnectTask?.ContinueWith(
                t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted);
            // Synchronous dispose aborts the underlying socket so no orphan data connection
            // lingers after this method returns.
            try { client.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Sorting on the bool descending puts directories (true) first, then each group is ordered by
    /// name with the default string comparer.
    /// </summary>
    public async Task<List<RemoteFileInfo>> ListDirectoryAsync(string path, CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected) throw new InvalidOperationException("FTP client not connected.");
        var items = await _client.GetListing(path, ct);
        return items
            .Select(d => new RemoteFileInfo(
                Name: d.Name,
                FullPath: d.FullName,
                Size: d.Size,
                Modified: d.Modified,
                IsDirectory: d.Type == FtpObjectType.Directory))
            .OrderByDescending(d => d.IsDirectory)
            .ThenBy(d => d.Name)
            .ToList();
    }

    public async Task<string[]> DownloadFilesAsync(
        string[] remotePaths,
        string localTempDirectory,
        IProgress<RemoteDownloadProgress> progress,
        CancellationToken ct,
        long[] knownFileSizes = null)
    {
        if (_client == null || !_client.IsConnected) throw new InvalidOperationException("FTP client not connected.");
        // Creates the folder if it is missing and does nothing if it already exists.
        Directory.CreateDirectory(localTempDirectory);

        var results = new List<string>();
        for (int i = 0; i < remotePaths.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            string remotePath = remotePaths[i];
            // Only the file name is kept, so two remote paths with the same name in different
            // folders map to one local path and the later download replaces the earlier.
            string fileName = Path.GetFileName(remotePath);
            string localPath = Path.Combine(localTempDirectory, fileName);

            // Use the size carried over from the listing when we have it — saves an FTP SIZE round-trip per file
            long fileSize = (knownFileSizes != null && i < knownFileSizes.Length) ? knownFileSizes[i] : 0L;
            // A size of zero or less means unknown, so the server is asked; if SIZE fails the size
            // stays 0 and progress reports a total of 0.
            if (fileSize <= 0L)
            {
                try { fileSize = await _client.GetFileSize(remotePath, -1L, ct); } catch { /* server may not support SIZE */ }
            }

            // A starting tick with zero bytes lets the row show the file before any data arrives.
            progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, 0, fileSize > 0 ? fileSize : 0, "Downloading"));

            try
            {
                long bytesReadTotal = 0;
                var lastProgressUtc = DateTime.UtcNow;

                using (var src = await _client.OpenRead(remotePath, FtpDataType.Binary, restart: 0, checkIfFileExists: true, token: ct))
                using (var dest = new FileStream(localPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    int n;
                    while ((n = await src.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                    {
                        await dest.WriteAsync(buffer, 0, n, ct);
                        bytesReadTotal += n;
                        NetworkUsageTracker.ReportBytesReceived(n);
                        var now = DateTime.UtcNow;
                        // Throttles reports to at most one per 100 ms; a file that arrives in 40
                        // chunks within 50 ms reports only its final tick below.
                        if ((now - lastProgressUtc).TotalMilliseconds >= 100)
                        {
                            progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, bytesReadTotal, fileSize, "Downloading"));
                            lastProgressUtc = now;
                        }
                    }
                    // Final tick so the bar lands at 100% instead of lagging the throttle window.
                    progress?.Report(new RemoteDownloadProgress(i + 1, remotePaths.Length, fileName, bytesReadTotal, bytesReadTotal, "Downloaded"));
                }
            }
            catch (Exception ex)
            {
                // Removes the partial file so a failed download leaves nothing truncated;
                // cancellation during the transfer is wrapped as IOException here too, unlike in
                // UploadFileAsync.
                try { File.Delete(localPath); } catch { }
                throw new IOException($"Failed to download '{fileName}' over FTP/SFTP: {ex.Message}", ex);
            }

            // A failure aborts the remaining files, while files already downloaded stay on disk;
            // the returned paths follow the order of remotePaths.
            results.Add(localPath);
        }

        // Clear the row indicator now the last file has landed.
        progress?.Report(new RemoteDownloadProgress(remotePaths.Length, remotePaths.Length, "", 0, 0, "Done"));
        return results.ToArray();
    }

    public async Task UploadFileAsync(
        string localPath,
        string remotePath,
        IProgress<RemoteUploadProgress> progress,
        CancellationToken ct)
    {
        if (_client == null || !_client.IsConnected) throw new InvalidOperationException("FTP client not connected.");

        string fileName = Path.GetFileName(localPath);
        var info = new FileInfo(localPath);
        // Reading the length happens before the try, so a missing local file surfaces unwrapped
        // rather than as the upload IOException.
        long bytesTotal = info.Length;
        progress?.Report(new RemoteUploadProgress(1, 1, fileName, 0, bytesTotal, "Uploading"));

        try
        {
            // Read the whole file into memory, then hand the byte array to UploadBytes.
            var bytes = await File.ReadAllBytesAsync(localPath, ct);
            // Overwrite replaces an existing remote file, true lets missing remote folders be
            // created, and the null progress means only the start and done reports are sent.
            var status = await _client.UploadBytes(bytes, remotePath, FtpRemoteExists.Overwrite, true, null, ct);
            // Any status other than Success, such as a skipped transfer, is treated as a failed
            // upload.
            if (status != FtpStatus.Success)
            {
                throw new IOException($"Upload rejected by server: {status}");
            }
            // Bytes are counted as sent only after the server reports success.
            NetworkUsageTracker.ReportBytesSent(bytes.Length);
            progress?.Report(new RemoteUploadProgress(1, 1, fileName, bytesTotal, bytesTotal, "Done"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation passes through unwrapped because of the filter, so callers can still
            // tell it apart from a failure.
            throw new IOException($"Failed to upload '{fileName}' over FTP/SFTP: {ex.Message}", ex);
        }
    }

    public void Dispose()
    {
        // Disposes the client immediately without the bounded disconnect attempt that
        // DisconnectAsync makes.
        _client?.Dispose();
        _client = null;
    }
}
