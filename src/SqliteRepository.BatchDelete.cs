/*
 * Deletes one batch of rows from the named table inside a single transaction and returns the total
 * of rows its chunk loop affected. When ids are supplied, two setup statements run first and then
 * one parameterized command per id. A scalar query bounded by batchSize gives the step count, and
 * comparing it with a second scalar chooses between two preparation paths. Rows are then handled
 * in chunks of 2000, with progress reported after each chunk. A closing command runs for the
 * chosen path, and the transaction commits. Any exception calls DeleteSearchIndexRowsAsync on the
 * same transaction and is then rethrown.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    /// <summary>
    /// Returns 0 without committing when the step query yields zero, so the disposed transaction
    /// ends uncommitted.
    /// </summary>
    private async Task<long> DeleteMessageBatchAsync(
        SqliteConnection connection,
        string tableName,
        long batchSize,
        IProgress<ImportProgress>? progress,
        IReadOnlyCollection<long>? ids,
        CancellationToken cancellationToken)
    {
        // Every command below sets this transaction explicitly, because Microsoft.Data.Sqlite
        // rejects a command whose Transaction does not match the connection's pending one.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        try
        {
            if (ids != null)
            {
                await using (var deleteCommand = connection.CreateCommand())
                {
                    deleteCommand.Transaction = transaction;
                    // Both setup statements run before the per-id command, so each id is written
                    // after they have run.
                    deleteCommand.CommandText = Resources2.UiStrings.Bbd();
                    await deleteCommand.ExecuteNonQueryAsync(cancellationToken);
                    deleteCommand.CommandText = Resources2.UiStrings.BbE();
                    await deleteCommand.ExecuteNonQueryAsync(cancellationToken);

                    await using (var updateCommand = connection.CreateCommand())
                    {
                        updateCommand.Transaction = transaction;
                        updateCommand.CommandText = Resources2.UiStrings.Bbe();
                        // A single parameter object is reused for every id, and only its Value
                        // changes between executions.
                        var parameter = updateCommand.Parameters.Add(Resources2.UiStrings.Hm(), SqliteType.Integer);
                        int index = 0;
                        foreach (var id in ids)
                        {
                            // Cancellation is polled only every 10000 ids, for example at the
                            // 10000th and the 20000th, while each execution still receives the
                            // token.
                            if (++index % 10000 == 0)
                                cancellationToken.ThrowIfCancellationRequested();
                            parameter.Value = id;
                            await updateCommand.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }
                }
            }

            long stepResult;
            await using (var updateCommand = connection.CreateCommand())
            {
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = Resources2.UiStrings.BBF() + tableName + Resources2.UiStrings.hH();
                updateCommand.Parameters.AddWithValue(Resources2.UiStrings.BbF(), batchSize);
                // Convert.ToInt64 turns a null scalar into 0, which takes the early return, and
                // throws on DBNull, which lands in the catch.
                stepResult = Convert.ToInt64(await updateCommand.ExecuteScalarAsync(cancellationToken));
            }
            if (stepResult == 0)
                return 0;

            long lastId;
            await using (var updateCommand = connection.CreateCommand())
            {
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = Resources2.UiStrings.BBs();
                lastId = Convert.ToInt64(await updateCommand.ExecuteScalarAsync(cancellationToken));
            }

            // The test holds when the step count exceeds the remainder of lastId. With lastId
            // 1000, stepResult 600 gives 600 > 400 (true), and stepResult 300 gives 300 > 700
            // (false).
            bool hasMore = stepResult > lastId - stepResult;
            // rowCount stays 0 on the hasMore path, and also when HasColumnAsync returns true.
            // That skips both the per-chunk insert command and the closing BBS command.
            long rowCount = 0;
            if (hasMore)
            {
                await EnsureIndexAsync(connection, cancellationToken, transaction);
            }
            else if (!await HasColumnAsync(connection, cancellationToken, transaction))
            {
                await ExecuteNonQueryAsync2(connection, cancellationToken, transaction);
                rowCount = await CountRowsAsync(connection, cancellationToken, transaction);
            }

            const int chunkSize = 2000;
            // chunkSize is concatenated into the SQL text rather than bound, so both commands
            // share the same 2000-row limit.
            string selectIds = $"{Resources2.UiStrings.BBG()}{tableName}{Resources2.UiStrings.Bbf()}{chunkSize}";

            await using (var insertCommand = connection.CreateCommand())
            {
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = Resources2.UiStrings.BbG() + selectIds + Resources2.UiStrings.Bbg();
                insertCommand.Parameters.AddWithValue(Resources2.UiStrings.BbF(), batchSize);
                insertCommand.Parameters.AddWithValue(Resources2.UiStrings.BBU(), rowCount);

                await using (var selectCommand = connection.CreateCommand())
                {
                    selectCommand.Transaction = transaction;
                    selectCommand.CommandText = Resources2.UiStrings.BbH() + selectIds + Resources2.UiStrings.BBi();
                    selectCommand.Parameters.AddWithValue(Resources2.UiStrings.BbF(), batchSize);

                    long deletedTotal = 0;
                    while (true)
                    {
                        // Checking the token before each chunk means a cancellation between chunks
                        // throws into the catch instead of committing.
                        cancellationToken.ThrowIfCancellationRequested();
                        if (rowCount > 0)
                            await insertCommand.ExecuteNonQueryAsync(cancellationToken);

                        // The loop ends only when this command affects no rows. deletedTotal sums the
                        // affected counts and is reported against stepResult as the total.
                        int deleted = await selectCommand.ExecuteNonQueryAsync(cancellationToken);
                        if (deleted == 0)
                            break;

                        deletedTotal += deleted;
                        progress?.Report(new ImportProgress(0, 0, 0L, 0L, deletedTotal, stepResult, Resources2.UiStrings.Bbh(), Resources2.UiStrings.al()));
                    }

                    if (hasMore)
                    {
                        await using (var updateCommand = connection.CreateCommand())
                        {
                            updateCommand.Transaction = transaction;
                            updateCommand.CommandText = Resources2.UiStrings.BBT();
                            // The hasMore closing command gets a 600-second timeout instead of the
                            // default.
                            updateCommand.CommandTimeout = 600;
                            await updateCommand.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }
                    else if (rowCount > 0)
                    {
                        await using (var updateCommand = connection.CreateCommand())
                        {
                            updateCommand.Transaction = transaction;
                            updateCommand.CommandText = Resources2.UiStrings.BBS();
                            await updateCommand.ExecuteNonQueryAsync(cancellationToken);
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();
                    // The token is checked just before committing, and the commit itself gets
                    // CancellationToken.None so a late cancellation cannot interrupt it.
                    await transaction.CommitAsync(CancellationToken.None);
                    return deletedTotal;
                }
            }
        }
        catch
        {
            // Runs for any exception, cancellation included, while the transaction is still open.
            // The bare throw then rethrows the original exception with its stack trace.
            await DeleteSearchIndexRowsAsync(connection, transaction, Resources2.UiStrings.BbI());
            throw;
        }
    }
}
