/*
 * Reads one plan's saved analysis rows, configured event types and sample messages from SQLite,
 * and turns each row into its model object. All three methods work the same way: open a fresh
 * connection from ConnectionString, run one query bound to @planId, read rows forward, and fill a
 * list that is returned even when empty. They share no state apart from ConnectionString and
 * jsonOptions, so they can be called in any order. JSON text columns are parsed into lists, and
 * enum-like text columns are parsed with a fallback value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository : IDisposable
{
    public async Task<List<AnalysisResult>> GetAnalysisResultsAsync(string planId, string? eventTypeId = null, CancellationToken ct = default)
    {
        var results = new List<AnalysisResult>();

        // Each call owns its connection, and the await using releases it when the method returns
        // or throws.
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        var sql = "SELECT Id, PlanId, EventTypeId, FieldPath, FieldName, SpecAcceptableValues, SourceUniqueValues, MatchStatus, TranslationNotes, SourcePresent, AnalyzedAt, UserNotes, IsExcluded, SegmentName, DataType, Optionality, IsRepeating, IdTypeCodeMappings, IsIdTypeMappingPrimary, IsSourceOnly, CxXcnRole, SourceComponentSeparators FROM AnalysisResults WHERE PlanId = @planId";
        // With an event type given, rows whose EventTypeId is NULL are kept as well. For
        // eventTypeId "E1" the query returns rows tagged E1 plus untagged rows, but not rows
        // tagged E2.
        if (eventTypeId != null) sql += " AND (EventTypeId = @eventTypeId OR EventTypeId IS NULL)";

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.Parameters.AddWithValue("@planId", planId);
        // This parameter is only added when the filter text above refers to it, so the SQL and its
        // parameters always match.
        if (eventTypeId != null) cmd.Parameters.AddWithValue("@eventTypeId", eventTypeId);

        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            var specJson = reader.IsDBNull(5) ? null : reader.GetString(5);
            var sourceJson = reader.IsDBNull(6) ? null : reader.GetString(6);
            // Reads from column 11 onward check FieldCount, so a result with fewer columns gives
            // defaults instead of an out-of-range read.
            var idTypeMappingsJson = reader.FieldCount > 17 && !reader.IsDBNull(17) ? reader.GetString(17) : null;
            List<IdTypeCodeMapping>? idTypeMappings = null;
            if (!string.IsNullOrEmpty(idTypeMappingsJson))
            {
                try
                {
                    // Malformed mapping JSON is swallowed and leaves idTypeMappings null, which
                    // also makes RepetitionIdTypes null further down.
                    idTypeMappings = JsonSerializer.Deserialize<List<IdTypeCodeMapping>>(idTypeMappingsJson, jsonOptions);
                }
                catch (JsonException)
                {
                }
            }
            // Unlike the mappings, the spec and source lists are parsed without a catch, so a
            // JsonException in them ends the whole load. An AnalyzedAt that does not parse becomes
            // the current UTC time. Optionality defaults to "UNKNOWN", CxXcnRole to None, and
            // flags read as true only for nonzero integers. RepetitionIdTypes is the SourceCode of
            // each mapping in stored order.
            results.Add(new AnalysisResult
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                EventTypeId = reader.IsDBNull(2) ? null : reader.GetString(2),
                FieldPath = reader.GetString(3),
                FieldName = reader.IsDBNull(4) ? null : reader.GetString(4),
                SpecAcceptableValues = specJson != null ? JsonSerializer.Deserialize<List<string>>(specJson, jsonOptions) : null,
                SourceUniqueValues = sourceJson != null ? JsonSerializer.Deserialize<List<string>>(sourceJson, jsonOptions) : null,
                MatchStatus = ParseMatchStatus(reader.GetString(7)),
                TranslationNotes = reader.IsDBNull(8) ? null : reader.GetString(8),
                SourcePresent = reader.GetInt32(9) != 0,
                AnalyzedAt = DateTime.TryParse(reader.GetString(10), out var dt) ? dt : DateTime.UtcNow,
                UserNotes = reader.FieldCount > 11 && !reader.IsDBNull(11) ? reader.GetString(11) : null,
                IsExcluded = reader.FieldCount > 12 && !reader.IsDBNull(12) && reader.GetInt32(12) != 0,
                SegmentName = reader.FieldCount > 13 && !reader.IsDBNull(13) ? reader.GetString(13) : null,
                DataType = reader.FieldCount > 14 && !reader.IsDBNull(14) ? reader.GetString(14) : null,
                Optionality = reader.FieldCount > 15 && !reader.IsDBNull(15) ? reader.GetString(15) : "UNKNOWN",
                IsRepeating = reader.FieldCount > 16 && !reader.IsDBNull(16) && reader.GetInt32(16) != 0,
                IdTypeCodeMappings = idTypeMappings,
                RepetitionIdTypes = idTypeMappings?.Select(m => m.SourceCode).ToList(),
                IsIdTypeMappingPrimary = reader.FieldCount > 18 && !reader.IsDBNull(18) && reader.GetInt32(18) != 0,
                IsSourceOnly = reader.FieldCount > 19 && !reader.IsDBNull(19) && reader.GetInt32(19) != 0,
                CxXcnRole = reader.FieldCount > 20 && !reader.IsDBNull(20) && Enum.TryParse<CxXcnRole>(reader.GetString(20), out var role) ? role : CxXcnRole.None,
                SourceComponentSeparators = reader.FieldCount > 21 && !reader.IsDBNull(21) ? reader.GetString(21) : null
            });
        }

        return results;
    }

    public async Task<List<PlanEventType>> GetEventTypesAsync(string planId, CancellationToken ct = default)
    {
        var result = new List<PlanEventType>();

        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);

        await using var cmd = conn.CreateCommand();
        // SortOrder sets the order of the returned list, which callers receive as is.
        cmd.CommandText = "SELECT Id, PlanId, EventType, DisplayName, TriggerEvents, IsSelected, Direction, InboundConnectionName, OutboundConnectionName, InterfaceName, SortOrder FROM PlanEventTypes WHERE PlanId = @planId ORDER BY SortOrder";
        cmd.Parameters.AddWithValue("@planId", planId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // TriggerEvents is parsed with default serializer options, not jsonOptions. A NULL
            // column or the JSON literal null both yield an empty list, so TriggerEvents is never
            // null.
            var triggerEventsJson = reader.IsDBNull(4) ? null : reader.GetString(4);
            // Direction is matched case-insensitively, and unrecognized text falls back to
            // Inbound. Columns 7 to 9 are read without a NULL check, so they must hold text.
            result.Add(new PlanEventType
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                EventType = reader.GetString(2),
                DisplayName = reader.IsDBNull(3) ? null : reader.GetString(3),
                TriggerEvents = triggerEventsJson == null
                    ? new List<string>()
                    : JsonSerializer.Deserialize<List<string>>(triggerEventsJson) ?? new List<string>(),
                IsSelected = reader.GetInt32(5) != 0,
                Direction = Enum.TryParse<InterfaceDirection>(reader.GetString(6), true, out var inboundDirection)
                    ? inboundDirection
                    : InterfaceDirection.Inbound,
                InboundConnectionName = reader.GetString(7),
                OutboundConnectionName = reader.GetString(8),
                InterfaceName = reader.GetString(9),
                SortOrder = reader.GetInt32(10),
            });
        }
        return result;
    }

    public async Task<List<SpecExampleMessage>> GetExampleMessagesAsync(string planId, CancellationToken ct = default)
    {
        var result = new List<SpecExampleMessage>();
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct);
        await using var cmd = conn.CreateCommand();
        // Rows come back grouped by MessageType and then ordered by ExamplePart within each type.
        // ExamplePart may be NULL, and RawMessage is returned unparsed.
        cmd.CommandText = "SELECT Id, PlanId, MessageType, ExamplePart, RawMessage FROM SpecExampleMessages WHERE PlanId = @planId ORDER BY MessageType, ExamplePart";
        cmd.Parameters.AddWithValue("@planId", planId);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(new SpecExampleMessage
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                MessageType = reader.GetString(2),
                ExamplePart = reader.IsDBNull(3) ? null : reader.GetString(3),
                RawMessage = reader.GetString(4),
            });
        }
        return result;
    }
}
