/*
 * Reads counted values and builds and checks the full-text search index, with each public method
 * opening its own connection from ConnectionString. Building counts rows first and does nothing
 * when there are none; otherwise it imports the row range in batches and then optimizes the index
 * on the same connection. The readiness check stores its result in IsSearchIndexReady and falls
 * back to false on any error.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// SQLite storage for the loaded messages and the queries run against them.
/// </summary>
public sealed partial class SqliteRepository : IDisposable
{
    // ---------- search ----------

    /// <summary>
    /// Reads the range of rows to index and feeds it to the range import in batches.
    /// Returns 0 when there is nothing to index.
    /// </summary>
    private static async Task<long> ImportBatchAsync(
        SqliteConnection connection,
        long total,
        IProgress<ImportProgress>? progress,
        CancellationToken ct,
        long batchSize)
    {
        long rangeStart = 0;
        long rangeEnd = 0;
        await using (var range = connection.CreateCommand())
        {
            range.CommandText = StringTable.BCl();
            await using var reader = await range.ExecuteReaderAsync(ct);
            // Both range ends stay 0 when the query returns no row or a null first column.
            if (await reader.ReadAsync(ct) && !reader.IsDBNull(0))
            {
                rangeStart = reader.GetInt64(0);
                rangeEnd = reader.GetInt64(1);
            }
        }

        // A range end of 0 means there is nothing to index, so the range import is never called
        // and 0 is returned.
        if (rangeEnd == 0)
            return 0;

        return await ImportRangeAsync(connection, rangeStart, rangeEnd, total, true, progress, ct, batchSize);
    }

    /// <summary>
    /// Builds the full-text search index from the rows on disk rather than during the
    /// parse, because retaining the full-text body on every message would put the whole
    /// file in memory again.
    /// </summary>
    public async Task BuildSearchIndexAsync(CancellationToken ct, IProgress<ImportProgress>? progress = null)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);

        long total = 0;
        await using (var count = connection.CreateCommand())
        {
            count.CommandText = StringTable.BBs();
            total = Convert.ToInt64(await count.ExecuteScalarAsync(ct));
        }

        if (total != 0)
        {
            // Its returned count is discarded, and optimization runs only after the import has
            // completed.
            await ImportBatchAsync(connection, total, progress, ct, batchSize: 2_097_152);
            await OptimizeSearchIndexAsync(connection, ct, null);
        }
    }

    /// <summary>
    /// Re-checks whether the full-text index is present, against the database as it
    /// sits on disk right now rather than against whatever this process last looked at.
    /// </summary>
    public async Task<bool> RefreshSearchIndexReadyAsync(CancellationToken ct)
    {
        try
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(ct);
            // The result is kept in the property, so later reads of IsSearchIndexReady see this
            // check.
            IsSearchIndexReady = await HasColumnAsync(connection, ct, null);
        }
        catch (Exception ex)
        {
            // Any failure, including cancellation, is logged as a warning and reported as not
            // ready instead of being thrown.
            AppLogger.Warn(StringTable.BCM() + AppLogger.Describe(ex));
            IsSearchIndexReady = false;
        }
        return IsSearchIndexReady;
    }
}
