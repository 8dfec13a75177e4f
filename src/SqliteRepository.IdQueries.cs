/*
 * Reads message ids and single stored messages from a local SQLite database. The public listing
 * method opens its own connection under a timeout linked to the caller's token, and turns an
 * interrupted query into a cancellation only when the caller cancelled. The private helpers run on
 * a connection and transaction the caller already holds.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    public async Task<List<long>> GetIdsByFilterAndSortAsync(
        string filter,
        string? expectedResult,
        MessageSort sort,
        CancellationToken ct)
    {
        // ctToken from this linked source governs the open, the reader and each row fetch, and the
        // source is disposed when the method returns.
        using var cts = CreateTimeoutSource(ct, 600);
        var ctToken = cts.Token;

        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ctToken);

            // Registered on the caller's ct rather than ctToken, which is why the catch below
            // tests ct; disposing it at method end unregisters it.
            using var _ = RegisterInterrupt(conn, ct);

            await using var cmd = conn.CreateCommand();

            cmd.CommandText = BuildSql(filter, expectedResult, sort, Resources2.UiStrings.All(), false);
            cmd.CommandTimeout = 600;

            AddQueryParameters(cmd, filter);

            // A null expectedResult is sent as DBNull, so the parameter is bound as SQL NULL
            // instead of being left unbound.
            cmd.Parameters.AddWithValue(
                Resources2.UiStrings.ParamExpected(),
                (object?)expectedResult ?? DBNull.Value);

            var result = new List<long>();

            await using var reader = await cmd
                .ExecuteReaderAsync(ctToken);

            while (await reader
                .ReadAsync(ctToken))
            {
                result.Add(reader.GetInt64(0));
            }

            return result;
        }
        catch (SqliteException ex)
            when (IsInterruptedError(ex) && ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(
                Resources2.UiStrings.ConnInterruptedMsg(),
                ex,
                ct);
        }
    }

    private static async Task<bool> CheckMessageExistsAsync(
        SqliteConnection conn,
        SqliteTransaction tx,
        string key,
        long totalCount,
        CancellationToken ct)
    {
        // Integer division gives a strict majority: totalCount 10 gives 6, 7 gives 3 + 1 = 4, and
        // 0 gives 1.
        long threshold = totalCount / 2 + 1;

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = Resources2.UiStrings.CountCheckSql();
        cmd.Parameters.AddWithValue(Resources2.UiStrings.ParamKey(), key);
        cmd.Parameters.AddWithValue(Resources2.UiStrings.ParamThreshold(), threshold);

        var result = await cmd.ExecuteScalarAsync(ct);
        return Convert.ToInt64(result) >= threshold;
    }

    private static async Task<long> CountRowsAsync(
        SqliteConnection conn,
        CancellationToken ct,
        SqliteTransaction tx)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = Resources2.UiStrings.CountRowsSql();

        var result = await cmd.ExecuteScalarAsync(ct);
        // A null or DBNull result counts as zero rows.
        return result is null or DBNull ? 0L : Convert.ToInt64(result);
    }
}
