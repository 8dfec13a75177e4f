/*
 * Imports a list of HL7 archive files into the SQLite store in two passes. The first pass sizes
 * every file and counts its messages through CountAllMessagesAsync, reporting byte-based progress,
 * so that the second pass has a message total. The second pass streams each file's messages,
 * parses MSH and PID fields, compresses the text and inserts rows through one reused parameterized
 * command. It commits every 1000 rows, or after any message longer than 100000 characters. Index
 * work then runs either over the new id range or over the stored count, depending on what
 * HasColumnAsync returned, and FinalizeImportSql runs last.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// One-shot bulk importer for HL7 archive files. Counts the messages of every file, stores them in
/// batched transactions and refreshes the indexes afterwards — it returns only once everything is stored.
/// </summary>
public sealed partial class SqliteRepository : IDisposable {
    /// <summary>
    /// Files are read one after another in array order. skipRebuild is only consulted when
    /// HasColumnAsync returned false, and excludeHeartbeats drops every message whose type
    /// satisfies IsMshLine.
    /// </summary>
    public async Task ImportFilesInParallel(
        string[] paths,
        IProgress<ImportProgress>? progress,
        CancellationToken ct,
        bool excludeHeartbeats = true,
        bool skipRebuild = false) {

        var totalBytes = 0L;
        var stopwatch = Stopwatch.StartNew();
        var messagesSinceReport = 0L;
        var fileSizes = new long[paths.Length];

        // A file that cannot be sized is logged and keeps a size of zero, so it adds nothing to
        // totalBytes, but it is still imported later.
        for (var f = 0; f < paths.Length; f++) {
            try {
                fileSizes[f] = new FileInfo(paths[f]).Length;
            } catch (Exception ex) {
                AppLogger.Warn(
                    $"Could not size file {f + 1} of {paths.Length} for import progress estimation: {AppLogger.Describe(ex)}");
            }
            totalBytes += fileSizes[f];
        }

        // This keeps the planned byte total at least one. If every file is empty or unsizable, the
        // total is 1 rather than 0.
        var totalBytesPlanned = Math.Max(1L, totalBytes);
        progress?.Report(new ImportProgress(0, paths.Length, 0, totalBytesPlanned, 0, 0, AppStrings.ScanningInputFiles));

        var messagesFound = 0L;
        var bytesRead = 0L;
        for (var f = 0; f < paths.Length; f++) {
            ct.ThrowIfCancellationRequested();
            var filePath = paths[f];
            var fileName = Path.GetFileName(filePath);
            var filesScanned = f + 1;
            // These snapshots are captured by the callback below, so progress inside a file is
            // added to the totals of earlier files. With files of 100 and 50 bytes, the second
            // file reports 100 + bytesDone.
            var readOffset = bytesRead;
            var messagesFoundSnapshot = messagesFound;
            progress?.Report(new ImportProgress(filesScanned, paths.Length, readOffset, totalBytesPlanned,
                messagesFoundSnapshot, 0, AppStrings.ScanningInputFiles, fileName));
            var baseOffset = messagesFound;

            messagesFound = baseOffset + await CountAllMessagesAsync(filePath, ct, (bytesDone, messagesDone) =>
                progress?.Report(new ImportProgress(filesScanned, paths.Length, readOffset + bytesDone,
                    totalBytesPlanned, messagesFoundSnapshot + messagesDone, 0, AppStrings.ScanningInputFiles, fileName)));
            // The offset advances by the size measured earlier rather than by the bytes the
            // counter read, so the next file starts exactly where fileSizes says.
            bytesRead += fileSizes[f];
        }

        // An empty scan still yields a total of one, so the message total reported below is never
        // zero.
        if (messagesFound == 0) messagesFound = 1;
        var totalMessages = messagesFound;

        var scheduledRead = 0L;
        var recordsStored = 0L;

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);
        // The next-id baseline is read before any insert, so that the cleanup step can later tell
        // which ids are new.
        var hasFtsTable = await HasColumnAsync(connection, ct, null);

        var firstNewId = 0L;
        if (hasFtsTable) {
            await using (var selectCommand = connection.CreateCommand()) {
                selectCommand.CommandText = MaxIdSql;
                firstNewId = Convert.ToInt64(await selectCommand.ExecuteScalarAsync(ct)) + 1L;
            }

            await EnsureIndexAsync(connection, ct, null);
        }

        await using var command = connection.CreateCommand();
        command.CommandText = InsertSql;

        // The parameters are created once and only their values change per message, so the same
        // prepared command serves every insert.
        var fileParam = command.Parameters.Add("@file", SqliteType.Text);
        var offsetParam = command.Parameters.Add("@offset", SqliteType.Integer);
        var msh7Param = command.Parameters.Add("@mshId", SqliteType.Text);
        var msgTypeParam = command.Parameters.Add("@hl7Type", SqliteType.Text);
        var controlIdParam = command.Parameters.Add("@msgCtrlId", SqliteType.Text);
        var patientNameParam = command.Parameters.Add("@patientName", SqliteType.Text);
        var patientIdParam = command.Parameters.Add("@patId", SqliteType.Text);
        var mshRawParam = command.Parameters.Add("@mshProvenance", SqliteType.Text);
        var compressedParam = command.Parameters.Add("@identity", SqliteType.Blob);
        var hl7TextParam = command.Parameters.Add("@hl7", SqliteType.Text);
        SqliteTransaction? transaction = null;
        var batchRows = 0L;
        Exception? failure = null;

        try {
            for (var f = 0; f < paths.Length; f++) {
                ct.ThrowIfCancellationRequested();
                var filePath = paths[f];
                var currentFile = Path.GetFileName(filePath);

                // Archives with the HtmCollector extension get their own status report before
                // their messages are read.
                if (filePath.EndsWith(HtmCollector.Extension, StringComparison.OrdinalIgnoreCase))
                    progress?.Report(new ImportProgress(f + 1, paths.Length, recordsStored,
                        totalMessages, recordsStored, totalMessages, AppStrings.ImportingHtmArchive, currentFile));

                await foreach (var currentMessage in Hl7StreamReader.ReadMessagesAsync(filePath, ct)) {
                    ct.ThrowIfCancellationRequested();
                    // The length is taken before line-ending normalization, so the read counter
                    // follows the archive text and not the stored text.
                    var rawLength = currentMessage.Raw.Length;
                    var raw = Hl7LineEndings.Normalize(currentMessage.Raw);
                    var mshFields = Hl7Msh.ParseMshFields(raw);

                    if (excludeHeartbeats && IsMshLine(mshFields.MsgType)) {
                        // Skipped messages still advance scheduledRead by their length plus one,
                        // so the final read total covers them too.
                        scheduledRead += rawLength + 1;
                        continue;
                    }

                    var pidFields = Hl7Msh.ParsePidFields(raw);
                    var payload = CompressText(raw);

                    // The transaction is opened lazily on the first stored row, so input in which
                    // every message is skipped never opens one.
                    if (transaction is null) {
                        transaction = (SqliteTransaction)await connection.BeginTransactionAsync(ct);
                        command.Transaction = transaction;
                    }

                    fileParam.Value = currentFile;
                    offsetParam.Value = currentMessage.Offset;
                    msh7Param.Value = mshFields.Msh7 ?? (object)DBNull.Value;
                    msgTypeParam.Value = mshFields.MsgType ?? (object)DBNull.Value;
                    controlIdParam.Value = mshFields.ControlId ?? (object)DBNull.Value;
                    patientNameParam.Value = pidFields.PatientName ?? (object)DBNull.Value;
                    patientIdParam.Value = pidFields.PatientId ?? (object)DBNull.Value;
                    mshRawParam.Value = mshFields.MshRaw ?? (object)DBNull.Value;
                    compressedParam.Value = payload;
                    hl7TextParam.Value = raw;

                    await command.ExecuteNonQueryAsync(ct);
                    DiskUsageTracker.ReportBytesWritten(payload.Length);
                    recordsStored++;
                    batchRows++;
                    scheduledRead += rawLength + 1;

                    // A message over 100000 characters forces both an immediate commit and a
                    // progress report.
                    var shouldCommit = rawLength > 100_000;
                    if ((shouldCommit || batchRows >= 1000) && transaction is not null) {
                        await transaction.CommitAsync(ct);
                        transaction.Dispose();
                        transaction = null;

                        batchRows = 0;
                        // Clearing the blob and text values drops the command's references to the
                        // last payload once its batch is committed.
                        compressedParam.Value = DBNull.Value;
                        hl7TextParam.Value = DBNull.Value;
                    }

                    messagesSinceReport++;
                    // Reports are throttled to every 250 messages or 150 ms, whichever comes
                    // first. The stopwatch has been running since the start of the scan, so the
                    // first stored message usually reports at once.
                    if (shouldCommit || messagesSinceReport >= 250 || stopwatch.ElapsedMilliseconds >= 150) {
                        progress?.Report(new ImportProgress(f + 1, paths.Length, recordsStored, totalMessages,
                            recordsStored, totalMessages, AppStrings.ImportingStoredTurbo, currentFile));
                        messagesSinceReport = 0;
                        stopwatch.Restart();
                    }
                }
            }

            // This commits the final partial batch, which holds fewer than 1000 rows.
            if (transaction is not null) {
                await transaction.CommitAsync(ct);
                transaction.Dispose();
                transaction = null;
            }
        } finally {
            // After an exception, the uncommitted transaction is disposed, which rolls it back.
            // Disposal errors are swallowed so that the index step below still runs.
            if (transaction is not null) {
                try { transaction.Dispose(); } catch { }
                transaction = null;
            }

            // This runs even after cancellation or failure and uses CancellationToken.None, so
            // committed rows are still indexed. For example, if the baseline scalar was 40,
            // firstNewId is 41, and after 10 inserts the range is 41..50 with a count of 10.
            if (hasFtsTable) {
                try {
                    long maxId;
                    await using (var lookup = connection.CreateCommand()) {
                        lookup.CommandText = MaxIdSql;
                        maxId = Convert.ToInt64(await lookup.ExecuteScalarAsync(CancellationToken.None));
                    }

                    if (maxId >= firstNewId) {
                        progress?.Report(new ImportProgress(paths.Length, paths.Length, scheduledRead, scheduledRead, 0,
                            recordsStored, "Rebuilding indices...", null));
                        await ImportRangeAsync(connection, firstNewId, maxId, Math.Max(1L, maxId - firstNewId + 1L), false,
                            progress, CancellationToken.None, 2097152L);
                    }

                    await GetMessageCountAsync(connection, CancellationToken.None, null);
                } catch (Exception ex) {
                    // The failure is kept and rethrown after cleanup, wrapped. If the insert loop
                    // itself threw, that exception propagates instead.
                    failure = ex;
                    AppLogger.Warn("ImportFilesInParallel failed: " + AppLogger.Describe(ex));
                }
            }
        }

        if (hasFtsTable && failure is not null) {
            throw new InvalidOperationException("Import completed with one or more errors.", failure);
        }

        // Without the hl7_fts table, the stored count is handed to ImportBatchAsync. This step
        // honours ct and is skipped when skipRebuild is set.
        if (!hasFtsTable && !skipRebuild) {
            progress?.Report(new ImportProgress(paths.Length, paths.Length, scheduledRead, scheduledRead, 0,
                recordsStored, "Rebuilding indices...", null));
            await ImportBatchAsync(connection, recordsStored, progress, ct, 2097152L);
            await GetMessageCountAsync(connection, ct, null);
        }

        progress?.Report(new ImportProgress(paths.Length, paths.Length, scheduledRead, scheduledRead,
            recordsStored, recordsStored, AppStrings.ImportCompleted));

        var walBytes = 0L;
        try {
            // The size of the "-wal" file is read before FinalizeImportSql runs, and any error
            // leaves it at zero.
            var walPath = connection.DataSource + "-wal";
            if (File.Exists(walPath))
                walBytes = new FileInfo(walPath).Length;
        } catch { }

        await using (var lookup = connection.CreateCommand()) {
            lookup.CommandText = FinalizeImportSql;
            await lookup.ExecuteNonQueryAsync(ct);
        }

        // The write-ahead log size measured earlier is added to the disk usage only after
        // finalization has succeeded.
        if (walBytes > 0L) DiskUsageTracker.ReportBytesWritten(walBytes);
        // Completion is reported a second time once finalization is done.
        progress?.Report(new ImportProgress(paths.Length, paths.Length, scheduledRead, scheduledRead,
            recordsStored, recordsStored, AppStrings.ImportCompleted));

        // This requests an optimized, non-blocking generation 2 collection after the large import
        // buffers have been released.
        GC.Collect(2, GCCollectionMode.Optimized, blocking: false);
    }
}
