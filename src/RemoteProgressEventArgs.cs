namespace WelviRo;

/// <summary>
/// Immutable snapshot; long byte counts leave room for files over 2 GB.
/// </summary>
public sealed record RemoteDownloadProgress(
    int FileIndex,
    int TotalFiles,
    string CurrentFileName,
    long BytesDownloaded,
    long TotalBytes,
    string Stage);

public sealed record RemoteUploadProgress(
    int FileIndex,
    int TotalFiles,
    string CurrentFileName,
    long BytesUploaded,
    long TotalBytes,
    string Stage);
