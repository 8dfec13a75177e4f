/*
 * Scans every stored message in Id order, decompresses each one and tests it against the criteria,
 * then pages over the matching IDs and loads display columns for only that page. A second routine
 * runs inside the caller's connection and transaction. It reads one message by load-event ID,
 * cleans it with PhiRemover, re-parses the header and patient fields from the cleaned text, and
 * writes them back with a compressed copy. Both routines go through DecompressText and
 * CompressText.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
    public async Task<AdvancedSearchResult> SearchMessagesAsync(
        List<SearchCriteria> criteria, bool useOr,
        IProgress<int>? progress, CancellationToken ct, int pageSize, long offset)
    {
        // Cancellation comes either from the caller's ct or from the 600 limit given here, and the
        // catch below tells these two apart.
        using var timeoutCts = CreateTimeoutSource(ct, 600);
        var effectiveCt = timeoutCts.Token;

        try
        {
            var matchedIds = new List<long>();
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(effectiveCt);

            // Phase 1: stream all rows, decompress, match, collect IDs only
            await using var readCmd = conn.CreateCommand();
            readCmd.CommandText = "SELECT Id, Raw FROM Messages ORDER BY Id;";
            int scanned = 0;
            await using var reader = await readCmd.ExecuteReaderAsync(effectiveCt);
            while (await reader.ReadAsync(effectiveCt))
            {
                // A check on each row, so cancellation stops the scan between messages even when
                // reads return quickly.
                effectiveCt.ThrowIfCancellationRequested();
                long id = reader.GetInt64(0);
                // Raw holds compressed bytes, so matching needs the decompressed text and cannot
                // be done in SQL.
                var blob = (byte[])reader.GetValue(1);
                var raw = DecompressText(blob);
                if (MatchesCriteriaGroups(raw, criteria, useOr))
                    matchedIds.Add(id);
                scanned++;
                // Progress reports a running count every 100 rows, for example 100, 200 and 300.
                if (scanned % 100 == 0)
                    progress?.Report(scanned);
            }

            int total = matchedIds.Count;
            // All matches are kept so that total reflects the whole result. With 230 matches,
            // offset 200 and pageSize 50, this yields 30 IDs and total 230.
            var pageIds = matchedIds.Skip((int)offset).Take(pageSize).ToArray();
            // An offset past the end gives an empty page, but the total and every matched ID are
            // still returned.
            if (pageIds.Length == 0)
                return new AdvancedSearchResult(new List<MessageRow>(), total, matchedIds);

            // Phase 2: fetch display data for the page's row IDs
            var rows = new List<MessageRow>(pageIds.Length);
            // The page IDs are long values read from the database, joined straight into the IN
            // list.
            var placeholders = string.Join(",", pageIds);
            await using var dispCmd = conn.CreateCommand();
            dispCmd.CommandText = $@"SELECT Id, MessageType, ControlId, PatientName,
                                    PatientId, Status, Facility, Application,
                                    ReceivingFacility, ReceivingApplication
                                    FROM Messages WHERE Id IN ({placeholders});";
            // Ranks run on from the offset, so a page starting at offset 50 numbers its rows from
            // 51 in read order.
            int rank = (int)offset + 1;
            await using var dispReader = await dispCmd.ExecuteReaderAsync(effectiveCt);
            while (await dispReader.ReadAsync(effectiveCt))
            {
                rows.Add(new MessageRow(
                    dispReader.GetInt64(0),
                    rank++,
                    dispReader.IsDBNull(1) ? null : dispReader.GetString(1),
                    dispReader.GetInt64(2),
                    dispReader.IsDBNull(3) ? null : dispReader.GetString(3),
                    dispReader.IsDBNull(4) ? null : dispReader.GetString(4),
                    dispReader.IsDBNull(5) ? null : dispReader.GetString(5),
                    dispReader.IsDBNull(6) ? null : dispReader.GetString(6),
                    dispReader.IsDBNull(7) ? null : dispReader.GetString(7),
                    dispReader.IsDBNull(8) ? null : dispReader.GetString(8)
                ));
            }

            return new AdvancedSearchResult(rows, total, matchedIds);
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            // This is reached only when the limit fired and the caller did not cancel. A caller
            // cancellation propagates as OperationCanceledException.
            throw new TimeoutException($"{Resources2.UiStrings.BBk()}{600}{Resources2.UiStrings.BBL()}");
        }
    }

    internal async Task ProcessMessageInTransactionAsync(
        SqliteConnection conn, SqliteTransaction tx, long loadEventId,
        CancellationToken ct)
    {
        string? raw = null;
        await using (var readCmd = conn.CreateCommand())
        {
            readCmd.Transaction = tx;
            readCmd.CommandText = Resources2.UiStrings.HM();
            readCmd.Parameters.AddWithValue(Resources2.UiStrings.Hm(), loadEventId);
            // A missing row or a non-blob value leaves raw null.
            if (await readCmd.ExecuteScalarAsync(ct) is byte[] blob)
                raw = DecompressText(blob);
        }

        // With no stored text, the method returns before any write, so the transaction is left
        // untouched.
        if (string.IsNullOrEmpty(raw)) return;

        var phiCleaned = PhiRemover.RemovePhi(raw, PhiMap);
        // The fields are parsed from the cleaned text, so the stored columns match the
        // PHI-stripped message.
        var mshFields = Hl7Msh.ParseMshFields(phiCleaned);
        var pidFields = Hl7Msh.ParsePidFields(phiCleaned);
        var compressed = CompressText(phiCleaned);

        // This runs before the update below, and its result is handed to UpdateMessageText at the
        // end.
        var info = await LoadMessageForUpdate(conn, tx, loadEventId, ct);

        await using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = Resources2.UiStrings.BBl();

            cmd.Parameters.AddWithValue(Resources2.UiStrings.Hm(), loadEventId);
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBM(), compressed);
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBm(), phiCleaned);
            // Any header or patient field that is absent is written as SQL NULL through
            // DBNull.Value.
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBN(), mshFields.Msh7 ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBn(), mshFields.MsgType ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBO(), mshFields.ControlId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBo(), pidFields.PatientName ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBP(), pidFields.PatientId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue(Resources2.UiStrings.BBp(), mshFields.MshRaw ?? (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync(ct);
        }

        // Every command is bound to tx, so committing or rolling back stays with the caller.
        await UpdateMessageText(conn, tx, loadEventId, info, phiCleaned, ct);
    }
}
