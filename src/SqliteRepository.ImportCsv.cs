/*
 * Imports a delimited file on a dedicated connection by awaiting DeleteMessageBatchAsync and
 * returning its count. When shortCircuitInterfaceIds is supplied, search indexes are rebuilt
 * afterwards. The rebuild runs whether the import succeeded, failed or was cancelled.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository
{
    /// <summary>Same as <see cref="ImportCsvAsync(string,long,CancellationToken,IProgress{ImportProgress},IReadOnlyCollection{long},long)"/> but defaults <c>fileSizeBytes</c> to 0.</summary>
    public Task<long> ImportCsvAsync(string filePath, long insertBatchSize, CancellationToken ct, IProgress<ImportProgress>? progress, IReadOnlyCollection<long>? shortCircuitInterfaceIds)
        => ImportCsvAsync(filePath, insertBatchSize, ct, progress, shortCircuitInterfaceIds, 0);

    /// <summary>Opens its own writer connection so it can run concurrently with reader analytics without lock conflicts.</summary>
    public async Task<long> ImportCsvAsync(string filePath, long insertBatchSize, CancellationToken ct, IProgress<ImportProgress>? progress, IReadOnlyCollection<long>? shortCircuitInterfaceIds, long fileSizeBytes)
    {
        // A fresh connection is opened and disposed on exit. It is still open when the finally
        // block rebuilds indexes.
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        try
        {
            long result = await DeleteMessageBatchAsync(conn, filePath, insertBatchSize, progress, shortCircuitInterfaceIds, ct);

            return result;
        }
        finally
        {
            // The index rebuild is keyed only on the collection being non-null, so even an empty
            // collection triggers it.
            if (shortCircuitInterfaceIds is not null)
            {
                // Rebuild errors are swallowed so they never replace the import's return value or
                // an exception already propagating.
                try
                {
                    await using var idxCmd = conn.CreateCommand();
                    idxCmd.CommandText = DatabaseService.CreateIndexesSql();
                    // CancellationToken.None lets the rebuild finish even after the import itself
                    // was cancelled.
                    await idxCmd.ExecuteNonQueryAsync(CancellationToken.None);
                }
                catch
                {
                }
            }
        }
    }
}
