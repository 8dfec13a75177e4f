/*
 * Keeps the search index ready and upgrades the message table when a required column is missing.
 * EnsureIndexAsync runs three commands in a fixed order on the caller's connection and
 * transaction. ResetSearchIndexAsync runs that sequence on a fresh connection.
 * MigrateSchemaIfNeededAsync checks for the column, then either runs one command or imports the
 * existing rows, and rebuilds the index in both cases.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    private async Task EnsureIndexAsync(SqliteConnection conn, CancellationToken ct, SqliteTransaction? tx)
    {
        // The flag is cleared before any command runs and is never set back to true here, so a
        // failure partway leaves it false.
        IsSearchIndexReady = false;
        await ExecuteNonQueryAsync2(conn, ct, tx);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = Resources2.UiStrings.Bbi();
            await cmd.ExecuteNonQueryAsync(ct);
        }

        await using var cleanupCmd = conn.CreateCommand();
        cleanupCmd.Transaction = tx;
        cleanupCmd.CommandText = Resources2.UiStrings.BbJ();
        await cleanupCmd.ExecuteNonQueryAsync(ct);
    }

    internal async Task ResetSearchIndexAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        // With a null transaction, each of the three commands commits on its own.
        await EnsureIndexAsync(conn, ct, null);
    }

    private static async Task ExecuteNonQueryAsync2(SqliteConnection conn, CancellationToken ct, SqliteTransaction? tx)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = Resources2.UiStrings.Bbj();
        await cmd.ExecuteNonQueryAsync(ct);
    }

    internal async Task<bool> MigrateSchemaIfNeededAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // If the column already exists, no migration is needed, and false tells the caller nothing
        // changed.
        if (await HasColumnAsync(conn, ct, null))
            return false;

        AppLogger.Warn(Resources2.UiStrings.BbK());

        long count;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = Resources2.UiStrings.BBs();
            count = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
        }

        // With zero rows there is nothing to import, so one long-running command, allowed 600
        // seconds, handles the table.
        if (count == 0)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = Resources2.UiStrings.BBT();
            cmd.CommandTimeout = 600;
            await cmd.ExecuteNonQueryAsync(ct);
        }
        else
        {
            await ImportBatchAsync(conn, count, null, ct, 2097152L);
        }

        // The index is rebuilt after either path, and true reports that a migration ran.
        await RebuildSearchIndexAsync(conn, null, ct);
        return true;
    }
}
