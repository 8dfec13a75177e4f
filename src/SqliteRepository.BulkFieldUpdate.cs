/*
 * Rewrites one HL7 field, or one of its components, across every stored message inside a single
 * transaction, and returns how many messages changed. A scalar count gives the progress total.
 * Rows are read in id-keyed batches and decompressed, and messages lacking the segment are
 * skipped. Changed text is written back compressed, along with its MSH and PID header columns
 * taken from the new text. When both helper checks pass, the index is prepared first and rebuilt
 * after the updates. Any exception, or finding nothing to change, ends without a commit.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace WelviRo
{
    public sealed partial class SqliteRepository : IDisposable
    {
        public async Task<int> SetFieldValueInAllMessagesAsync(
            string segmentName,
            int fieldIndex,
            int componentIndex,
            string value,
            int segmentOccurrence,
            IProgress<FieldUpdateProgress> progress,
            CancellationToken cancellationToken)
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);
            try
            {
                long total;
                await using (var countCommand = connection.CreateCommand())
                {
                    countCommand.Transaction = transaction;
                    countCommand.CommandText = Resources2.UiStrings.BBs();
                    // The scalar result becomes the fixed denominator for every progress report,
                    // so it is read once before any row changes.
                    total = Convert.ToInt64(await countCommand.ExecuteScalarAsync(cancellationToken));
                }

                // The && short-circuits, so CheckMessageExistsAsync runs only when HasColumnAsync
                // returns true, and rebuildIndex is true only when both do.
                bool rebuildIndex = await HasColumnAsync(connection, cancellationToken, transaction)
                    && await CheckMessageExistsAsync(connection, transaction, segmentName, total, cancellationToken);
                if (rebuildIndex)
                {
                    await EnsureIndexAsync(connection, cancellationToken, transaction);
                }

                int updated = 0;
                long processed = 0;
                progress?.Report(new FieldUpdateProgress { ProcessedMessages = 0, TotalMessages = total, UpdatedCount = 0 });

                await using var updateCommand = connection.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = Resources2.UiStrings.BBl();
                // The nine parameters are created once and only their values are reassigned per
                // message, so one prepared update serves the whole run.
                var idParameter = updateCommand.Parameters.Add(Resources2.UiStrings.Hm(), SqliteType.Integer);
                var dataParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBM(), SqliteType.Blob);
                var textParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBm(), SqliteType.Text);
                var timestampParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBN(), SqliteType.Text);
                var typeParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBn(), SqliteType.Text);
                var controlIdParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBO(), SqliteType.Text);
                var patientNameParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBo(), SqliteType.Text);
                var patientIdParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBP(), SqliteType.Text);
                var mshRawParameter = updateCommand.Parameters.Add(Resources2.UiStrings.BBp(), SqliteType.Text);

                await using var selectCommand = connection.CreateCommand();
                selectCommand.Transaction = transaction;
                selectCommand.CommandText = Resources2.UiStrings.BCu();
                var lastIdParameter = selectCommand.Parameters.Add(Resources2.UiStrings.BCV(), SqliteType.Integer);
                selectCommand.Parameters.AddWithValue(Resources2.UiStrings.BBH(), ReadBatchSize);

                var batch = new List<(long Id, byte[] Data)>(ReadBatchSize);
                // Starting at long.MinValue lets the first query begin before any real id; after
                // each batch the last id read is passed into the next query.
                long lastId = long.MinValue;
                while (true)
                {
                    batch.Clear();
                    long batchBytes = 0;
                    lastIdParameter.Value = lastId;
                    await using (var reader = await selectCommand.ExecuteReaderAsync(cancellationToken))
                    {
                        // The byte cap is checked before each read, so the row that crosses
                        // 16777216 bytes is still kept. With 10 MiB rows, two are read (20 MiB)
                        // and the rest wait for the next query.
                        while (batchBytes < 16777216L && await reader.ReadAsync(cancellationToken))
                        {
                            var data = (byte[])reader.GetValue(1);
                            batch.Add((reader.GetInt64(0), data));
                            batchBytes += data.Length;
                        }
                    }

                    // An empty batch is the only way out of the loop.
                    if (batch.Count == 0)
                    {
                        break;
                    }

                    lastId = batch[batch.Count - 1].Id;
                    foreach (var (id, data) in batch)
                    {
                        // The test uses the count before the increment, so cancellation and
                        // progress happen at the 1st, 101st, 201st message. Each report gives
                        // ProcessedMessages as the count before that message: 0, 100, 200.
                        if (processed++ % 100 == 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            progress?.Report(new FieldUpdateProgress { ProcessedMessages = processed - 1, TotalMessages = total, UpdatedCount = updated });
                        }

                        string text = DecompressText(data);
                        char fieldSeparator = Hl7EncodingCharacters.FromMessage(text).FieldSeparator;
                        // This cheap substring test, for example "PID|" with a pipe separator, and
                        // case-insensitive, avoids the full rewrite for messages that cannot
                        // contain the segment.
                        if (!text.Contains(segmentName + fieldSeparator, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        string newText = UpdateFieldInText(text, segmentName, fieldIndex, componentIndex, value, 0, 0, segmentOccurrence);
                        // Messages whose text comes back unchanged are neither written nor counted
                        // in updated.
                        if (newText == text)
                        {
                            continue;
                        }

                        // Header columns are parsed from the new text, so indexed fields such as
                        // the control id stay consistent with the rewritten message.
                        MshFields msh = Hl7Msh.ParseMshFields(newText);
                        PidFields pid = Hl7Msh.ParsePidFields(newText);
                        idParameter.Value = id;
                        dataParameter.Value = CompressText(newText);
                        textParameter.Value = newText;
                        // Null parsed values become DBNull so the column is stored as SQL NULL.
                        timestampParameter.Value = (object)msh.Msh7 ?? DBNull.Value;
                        typeParameter.Value = (object)msh.MsgType ?? DBNull.Value;
                        controlIdParameter.Value = (object)msh.ControlId ?? DBNull.Value;
                        patientNameParameter.Value = (object)pid.PatientName ?? DBNull.Value;
                        patientIdParameter.Value = (object)pid.PatientId ?? DBNull.Value;
                        mshRawParameter.Value = (object)msh.MshRaw ?? DBNull.Value;
                        await updateCommand.ExecuteNonQueryAsync(cancellationToken);
                        updated++;
                    }
                }

                progress?.Report(new FieldUpdateProgress { ProcessedMessages = processed, TotalMessages = total, UpdatedCount = updated });

                if (updated == 0)
                {
                    // Returning here skips the commit, so disposing the transaction rolls back
                    // whatever ran under it.
                    await DeleteSearchIndexRowsAsync(connection, transaction, Resources2.UiStrings.BCv());
                    return 0;
                }

                if (rebuildIndex)
                {
                    await using var rebuildCommand = connection.CreateCommand();
                    rebuildCommand.Transaction = transaction;
                    rebuildCommand.CommandText = Resources2.UiStrings.BBT();
                    // 600 seconds gives the rebuild room on large tables where the default timeout
                    // would abort it.
                    rebuildCommand.CommandTimeout = 600;
                    await rebuildCommand.ExecuteNonQueryAsync(cancellationToken);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The check just before gives the last chance to cancel. Passing
                // CancellationToken.None keeps a commit, once started, from being abandoned
                // partway.
                await transaction.CommitAsync(CancellationToken.None);
                return updated;
            }
            catch
            {
                // Cancellation and every other failure take this path. The exception is rethrown
                // unchanged after the helper runs, and the uncommitted transaction rolls back on
                // disposal.
                await DeleteSearchIndexRowsAsync(connection, transaction, Resources2.UiStrings.BCv());
                throw;
            }
        }
    }
}
