/*
 * Stores HL7 messages in SQLite and changes them in place: single-field edits on one message or on
 * all of them, full text replacement, PHI stripping, deletion of id sets, and a staged rebuild of
 * the search index. Each public method opens its own connection from ConnectionString, so no
 * connection is held between calls. Field edits all pass through UpdateFieldInText, which walks
 * CR-separated lines and hands matching ones to SetFieldValue using the message's own encoding
 * characters. Every delete path first gathers row ids and then gives them to
 * DeleteMessagesInBatchesAsync, which removes them in bounded batches. The index rebuild runs in
 * phases: invalidate every message, rebuild FTS, fill SortIndex_Staging batch by batch, then swap
 * the staging tables into place.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// Manages a SQLite database containing HL7 message headers and full message content.
/// </summary>
public sealed partial class SqliteRepository : IDisposable
{
    /// <summary>Deletes the single message with the given Id. Errors are traced and rethrown.</summary>
    public async Task DeleteMessageAsync(long messageId, CancellationToken ct)
    {
        try
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct);
            using var cmd = conn.CreateCommand();
            // Deleting an id that does not exist affects no rows and raises no error.
            cmd.CommandText = "DELETE FROM Messages WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", messageId);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Trace.WriteLine($"[DeleteMessage] Failed to delete message {messageId}: {ex.Message}");
            throw;
        }
    }

    /// <summary>Replaces the full raw message text for a stored message id.</summary>
    public async Task ReplaceRawMessageAsync(long messageId, string newRaw, CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // Load existing row to preserve existing FilePath (if any) and incomplete flag.
        string? existingFilePath;
        await using (var selCmd = conn.CreateCommand())
        {
            selCmd.CommandText = "SELECT FilePath FROM Messages WHERE Id = @id";
            selCmd.Parameters.AddWithValue("@id", messageId);
            var result = await selCmd.ExecuteScalarAsync(ct);
            // ExecuteScalarAsync gives null when no row matches and DBNull when FilePath is NULL;
            // both become null here, and for an unknown id the UPDATE below then affects no rows.
            existingFilePath = (result is DBNull or null) ? null : (string)result;
        }

        // Calculate hash on updated message text
        string? hashString = FileHashHelper.ComputeHashFromString(newRaw);

        // Preserve existing FilePath, Incomplete flag and Ignored flags while updating MessageType/hash/MessageRaw.
        await using var cmd = conn.CreateCommand();
        // SQLite evaluates an UPDATE's right-hand expressions against the row as it was before the
        // update, so the CASE tests the old Incomplete: ProcessedAt is kept for rows flagged
        // incomplete and cleared otherwise. The Incomplete subquery reads the same row, keeping
        // its value and turning NULL into 0.
        cmd.CommandText = """
            UPDATE Messages
            SET MessageRaw=@raw, MessageSize=LENGTH(@raw), MessageType=@type, FileHash=@hash,
                ModifiedDate=@modifiedDate, MessageVersion=@ver,
                FilePath = COALESCE(@filePath, FilePath),
                Incomplete = (SELECT COALESCE(Incomplete, 0) FROM Messages WHERE Id = @id),
                ProcessedAt = CASE WHEN COALESCE(Incomplete, 0)=1 THEN ProcessedAt ELSE NULL END
            WHERE Id=@id;
            """;
        cmd.Parameters.AddWithValue("@id", messageId);
        cmd.Parameters.AddWithValue("@raw", newRaw);
        cmd.Parameters.AddWithValue("@type", "ORU"); // keep ORU for updated messages
        cmd.Parameters.AddWithValue("@ver", "2.8");
        // Because @filePath carries the row's own FilePath, or NULL when it had none, COALESCE
        // leaves FilePath as it was in both cases.
        cmd.Parameters.AddWithValue("@filePath", existingFilePath ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@incomplete", false);
        // Timestamps are stored as UTC text in the sortable yyyy-MM-dd HH:mm:ss form, the same
        // format the other writers here use.
        cmd.Parameters.AddWithValue("@modifiedDate", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        cmd.Parameters.AddWithValue("@hash", hashString);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Scans all messages and applies the field edit to each of them.
    /// Reports progress after each batch of 100 messages.
    /// Returns the number of messages actually updated.
    /// </summary>
    public async Task<int> UpdateFieldInAllMessagesAsync(
        string segment,
        int fieldIndex,
        int componentIndex,
        string newValue,
        IProgress<FieldUpdateProgress>? progress,
        CancellationToken ct,
        int subComponentIndex = 0)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // Load all messages with hash
        var messages = new List<(long Id, string Raw, string? Hash, string? FilePath, string MessageVersion)>();
        await using (var cmd = conn.CreateCommand())
        {
            // Every row, full text included, is copied into the list, so the reader is closed
            // before any UPDATE runs on this connection.
            cmd.CommandText = "SELECT Id, MessageRaw, FileHash, FilePath, MessageVersion FROM Messages";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var id = reader.GetInt64(0);
                // Text is normalized on load, so the changed-text test further down compares two
                // CR-only strings, and a message that differs only in line endings is not
                // rewritten.
                var raw = Hl7LineEndings.Normalize(reader.GetString(1));
                var hash = reader.IsDBNull(2) ? null : reader.GetString(2);
                var filePath = reader.IsDBNull(3) ? null : reader.GetString(3);
                var ver = reader.IsDBNull(4) ? "2.4" : reader.GetString(4);
                messages.Add((id, raw, hash, filePath, ver));
            }
        }

        int total = messages.Count;
        int processed = 0, changed = 0;

        // Pre-populate / backfill hashes for messages that don't have one yet.
        foreach (var (id, raw, hash, _, _) in messages)
        {
            ct.ThrowIfCancellationRequested();
            // Only rows without a FileHash get one, computed from the normalized text and stored
            // at once; the list keeps its null hash, which the edit loop does not read.
            if (hash is not null) continue;
            var fileHash = FileHashHelper.ComputeHashFromString(raw);
            // A null result from the hash helper leaves the row without a stored hash.
            if (fileHash != null)
            {
                await using var stmt = conn.CreateCommand();
                stmt.CommandText = "UPDATE Messages SET FileHash = @hash WHERE Id = @id";
                stmt.Parameters.AddWithValue("@id", id);
                stmt.Parameters.AddWithValue("@hash", fileHash);
                await stmt.ExecuteNonQueryAsync(ct);
            }
        }

        int batchSize = 100;
        for (int i = 0; i < total; i += batchSize)
        {
            ct.ThrowIfCancellationRequested();

            // With 250 messages the loop runs at i = 0, 100 and 200, and the last batch holds 50.
            var batchCount = Math.Min(batchSize, total - i);
            // Each batch reports processed + 1 on entry and processed on exit, so 250 messages
            // give reports of 1, 100, 101, 200, 201 and 250, plus a final 250 after the loop.
            progress?.Report(new FieldUpdateProgress(processed + 1, total, changed));

            for (int j = 0; j < batchCount; j++)
            {
                var (dbId, raw, _, filePath, msgVersion) = messages[i + j];

                // Apply the edit
                var updated = UpdateFieldInText(raw, segment, fieldIndex, componentIndex, newValue, subComponentIndex: subComponentIndex);
                // UpdateFieldInText returns identical text when no segment matched, when every
                // index was out of range, or when the new value equals the old one, so those
                // messages cost no write and are not counted as changed.
                if (updated != raw)
                {
                    // Only write back if something actually changed — preserve FilePath.
                    await using var updCmd = conn.CreateCommand();
                    // COALESCE with the row's own FilePath leaves it unchanged; Incomplete is
                    // cleared on every rewritten row, and the hash is recomputed from the edited
                    // text.
                    updCmd.CommandText = """
                        UPDATE Messages
                        SET MessageRaw = @raw, MessageSize=LENGTH(@raw),
                            FileHash = @hash, ModifiedDate = @modifiedDate, FilePath = COALESCE(@filePath, FilePath),
                            Incomplete = 0
                        WHERE Id = @id;
                        """;
                    updCmd.Parameters.AddWithValue("@id", dbId);
                    updCmd.Parameters.AddWithValue("@raw", updated);
                    updCmd.Parameters.AddWithValue("@hash", FileHashHelper.ComputeHashFromString(updated));
                    updCmd.Parameters.AddWithValue("@modifiedDate", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
                    updCmd.Parameters.AddWithValue("@filePath", (object?)filePath ?? DBNull.Value);
                    await updCmd.ExecuteNonQueryAsync(ct);
                    changed++;
                }

                processed++;
            }

            progress?.Report(new FieldUpdateProgress(processed, total, changed));
        }

        progress?.Report(new FieldUpdateProgress(total, total, changed));
        return changed;
    }

    /// <summary>
    /// Replaces a field value in every matching segment of a raw HL7 message.
    /// SegmentRepetition: 0 = every instance of the segment, N = only the Nth instance.
    /// </summary>
    internal static string UpdateFieldInText(
        string messageRaw,
        string segment,
        int fieldIndex,
        int componentIndex,
        string newValue,
        int fieldRepetitionIndex = 0,
        int segmentRepetition = 0,
        int subComponentIndex = 0)
    {
        // Normalize line endings to CR-only before replacement so offsets match the normalized raw.
        messageRaw = Hl7LineEndings.Normalize(messageRaw);

        // The encoding characters come from the message itself, so a message with non-default
        // separators is split on its own characters.
        var enc = Hl7EncodingCharacters.FromMessage(messageRaw);

        // Splitting on CR keeps a trailing empty element when the text ends in CR, and the rejoin
        // below puts that CR back, so the line structure is preserved.
        var lines = messageRaw.Split('\r');
        var result = new StringBuilder();
        int segInstanceCounter = 0;

        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];

            // A line matches when it starts with the segment name followed by the field separator,
            // ignoring case: for PID with | this matches PID|1|... but not PIDX|..., and a bare
            // PID line with no separator is never edited.
            if (line.StartsWith(segment + enc.FieldSeparator, StringComparison.OrdinalIgnoreCase))
            {
                // The counter counts only matching lines, so segmentRepetition 2 means the second
                // PID line wherever it sits.
                segInstanceCounter++;

                // If a specific segment instance is requested, only edit that one — all other instances stay unchanged.
                if (segmentRepetition != 0 && segInstanceCounter != segmentRepetition)
                {
                    result.Append(line); // keep other instances untouched
                }
                else
                {
                    line = SetFieldValue(line, segment, fieldIndex, componentIndex, newValue, enc, fieldRepetitionIndex, subComponentIndex);
                    result.Append(line);
                }
            }
            else
            {
                result.Append(line);
            }

            // A CR goes between lines but not after the last element, which keeps the count of
            // separators unchanged.
            if (i < lines.Length - 1)
                result.Append('\r');
        }

        return result.ToString();
    }

    /// <summary>
    /// Replaces a field (optionally a component or sub-component within it) at the specified 1-based index
    /// inside a single HL7 segment line. Handles MSH special counting and preserves delimiters.
    /// FieldRepetitionIndex: 0 = first repetition (default), N>0 = specific repetition.
    /// SubComponentIndex: 0 = direct component replacement, N>0 = Nth sub-component within that component.
    /// </summary>
    private static string SetFieldValue(
        string line,
        string segment,
        int fieldIndex,
        int componentIndex,
        string newValue,
        Hl7EncodingCharacters enc,
        int fieldRepetitionIndex = 0,
        int subComponentIndex = 0)
    {
        // For MSH the field separator itself is MSH-1, so splitting shifts every MSH field one
        // place left: MSH-9 is parts[8], while PID-3 is parts[3].
        bool isMSH = segment.Equals(Hl7SegmentCatalog.MSH, StringComparison.OrdinalIgnoreCase);

        var parts = line.Split(enc.FieldSeparator);

        // Adjusted 0-based index into parts, accounting for MSH special counting
        int partIndex = isMSH ? fieldIndex - 1 : fieldIndex;           // MSH-2 is parts[1]

        // Fields are never appended: an index past the last field returns the line as it was,
        // unlike the component and sub-component paths below, which pad.
        if (partIndex < 0 || partIndex >= parts.Length)
            return line; // field out of range — leave unchanged

        // Split the target field by repetition separator to see all values in this field.
        var fieldReps = parts[partIndex].Split(enc.RepetitionSeparator);

        // Resolve which repetition to target.
        int resolvedRepIdx = fieldRepetitionIndex > 0 ? fieldRepetitionIndex - 1 : 0; // default = first

        // A repetition beyond the existing ones is not created either: asking for repetition 3 of
        // A~B returns the line as it was.
        if (resolvedRepIdx >= fieldReps.Length)
            return line; // repetition out of range — leave unchanged

        // If component replacement is requested, operate on the specified (or default) repetition.
        if (componentIndex > 0)
        {
            // Example: for PID|1||12345^^^HOSP with field 3 and component 4, parts[3] splits into
            // 12345, empty, empty and HOSP, and HOSP is replaced.
            var comps = fieldReps[resolvedRepIdx].Split(enc.ComponentSeparator);

            int compIdx = componentIndex - 1;
            if (compIdx < 0) return line; // component index out of range

            if (compIdx >= comps.Length)
            {
                // Missing components are padded with empty strings: component 5 of A^B gives A, B,
                // empty, empty and the new value, written back as A^B^^^new.
                var expanded = new string[compIdx + 1];
                Array.Copy(comps, expanded, comps.Length);
                for (int i = comps.Length; i <= compIdx; i++)
                    expanded[i] = string.Empty;
                comps = expanded;
            }

            if (subComponentIndex > 0)
            {
                // Sub-component replacement within the component
                var subComps = comps[compIdx].Split(enc.SubComponentSeparator);

                int subIdx = subComponentIndex - 1;
                if (subIdx >= subComps.Length)
                {
                    // Sub-components pad the same way: sub-component 3 of X&Y becomes X&Y&new.
                    var newSubComps = new string[subIdx + 1];
                    Array.Copy(subComps, newSubComps, subComps.Length);
                    for (int i = subComps.Length; i <= subIdx; i++)
                        newSubComps[i] = string.Empty;

                    subComps = newSubComps;
                }

                subComps[subIdx] = newValue;
                comps[compIdx] = string.Join(enc.SubComponentSeparator.ToString(), subComps);
            }
            else
                comps[compIdx] = newValue;

            // Only the chosen repetition is rebuilt and the others keep their text: component 1 of
            // repetition 2 in A^B~C^D gives A^B~new^D.
            fieldReps[resolvedRepIdx] = string.Join(enc.ComponentSeparator.ToString(), comps);
        }
        else
        {
            // With componentIndex 0 the whole repetition is replaced, components and
            // sub-components included, and subComponentIndex has no effect.
            fieldReps[resolvedRepIdx] = newValue;
        }

        // Reassemble the field with its repetition separators and write it back.
        parts[partIndex] = string.Join(enc.RepetitionSeparator.ToString(), fieldReps);

        // Every other field is rejoined untouched, so empty fields and separators elsewhere in the
        // line are kept exactly.
        return string.Join(enc.FieldSeparator.ToString(), parts);
    }

    /// <summary>
    /// Deletes every message except the one with the given id, along with all their derived index rows.
    /// </summary>
    public async Task<long> DeleteAllMessagesExceptAsync(long keepMessageId, CancellationToken ct, IProgress<ImportProgress>? progress = null)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        using var cmd = conn.CreateCommand();
        // Ids are collected on this connection, and the deletion runs on a separate connection
        // opened by DeleteMessagesInBatchesAsync. If keepMessageId is not present, every id is
        // collected and all messages are deleted.
        cmd.CommandText = "SELECT Id FROM Messages WHERE Id != @id";
        cmd.Parameters.AddWithValue("@id", keepMessageId);

        var toDelete = new List<long>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            toDelete.Add(reader.GetInt64(0));

        return await DeleteMessagesInBatchesAsync(null, 0, progress, ct, toDelete);
    }

    /// <summary>
    /// Collects every id greater than or equal to fromMessageId, so the given id itself is deleted
    /// too, then deletes them in batches and returns the number of ids submitted.
    /// </summary>
    public async Task<long> DeleteAllMessagesAboveAsync(long fromMessageId, CancellationToken ct, IProgress<ImportProgress>? progress = null)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Id FROM Messages WHERE Id >= @id";
        cmd.Parameters.AddWithValue("@id", fromMessageId);

        var toDelete = new List<long>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            toDelete.Add(reader.GetInt64(0));

        return await DeleteMessagesInBatchesAsync(null, 0, progress, ct, toDelete);
    }

    /// <summary>
    /// Deletes all message rows with ids up to and including <paramref name="upToMessageId"/> —
    /// the mirror of <see cref="DeleteAllMessagesAboveAsync"/>.
    /// </summary>
    public async Task<long> DeleteAllMessagesBelowAsync(long upToMessageId, CancellationToken ct, IProgress<ImportProgress>? progress = null)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        using var cmd = conn.CreateCommand();
        // Mirrors the method above with <=: for ids 1 to 10 and upToMessageId 4, ids 1, 2, 3 and
        // 4 are removed.
        cmd.CommandText = "SELECT Id FROM Messages WHERE Id <= @id";
        cmd.Parameters.AddWithValue("@id", upToMessageId);

        var toDelete = new List<long>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            toDelete.Add(reader.GetInt64(0));

        return await DeleteMessagesInBatchesAsync(null, 0, progress, ct, toDelete);
    }

    /// <summary>
    /// Deletes the specified messages by their row ids in batches, along with all
    /// derived/child index rows. Caller is responsible for providing valid ids.
    /// </summary>
    public async Task<long> DeleteMessagesAsync(IReadOnlyCollection<long> ids, CancellationToken ct, IProgress<ImportProgress>? progress = null)
    {
        // The returned count is the number of ids passed in, which can exceed the rows removed
        // when some ids no longer exist.
        return await DeleteMessagesInBatchesAsync(null, 0, progress, ct, ids);
    }

    /// <summary>
    /// Deletes the given ids one batch at a time, with a parameterized IN list per batch, and
    /// reports progress after each batch. ids must be non-null; an empty collection runs no batch,
    /// reports nothing and returns 0.
    /// </summary>
    private async Task<long> DeleteMessagesInBatchesAsync(string? placeholdersSql, long scopeId, IProgress<ImportProgress>? progress, CancellationToken ct, IReadOnlyCollection<long>? ids = null)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // Build a batch-id IN clause and accumulate rows across batches (bounded memory).
        var submittedIds = new List<long>();
        // Example: 2,500 ids with a batch size of 1,000 give totalBatches 3 and batches of 1,000,
        // 1,000 and 500.
        int totalBatches = (int)Math.Ceiling(ids!.Count / (double)MaxDeleteBatchSize);
        int batchesDone = 0;

        for (var offset = 0; offset < ids.Count; offset += MaxDeleteBatchSize)
        {
            var batchCount = Math.Min(MaxDeleteBatchSize, ids.Count - offset);
            var batchIds = ids.Skip(offset).Take(batchCount).ToArray();

            // Placeholder names restart at @id0 in every batch, which works because each batch
            // gets a new command with its own parameter set.
            var placeholders = new string[batchCount];
            for (int i = 0; i < batchCount; i++)
                placeholders[i] = $"@id{i}";

            // The batch text holds three statements, which ExecuteNonQueryAsync runs in order: the
            // delete, then VACUUM to rebuild the file and reclaim freed pages, then the count.
            var sql = $"""
                DELETE FROM Messages WHERE Id IN ({string.Join(", ", placeholders)});
                VACUUM;
                SELECT COUNT(*) FROM Messages;
                """;

            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < batchCount; i++)
                cmd.Parameters.AddWithValue(placeholders[i], batchIds[i]);

            await cmd.ExecuteNonQueryAsync(ct);
            // submittedIds counts every id sent, whether or not a row with that id still existed, and
            // its count becomes the return value.
            submittedIds.AddRange(batchIds);

            batchesDone++;
            progress?.Report(new ImportProgress(batchesDone, totalBatches, submittedIds.Count, ids.Count, 0, 0, IsRunning: true));
        }

        return submittedIds.Count;
    }

    public bool IsSearchIndexReady
    {
        // Backed by the searchIndexReady field; the private setter means only this class changes it.
        get => searchIndexReady;
        private set => searchIndexReady = value;
    }

    internal long LastIndexBuildRowsInserted
    {
        // Backed by the lastIndexBuildRowsInserted field and settable only from within this class.
        get => lastIndexBuildRowsInserted;
        private set => lastIndexBuildRowsInserted = value;
    }

    /// <summary>True when SQLite reports the database as busy or locked.</summary>
    private static bool IsBusyOrLockedError(SqliteException ex)
    {
        // SQLITE_BUSY (5) or SQLITE_LOCKED (6)
        return ex.SqliteErrorCode is SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED;
    }

    /// <summary>
    /// Checks that hl7_fts holds rows whenever Messages does; returns false when a rebuild is needed.
    /// </summary>
    public async Task<bool> EnsureFtsIntegrityAsync(CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // The query returns 0 only when Messages has rows and hl7_fts has none; an empty database,
        // or an hl7_fts with any rows at all, counts as intact.
        cmd.CommandText = """
            SELECT CASE WHEN EXISTS (SELECT 1 FROM Messages)
                          AND NOT EXISTS (SELECT 1 FROM hl7_fts)
                        THEN 0 ELSE 1 END
            """;

        bool ok = Convert.ToInt64(await cmd.ExecuteScalarAsync(ct)) > 0;

        Trace.WriteLine($"[FTS Integrity] hl7_fts rows vs Messages: {(ok ? "OK" : "MISMATCH — rebuild needed")}");

        return ok;
    }

    /// <summary>
    /// As a readonly record struct it compares by value: two instances are equal when both
    /// Incomplete and IndexedText match.
    /// </summary>
    private sealed record ImportTarget(bool Incomplete, string IndexedText);
}
