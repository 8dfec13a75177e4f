using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo
{
    /// <summary>
    /// Handles checking for and downloading application updates
    /// </summary>
    public class UpdateService : IDisposable
    {
        /// <summary>
        /// Default URL for checking updates
        /// </summary>
        public const string DefaultUpdateUrl = "https://updates.example/updates/latest.json";
        
        /// <summary>
        /// Activity tracking endpoint
        /// </summary>
        private const string ActivityTrackingUrl = "https://updates.example/api/track-activity.php";

        private readonly HttpClient _httpClient;
        private readonly string _updateCheckUrl;
        private CancellationTokenSource? _downloadCancellationTokenSource;

        /// <summary>
        /// Creates a new UpdateService instance
        /// </summary>
        /// <param name="updateUrl">URL to check for updates (uses default if not specified)</param>
        public UpdateService(string? updateUrl = null)
        {
            _updateCheckUrl = updateUrl ?? UpdateServiceConfig.GetUpdateCheckUrl();
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"{UpdateServiceConfig.GetUserAgentPrefix()}{GetCurrentVersion()}");
            
            // Add cache control for checking updates
            _httpClient.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true
            };
        }

        private string BuildCheckUri()
        {
            // Append a timestamp cache-buster so intermediate caches never
            // serve a stale manifest.
            var separator = _updateCheckUrl.Contains('?') ? '&' : '?';
            return $"{_updateCheckUrl}{separator}v={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        }

        /// <summary>
        /// Get the current application version
        /// </summary>
        public static Version GetCurrentVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0);
        }

        /// <summary>
        /// Check if an update is available from the update server
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                var updateInfo = await _httpClient.GetFromJsonAsync<UpdateInfo>(BuildCheckUri(), cancellationToken);
                
                if (updateInfo == null)
                    return null;

                var updateVersion = updateInfo.GetParsedVersion();
                var currentVersion = GetCurrentVersion();

                // Check if update version is newer
                if (updateVersion != null && updateVersion > currentVersion)
                {
                    return updateInfo;
                }

                return null;
            }
            catch (HttpRequestException ex)
            {
                AppLogger.Warn($"Update check failed (network): {AppLogger.Describe(ex)}");
                return null;
            }
            catch (TaskCanceledException)
            {
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Update check failed", ex);
                return null;
            }
        }

        /// <summary>
        /// Check for update with detailed error information
        /// </summary>
        public async Task<(UpdateInfo? update, string? error)> CheckForUpdateWithErrorAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                using var response = await _httpClient.GetAsync(BuildCheckUri(), cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    return (null, $"Server returned error: {(int)response.StatusCode} {response.ReasonPhrase}");
                }

                var updateInfo = await response.Content.ReadFromJsonAsync<UpdateInfo>(cancellationToken: cancellationToken);
                
                if (updateInfo == null)
                {
                    return (null, "Failed to parse update information");
                }

                var updateVersion = updateInfo.GetParsedVersion();
                var currentVersion = GetCurrentVersion();

                // Check if update version is newer
                if (updateVersion != null && updateVersion > currentVersion)
                {
                    return (updateInfo, null);
                }

                return (null, null);
            }
            catch (HttpRequestException ex)
            {
                return (null, $"Network error: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                return (null, "Request timed out");
            }
            catch (Exception ex)
            {
                return (null, $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Download the update installer
        /// </summary>
        public async Task<string?> DownloadUpdateAsync(UpdateInfo updateInfo, 
            IProgress<int>? progress = null, 
            CancellationToken cancellationToken = default)
        {
            _downloadCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = _downloadCancellationTokenSource.Token;

            try
            {
                using var response = await _httpClient.GetAsync(updateInfo.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, token);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength ?? -1;

                var tempFilePath = DeriveDownloadFileName(updateInfo);
                var targetDir = Path.GetDirectoryName(tempFilePath);
                if (!string.IsNullOrEmpty(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // Handle duplicate filenames - add timestamp if file exists
                tempFilePath = GetUniqueFileName(tempFilePath);

                await using var contentStream = await response.Content.ReadAsStreamAsync(token);

                // If the target is still held by another process, fall back
                // to a timestamp-suffixed name instead of failing the download.
                FileStream fileStream;
                try
                {
                    fileStream = new FileStream(
                        tempFilePath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 80 * 1024,
                        useAsync: true);
                }
                catch (IOException) when (File.Exists(tempFilePath))
                {
                    var lockers = FileLockHelper.GetLockingProcessesDescription(tempFilePath);
                    if (lockers != null)
                    {
                        AppLogger.Warn("Update installer locked while opening for write; using suffixed name. Locked by: " + lockers);
                    }
                    tempFilePath = GetUniqueFileNameFallback(tempFilePath);
                    fileStream = new FileStream(
                        tempFilePath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 80 * 1024,
                        useAsync: true);
                }

                await using (fileStream)
                {

                    var buffer = new byte[81920];
                    long totalRead = 0;
                    int read;
                    int lastReportedProgress = -1;

                    while ((read = await contentStream.ReadAsync(buffer, token)) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read), token);
                        totalRead += read;

                        if (totalBytes > 0 && progress != null)
                        {
                            var progressPercentage = (int)((totalRead * 100) / totalBytes);
                            // Only call progress when the percentage changes (avoids redundant UI updates)
                            if (progressPercentage != lastReportedProgress)
                            {
                                progress.Report(progressPercentage);
                                lastReportedProgress = progressPercentage;
                            }
                        }
                    }
                    // `await using` flushes + closes before reaching the
                    // checksum verification below.
                }

                progress?.Report(100);

                // Verify checksum before handing the installer over
                // (we'd rather refuse to launch than run a tampered installer).
                if (!string.IsNullOrEmpty(updateInfo.Sha256))
                {
                    var actual = await ComputeSha256Async(tempFilePath, token);
                    if (!string.Equals(actual, updateInfo.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(tempFilePath); } catch { /* ignore cleanup failure */ }
                        throw new InvalidOperationException(
                            "Update package checksum did not match. The download was aborted for your safety.");
                    }
                }

                // Track download only after a verified package is ready to install.
                TrackDownload(updateInfo.DownloadUrl);

                return tempFilePath;
            }
            finally
            {
                _downloadCancellationTokenSource?.Dispose();
                _downloadCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Stream a file through SHA-256 and return its uppercase hex digest.
        /// <para>
        /// Streams, rather than buffering the whole file, so large
        /// installers do not spike memory.
        /// </para>
        /// </summary>
        private static async Task<string> ComputeSha256Async(string filePath, CancellationToken cancellationToken)
        {
            const int hashBufferSize = 64 * 1024;

            // Scanners or sync clients may briefly hold the freshly written
            // installer; opening with FileShare.Read lets them keep reading,
            // and sharing violations are retried with exponential backoff.
            const int maxSleeps = 6;
            for (var attempt = 0; attempt <= maxSleeps; attempt++)
            {
                try
                {
                    await using var stream = new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        hashBufferSize,
                        useAsync: true);
                    var hash = await System.Security.Cryptography.SHA256.HashDataAsync(
                        stream, cancellationToken);
                    return Convert.ToHexString(hash).ToUpperInvariant();
                }
                catch (IOException ex) when ((uint)ex.HResult == 0x80070020u)
                {
                    if (attempt == maxSleeps)
                        break;
                    // Sleep before the next attempt so the other process has
                    // time to release the file.
                    var delay = TimeSpan.FromMilliseconds(300 * Math.Pow(2, attempt));
                    await Task.Delay(delay, cancellationToken);
                    continue;
                }
            }

            // Only look up the lock holders once all retries have failed.
            var lockers = FileLockHelper.GetLockingProcessesDescription(filePath);
            var suffix = lockers is null ? "" : $" Locked by: {lockers}";
            throw new InvalidOperationException(
                $"Update package remained locked during verification (after {maxSleeps} retry attempts).{suffix} " +
                $"Please try again in a moment, or close any program that may be scanning WelviRo Update installers.");
        }

        /// <summary>
        /// Launch the installer
        /// </summary>
        public static void StartInstaller(string installerPath)
        {
            if (string.IsNullOrWhiteSpace(installerPath))
            {
                throw new ArgumentException("Installer path is required.", nameof(installerPath));
            }

            if (!File.Exists(installerPath))
            {
                throw new FileNotFoundException("Installer file not found.", installerPath);
            }

            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                UseShellExecute = true
            };

            var process = Process.Start(psi);
            process?.Dispose();
        }

        /// <summary>
        /// Get a unique file name by adding timestamp if file already exists
        /// </summary>
        private static string GetUniqueFileName(string filePath)
        {
            if (!File.Exists(filePath))
                return filePath;

            try
            {
                // Reuse the canonical filename when the old file can be removed.
                File.Delete(filePath);
                return filePath;
            }
            catch (IOException)
            {
                // File still held by another process; log who kept it and use
                // the timestamp-suffix fallback.
                var lockers = FileLockHelper.GetLockingProcessesDescription(filePath);
                if (lockers != null)
                {
                    AppLogger.Warn($"Update installer still locked after cooldown; using suffixed name (locked by: {lockers})");
                }
                return GetUniqueFileNameFallback(filePath);
            }
            catch (UnauthorizedAccessException)
            {
                // Read-only file; mirror the IOException path.
                return GetUniqueFileNameFallback(filePath);
            }
        }

        /// <summary>
        /// Append a timestamp to the file name
        /// </summary>
        private static string GetUniqueFileNameFallback(string p)
        {
            var directory = Path.GetDirectoryName(p) ?? Path.GetTempPath();
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(p);
            var extension = Path.GetExtension(p);
            return Path.Combine(directory, $"{fileNameWithoutExt}_{DateTime.Now:yyyyMMddHHmmss}{extension}");
        }

        /// <summary>
        /// Compute where the downloaded installer should land on disk.
        /// <para>
        /// We always use the leaf name from the download URL, not the
        /// manifest's Version.
        /// </para>
        /// </summary>
        private static string DeriveDownloadFileName(UpdateInfo updateInfo)
        {
            var sanitized = SanitizeDownloadLeafName(updateInfo.DownloadUrl);
            var baseDir = Path.Combine(AppPaths.TempRoot, "Updates");
            return Path.Combine(baseDir, sanitized);
        }

        /// <summary>
        /// Parse the leaf name out of an update-package download URL,
        /// accepting it only if it is an .exe and falling back to a
        /// timestamped name otherwise.
        /// </summary>
        private static string SanitizeDownloadLeafName(string downloadUrl)
        {
            try
            {
                var uri = new Uri(downloadUrl);
                var leafName = Path.GetFileName(uri.LocalPath);
                if (!string.IsNullOrEmpty(leafName) && leafName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    return leafName;
                }
            }
            catch
            {
                // Malformed URL or unsupported scheme — fall through to a timestamped fallback below.
            }

            return $"WelviRo_Update_{DateTime.Now:yyyyMMddHHmmss}.exe";
        }

        /// <summary>
        /// Best-effort cleanup of old installer downloads from the temp folder
        /// </summary>
        public static void CleanupOldDownloads()
        {
            try
            {
                var updatesDir = Path.Combine(AppPaths.TempRoot, "Updates");
                if (Directory.Exists(updatesDir))
                {
                    // Delete installers older than 7 days
                    var cutoff = DateTime.Now.AddDays(-7);
                    foreach (var file in Directory.GetFiles(updatesDir, "*.exe"))
                    {
                        var fileInfo = new FileInfo(file);
                        if (fileInfo.LastWriteTime < cutoff)
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (IOException)
                            {
                                // A locked file is skipped; it will be cleaned
                                // up on a later launch.
                                var lockers = FileLockHelper.GetLockingProcessesDescription(file);
                                if (lockers != null)
                                {
                                    AppLogger.Warn($"CleanupOldDownloads: could not delete {Path.GetFileName(file)}: {lockers}");
                                }
                                else
                                {
                                    AppLogger.Warn($"CleanupOldDownloads: could not delete {Path.GetFileName(file)} (file is locked)");
                                }
                            }
                            catch (Exception ex)
                            {
                                AppLogger.Warn($"CleanupOldDownloads: could not delete {Path.GetFileName(file)}: {AppLogger.Describe(ex)}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("CleanupOldDownloads failed", ex);
            }
        }

        /// <summary>
        /// Track downloads to server (non-blocking, fire-and-forget).
        /// Uses the service's own HttpClient instead of creating disposable instances.
        /// </summary>
        private void TrackDownload(string downloadUrl)
        {
            var url = downloadUrl;
            _ = Task.Run(async () =>
            {
                try
                {
                    var payload = new
                    {
                        app = "WelviRo",
                        action = "download",
                        platform = "windows",
                        version = $"WelviRo v{GetCurrentVersion()}",
                        download_url = url
                    };

                    var json = JsonSerializer.Serialize(payload);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

                    await _httpClient.PostAsync(UpdateServiceConfig.ResolveAddress(ActivityTrackingUrl), content, cts.Token);
                }
                catch
                {
                    // Silently ignore tracking failures - never interupt user experience
                }
            });
        }

        /// <summary>
        /// Cancel any ongoing download
        /// </summary>
        public void CancelDownload()
        {
            _downloadCancellationTokenSource?.Cancel();
        }

        public void Dispose()
        {
            _downloadCancellationTokenSource?.Dispose();
            _httpClient.Dispose();
        }
    }
}
