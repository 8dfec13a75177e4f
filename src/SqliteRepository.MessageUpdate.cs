/*
 * Writes stored messages back to SQLite, and each call opens its own connection and transaction.
 * (ProcessMessagesAsync, which passed every id to another version's ProcessMessageInTransactionAsync,
 * is kept in SqliteRepository.Other.cs.) UpdateMessageAsync parses the header and patient fields,
 * overwrites the row, then calls UpdateMessageText with the row it loaded beforehand.
 * RollbackAndRefreshAsync undoes a failed transaction and then sets IsSearchIndexReady from a
 * fresh column check.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Resources2;

namespace WelviRo;

/// <summary>
/// SQLite repository. Stores messages with their header and patient fields for search
/// and supports updates of existing rows.
/// </summary>
public sealed partial class SqliteRepository : IDisposable
{
    public async Task UpdateMessageAsync(long messageId, string message, CancellationToken cancellationToken)
    {
        if (message == null)
            throw new ArgumentNullException(UiStrings.BCo());

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // UpdateMessageText below stores the text through hl7_text_of.
        AddTextOfFunction(connection);

        // Parsing happens before the transaction begins, so a message that fails to parse never
        // reaches a write.
        var mshSegment = Hl7Msh.ParseMshFields(message);
        var pidSegment = Hl7Msh.ParsePidFields(message);
        var messageBytes = CompressText(message);

        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(cancellationToken);

        // The row is loaded inside the same transaction and before the overwrite, so target holds
        // its earlier state when it is passed to UpdateMessageText below.
        var target = await LoadMessageForUpdate(connection, transaction, messageId, cancellationToken);

        await using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = UiStrings.BBl();
            command.Parameters.AddWithValue(UiStrings.Hm(), messageId);
            command.Parameters.AddWithValue(UiStrings.BBM(), messageBytes);
            command.Parameters.AddWithValue(UiStrings.BBm(), message);
            // Fields the parser returned as null are stored as SQL NULL through DBNull.Value.
            command.Parameters.AddWithValue(UiStrings.BBN(), (object?)mshSegment.Msh7 ?? DBNull.Value);
            command.Parameters.AddWithValue(UiStrings.BBn(), (object?)mshSegment.MsgType ?? DBNull.Value);
            command.Parameters.AddWithValue(UiStrings.BBO(), (object?)mshSegment.ControlId ?? DBNull.Value);
            command.Parameters.AddWithValue(UiStrings.BBo(), (object?)pidSegment.PatientName ?? DBNull.Value);
            command.Parameters.AddWithValue(UiStrings.BBP(), (object?)pidSegment.PatientId ?? DBNull.Value);
            command.Parameters.AddWithValue(UiStrings.BBp(), (object?)mshSegment.MshRaw ?? DBNull.Value);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        await UpdateMessageText(connection, transaction, messageId, target, message, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private async Task RollbackAndRefreshAsync(SqliteTransaction transaction, string logPrefix, SqliteConnection connection)
    {
        try
        {
            // The rollback uses CancellationToken.None, so it still runs after the caller's token
            // has fired. A failure is only logged, and the index check below still runs.
            await transaction.RollbackAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(string.Concat(logPrefix, UiStrings.BCP(), AppLogger.Describe(ex)));
        }

        // Any exception from the check marks the search index unusable instead of propagating.
        try
        {
            IsSearchIndexReady = await HasColumnAsync(connection, CancellationToken.None, null);
        }
        catch
        {
            IsSearchIndexReady = false;
        }
    }
}
