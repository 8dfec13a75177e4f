/*
 * The reads and writes DocumentViewModel asks of its store and no other piece holds, over the
 * Messages table of the core (id, source, hl7_compressed, msgtype, controlid). Id lists go to
 * SQLite as one JSON parameter read through json_each.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository
{
    private const string CustomColumnsTable = "CustomColumns";

    public async Task<string> GetRawMessageAsync(long messageId, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = SqlFragment.SelectMessageTextById;
        cmd.Parameters.AddWithValue(SqlFragment.IdParam, messageId);
        return await cmd.ExecuteScalarAsync(ct) is byte[] blob ? DecompressText(blob) : string.Empty;
    }

    // Nothing is cached here, so the fresh read is the same read.
    public Task<string> GetRawMessageFreshAsync(long messageId, CancellationToken ct) => GetRawMessageAsync(messageId, ct);

    public string GetRawMessage(long messageId) => GetRawMessageAsync(messageId, CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>Id, text and message type of each listed message, in the order of the list.</summary>
    private async IAsyncEnumerable<(long Id, string Text, string MsgType)> ReadMessagesByIdsAsync(List<long> ids, [EnumeratorCancellation] CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        for (int start = 0; start < ids.Count; start += ReadBatchSize)
        {
            ct.ThrowIfCancellationRequested();
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT m.id, m.hl7_compressed, m.msgtype FROM json_each(@ids) j JOIN Messages m ON m.id = j.value ORDER BY j.key";
            cmd.Parameters.AddWithValue("@ids", JsonSerializer.Serialize(ids.Skip(start).Take(ReadBatchSize)));
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                yield return (reader.GetInt64(0), DecompressText((byte[])reader.GetValue(1)), reader.IsDBNull(2) ? string.Empty : reader.GetString(2));
        }
    }

    public async IAsyncEnumerable<(long, string)> StreamRawMessagesByIdsAsync(List<long> ids, [EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var message in ReadMessagesByIdsAsync(ids, ct))
            yield return (message.Id, message.Text);
    }

    public async IAsyncEnumerable<(long Id, string Raw)> StreamRawMessagesAsync(string query, string? msgType, [EnumeratorCancellation] CancellationToken ct)
    {
        var ids = await ListMatchingIdsAsync(query, msgType, null, ct);
        await foreach (var message in ReadMessagesByIdsAsync(ids, ct))
            yield return (message.Id, message.Text);
    }

    /// <summary>
    /// One page of rows out of an id list: pageSize ids from skip on, in the list's order and
    /// numbered from skip + 1. Ids without a stored message are left out.
    /// </summary>
    public async Task<List<MessageRow>> FetchPageByIdsAsync(List<long> ids, int skip, int pageSize, CancellationToken ct)
    {
        var pageIds = ids.Skip(skip).Take(pageSize).ToList();
        var rows = new Dictionary<long, MessageRow>(pageIds.Count);
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = SqlFragment.FtsMatchSnippetAll + " AND id IN (SELECT value FROM json_each(@ids))" + SqlFragment.Close;
        cmd.Parameters.AddWithValue("@ids", JsonSerializer.Serialize(pageIds));
        await using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                rows[reader.GetInt64(0)] = ReadMessageRow(reader, 0);
        }
        var page = new List<MessageRow>(rows.Count);
        int number = skip + 1;
        foreach (long id in pageIds)
        {
            if (rows.TryGetValue(id, out var row))
                page.Add(row.WithRowNumber(number++));
        }
        return page;
    }

    public async Task<long> CountMatchesWithFieldFilterAsync(string query, string? msgType, List<FieldFilter>? filters, CancellationToken ct)
    {
        var ids = await ListMatchingIdsAsync(query, msgType, null, ct);
        long count = 0;
        await foreach (var message in ReadMessagesByIdsAsync(ids, ct))
        {
            if (MatchesFieldFilters(message.Text, filters, message.MsgType))
                count++;
        }
        return count;
    }

    public async Task<List<long>> SortIdsAsync(List<long> ids, MessageSort? sort, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT m.id FROM Messages m WHERE m.id IN (SELECT value FROM json_each(@ids)) ORDER BY " + BuildOrderBy(sort);
        cmd.Parameters.AddWithValue("@ids", JsonSerializer.Serialize(ids));
        var sorted = new List<long>(ids.Count);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            sorted.Add(reader.GetInt64(0));
        return sorted;
    }

    public async Task<long?> FindMessageByControlIdAsync(string controlId, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id FROM Messages WHERE controlid = @controlId ORDER BY id LIMIT 1";
        cmd.Parameters.AddWithValue("@controlId", controlId);
        return await cmd.ExecuteScalarAsync(ct) is long id ? id : null;
    }

    /// <summary>
    /// The message a recorded step acted on: the sequence-th message (1-based) with the control id,
    /// or the first one when no sequence was recorded. With no control id the sequence counts over
    /// all messages.
    /// </summary>
    public async Task<long?> FindMessageForReplayAsync(string controlId, int? sequence, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = controlId.Length > 0
            ? "SELECT id FROM Messages WHERE controlid = @controlId ORDER BY id LIMIT 1 OFFSET @skip"
            : "SELECT id FROM Messages ORDER BY id LIMIT 1 OFFSET @skip";
        cmd.Parameters.AddWithValue("@controlId", controlId);
        cmd.Parameters.AddWithValue("@skip", (sequence ?? 1) - 1);
        return await cmd.ExecuteScalarAsync(ct) is long id ? id : null;
    }

    /// <summary>The control id of a message and its place (1-based) among the messages that share it.</summary>
    public async Task<(string, int)?> GetReplayIdentityAsync(long messageId, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT m.controlid, (SELECT COUNT(*) FROM Messages o WHERE o.controlid = m.controlid AND o.id <= m.id) FROM Messages m WHERE m.id = @id";
        cmd.Parameters.AddWithValue(SqlFragment.IdParam, messageId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct) || reader.IsDBNull(0))
            return null;
        return (reader.GetString(0), reader.GetInt32(1));
    }

    /// <summary>Points every stored message at the file's new name after the file was renamed.</summary>
    public async Task UpdateFileNameAsync(string fileName, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE Messages SET source = @source";
        cmd.Parameters.AddWithValue("@source", fileName);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    public Task<ValueAggregator> CreateValueAggregatorAsync(CancellationToken ct) => ValueAggregator.CreateAsync(ConnectionString, ct);

    /// <summary>Pooled connections keep the database file open; clearing them lets it be deleted.</summary>
    public static void ClearConnectionPool() => SqliteConnection.ClearAllPools();

    public static void ClearConnectionPool(string dbPath)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString());
        SqliteConnection.ClearPool(conn);
    }

    /// <summary>Empties the store: every message and the search index built over them.</summary>
    public async Task ClearDataFile()
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync();
        await DropFtsArtifactsAsync(conn, CancellationToken.None);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM Messages";
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>Forgets what the store knew about its contents, after ClearDataFile.</summary>
    public void Reset()
    {
        lastIndexBuildRowsInserted = 0;
        searchIndexReady = false;
        IsSearchIndexReady = false;
    }

    /// <summary>Remembers a custom column of the document, so it comes back with the store.</summary>
    public async Task AddCustomColumnAsync(string fieldPath, string fieldName)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync();
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {CustomColumnsTable} (path TEXT PRIMARY KEY, name TEXT); "
            + $"INSERT OR REPLACE INTO {CustomColumnsTable} (path, name) VALUES (@path, @name)";
        cmd.Parameters.AddWithValue("@path", fieldPath);
        cmd.Parameters.AddWithValue("@name", fieldName);
        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>The value at a field path such as PID-5.1 (segment-field.component.subcomponent) of one message.</summary>
    public async Task<string?> GetCustomFieldValueAsync(long messageId, string fieldPath)
    {
        var parts = fieldPath.Split('-', 2);
        if (parts.Length < 2)
            return null;
        var numbers = parts[1].Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        var raw = await GetRawMessageAsync(messageId, CancellationToken.None);
        return Hl7Parser.ExtractFieldValue(raw, parts[0], numbers[0], numbers.Length > 1 ? numbers[1] : 0, numbers.Length > 2 ? numbers[2] : 0);
    }
}
