/*
 * Each method opens its own connection and disposes it on return, so calls share only the
 * connection string.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

/// <summary>
/// SQLite-backed storage for imported HL7 messages.
/// </summary>
public sealed partial class SqliteRepository : IDisposable
{
    public async Task<(long, long)> GetResumePointAsync(CancellationToken ct, long lastId)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        long startId = lastId;
        // A lastId of zero or below falls back to a scalar query for the start id.
        if (startId <= 0)
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = StringTable.BBs();
            startId = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
        }

        // If HasColumnAsync is true, both tuple items are startId. Otherwise the first item is
        // GetMaxIdAsync's result.
        if (await HasColumnAsync(conn, ct, null))
            return (startId, startId);

        long maxId = await GetMaxIdAsync(conn, ct);
        return (maxId, startId);
    }
}
