/*
 * Reads stored messages from the SQLite database. Each public method opens its own connection and
 * disposes it when the method ends. One method collects the first-column strings of a fixed query.
 * Another loads one slice of an id list with a single parameterized query, then returns the rows
 * in the list's order, numbered for display. A private helper runs a scalar query inside the
 * caller's transaction.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    public async Task<List<MessageRow>> GetMessagePageByIdsAsync(List<long> ids, int index, int batchSize, CancellationToken cancellationToken)
    {
        // An empty id list, or an index at or past its end, gives an empty page without opening a
        // connection.
        if (ids.Count == 0 || index >= ids.Count)
        {
            return new List<MessageRow>();
        }

        // For example, with 250 ids, index 200 and batchSize 100, only the last 50 ids are
        // fetched.
        var pendingIds = ids.Skip(index).Take(batchSize).ToList();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Each id gets its own named parameter, @p0, @p1 and so on, so no id value is written into
        // the SQL text.
        var paramNames = new string[pendingIds.Count];
        for (var i = 0; i < pendingIds.Count; i++)
        {
            paramNames[i] = $"@p{i}";
        }

        await using var command = connection.CreateCommand();
        command.CommandText =
            $"SELECT MessageId, EventTime, EventType, SourceApplication, MessageSummary, MessageContent FROM hl7_messages WHERE MessageId IN ({string.Join(", ", paramNames)});";
        for (var i = 0; i < pendingIds.Count; i++)
        {
            command.Parameters.AddWithValue(paramNames[i], pendingIds[i]);
        }

        // The IN query can return rows in any order, so rows are keyed by id and later put back in
        // the order of the slice.
        var messagesById = new Dictionary<long, MessageRow>(pendingIds.Count);
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            while (await reader.ReadAsync(cancellationToken))
            {
                var row = ReadMessageRow(reader, 0);
                messagesById[row.Id] = row;
            }
        }

        var messages = new List<MessageRow>(batchSize);
        // With index 200 the first row is numbered 201. An id with no stored row is skipped and
        // does not use up a number.
        var displayRow = index + 1;
        foreach (var id in pendingIds)
        {
            if (messagesById.TryGetValue(id, out var row))
            {
                messages.Add(row.WithRowNumber(displayRow++));
            }
        }

        return messages;
    }

    private async Task<bool> HasColumnAsync(SqliteConnection connection, CancellationToken cancellationToken, SqliteTransaction transaction)
    {
        await using var command = connection.CreateCommand();
        // The command joins the caller's transaction, so the query runs inside it.
        command.Transaction = transaction;
        command.CommandText = Constant.Tableexists;
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // The result is true only when the scalar is a number above zero.
        return Convert.ToInt64(result) > 0;
    }
}
