/*
 * Writes planner data to a local SQLite database: a batch of specification fields, one imported
 * sample message file, or one specification document. Each method opens its own connection from
 * ConnectionString and uses INSERT OR REPLACE, so saving a record again replaces the conflicting
 * row instead of failing. Missing optional values become database NULL, lists are stored as JSON
 * text, flags as 0 or 1, and timestamps as round-trip strings. Only the field batch uses an
 * explicit transaction, because it is the only method that runs more than one statement.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Docnet.Core;
using Docnet.Core.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Text.Json;
using System.IO.Compression;

namespace WelviRo
{
    /// <summary>
    /// Data models and services for HL7 Interface Planning.
    /// </summary>
    public sealed partial class InterfacePlannerRepository : IDisposable
    {
        // ─── Field Methods ────────────────────────────────────────

        public async Task SaveFieldsBatchAsync(List<SpecField> fields, CancellationToken ct = default)
        {
            // An empty list returns before any connection is opened, so nothing is written and no
            // transaction is started.
            if (fields.Count == 0) return;
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct);
            // All inserts share this transaction, so a failure on the fifth of ten fields leaves
            // none of the ten saved.
            await using var txn = await conn.BeginTransactionAsync(ct);
            try
            {
                foreach (var f in fields)
                {
                    // Each field gets a fresh command, so its parameter collection never holds
                    // values left over from the previous field.
                    await using var cmd = conn.CreateCommand();
                    // Microsoft.Data.Sqlite refuses to run a command on a connection with a
                    // pending transaction unless that transaction is assigned to it. The cast is
                    // needed because BeginTransactionAsync returns the general DbTransaction type.
                    cmd.Transaction = (SqliteTransaction)txn;
                    cmd.CommandText = @"INSERT OR REPLACE INTO InterfaceFields 
                        (Id, PlanId, EventTypeId, Segment, FieldIndex, ComponentIndex, SubComponentIndex, FieldPath, FieldName, DataType, MaxLength, Optionality, IsRepeating, AcceptableValues, ValueTable, Notes, UserEdited, SortOrder, MessageTypes)
                        VALUES (@id, @planId, @etId, @seg, @fi, @ci, @sci, @path, @name, @type, @max, @opt, @rep, @vals, @valTable, @notes, @edit, @sort, @msgs)";
                    cmd.Parameters.AddWithValue("@id", f.Id);
                    cmd.Parameters.AddWithValue("@planId", f.PlanId);
                    cmd.Parameters.AddWithValue("@etId", (object?)f.EventTypeId ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@seg", f.Segment);
                    cmd.Parameters.AddWithValue("@fi", f.FieldIndex);
                    cmd.Parameters.AddWithValue("@ci", f.ComponentIndex);
                    cmd.Parameters.AddWithValue("@sci", f.SubComponentIndex);
                    cmd.Parameters.AddWithValue("@path", f.FieldPath);
                    cmd.Parameters.AddWithValue("@name", (object?)f.FieldName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@type", (object?)f.DataType ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@max", (object?)f.MaxLength ?? DBNull.Value);
                    // Optionality is stored as the text label from GetOptionalityLabel, not as a
                    // number.
                    cmd.Parameters.AddWithValue("@opt", GetOptionalityLabel(f.Optionality));
                    // Booleans are stored as the integers 1 and 0, since SQLite has no boolean
                    // type.
                    cmd.Parameters.AddWithValue("@rep", f.IsRepeating ? 1 : 0);
                    // A null list and an empty list both become NULL, so the two cannot be told
                    // apart when read back. A list such as ["A","B"] is stored as JSON array text
                    // shaped by jsonOptions.
                    cmd.Parameters.AddWithValue("@vals", (f.AcceptableValues != null && f.AcceptableValues.Count > 0) ? JsonSerializer.Serialize(f.AcceptableValues, jsonOptions) : DBNull.Value);
                    cmd.Parameters.AddWithValue("@valTable", (object?)f.ValueTable ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@notes", (object?)f.Notes ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@edit", f.UserEdited ? 1 : 0);
                    cmd.Parameters.AddWithValue("@sort", f.SortOrder);
                    // MessageTypes follows the same rule as AcceptableValues: JSON only when it
                    // has at least one entry, otherwise NULL.
                    cmd.Parameters.AddWithValue("@msgs", (f.MessageTypes != null && f.MessageTypes.Count > 0) ? JsonSerializer.Serialize(f.MessageTypes, jsonOptions) : DBNull.Value);
                    await cmd.ExecuteNonQueryAsync(ct);
                }
                await txn.CommitAsync(ct);
            }
            catch { await txn.RollbackAsync(ct); throw; }
        }

        // ─── Source File Methods ──────────────────────────────────

        public async Task SaveSourceFileAsync(SourceFile sf, CancellationToken ct = default)
        {
            // A single statement needs no explicit transaction, because SQLite applies it
            // atomically on its own.
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT OR REPLACE INTO SourceFiles (Id, PlanId, EventTypeId, FileName, FileDataCompressed, MessageCount, ImportedAt)
                VALUES (@id, @planId, @etId, @name, @data, @count, @imported)";
            cmd.Parameters.AddWithValue("@id", sf.Id);
            cmd.Parameters.AddWithValue("@planId", sf.PlanId);
            cmd.Parameters.AddWithValue("@etId", (object?)sf.EventTypeId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@name", sf.FileName);
            // The bytes are written as a blob exactly as received, so compressing them is the
            // caller's job.
            cmd.Parameters.AddWithValue("@data", sf.FileDataCompressed);
            cmd.Parameters.AddWithValue("@count", sf.MessageCount);
            // The "o" format keeps full precision and the offset or kind, so the stored string
            // parses back to the same instant.
            cmd.Parameters.AddWithValue("@imported", sf.ImportedAt.ToString("o"));
            await cmd.ExecuteNonQueryAsync(ct);
        }
        public async Task SaveSpecFileAsync(SpecDocument doc, CancellationToken ct = default)
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT OR REPLACE INTO SpecFiles (Id, PlanId, FileName, FileType, FileData, ExtractedText, ImportedAt)
                VALUES (@id, @planId, @name, @type, @data, @text, @imported)";
            cmd.Parameters.AddWithValue("@id", doc.Id);
            cmd.Parameters.AddWithValue("@planId", doc.PlanId);
            cmd.Parameters.AddWithValue("@name", doc.FileName);
            // The enum member name is lowercased, so a member named Docx would be stored as
            // "docx".
            cmd.Parameters.AddWithValue("@type", doc.FileType.ToString().ToLowerInvariant());
            // The document bytes are stored as given, uncompressed, unlike the data of a source
            // file.
            cmd.Parameters.AddWithValue("@data", doc.FileData);
            cmd.Parameters.AddWithValue("@text", (object?)doc.ExtractedText ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@imported", doc.ImportedAt.ToString("o"));
            await cmd.ExecuteNonQueryAsync(ct);
        }
    }
}
