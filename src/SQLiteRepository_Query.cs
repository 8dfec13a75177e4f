/*
 * Runs three read-only SQL queries against the local SQLite store, each opening and disposing its
 * own connection and passing the cancellation token to every open, execute and read. Query text
 * comes from Resources2.UiStrings, and rows are read by column position.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository
{
    public async Task<Dictionary<string, long>> CountByPhoneKeyAsync(CancellationToken ct)
    {
        // The dictionary ignores case, so keys differing only in case merge into one entry and the
        // last such row read wins.
        var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        await using var cn = new SqliteConnection(ConnectionString);
        await cn.OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.BuildCountByPhoneKeySql();
        // Only this query gets a 600-second command timeout; the others keep the default.
        cmd.CommandTimeout = 600;
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            // Rows with a null key in column 0 are skipped, and column 1 is read as a 64-bit
            // count.
            if (!rd.IsDBNull(0)) { result[rd.GetString(0)] = rd.GetInt64(1); }
        }
        return result;
    }

    public async Task<(DateTime Min, DateTime Max)> GetDataRangeAsync(CancellationToken ct)
    {
        await using var cn = new SqliteConnection(ConnectionString);
        await cn.OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.BuildDataRangeSql();
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        // A range is returned only when a row exists and both columns are non-null.
        if (await rd.ReadAsync(ct) && !rd.IsDBNull(0) && !rd.IsDBNull(1))
            return (ParseHl7Timestamp(rd.GetString(0)), ParseHl7Timestamp(rd.GetString(1)));
        // With no usable row, both ends fall back to today's date, for example an empty store.
        return (DateTime.Today, DateTime.Today);
    }

    public async Task<List<string>> GetAllDistinctNumbersAsync(CancellationToken ct)
    {
        var result = new List<string>();
        await using var cn = new SqliteConnection(ConnectionString);
        await cn.OpenAsync(ct);
        await using var cmd = cn.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.BuildAllDistinctNumbersSql();
        await using var rd = await cmd.ExecuteReaderAsync(ct);
        while (await rd.ReadAsync(ct))
            if (!rd.IsDBNull(0)) result.Add(rd.GetString(0));
        return result;
    }
}
