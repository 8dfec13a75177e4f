/*
 * Counts HL7 messages in an archive file by scanning its bytes for "MSH" followed by a plausible
 * field separator. It decompresses the file first when the path ends with the compressed suffix,
 * and reports progress at most every 120 ms or so. The other members work on the SQLite store:
 * refreshing one message inside a single transaction, running the search-index rebuild command and
 * marking the index ready, and forwarding bulk operations to DeleteMessagesInBatchesAsync with a
 * command text from StringTable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    private async Task RefreshMessageAsync(long messageId, CancellationToken cancellationToken)
    {
        await using SqliteConnection connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Every later step shares this transaction. An exception before CommitAsync disposes it
        // uncommitted, so Microsoft.Data.Sqlite rolls it back and the stored message stays
        // unchanged.
        await using SqliteTransaction transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
        ImportTarget target = await LoadMessageForUpdate(connection, transaction, messageId, cancellationToken);
        await using (SqliteCommand command = connection.CreateCommand())
        {
            // Microsoft.Data.Sqlite rejects a command on a connection that has an open transaction
            // unless the command is enlisted in that transaction.
            command.Transaction = transaction;
            command.CommandText = StringTable.Bbc();
            command.Parameters.AddWithValue(StringTable.Hm(), messageId);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
        // This runs after the command above, so it sees the state that command left, and it uses
        // the target loaded at the start.
        await UpdateMessageText(connection, transaction, messageId, target, null, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private static async Task<long> CountAllMessagesAsync(string filePath, CancellationToken cancellationToken, Action<long, long>? progress)
    {
        long count = 0L;
        byte[] marker = "MSH"u8.ToArray();
        byte[] buffer = new byte[262144];
        // Counts the marker bytes matched so far. It is kept across reads, so a header split
        // between two buffers is still counted.
        int matched = 0;
        Stopwatch? timer = progress != null ? Stopwatch.StartNew() : null;
        await using FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        Stream stream = file;
        long totalLength = 0L;
        try
        {
            // If the length can't be read it stays 0, which only affects the final progress
            // report.
            totalLength = file.Length;
        }
        catch
        {
        }
        if (filePath.EndsWith(StringTable.gh(), StringComparison.OrdinalIgnoreCase))
            stream = new GZipStream(file, CompressionMode.Decompress);
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)) > 0)
            {
                DiskUsageTracker.ReportBytesRead(read);
                if (timer != null && timer.ElapsedMilliseconds >= 120L)
                {
                    timer.Restart();
                    try
                    {
                        // For compressed files this is the position in the compressed bytes,
                        // matching totalLength rather than the decompressed size. Exceptions from
                        // the callback are ignored so they can't stop the scan.
                        progress!(file.Position, count);
                    }
                    catch
                    {
                    }
                }
                for (int i = 0; i < read; i++)
                {
                    // After a full MSH match, the current byte decides the count. For example,
                    // "MSH|" counts one, while in "MSHMSH|" the second M restarts matching at 1
                    // and the later "|" counts once.
                    if (matched == marker.Length)
                    {
                        if (Hl7Parser.IsPlausibleFieldSeparator((char)buffer[i]))
                            count++;
                        matched = buffer[i] == marker[0] ? 1 : 0;
                    }
                    else if (buffer[i] == marker[matched])
                    {
                        matched++;
                    }
                    else
                    {
                        // A mismatching "M" starts a new match at 1, so "MMSH" is still found.
                        matched = buffer[i] == marker[0] ? 1 : 0;
                    }
                }
            }
        }
        finally
        {
            if (stream != file)
                await stream.DisposeAsync();
        }
        if (progress != null)
        {
            try
            {
                // The final report uses the file length so a listener can show completion.
                progress(totalLength, count);
            }
            catch
            {
            }
        }
        return count;
    }

    private async Task RebuildSearchIndexAsync(SqliteConnection connection, int? commandTimeoutSeconds, CancellationToken cancellationToken)
    {
        await using SqliteCommand command = connection.CreateCommand();
        if (commandTimeoutSeconds.HasValue)
            command.CommandTimeout = commandTimeoutSeconds.GetValueOrDefault();
        command.CommandText = StringTable.BBZ();
        await command.ExecuteNonQueryAsync(cancellationToken);
        // This is set only after the command succeeds; a failure or cancellation leaves the flag
        // as it was.
        IsSearchIndexReady = true;
    }

    public async Task<long> ImportPrimaryAsync(long startId, IProgress<ImportProgress>? progress, CancellationToken cancellationToken)
    {
        // The primary, secondary and tertiary variants differ only in the StringTable command
        // text, and each returns the count from DeleteMessagesInBatchesAsync.
        return await DeleteMessagesInBatchesAsync(StringTable.BbB(), startId, progress, cancellationToken, null);
    }

    public async Task<long> ImportSecondaryAsync(long startId, IProgress<ImportProgress>? progress, CancellationToken cancellationToken)
    {
        return await DeleteMessagesInBatchesAsync(StringTable.Bbb(), startId, progress, cancellationToken, null);
    }

    public async Task<long> ImportTertiaryAsync(long startId, IProgress<ImportProgress>? progress, CancellationToken cancellationToken)
    {
        return await DeleteMessagesInBatchesAsync(StringTable.BbC(), startId, progress, cancellationToken, null);
    }

    public async Task<long> ImportSelectedAsync(IReadOnlyCollection<long> ids, IProgress<ImportProgress>? progress, CancellationToken cancellationToken)
    {
        // An empty selection returns 0 without touching the database.
        if (ids.Count == 0)
            return 0L;
        // Unlike the other three methods, this one passes the id collection instead of null.
        return await DeleteMessagesInBatchesAsync(StringTable.BbD(), 0L, progress, cancellationToken, ids);
    }
}
