/*
 * Reads one interface plan's specification documents, specification fields and unique source
 * values from SQLite into lists of model objects. Each method opens its own connection, runs one
 * parameterized query filtered by plan id, and maps every row in query order. The connection,
 * command and reader are disposed when the method returns, so no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// Data access layer for the Interface Planning System.
/// All queries use parameterized SQL.
/// </summary>
public sealed partial class InterfacePlannerRepository : IDisposable
{
    public async Task<List<SpecDocument>> GetDocumentsAsync(string planId, CancellationToken ct)
    {
        var results = new List<SpecDocument>();
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // Oldest imports come first.
        cmd.CommandText = @"SELECT Id, PlanId, FileName, FileType, FileData, ExtractedText, ImportedAt
                            FROM SpecDocuments WHERE PlanId = @pid ORDER BY ImportedAt ASC";
        cmd.Parameters.AddWithValue("@pid", planId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            results.Add(new SpecDocument
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                FileName = reader.GetString(2),
                FileType = Enum.TryParse<SpecDocumentType>(reader.GetString(3), true, out var ft) ? ft : default,
                FileData = (byte[])reader[4],
                ExtractedText = reader.IsDBNull(5) ? null : reader.GetString(5),
                ImportedAt = DateTime.TryParse(reader.GetString(6), out var dt) ? dt : DateTime.UtcNow
            });
        }
        return results;
    }

    public async Task<List<SpecField>> GetFieldsAsync(string planId, CancellationToken ct, string? sourceDocumentId = null)
    {
        var results = new List<SpecField>();
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // A null document id returns the fields of every document in the plan. Rows are mapped by
        // MapSpecField and ordered by segment, then field number.
        cmd.CommandText = sourceDocumentId != null
            ? "SELECT * FROM SpecFields WHERE PlanId = @pid AND SourceDocumentId = @did ORDER BY Segment, FieldNumber"
            : "SELECT * FROM SpecFields WHERE PlanId = @pid ORDER BY Segment, FieldNumber";
        cmd.Parameters.AddWithValue("@pid", planId);
        // @did is bound only when the query text refers to it, so both branches must change
        // together.
        if (sourceDocumentId != null) cmd.Parameters.AddWithValue("@did", sourceDocumentId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(MapSpecField(reader));
        return results;
    }

    public async Task<List<SourceUniqueValue>> GetUniqueValuesAsync(string planId, CancellationToken ct, string? eventTypeId = null, string? searchFilter = null)
    {
        var results = new List<SourceUniqueValue>();
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        // Fixed clauses are appended here, and each needs its matching parameter below. Values are
        // never pasted into the SQL.
        var sql = "SELECT PlanId, EventTypeId, FieldPath, Value, OccurrenceCount FROM SourceUniqueValues WHERE PlanId = @pid";
        if (eventTypeId != null) sql += " AND EventTypeId = @etid";
        // The filter is bound as given, so the caller supplies any wildcards: "ADT%" matches
        // values starting with ADT, and "ADT" alone matches only the exact value.
        if (searchFilter != null) sql += " AND Value LIKE @filter";
        // Most frequent values come first, and the order of ties is not specified.
        sql += " ORDER BY OccurrenceCount DESC";

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@pid", planId);
        if (eventTypeId != null) cmd.Parameters.AddWithValue("@etid", eventTypeId);
        if (searchFilter != null) cmd.Parameters.AddWithValue("@filter", searchFilter);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            results.Add(new SourceUniqueValue
            {
                PlanId = reader.GetString(0),
                EventTypeId = reader.IsDBNull(1) ? null : reader.GetString(1),
                FieldPath = reader.GetString(2),
                Value = reader.GetString(3),
                OccurrenceCount = reader.GetInt32(4)
            });
        return results;
    }
}
