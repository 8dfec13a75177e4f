/*
 * Streams stored messages for a list of ids from SQLite over one connection, querying in batches
 * through parameterized IN lists and yielding each row's decompressed text as it is read.
 * Cancellation is checked before each batch and passed to the open, execute and read calls.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository
{
    public async IAsyncEnumerable<(long Id, string RawMessage)> GetRawMessagesAsync(
        List<long> ids,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // An empty list ends the sequence before any connection is opened.
        if (ids.Count == 0) yield break;

        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        for (var batchStart = 0; batchStart < ids.Count; batchStart += ReadBatchSize)
        {
            ct.ThrowIfCancellationRequested();
            // With 250 ids and a batch size of 100, the batches would cover positions 0-99,
            // 100-199 and 200-249.
            var batch = ids.Skip(batchStart).Take(ReadBatchSize).ToList();
            var paramNames = new string[batch.Count];
            for (var i = 0; i < batch.Count; i++)
                paramNames[i] = $"@id{i}";

            await using var cmd = conn.CreateCommand();
            // Rows return in database order, not list order; ids without a row are skipped, and an
            // id repeated within one batch yields one row.
            cmd.CommandText = "SELECT Id, RawMessage FROM messages WHERE Id IN (" + string.Join(",", paramNames) + ")";
            for (var i = 0; i < batch.Count; i++)
                cmd.Parameters.AddWithValue(paramNames[i], batch[i]);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The cast expects column 1 to hold a blob.
                var blob = (byte[])reader.GetValue(1);
                var id = reader.GetInt64(0);
                yield return (id, DecompressText(blob));
            }
        }
    }
}
