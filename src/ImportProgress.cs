namespace WelviRo;

/// <summary>
/// Snapshot of import progress, reported up to the UI on a periodic timer
/// so the progress bar updates smoothly and the centre panel can show a
/// live "X messages parsed" counter even before the first message-detail
/// update fires.
/// </summary>
public sealed record ImportProgress(
    int FileIndex,
    int FileCount,
    long ProcessedBytes,
    long TotalBytes,
    long MessagesImported,
    long TotalMessagesEstimated,
    string Stage,
    string CurrentFileName);
