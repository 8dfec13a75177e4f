/*
 * SqliteRepository members that stay out of the build: the second copies of members that stand twice
 * (the built copies are the ones the callers fit), and the members of SqliteRepository.EditsAndDeletes.cs that rest on
 * a per-segment store of another version (ReadKeyboardCodeAsync, ImportFromPathAsync,
 * LoadMessageSegmentsAsync, Hl7FieldExtractor, ...) that no file has.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository
{
    // from SqliteRepository.EditsAndDeletes.cs
    /// <summary>
    /// Sets Incomplete=1 on a message row, also updating MessageSize to match current MessageRaw length.
    /// </summary>
    private async Task ProcessMessageInTransactionAsync(SqliteConnection conn, SqliteTransaction? tx,
        long messageId, CancellationToken ct)
    {
        using var incompCmd = conn.CreateCommand();
        // When tx is null the statement runs outside any explicit transaction and commits on its
        // own; otherwise it joins the caller's transaction on the caller's connection.
        incompCmd.Transaction = tx;
        // MessageSize is recomputed by SQLite from the stored MessageRaw, and LENGTH on text
        // counts characters, not bytes.
        incompCmd.CommandText = "UPDATE Messages SET Incomplete=1, MessageSize=LENGTH(MessageRaw) WHERE Id=@id";
        incompCmd.Parameters.AddWithValue("@id", messageId);
        await incompCmd.ExecuteNonQueryAsync(ct);
    }

    // from SqliteRepository.MessageUpdate.cs: it passes every id to ProcessMessageInTransactionAsync, which only
    // another version's pieces hold (SqliteRepository.EditsAndDeletes.cs, .3.cs), and nothing calls it.
    public async Task ProcessMessagesAsync(IReadOnlyList<long> ids, CancellationToken cancellationToken)
    {
        // An empty list returns before any connection is opened.
        if (ids.Count == 0)
            return;

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        foreach (var id in ids)
        {
            // Checked between messages so that a cancelled batch stops early and the transaction
            // is left uncommitted.
            cancellationToken.ThrowIfCancellationRequested();
            await ProcessMessageInTransactionAsync(connection, transaction, id, cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The commit runs with CancellationToken.None, so once the final check above has passed,
        // the token cannot interrupt it.
        await transaction.CommitAsync(CancellationToken.None);
    }

    // from SqliteRepository.ResumePoint.cs
    /// <summary>
    /// Runs the reset and then the count on one open connection, so the count reflects the state
    /// after the reset.
    /// </summary>
    internal async Task<long> ResetSearchIndexAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await ExecuteNonQueryAsync2(conn, ct, null);
        return await CountRowsAsync(conn, ct, null);
    }

    // from SqliteRepository.SearchIndexBuild.cs
    /// <summary>
    /// Runs a query that yields a value and its count per row, skipping rows whose
    /// value is null.
    /// </summary>
    private async Task<List<CountedValue>> QueryCountedValuesAsync(string sql, CancellationToken ct)
    {
        var values = new List<CountedValue>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // The timeout is 600 seconds, which gives long queries over a large log ten minutes before
        // the command fails.
        command.CommandTimeout = 600;

        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // Cancellation is also checked on every row, so a long result set stops between rows
            // and not only when the reader awaits.
            ct.ThrowIfCancellationRequested();
            // Column 0 is the value and column 1 is its count. Rows whose value is null are
            // dropped, so both an empty result and an all-null result give an empty list.
            if (!reader.IsDBNull(0))
                values.Add(new CountedValue(reader.GetString(0), reader.GetInt64(1)));
        }
        return values;
    }

    // from SqliteRepository.PageByIds.cs
    public async Task<List<string>> GetAdtEventTypesAsync(CancellationToken cancellationToken)
    {
        var names = new List<string>();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText =
            Constant.SqliterepositoryExpr1;

        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // Null values are skipped, so the list holds only real strings.
            if (!reader.IsDBNull(0))
            {
                names.Add(reader.GetString(0));
            }
        }

        return names;
    }

    // from SqliteRepository.IdQueries.cs
    private static async Task<ImportTarget> LoadMessageForUpdate(
        SqliteConnection conn,
        SqliteTransaction tx,
        long id,
        CancellationToken ct)
    {
        // When this check is true, none of the later statements run.
        if (await HasColumnAsync(conn, ct, tx))
        {
            return new ImportTarget(false, null);
        }

        await ExecuteNonQueryAsync2(conn, ct, tx);

        long rowCount = await CountRowsAsync(conn, ct, tx);
        // With rowCount 5, id 6 returns (true, null) without running the select; ids of zero or
        // below still reach it.
        if (id > rowCount)
        {
            return new ImportTarget(true, null);
        }

        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = Resources2.UiStrings.SelectMessageSql();
        cmd.Parameters.AddWithValue(Resources2.UiStrings.ParamId(), id);

        var result = await cmd.ExecuteScalarAsync(ct);
        // The `as` cast gives null for no row, DBNull or a non-text value.
        return new ImportTarget(true, result as string);
    }

    // from SqliteRepository.EditsAndDeletes.cs
    /// <summary>
    /// Scans ALL messages and removes any PHI from Incomplete segments.
    /// For each file-open message, re-imports from FilePath if accessible, otherwise zeros Incomplete segment content.
    /// </summary>
    public async Task RemovePhiFromAllMessagesAsync(
        IProgress<PhiRemovalProgress>? progress, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // Load all messages in ID order
        var messageIds = new List<long>();
        await using (var idCmd = conn.CreateCommand())
        {
            // The ids are read into a list and the reader is closed before any message is handled,
            // so the set to process is fixed at the start and rows added by re-imports during the
            // loop are not revisited.
            idCmd.CommandText = "SELECT Id FROM Messages ORDER BY Id ASC";
            await using var r = await idCmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                messageIds.Add(r.GetInt64(0));
        }

        int processed = 0, cleaned = 0, skipped = 0, errors = 0;

        for (int i = 0; i < messageIds.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            long messageId = messageIds[i];

            // Progress is reported before the message is handled, so the first report is (1,
            // total, 0) and the cleaned count never includes the message in hand.
            progress?.Report(new PhiRemovalProgress(i + 1, messageIds.Count, cleaned));

            try
            {
                // Load current message metadata
                string? filePath;
                string msgVersion;
                await using (var metaCmd = conn.CreateCommand())
                {
                    // Metadata is read per id; if the row is gone by now, the read finds nothing,
                    // the message counts as skipped, and the finally block still counts it as
                    // processed.
                    metaCmd.CommandText = "SELECT FilePath, MessageVersion FROM Messages WHERE Id = @id";
                    metaCmd.Parameters.AddWithValue("@id", messageId);
                    await using var r = await metaCmd.ExecuteReaderAsync(ct);
                    if (!await r.ReadAsync(ct)) { skipped++; continue; }
                    filePath = r.IsDBNull(0) ? null : r.GetString(0);
                    msgVersion = r.GetString(1);
                }

                // A file counts as usable only when a path is stored and File.Exists sees it at
                // this moment; otherwise cleaning falls back to the stored segments.
                bool hasFile = filePath is not null && File.Exists(filePath);

                if (hasFile)
                {
                    // Re-import from source file — this creates a new Messages row and
                    // deletes the old numeric-reference row (ON DELETE CASCADE cleans up
                    // Segments/Searches/SortIndex/PhiLog).
                    var code = await ReadKeyboardCodeAsync(messageId, ct: ct);
                    var (bulkResult, _) = await ImportFromPathAsync(filePath!, code, ct);
                    // A null import result counts as skipped rather than as an error, and the
                    // continue below still runs the finally block.
                    if (bulkResult != null) cleaned++;
                    else skipped++;
                    continue;
                }

                // No file access — load and clean the segment content in place.
                var (segments, hl7Version, messageCategory) = await LoadMessageSegmentsAsync(conn, messageId, null, ct);

                // Re-apply the PHI-removal pipeline.
                RemovePhiFromIncompleteSegments(segments);

                // Reconstruct the message with updated (masked) incomplete segments.
                var newMessageText = ReconstructMessage(segments);

                // Calculate hash on the cleaned message text
                string? hashString = FileHashHelper.ComputeHashFromString(newMessageText);

                // Update the row with cleaned data.
                await UpdateMessageAsync(conn, null, messageId, newMessageText, segments,
                    hl7Version, messageCategory, ignoredSegments: null, incomplete: false, ct: ct,
                    filePath: filePath, hashString: hashString);

                // Reached only when every step above finished without throwing; a step that throws
                // skips this count.
                cleaned++;
            }
            catch (OperationCanceledException)
            {
                throw; // let the caller handle cancellation
            }
            catch { errors++; }
            finally
            {
                // Runs for every id, whether it was cleaned, skipped or failed. Exceptions other
                // than cancellation are counted in errors and the loop goes on, so one bad message
                // does not stop the scan.
                processed++;
            }
        }
    }

    // from SqliteRepository.EditsAndDeletes.cs
    /// <summary>
    /// Updates a single field (and optionally a sub-component) in one stored HL7 message by ID.
    /// Field index is 1-based matching the UI visible columns.
    /// SubComponentIndex is optional (0 = direct component replacement).
    /// FieldRepetitionIndex/SegmentRepetition are optional (0 = default to first).
    /// </summary>
    public async Task UpdateFieldInMessageAsync(
        long messageId,
        string segment,
        int fieldIndex,
        int componentIndex,
        string newValue,
        CancellationToken ct,
        int fieldRepetitionIndex = 0,
        int segmentRepetition = 0,
        int subComponentIndex = 0)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // Load current message
        long dbId = 0;
        string raw = string.Empty;
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Id, MessageRaw FROM Messages WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", messageId);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            if (!await reader.ReadAsync(ct)) return; // nothing to update
            dbId = reader.GetInt64(0);
            // Line endings are normalized when read, so the edit and the hash below both work on
            // the CR-only form.
            raw = Hl7LineEndings.Normalize(reader.GetString(1));
        }

        // Apply the edit (pass per-instance FieldRepetitionIndex and SegmentRepetition)
        var updated = UpdateFieldInText(raw, segment, fieldIndex, componentIndex, newValue, fieldRepetitionIndex, segmentRepetition, subComponentIndex);

        // Calculate new hash of the updated message.
        string? hashString = FileHashHelper.ComputeHashFromString(updated);

        // Update stored raw + cached metadata (preserve FilePath/Incomplete), and recalculate hash.
        await UpdateMessageAsync(conn, null, dbId,
            updated,
            await LoadSegmentViewCountsAsync(conn, dbId, null, ct),
            ExtractHl7Version(raw, await LoadMessageVersionAsync(conn, dbId, null, ct)),
            null, ignoredSegments: null, incomplete: false, ct: ct, hashString: hashString);
    }

    // from SqliteRepository.EditsAndDeletes.cs
    /// <summary>
    /// Full rebuild of the search index in a single staging-table pass: every message is parsed once
    /// and its rows are written into SortIndex_Staging, which then replaces the live index.
    /// Reports <see cref="ImportProgress"/> as batches complete.
    /// </summary>
    public async Task BuildSearchIndexAsync(IProgress<ImportProgress>? progress, CancellationToken ct, (long lastId, long scannedCount)? resumePoint = default)
    {
        Trace.WriteLine($"[BuildSearchIndex] Starting full search index rebuild (ResumePoint={resumePoint?.lastId ?? 0L})...");

        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // Without a resume point the scan starts after Id 0, so every staged message is visited;
        // with one it starts after resumePoint.lastId.
        long lastId = (long)(resumePoint?.lastId ?? 0L);
        const int batchSize = 500;

        // Only a fresh rebuild drops the FTS artifacts first; a resume keeps them along with the
        // rows already staged.
        if (resumePoint is null)
            await DropFtsArtifactsAsync(conn, ct);
        else
            Trace.WriteLine($"[BuildSearchIndex] Resuming scan from Id={lastId} (ImportIndex rows already present).");

        // Runs on both paths, before the staging check and the FTS rebuild.
        await InvalidateAllMessagesAsync(conn, progress, ct);
        Trace.WriteLine("[BuildSearchIndex] Phase 1 done: all messages marked Incomplete=1.");

        // Phase 0 (resume only): make sure a valid bulk-path ImportIndex_Staging exists.
        if (resumePoint is not null)
        {
            // A non-null result replaces lastId, so the scan resumes from the id that method
            // returns instead of the caller's.
            if (await EnsureImportIndexStagingAsync(conn, lastId, ct) is { } recovered)
                lastId = recovered;
        }

        // Phase 2 — FTS: rebuild hl7_fts over every message.
        progress?.Report(new ImportProgress(2, 3, lastId, 0, 0, 0, IsRunning: true));
        await RebuildFtsIndexAsync(conn, progress, ct);

        // Phase 3 — SortIndex: extract fields from staging messages (bounded batch).
        Trace.WriteLine("[BuildSearchIndex] Phase 3: Extracting PHI and building SortIndex_Staging...");
        await using var msgCmd = conn.CreateCommand();
        // Keyset paging: each query takes up to 500 rows with Id above the last one seen, in Id
        // order, so no message is read twice and the loop ends when a query comes back empty.
        msgCmd.CommandText = """
            SELECT Id, MessageRaw, MessageRevisedDate, FilePath
            FROM ImportIndex_Staging
            WHERE Id > @lastId AND Id <= (SELECT MAX(Id) FROM ImportIndex_Staging)
            ORDER BY Id ASC LIMIT @batch
            """;
        msgCmd.Parameters.AddWithValue("@lastId", (object)lastId);
        msgCmd.Parameters.AddWithValue("@batch", (object)batchSize);

        int totalProcessed = 0;

        while (true)
        {
            // The same command is reused for every page; only @lastId changes between queries.
            msgCmd.Parameters["@lastId"].Value = lastId;

            List<(long id, string raw, string? revDate, string? filePath)> batch = [];
            await using (var reader = await msgCmd.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    long id = reader.GetInt64(0);
                    string raw = Hl7LineEndings.Normalize(reader.GetString(1));
                    string? revDate = reader.IsDBNull(2) ? null : reader.GetString(2);
                    string? filePath = reader.IsDBNull(3) ? null : reader.GetString(3);
                    batch.Add((id, raw, revDate, filePath));
                }
            }

            if (batch.Count == 0) break; // no more messages — exit loop

            // For example, after 1,000 messages a batch of 500 is labelled batch 1001-1500.
            string batchLabel = $"batch {totalProcessed + 1}-{totalProcessed + batch.Count}";
            progress?.Report(new ImportProgress(3, 3, lastId, 0, totalProcessed + batch.Count, 0, IsRunning: true, CurrentFile: batchLabel));

            const int rowsPerInsert = 500;
            var allInserts = new List<string>();

            foreach (var (msgId, raw, revDate, filePath) in batch)
            {
                var segments = Hl7FieldExtractor.ParseMessage(raw);
                // A missing revision date falls back to the current UTC time in the same text
                // format, so every row gets a RevDate.
                var effectiveRevDate = revDate ?? DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                // Only the file name, without its directory, goes into the index; a missing or
                // blank path gives an empty string.
                string filename = string.IsNullOrWhiteSpace(filePath) ? string.Empty : Path.GetFileName(filePath);

                foreach (var fragment in Hl7FieldExtractor.BuildSortIndexRowsBulk(segments, msgId, effectiveRevDate, filename))
                {
                    // Empty fragments are dropped so the VALUES list below never gets an empty
                    // entry between commas.
                    if (string.IsNullOrEmpty(fragment)) continue;
                    allInserts.Add(fragment);
                }

                // Each message is marked Scanned in ImportIndex_Staging as soon as it is parsed,
                // with one UPDATE per message.
                const string stampScanned = "UPDATE ImportIndex_Staging SET Scanned=1 WHERE Id=@id";
                await using var stampCmd = conn.CreateCommand();
                stampCmd.CommandText = stampScanned;
                stampCmd.Parameters.AddWithValue("@id", (object)msgId);
                await stampCmd.ExecuteNonQueryAsync(ct);
            }

            // Fragments are inserted 500 per statement, so 1,230 fragments become INSERTs of 500,
            // 500 and 230 rows. INSERT OR IGNORE skips a row that would break a uniqueness
            // constraint on SortIndex_Staging instead of failing the whole statement.
            for (var iStart = 0; iStart < allInserts.Count; iStart += rowsPerInsert)
            {
                var chunk = allInserts.Skip(iStart).Take(rowsPerInsert);
                await using var insCmd = conn.CreateCommand();
                insCmd.CommandText = $"INSERT OR IGNORE INTO SortIndex_Staging (Segment, SegmentField, FieldIndex, ComponentIndex, RevDate, ImportDate, Id, Text, MRN, Incomplete) VALUES {string.Join(',', chunk)}";
                await insCmd.ExecuteNonQueryAsync(ct);
            }

            Trace.WriteLine($"[BuildSearchIndex] Batch inserted {allInserts.Count} rows. lastId={lastId}");

            if (batch.Count > 0)
                lastId = batch[^1].id;

            totalProcessed += batch.Count;
        }

        await using var countCmd = conn.CreateCommand();
        countCmd.CommandText = "SELECT COUNT(*) FROM SortIndex_Staging";
        // The count is used only in the trace line below.
        var sortIndexRows = Convert.ToInt64(await countCmd.ExecuteScalarAsync(ct));
        Trace.WriteLine($"[BuildSearchIndex] SortIndex_Staging finished: {totalProcessed} messages processed, {sortIndexRows} rows created.");

        // Reached only after the paging loop ends, so the swap always follows the last staged
        // batch.
        await SwapStagingTablesAsync(conn, ct);
        // This final report has IsRunning false, which tells listeners the rebuild has finished.
        progress?.Report(new ImportProgress(totalProcessed, totalProcessed, lastId, 0, 0, 0, IsRunning: false));
    }
}
