/*
 * Copies a range of row ids into another table on a SQLite connection, one transaction per batch
 * of up to 2,500 ids. Three connection settings are saved, overridden for the copy and restored in
 * a finally block. Each batch commits its inserted rows together with the position reached, so a
 * resumed call can continue from the last committed batch. Progress counts are reported after
 * every batch, and a cancellation that interrupts a running statement surfaces as
 * OperationCanceledException.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    // ----------------------------------------------------------------
    // IMPORT / MIGRATION
    // ----------------------------------------------------------------

    /// <summary>
    /// Copies the rows with ids from <paramref name="startId"/> to
    /// <paramref name="endId"/> in batches of 2,500 ids. Each batch runs in its
    /// own transaction, and the position reached is recorded alongside it.
    /// The three connection settings changed for the copy are read first and
    /// written back afterwards, also when the copy fails or is cancelled.
    /// </summary>
    private static async Task<long> ImportRangeAsync(
        SqliteConnection conn, long startId, long endId, long totalRows, bool resume,
        IProgress<ImportProgress>? progress, CancellationToken ct, long batchLimit)
    {
        // Only rows inserted by this call, which becomes the return value; done below also
        // includes rows copied by an earlier run.
        long written = 0;
        // These stay null if reading fails, and the finally block then writes fallback values
        // instead.
        string? savedSetting1 = null;
        string? savedSetting2 = null;
        string? savedSetting3 = null;

        // The outer try/finally restores the settings on every exit: a normal return, an
        // exception, or a cancellation.
        try
        {
            try
            {
                await using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = Resources2.UiStrings.BbX();
                    savedSetting1 = (await cmd.ExecuteScalarAsync(ct))?.ToString();
                    cmd.CommandText = Resources2.UiStrings.Bbx();
                    savedSetting2 = (await cmd.ExecuteScalarAsync(ct))?.ToString();
                    cmd.CommandText = Resources2.UiStrings.BbY();
                    savedSetting3 = (await cmd.ExecuteScalarAsync(ct))?.ToString();
                }

                await SetConnectionSettingAsync(conn, Resources2.UiStrings.Bby(), Resources2.UiStrings.BbZ(), ct);
                await SetConnectionSettingAsync(conn, Resources2.UiStrings.Bbz(), Resources2.UiStrings.BCA(), ct);
                await SetConnectionSettingAsync(conn, Resources2.UiStrings.BCa(), Resources2.UiStrings.BCB(), ct);
                await ExecuteNonQueryAsync2(conn, ct, null);

                await using var insert = conn.CreateCommand();
                insert.CommandText = Resources2.UiStrings.BCb();
                // Each batch's insert may run for up to 600 seconds before timing out.
                insert.CommandTimeout = 600;
                var insertFrom = insert.Parameters.Add(Resources2.UiStrings.BCC(), SqliteType.Integer);
                var insertTo = insert.Parameters.Add(Resources2.UiStrings.BCc(), SqliteType.Integer);

                await using var update = conn.CreateCommand();
                update.CommandText = Resources2.UiStrings.BCD();
                var positionParam = update.Parameters.Add(Resources2.UiStrings.Hm(), SqliteType.Integer);

                await using var count = conn.CreateCommand();
                count.CommandText = Resources2.UiStrings.BCd();
                var countFrom = count.Parameters.Add(Resources2.UiStrings.BCC(), SqliteType.Integer);
                var countTo = count.Parameters.Add(Resources2.UiStrings.BCc(), SqliteType.Integer);

                long next = startId;
                long done = 0;
                // Disposing this registration at the end of the block detaches it from the token
                // once the copy ends.
                using var registration = RegisterInterrupt(conn, ct);

                // When resume is false, the target is neither cleared nor reset here, and copying
                // starts at startId.
                if (resume)
                {
                    // The returned value is treated as the last id already copied.
                    var lastCopiedId = await CountRowsAsync(conn, ct, null);
                    if (lastCopiedId > 0)
                    {
                        // Continue after the last id already copied.
                        next = Math.Max(startId, lastCopiedId + 1);
                        await using var c = conn.CreateCommand();
                        c.CommandText = Resources2.UiStrings.BBt();
                        c.Parameters.AddWithValue(Resources2.UiStrings.BBU(), lastCopiedId);
                        // Seeds done with the count from this query, so progress totals include
                        // rows copied before the interruption.
                        done = Convert.ToInt64(await c.ExecuteScalarAsync(ct));
                        progress?.Report(new ImportProgress(0, 0, 0L, 0L, done, totalRows,
                            Resources2.UiStrings.ani(), Resources2.UiStrings.al()));
                    }
                    else
                    {
                        // Nothing copied yet: start from a clean target.
                        await using var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
                        await using (var c = conn.CreateCommand())
                        {
                            c.Transaction = tx;
                            c.CommandText = Resources2.UiStrings.BBT();
                            c.CommandTimeout = 600;
                            await c.ExecuteNonQueryAsync(ct);
                        }
                        // Resetting the stored position to 0 in the same transaction as the
                        // clearing keeps the target table and the position in step.
                        update.Transaction = tx;
                        positionParam.Value = 0L;
                        await update.ExecuteNonQueryAsync(ct);
                        await tx.CommitAsync(ct);
                    }
                }

                while (next <= endId)
                {
                    ct.ThrowIfCancellationRequested();
                    // With next 1 and endId 6000, the batches end at 2500, 5000 and 6000.
                    var upper = Math.Min(next + 2500L - 1L, endId);
                    countFrom.Value = next;
                    countTo.Value = upper;
                    // The value returned by ShrinkBatchEndAsync replaces upper, so this batch's end can
                    // differ from the 2,500-id step.
                    upper = await ShrinkBatchEndAsync(count, upper, batchLimit, ct);

                    await using (var tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct))
                    {
                        insert.Transaction = tx;
                        insertFrom.Value = next;
                        insertTo.Value = upper;
                        int inserted = await insert.ExecuteNonQueryAsync(ct);

                        // Recording upper in the same transaction as the insert means a committed
                        // position never points past rows that were actually committed.
                        update.Transaction = tx;
                        positionParam.Value = upper;
                        await update.ExecuteNonQueryAsync(ct);
                        await tx.CommitAsync(ct);

                        done += inserted;
                        written += inserted;
                        // The byte figure is an estimate of 512 per row: 2,500 rows report
                        // 1,280,000 bytes.
                        DiskUsageTracker.ReportBytesWritten(inserted * 512);
                        progress?.Report(new ImportProgress(0, 0, 0L, 0L, done, totalRows,
                            Resources2.UiStrings.ani(), Resources2.UiStrings.al()));
                    }

                    // The next batch starts right after the end this batch committed, so no id is
                    // copied twice or skipped.
                    next = upper + 1L;
                }

                // If startId is greater than endId, the loop never runs and 0 is returned.
                return written;
            }
            catch (SqliteException ex) when (IsInterruptedError(ex) && ct.IsCancellationRequested)
            {
                // This applies only when the error is an interrupt and the token was cancelled;
                // other SqliteExceptions propagate unchanged.
                throw new OperationCanceledException(Resources2.UiStrings.BCE(), ex, ct);
            }
        }
        finally
        {
            // Restored without the caller's token so a cancelled copy still
            // puts the settings back.
            await SetConnectionSettingAsync(conn, Resources2.UiStrings.Bby(),
                savedSetting1 ?? Resources2.UiStrings.BCe(), CancellationToken.None);
            // The settings are restored one at a time; a null saved value falls back to the
            // matching fallback string.
            await SetConnectionSettingAsync(conn, Resources2.UiStrings.Bbz(),
                savedSetting2 ?? Resources2.UiStrings.BCF(), CancellationToken.None);
            await SetConnectionSettingAsync(conn, Resources2.UiStrings.BCa(),
                savedSetting3 ?? Resources2.UiStrings.BCf(), CancellationToken.None);
        }
    }
}
