/*
 * Handles the recent-items menu and the reload of a tab from its remote server. Each click handler
 * reads the MenuItem's Tag and checks that local paths still exist, warning when they don't. It
 * then passes the work to the local or remote open helpers. LoadRemoteFilesAsync gets a password
 * from the saved profile or a prompt, then connects and downloads into a fresh session folder
 * while a cancellable progress window is shown. It then validates the files, asks about
 * acknowledgements when needed, and rebuilds the tab's data with its modified tracking suspended.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelviRo;

public partial class MainWindow
{
  /// <summary>
  /// The menu item's Tag carries the full path. A missing file is only reported, and nothing is
  /// opened.
  /// </summary>
  private async void OnOpenRecentMenuItemClick(object sender, RoutedEventArgs e)
  {
    if (sender is MenuItem menuItem && menuItem.Tag is string filePath)
    {
      if (!File.Exists(filePath))
      {
        MessageBox.Show(this, Properties.Resources.MainCsFileNotFound + filePath, Properties.Resources.MainCsFileNotFoundTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      await OpenRecentLocalFilesAsync([filePath]);
    }
  }

  private async void OnOpenRecentGroupClick(object sender, RoutedEventArgs e)
  {
    // Only groups of two or more files are handled here. A null or single-file group leaves the
    // click with no effect.
    if (sender is not MenuItem menuItem || menuItem.Tag is not RecentFileEntry entry || entry.GroupFiles == null || entry.GroupFiles.Count <= 1)
    {
      return;
    }

    string[] existing = [.. entry.GroupFiles.Where(File.Exists)];
    if (existing.Length == 0)
    {
      MessageBox.Show(this, Properties.Resources.MainCsNoFilesExist, Properties.Resources.MainCsFileNotFoundTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }

    // If some group files are gone, the user confirms a partial open. For example, with 5 files of
    // which 3 exist, the message lists the 2 missing names and offers to open the 3 remaining
    // files. Any answer other than Yes stops the open.
    if (existing.Length < entry.GroupFiles.Count)
    {
      IEnumerable<string> missing = entry.GroupFiles.Where(f => !File.Exists(f)).Select(Path.GetFileName);
      MessageBoxResult answer = MessageBox.Show(this,
        $"{(entry.GroupFiles.Count - existing.Length == 1 ? Properties.Resources.MainCsOneFileNotFound : Properties.Resources.MainCsFilesNotFound)}{Properties.Resources.MainCsSuchAs2}{string.Join(Environment.NewLine, missing)}{Properties.Resources.MainCsDoYouWantToOpen}{existing.Length}{(existing.Length == 1 ? Properties.Resources.MainCsRemainingFile : Properties.Resources.MainCsRemainingFiles)}{Properties.Resources.MainCsQuestionMark}",
        Properties.Resources.MainCsSomeFilesNotFound,
        MessageBoxButton.YesNo,
        MessageBoxImage.Warning);
      if (answer != MessageBoxResult.Yes)
      {
        return;
      }
    }

    await OpenRecentLocalFilesAsync(existing);
  }

  private async void OnOpenRecentFileEntryClick(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem || menuItem.Tag is not RecentFileEntry entry)
    {
      return;
    }

    // Remote entries skip the existence check because their path is not on the local disk.
    if (!entry.IsRemote && !File.Exists(entry.Path))
    {
      MessageBox.Show(this, Properties.Resources.MainCsFileNotFound + entry.Path, Properties.Resources.MainCsFileNotFoundTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
      return;
    }

    if (entry.IsRemote)
    {
      await OpenRecentRemoteFileAsync(entry);
    }
    else
    {
      await OpenRecentLocalFileAsync(entry.Path);
    }
  }

  private async void OnOpenRecentFolderClick(object sender, RoutedEventArgs e)
  {
    if (sender is not MenuItem menuItem || menuItem.Tag is not RecentFolderEntry entry)
    {
      return;
    }

    if (entry.IsRemote)
    {
      await OpenRecentRemoteFolderAsync(entry);
    }
    else
    {
      await OpenRecentLocalFolderAsync(entry);
    }
  }

  /// <remarks>
  /// Reloads the remote source files of a tab by downloading them to a temp directory first, then validating, and then importing them into the tab.
  /// </remarks>
  private async Task LoadRemoteFilesAsync(DocumentViewModel document)
  {
    // A null document, a local tab, or a tab already showing progress is left alone, so two
    // reloads never run on the same tab at once.
    if (document == null || document.SourceInfo?.IsRemote != true || document.IsProgressVisible)
    {
      return;
    }

    RemoteSourceInfo sourceInfo = document.SourceInfo;

    // Try to resolve the password silently from the saved profile first
    string? password = null;
    if (!string.IsNullOrEmpty(sourceInfo.RemoteProfileId))
    {
      RemoteConnectionSettings settings = await new ConnectionProfileService().LoadAsync();
      RemoteConnectionProfile? profile = settings.Profiles.Find(p => p.Id == sourceInfo.RemoteProfileId);
      if (profile?.RememberPassword == true && !string.IsNullOrEmpty(profile.EncryptedPassword))
      {
        // The stored password is used only when the profile both remembers it and has a non-empty
        // encrypted value.
        password = ConnectionProfileService.DecryptPassword(profile.EncryptedPassword);
      }
    }

    // Fall back to prompting if no saved password is available
    if (string.IsNullOrEmpty(password))
    {
      PasswordPromptWindow promptWindow = new(sourceInfo.RemoteHost ?? string.Empty, sourceInfo.RemotePort, sourceInfo.RemoteUsername ?? string.Empty) { Owner = this };
      // Closing or cancelling the prompt ends the reload before any connection is made.
      if (!promptWindow.ShowDialog().GetValueOrDefault())
      {
        return;
      }

      password = promptWindow.Password;
    }

    // Determine which files to download: a group or a single file
    string[] remotePaths = sourceInfo.RemoteFilePaths is { Length: > 0 } ? sourceInfo.RemoteFilePaths : [sourceInfo.OriginalPath];

    DownloadProgressWindow progressWindow = new()
    {
      Owner = this
    };
    using CancellationTokenSource cancellationSource = new();

    // The progress window's cancel action triggers this token, which the connect and download
    // calls observe.
    progressWindow.SetCancellationTokenSource(cancellationSource);
    progressWindow.UpdateStatus($"{Properties.Resources.MainCsConnectingTo}{sourceInfo.RemoteHost}...");
    progressWindow.Show();

    IRemoteFileService? service = null;
    string[]? downloadedPaths = null;
    bool cancelled = false;

    try
    {
      // A source with no recorded protocol is treated as SFTP, both for the service and for the
      // profile built below.
      service = RemoteFileServiceFactory.Create(sourceInfo.RemoteProtocol ?? RemoteProtocol.SFTP);

      RemoteConnectionProfile connectionProfile = new()
      {
        Host = sourceInfo.RemoteHost ?? string.Empty,
        Port = sourceInfo.RemotePort,
        Username = sourceInfo.RemoteUsername ?? string.Empty,
        Protocol = sourceInfo.RemoteProtocol ?? RemoteProtocol.SFTP,
        FtpEncryption = sourceInfo.RemoteFtpEncryption
      };

      // Apply cert trust settings from the saved profile, if available
      if (!string.IsNullOrEmpty(sourceInfo.RemoteProfileId))
      {
        RemoteConnectionSettings settings = await new ConnectionProfileService().LoadAsync();
        RemoteConnectionProfile? savedProfile = settings.Profiles.Find(p => p.Id == sourceInfo.RemoteProfileId);
        if (savedProfile is not null)
        {
          connectionProfile.TrustServerCertificate = savedProfile.TrustServerCertificate;
          connectionProfile.TrustedCertificateThumbprint = savedProfile.TrustedCertificateThumbprint;
        }
      }

      await service.ConnectAsync(connectionProfile, password, cancellationSource.Token);

      // Each reload downloads into its own folder, named from the first 8 characters of a new
      // GUID, so files from separate reloads don't collide.
      string sessionId = Guid.NewGuid().ToString()[..8];
      string remoteSessionDir = Path.Combine(AppPaths.RemoteDownloadsRoot, sessionId);
      Directory.CreateDirectory(remoteSessionDir);

      progressWindow.UpdateStatus(Properties.Resources.MainCsDownloadingFiles);
      DownloadSpeedTracker speedTracker = new();

      Progress<RemoteDownloadProgress> progress = new(p =>
      {
        progressWindow.UpdateProgress(p.OverallPercentComplete, p.Details);
        // The per-file percentage is capped at 100 and is 0 when the size is unknown. For example,
        // 512 of 2048 bytes gives 25.
        int filePercent = p.TotalBytes > 0 ? Math.Min(100, (int)(p.BytesDownloaded * 100L / p.TotalBytes)) : 0;
        double? bytesPerSecond = speedTracker.Update(p.FileIndex, p.FileCount, p.Details.CurrentFileName, filePercent, p.BytesDownloaded);
        progressWindow.UpdateSpeed(bytesPerSecond);
      });

      downloadedPaths = await service.DownloadFilesAsync(remotePaths, remoteSessionDir, progress, cancellationSource.Token, null);
      // Disconnect runs only after a successful download, while disposal in the finally block
      // covers every path.
      await service.DisconnectAsync();
    }
    catch (OperationCanceledException)
    {
      // User canceled; no tab data should have been added
      cancelled = true;
    }
    catch (Exception ex)
    {
      // The window is closed before the error box so the box isn't left behind it. The IsLoaded
      // check in the finally block then skips a second Close.
      progressWindow.Close();
      MessageBox.Show(this, $"{Properties.Resources.MainCsRemoteOpenFailed}'{sourceInfo.RemoteHost}'.{Environment.NewLine}{ex.Message}", Properties.Resources.MainCsRemoteOpenTitle, MessageBoxButton.OK, MessageBoxImage.Error);
      return;
    }
    finally
    {
      service?.Dispose();
      if (progressWindow.IsLoaded)
      {
        progressWindow.Close();
      }
    }

    // A cancelled or empty download returns before the tab is touched, so its existing data stays
    // as it was.
    if (cancelled || downloadedPaths == null || downloadedPaths.Length == 0)
    {
      return;
    }

    (string[] validPaths, string[] skippedPaths) = ValidateHl7Files(downloadedPaths);
    // Files that fail validation are reported, and only the valid ones continue.
    NotifySkippedFiles(skippedPaths);
    if (validPaths.Length == 0)
    {
      return;
    }

    bool excludeAcks = false;
    if (FilesContainAcks(validPaths))
    {
      // A null answer cancels the whole reload. Otherwise, true or false decides whether
      // acknowledgements are left out of the import.
      bool? ackAnswer = PromptAboutAcks();
      if (ackAnswer is null)
      {
        return;
      }

      excludeAcks = ackAnswer.Value;
    }

    // Modified tracking stays suspended while the tab is rebuilt, and the finally block always
    // resumes it, even if clearing or importing throws.
    document.SuppressModified();
    try
    {
      await document.ClearAllDataAsync();
      document.SourceInfo = sourceInfo;
      document.AddFiles(validPaths);
      await document.ImportAsync(excludeAcks);
      // SourceInfo is assigned again after import so the tab keeps this remote source even if
      // clearing or importing replaced it.
      document.SourceInfo = sourceInfo;

      // Set a meaningful tab title
      if (remotePaths.Length == 1)
      {
        string displayName = Path.GetFileName(remotePaths[0]);
        // A single file whose name ends in the log extension is titled without that extension.
        if (displayName.EndsWith(ExtensionHelpers.LogExtension, StringComparison.OrdinalIgnoreCase))
        {
          displayName = Path.GetFileNameWithoutExtension(displayName);
        }

        document.Title = displayName;
      }
      else
      {
        // Groups are titled by host and directory plus the file count, for example "host:/in (3
        // files)".
        document.Title = $"{sourceInfo.RemoteHost}:{sourceInfo.Directory} ({remotePaths.Length} files)";
      }

      // Column widths are recalculated so they fit the newly imported data.
      FindVisualChild<DocumentView>(DocumentTabs)?.InvalidateColumnWidths();
    }
    finally
    {
      document.ResumeModified();
    }
  }
}
