/*
 * Persists HL7 messages in a SQLite Messages table. InitializeAsync creates that table and then
 * two indexes, so it needs to have run before any insert. InsertMessageAsync normalizes the
 * message's line endings, parses header and patient fields from it, compresses it, and writes one
 * row holding the blob, the plain text and those fields, then returns the new row id. Each call
 * opens and disposes its own connection from ConnectionString, so no connection is shared between
 * calls.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

/// <summary>
/// SQLite persistence for HL7 messages and inbox metadata.
/// Always queries with parameterized SQL to prevent SQL injection.
/// </summary>
public sealed partial class SqliteRepository : IDisposable
{
    /// <summary>
    /// The table is created before the two index statements because they depend on it existing.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        try
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(ct);

            await using (var createCmd = connection.CreateCommand())
            {
                // The message is stored twice, compressed and as plain text in hl7_text. The
                // parsed columns are nullable because parsing may find no value for them.
                createCmd.CommandText = @"
CREATE TABLE IF NOT EXISTS Messages (
    id              INTEGER PRIMARY KEY AUTOINCREMENT, 
    source          TEXT NOT NULL,
    received_utc    TEXT NOT NULL,
    hl7_compressed  BLOB NOT NULL,
    msg7            TEXT,
    msgtype         TEXT,
    controlid       TEXT,
    patientname     TEXT,
    patientid       TEXT,
    peer            TEXT,
    msh_raw         TEXT,
    hl7_text        TEXT
);
";
                await createCmd.ExecuteNonQueryAsync(ct);
            }

            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = SqliteSql.CreateMessagesMsgTypeIdx;
                await cmd.ExecuteNonQueryAsync(ct);
                // Search panel indexes. Safe on existing DBs (IF NOT EXISTS).
                IsSearchIndexReady = false;
            }

            await using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = SqliteSql.CreateMessagesSourceIdx;
                await cmd.ExecuteNonQueryAsync(ct);
            }
        }
        catch (Exception ex)
        {
            // The error is logged and then rethrown, so callers still receive the original
            // exception.
            AppLogger.Error("[SqliteRepository.InitializeAsync] Failed to initialize database.", ex);
            throw;
        }
    }

    public async Task<long> InsertMessageAsync(string source, string rawHl7, CancellationToken ct = default)
    {
        // Normalizing first means the parsed fields, the compressed blob and hl7_text are all
        // built from the same text.
        rawHl7 = Hl7LineEndings.Normalize(rawHl7);

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);

        var msh = Hl7Msh.ParseMshFields(rawHl7);
        var pid = Hl7Msh.ParsePidFields(rawHl7);

        var compressed = CompressText(rawHl7);

        await using var cmd = connection.CreateCommand();
        cmd.CommandText = SqliteSql.InsertMessage;
        cmd.Parameters.AddWithValue("@source", source);
        // Missing parsed values are bound as DBNull, so the column stores SQL NULL instead of the
        // parameter being left without a value.
        cmd.Parameters.AddWithValue("@msg7", (object?)msh.Msh7 ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@msgType", (object?)msh.MsgType ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ctrl", (object?)msh.ControlId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pname", (object?)pid.PatientName ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pid", (object?)pid.PatientId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@mshRaw", (object?)msh.MshRaw ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@compressed", (object)compressed);
        cmd.Parameters.AddWithValue("@hl7Text", (object)rawHl7);

        // The insert statement's single result is taken as the new row id, and a null or DBNull
        // result counts as a failed insert.
        var scalar = await cmd.ExecuteScalarAsync(ct);
        if (scalar is null || scalar == DBNull.Value)
            throw new InvalidOperationException("SQLite message insert did not return a row ID.");

        var rowId = Convert.ToInt64(scalar);
        // Only the compressed blob's length is reported, and only after the insert has succeeded.
        DiskUsageTracker.ReportBytesWritten(compressed.Length);
        return rowId;
    }
}
