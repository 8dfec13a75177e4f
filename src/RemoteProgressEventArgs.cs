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
    string Stage)
{
    /// <summary>
    /// 0-100 over the whole batch: the files before this one plus this file's share; a report
    /// without a size counts its file as done only when it is the last one (the closing report).
    /// </summary>
    public double OverallPercentComplete => TotalFiles <= 0 ? 0 : Math.Min(100,
        (FileIndex - 1 + (TotalBytes > 0 ? Math.Min(1.0, (double)BytesDownloaded / TotalBytes) : FileIndex == TotalFiles ? 1 : 0)) * 100 / TotalFiles);

    public int FileCount => TotalFiles;

    /// <summary>
    /// The per-file part of the report (file name, index, bytes) that the progress window shows.
    /// </summary>
    public (string CurrentFileName, int FileIndex, int TotalFiles, long BytesDownloaded, long TotalBytes) Details =>
        (CurrentFileName, FileIndex, TotalFiles, BytesDownloaded, TotalBytes);
}

public sealed record RemoteUploadProgress(
    int FileIndex,
    int TotalFiles,
    string CurrentFileName,
    long BytesUploaded,
    long TotalBytes,
    string Stage)
{
    public long BytesTransferred => BytesUploaded;
}
