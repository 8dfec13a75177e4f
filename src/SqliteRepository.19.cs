/*
 * Reads one stored message's compressed raw text, rewrites it and parses its header and patient
 * fields again. It then writes the compressed text, the plain text and the parsed columns, and
 * updates the related text rows, all in one transaction. A second method inserts raw text as a
 * single statement with no explicit transaction. Each method opens its own connection from
 * ConnectionString, so calls share no connection state.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// SQLite database repository for HL7 message storage
/// </summary>
public sealed partial class SqliteRepository : IDisposable
{
    public async Task UpdateMessageAckFieldsAsync(
        long messageId,
        string senderApp,
        int pageIndex,
        int pageSize,
        string receiverApp,
        int batchIndex,
        int batchSize,
        int batchOffset,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);

        // The read and every write share this transaction, so a throw or a cancellation before the
        // commit disposes it uncommitted and rolls back any partial writes.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        // Load raw message
        string? rawText = null;
        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = SqlMessages.SelectRawById();
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnId, messageId);

            var scalar = await command.ExecuteScalarAsync(cancellationToken);
            // Only a byte[] result is decompressed, so a missing row (null scalar) or a non-blob
            // value leaves rawText null.
            if (scalar is byte[] blob)
                rawText = DecompressText(blob);
        }

        // A missing or empty message returns before any write, and disposal discards the unused
        // transaction.
        if (string.IsNullOrEmpty(rawText))
            return;

        var updatedText = UpdateFieldInText(
            rawText, senderApp, pageIndex, pageSize, receiverApp, batchIndex, batchSize, batchOffset);

        // The fields are parsed from the rewritten text so that the stored header and patient
        // columns match the new message body.
        var mshFields = Hl7Msh.ParseMshFields(updatedText);
        var pidFields = Hl7Msh.ParsePidFields(updatedText);

        var rawBytes = CompressText(updatedText);
        var messageText = updatedText;

        // This runs before the UPDATE below, so it reads the row as it stands before the new
        // columns are written, and its keys are passed on to UpdateMessageText.
        var keys = await LoadMessageForUpdate(
            connection, transaction, messageId, cancellationToken);

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = SqlMessages.UpdateMessageAckFields();

            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnId, messageId);
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnRawMessage, rawBytes);
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnRawMessageNormalized, messageText);

            // Null parsed values are sent as DBNull.Value because the SQLite provider needs
            // DBNull, not null, to bind SQL NULL.
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnMsh7, (object?)mshFields.Msh7 ?? DBNull.Value);
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnMsgType, (object?)mshFields.MsgType ?? DBNull.Value);
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnControlId, (object?)mshFields.ControlId ?? DBNull.Value);
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnPatientName, (object?)pidFields.PatientName ?? DBNull.Value);
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnPatientId, (object?)pidFields.PatientId ?? DBNull.Value);
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnMshRaw, (object?)mshFields.MshRaw ?? DBNull.Value);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await UpdateMessageText(
            connection, transaction, messageId, keys, messageText,
            cancellationToken);

        // The commit comes only after both the column update and the text update have succeeded.
        await transaction.CommitAsync(cancellationToken);
    }

    public async Task InsertRawMessageAsync(
        string rawMessage,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);

        // Without a transaction, this single insert commits on its own as it runs.
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = SqlMessages.InsertRawMessage();
            command.Parameters.AddWithValue(DatabaseSchemaConstants.ColumnRawMessageText, rawMessage);

            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}
