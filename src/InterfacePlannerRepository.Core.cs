/*
 * Writes plan event types and analysis results into a SQLite database, using statement texts held
 * in InterfacePlannerSchema. Every call opens and disposes its own connection from
 * ConnectionString, so calls share no open connection or pending state. An event type is written
 * with a single statement and no explicit transaction. A batch of results runs inside one
 * transaction. Both methods map values the same way: missing values become DBNull, booleans become
 * 1 or 0, collections become JSON text, and enums become text.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo
{
    public sealed partial class InterfacePlannerRepository : IDisposable
    {
        /// <summary>
        /// Writes exactly one row per call, so saving several event types means several separate
        /// connections and commits.
        /// </summary>
        public async Task SaveEventTypeAsync(
            PlanEventType eventType,
            CancellationToken cancellationToken = default)
        {
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(cancellationToken);

            await using var command = connection.CreateCommand();
            command.CommandText = InterfacePlannerSchema.PlanEventTypeUpsertSql;
            command.Parameters.AddWithValue("@id", eventType.Id);
            command.Parameters.AddWithValue("@plan_id", eventType.PlanId);
            command.Parameters.AddWithValue("@event_type", eventType.EventType);
            command.Parameters.AddWithValue("@display_name", (object?)eventType.DisplayName ?? DBNull.Value);
            // A list with no entries is stored as NULL rather than as "[]", so reading code cannot
            // tell an empty list from an unset one. This serialization uses default options,
            // unlike the result fields below, which pass jsonOptions.
            command.Parameters.AddWithValue("@trigger_event", eventType.TriggerEvents.Count > 0
                ? JsonSerializer.Serialize(eventType.TriggerEvents)
                : DBNull.Value);
            command.Parameters.AddWithValue("@is_selected", eventType.IsSelected ? 1 : 0);
            // Direction is stored as its enum member name in lower case, using invariant casing so
            // the stored text does not depend on the machine's culture.
            command.Parameters.AddWithValue("@direction", eventType.Direction.ToString().ToLowerInvariant());
            command.Parameters.AddWithValue("@inbound_connection_name", eventType.InboundConnectionName);
            command.Parameters.AddWithValue("@outbound_connection_name", eventType.OutboundConnectionName);
            command.Parameters.AddWithValue("@interface_name", eventType.InterfaceName);
            command.Parameters.AddWithValue("@sort_order", eventType.SortOrder);
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public async Task SaveAnalysisResultsAsync(
            List<AnalysisResult> results,
            CancellationToken cancellationToken = default)
        {
            // An empty batch returns before any connection or transaction is created, so nothing
            // touches the database.
            if (results.Count == 0) return;

            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

            try
            {
                foreach (var result in results)
                {
                    await using var command = connection.CreateCommand();
                    // Microsoft.Data.Sqlite refuses to run a command on a connection with a
                    // pending transaction unless that transaction is assigned to it. The cast is
                    // needed because BeginTransactionAsync returns the base DbTransaction type.
                    command.Transaction = (SqliteTransaction)transaction;
                    command.CommandText = InterfacePlannerSchema.AnalysisResultUpsertSql;
                    command.Parameters.AddWithValue("@id", result.Id);
                    command.Parameters.AddWithValue("@plan_id", result.PlanId);
                    command.Parameters.AddWithValue("@event_type_id", (object?)result.EventTypeId ?? DBNull.Value);
                    command.Parameters.AddWithValue("@field_path", result.FieldPath);
                    command.Parameters.AddWithValue("@field_name", (object?)result.FieldName ?? DBNull.Value);
                    // With the null-conditional operator, a null collection gives a null Count,
                    // and the comparison with zero is then false. So null and empty both become
                    // NULL; for example, an empty list and a missing list are stored alike.
                    command.Parameters.AddWithValue("@spec_acceptable_values", result.SpecAcceptableValues?.Count > 0
                        ? JsonSerializer.Serialize(result.SpecAcceptableValues, jsonOptions)
                        : DBNull.Value);
                    command.Parameters.AddWithValue("@source_unique_values", result.SourceUniqueValues?.Count > 0
                        ? JsonSerializer.Serialize(result.SourceUniqueValues, jsonOptions)
                        : DBNull.Value);
                    command.Parameters.AddWithValue("@match_status", FormatMatchStatus(result.MatchStatus));
                    command.Parameters.AddWithValue("@translation_notes", (object?)result.TranslationNotes ?? DBNull.Value);
                    command.Parameters.AddWithValue("@source_present", result.SourcePresent ? 1 : 0);
                    // The "O" round-trip format writes an ISO 8601 text that keeps fractional
                    // seconds and time-zone information, so the value can be parsed back exactly.
                    command.Parameters.AddWithValue("@analyzed_at", result.AnalyzedAt.ToString("O", CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@user_notes", (object?)result.UserNotes ?? DBNull.Value);
                    command.Parameters.AddWithValue("@is_excluded", result.IsExcluded ? 1 : 0);
                    command.Parameters.AddWithValue("@segment_name", (object?)result.SegmentName ?? DBNull.Value);
                    command.Parameters.AddWithValue("@data_type", (object?)result.DataType ?? DBNull.Value);
                    command.Parameters.AddWithValue("@optionality", (object?)result.Optionality ?? DBNull.Value);
                    command.Parameters.AddWithValue("@is_repeating", result.IsRepeating ? 1 : 0);
                    command.Parameters.AddWithValue("@id_type_code_mappings", result.IdTypeCodeMappings?.Count > 0
                        ? JsonSerializer.Serialize(result.IdTypeCodeMappings, jsonOptions)
                        : DBNull.Value);
                    command.Parameters.AddWithValue("@is_id_type_mapping_primary", result.IsIdTypeMappingPrimary ? 1 : 0);
                    command.Parameters.AddWithValue("@is_source_only", result.IsSourceOnly ? 1 : 0);
                    // None is stored as NULL; any other role is stored as its enum name with its
                    // original casing, unlike direction, which is lower-cased.
                    command.Parameters.AddWithValue("@cx_xcn_role", result.CxXcnRole != CxXcnRole.None
                        ? result.CxXcnRole.ToString()
                        : DBNull.Value);
                    command.Parameters.AddWithValue("@source_component_separators", (object?)result.SourceComponentSeparators ?? DBNull.Value);
                    await command.ExecuteNonQueryAsync(cancellationToken);
                }

                // The commit is reached only after every row has run, so the batch is saved
                // entirely or not at all.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Rolling back undoes any rows already written in this batch. The bare throw then
                // rethrows the original exception with its stack trace intact.
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
    }
}
