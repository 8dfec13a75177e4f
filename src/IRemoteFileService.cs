namespace WelviRo;

/// <summary>
/// Represents a file on the remote server
/// </summary>
public sealed record RemoteFileInfo(string Name, string FullPath, long Size, DateTime Modified, bool IsDirectory);

/// <summary>
/// Progress report during remote file download
/// </summary>
public sealed record RemoteDownloadProgress(
    int FileIndex,
    int TotalFiles,
    string CurrentFileName,
    long BytesDownloaded,
    long TotalBytes,
    string Stage);
