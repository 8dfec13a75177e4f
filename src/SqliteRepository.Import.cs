namespace WelviRo;

public sealed partial class SqliteRepository
{
    /// <summary>
    /// Imports the files into the store (ImportFilesInParallel). excludeAcks leaves heartbeat messages out;
    /// forceRebuild builds the search index afterwards when the store has none.
    /// </summary>
    public Task ImportFilesAsync(string[] paths, IProgress<ImportProgress>? progress, CancellationToken ct,
        bool excludeAcks = true, bool forceRebuild = false) =>
        ImportFilesInParallel(paths, progress, ct, excludeAcks, skipRebuild: !forceRebuild);
}
