/*
 * Runs a text match over stored messages, then filters each row in code and returns one page of
 * hits along with the total count of rows that passed. Each search opens its own connection and
 * reports progress as rows are scanned.
 */
using System.Text;
using Microsoft.Data.Sqlite;
using baa = Resources2;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    /// <summary>
    /// Any failure, including the one-second timeout, is swallowed, so the caller goes on without
    /// the setting.
    /// </summary>
    private static async System.Threading.Tasks.Task SetConnectionSettingAsync(SqliteConnection connection, string settingName, string value, CancellationToken cancellation)
    {
        try
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = $"{baa.StringTable.BCR()}{settingName}{baa.StringTable.aGU()}{value}{baa.StringTable.hH()}";
            command.CommandTimeout = 1;
            await command.ExecuteNonQueryAsync(cancellation);
        }
        catch
        {
        }
    }

    public async System.Threading.Tasks.Task<SearchPageResult> SearchPageAsync(string query, string? msgType, int pageSize, List<FieldFilter>? fieldFilters, IProgress<(long scanned, long total)>? progress, long progressTotal, long skip, CancellationToken cancellation)
    {
        await using SqliteConnection connection = new(ConnectionString);
        await connection.OpenAsync(cancellation);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = BuildPlainMatchClause(query, msgType);
        AddQueryParameters(command, query);
        command.Parameters.AddWithValue(baa.StringTable.BBw(), (object?)msgType ?? System.DBNull.Value);
        List<MessageRow> rows = new(pageSize);
        long matched = 0;
        long rowTotal = 0;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            cancellation.ThrowIfCancellationRequested();
            rowTotal++;
            // Column 9 is decompressed and checked against fieldFilters, with column 4 passed too,
            // or a fixed string when it is null.
            if (!MatchesFieldFilters(DecompressText((byte[])reader.GetValue(9)), fieldFilters, reader.IsDBNull(4) ? baa.StringTable.al() : reader.GetString(4)))
            {
                if (progress != null && rowTotal % 500 == 0) progress.Report((rowTotal, progressTotal));
                continue;
            }
            // matched counts every passing row, while rows keeps at most pageSize of them. With
            // skip 20 and pageSize 10, matches 21 to 30 are kept and numbered 21 to 30.
            if (matched >= skip && rows.Count < pageSize)
            {
                rows.Add(ReadMessageRow(reader, (int)skip + rows.Count + 1));
            }
            matched++;
            if (progress != null && rowTotal % 500 == 0)
            {
                progress.Report((rowTotal, progressTotal));
            }
        }
        // This final report also covers a last stretch of fewer than 500 rows.
        progress?.Report((rowTotal, progressTotal));
        return new SearchPageResult(rows, matched);
    }
}
