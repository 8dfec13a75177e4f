/*
 * Searches stored messages in a SQLite file, either by streaming every row the query matches or by
 * reading one sorted page. The filtered scan decompresses each message's text and applies the
 * field filters in memory, so it keeps every matching id but only the first maxRows preview rows.
 * The paged search counts all matches and then reads the page on the same connection, under a
 * timeout linked to the caller's token. Interrupt errors and timeouts are turned into cancellation
 * or timeout exceptions so callers see one consistent failure type.
 */
using System.Collections.Concurrent;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    /// <summary>
    /// Used both as the page-search timeout and as the number shown in its timeout message, so
    /// changing it keeps the two consistent.
    /// </summary>
    private const int DefaultTimeoutSeconds = 120;

    /// <summary>
    /// Scans the rows selected by the query and returns the id of every message
    /// that passes the field filters, together with up to maxRows preview rows.
    /// </summary>
    public async Task<FilteredScanResult> ScanFilteredMessagesAsync(
        string query, string msgType, List<FieldFilter> fieldFilters, int maxRows,
        IProgress<(long done, long total)>? progress, long progressTotal, CancellationToken cancellation)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellation);
        await using var command = connection.CreateCommand();
        command.CommandText = BuildPlainMatchClause(query, msgType);
        AddQueryParameters(command, query);
        command.Parameters.AddWithValue("@f", (object?)msgType ?? DBNull.Value);

        var matchedIds = new List<long>();
        // The capacity is only a hint, because matchedIds can grow far beyond maxRows while rows
        // stops at maxRows.
        var rows = new List<MessageRow>(maxRows);
        long processed = 0;
        await using var reader = await command.ExecuteReaderAsync(cancellation);
        while (await reader.ReadAsync(cancellation))
        {
            cancellation.ThrowIfCancellationRequested();
            processed++;
            // Column 9 holds the compressed message body, which is decompressed for every row,
            // including rows that the filters reject.
            var text = DecompressText((byte[])reader.GetValue(9));
            // A null message type becomes an empty string so the filter check never receives null.
            var rowMsgType = reader.IsDBNull(4) ? "" : reader.GetString(4);
            if (!MatchesFieldFilters(text, fieldFilters, rowMsgType))
            {
                // Rejected rows still count toward processed, so progress advances every 500 rows
                // scanned, not every 500 matches.
                if (progress is not null && processed % 500 == 0)
                    progress.Report((processed, progressTotal));
                continue;
            }
            matchedIds.Add(reader.GetInt64(0));
            // Every match adds its id, but preview rows stop at maxRows and are numbered from 1 in
            // match order.
            if (rows.Count < maxRows)
                rows.Add(ReadMessageRow(reader, rows.Count + 1));
            if (progress is not null && processed % 500 == 0)
                progress.Report((processed, progressTotal));
        }
        // A final report runs after the loop so the last count is delivered even when it is not a
        // multiple of 500.
        progress?.Report((processed, progressTotal));
        return new FilteredScanResult(rows, matchedIds);
    }

    /// <summary>Paged view of the same search without a sort.</summary>
    public async Task<SearchPageResult> SearchPageAsync(
        string query, string msgType, long offset, int pageSize,
        CancellationToken cancellation)
    {
        // Passes a null sort to the sorted overload.
        return await SearchPageAsync(query, msgType, offset, pageSize, null, cancellation);
    }

    public async Task<SearchPageResult> SearchPageWithFieldFilterAsync(
        string query, string msgType, List<FieldFilter> fieldFilters,
        long offset, int pageSize, CancellationToken cancellation)
    {
        // Fills the remaining parameters of the wider overload with 0L and null.
        return await SearchPageAsync(query, msgType, pageSize, fieldFilters, null, 0L, offset, cancellation);
    }

    public async Task<SearchPageResult> SearchPageAsync(
        string query, string msgType, long offset, int pageSize,
        MessageSort? sort, CancellationToken cancellation)
    {
        using var timeoutSource = CreateTimeoutSource(cancellation, DefaultTimeoutSeconds);
        var linkedToken = timeoutSource.Token;
        try
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(linkedToken);
            // The interrupt is tied to the caller's token only, so a timeout is handled through
            // linkedToken rather than by this registration.
            using var cancelRegistration = RegisterInterrupt(connection, cancellation);
            // The total is counted before the page is read, so it covers all matches and not only
            // this page.
            var totalCount = await QueryCountAsync(connection, query, msgType, linkedToken);
            await using var command = connection.CreateCommand();
            command.CommandText = BuildSql(query, msgType, sort, Resources2.UiStrings.BCp(), true);
            AddQueryParameters(command, query);
            command.Parameters.AddWithValue("@f", (object?)msgType ?? DBNull.Value);
            command.Parameters.AddWithValue("@offset", offset);
            command.Parameters.AddWithValue("@pageSize", pageSize);

            var rows = new List<MessageRow>(pageSize);
            // Row numbers continue from the offset: offset 100 gives the page rows 101, 102, and
            // so on.
            var rowIndex = (int)offset + 1;
            await using var reader = await command.ExecuteReaderAsync(linkedToken);
            while (await reader.ReadAsync(linkedToken))
            {
                rows.Add(new MessageRow(reader.GetInt64(0), rowIndex++, reader.GetString(1), reader.GetInt64(2),
                    reader.IsDBNull(3) ? null : reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetString(4),
                    reader.IsDBNull(5) ? null : reader.GetString(5),
                    reader.IsDBNull(6) ? null : reader.GetString(6),
                    reader.IsDBNull(7) ? null : reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8)));
            }
            return new SearchPageResult(rows, totalCount);
        }
        catch (SqliteException e) when (IsInterruptedError(e) && cancellation.IsCancellationRequested)
        {
            throw new OperationCanceledException(Resources2.UiStrings.BCQ(), e, cancellation);
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested && !cancellation.IsCancellationRequested)
        {
            throw new TimeoutException($"{Resources2.UiStrings.BCq()}{DefaultTimeoutSeconds}{Resources2.UiStrings.BBL()}");
        }
    }
}
