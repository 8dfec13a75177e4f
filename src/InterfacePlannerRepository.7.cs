/*
 * Writes a plan's analysis results and its unique source values to SQLite. Each method opens its
 * own connection and runs all of its SQL in one transaction, so a failure leaves the earlier rows
 * untouched. ReplaceAnalysisResultsAsync first reads the id-type code mappings already stored for
 * the plan and event type. It copies their IsMapped flags onto the incoming results, matched by
 * field path and code, then deletes the old rows and inserts the new ones. SaveSourceValuesAsync
 * does the same delete-then-insert with no carry-over. The read must come before the delete, or
 * there is nothing left to preserve.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository : IDisposable
{
    /// <summary>
    /// Sets IsMapped on the IdTypeCodeMapping objects inside the caller's results before saving
    /// them, so the caller's own list holds the restored flags when this returns.
    /// </summary>
    public async Task ReplaceAnalysisResultsAsync(string planId, string eventTypeId, List<AnalysisResult> results, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(cancellationToken);
        // The read, the delete and every insert share this transaction. Microsoft.Data.Sqlite
        // requires each command on a connection with an open transaction to have that transaction
        // assigned, which is why every command below sets Transaction.
        await using DbTransaction transaction = await conn.BeginTransactionAsync(cancellationToken);
        try
        {
            // Preserve user-applied approved code mappings across re-analysis.
            Dictionary<string, Dictionary<string, bool>> mappingsByField = new Dictionary<string, Dictionary<string, bool>>(StringComparer.OrdinalIgnoreCase);
            await using (SqliteCommand prevCmd = conn.CreateCommand())
            {
                prevCmd.Transaction = (SqliteTransaction)transaction;
                // The IS NOT NULL filter guarantees that GetString on column 1 never meets a NULL.
                prevCmd.CommandText = "\r\n                    SELECT FieldPath, IdTypeCodeMappingsJson\r\n                    FROM interface_plan_analysis_results\r\n                    WHERE PlanId = @PlanId AND EventTypeId = @EventTypeId\r\n                      AND IdTypeCodeMappingsJson IS NOT NULL";
                prevCmd.Parameters.AddWithValue("@PlanId", planId);
                prevCmd.Parameters.AddWithValue("@EventTypeId", eventTypeId);
                await using SqliteDataReader prevReader = await prevCmd.ExecuteReaderAsync(cancellationToken);
                while (await prevReader.ReadAsync(cancellationToken))
                {
                    // Column 0 is FieldPath, which becomes the outer dictionary key.
                    string fourthSiteMultiplier = prevReader.GetString(0);
                    string json = prevReader.GetString(1);
                    try
                    {
                        // If a stored JSON value fails to parse, the empty catch skips that row,
                        // so only that field loses its earlier flags and the whole call does not
                        // fail. A stored JSON null gives a null list and is skipped too.
                        List<IdTypeCodeMapping>? list = JsonSerializer.Deserialize<List<IdTypeCodeMapping>>(json, jsonOptions);
                        if (list == null)
                        {
                            continue;
                        }

                        Dictionary<string, bool> val = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                        foreach (IdTypeCodeMapping item in list)
                        {
                            // Blank codes are ignored. When codes repeat, the last one wins:
                            // [MR:true, mr:false] ends as MR → false.
                            if (!string.IsNullOrWhiteSpace(item.Code))
                            {
                                val[item.Code] = item.IsMapped;
                            }
                        }

                        // If two rows have field paths that differ only in case, the row read
                        // later replaces the earlier one.
                        mappingsByField[fourthSiteMultiplier] = val;
                    }
                    catch (JsonException)
                    {
                    }
                }
            }

            foreach (AnalysisResult result in results)
            {
                // A result keeps the flags the analysis gave it when it has no mappings or its
                // field had no stored mappings.
                if (result.IdTypeCodeMappings == null || result.IdTypeCodeMappings.Count == 0 || !mappingsByField.TryGetValue(result.FieldPath, out Dictionary<string, bool>? newState))
                {
                    continue;
                }

                foreach (IdTypeCodeMapping item2 in result.IdTypeCodeMappings)
                {
                    // Only codes that existed before take their old flag. New codes keep their
                    // incoming value, and old codes that are gone are dropped. For example, stored
                    // {MR:true, SS:false} and incoming [MR:false, PI:false] give MR true and PI
                    // false.
                    if (newState.TryGetValue(item2.Code, out var value))
                    {
                        item2.IsMapped = value;
                    }
                }
            }

            // This runs only after the read above, because it removes the rows that the stored
            // flags came from.
            await using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)transaction;
                cmd.CommandText = "\r\n                    DELETE FROM interface_plan_analysis_results\r\n                    WHERE PlanId = @PlanId AND EventTypeId = @EventTypeId";
                cmd.Parameters.AddWithValue("@PlanId", planId);
                cmd.Parameters.AddWithValue("@EventTypeId", eventTypeId);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // One command per row, all inside the transaction, so no new row is visible until the
            // commit.
            foreach (AnalysisResult result in results)
            {
                await using SqliteCommand cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)transaction;
                cmd.CommandText = "\r\n                    INSERT INTO interface_plan_analysis_results\r\n                        (Id, PlanId, EventTypeId, FieldPath, FieldName, SpecAcceptableValues, SourceUniqueValues, MatchStatus, TranslationNotes, SourcePresent, AnalyzedAt, UserNotes, IsExcluded, SegmentName, DataType, Optionality, IsRepeating, IdTypeCodeMappingsJson, IsIdTypeMappingPrimary, IsSourceOnly, CxXcnRole, SourceComponentSeparators)\r\n                    VALUES\r\n                        (@Id, @PlanId, @EventTypeId, @FieldPath, @FieldName, @SpecAcceptableValues, @SourceUniqueValues, @MatchStatus, @TranslationNotes, @SourcePresent, @AnalyzedAt, @UserNotes, @IsExcluded, @SegmentName, @DataType, @Optionality, @IsRepeating, @IdTypeCodeMappingsJson, @IsIdTypeMappingPrimary, @IsSourceOnly, @CxXcnRole, @SourceComponentSeparators)";
                // Id, PlanId and EventTypeId come from each result, not from the method arguments.
                // A later call's delete finds these rows only when those values equal the planId
                // and eventTypeId it is given.
                cmd.Parameters.AddWithValue("@Id", result.Id);
                cmd.Parameters.AddWithValue("@PlanId", result.PlanId);
                cmd.Parameters.AddWithValue("@EventTypeId", (object?)result.EventTypeId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@FieldPath", result.FieldPath);
                cmd.Parameters.AddWithValue("@FieldName", (object?)result.FieldName ?? DBNull.Value);
                // A null collection and an empty collection are both stored as NULL, so a reader
                // cannot tell them apart.
                cmd.Parameters.AddWithValue("@SpecAcceptableValues", result.SpecAcceptableValues == null || result.SpecAcceptableValues.Count <= 0
                    ? DBNull.Value
                    : JsonSerializer.Serialize(result.SpecAcceptableValues, jsonOptions));
                cmd.Parameters.AddWithValue("@SourceUniqueValues", result.SourceUniqueValues == null || result.SourceUniqueValues.Count <= 0
                    ? DBNull.Value
                    : JsonSerializer.Serialize(result.SourceUniqueValues, jsonOptions));
                cmd.Parameters.AddWithValue("@MatchStatus", FormatMatchStatus(result.MatchStatus));
                cmd.Parameters.AddWithValue("@TranslationNotes", (object?)result.TranslationNotes ?? DBNull.Value);
                // Booleans are stored as the integers 1 and 0.
                cmd.Parameters.AddWithValue("@SourcePresent", result.SourcePresent ? 1 : 0);
                // The "o" format writes round-trip ISO 8601 text that keeps full precision and the
                // time zone information.
                cmd.Parameters.AddWithValue("@AnalyzedAt", result.AnalyzedAt.ToString("o"));
                cmd.Parameters.AddWithValue("@UserNotes", (object?)result.UserNotes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IsExcluded", result.IsExcluded ? 1 : 0);
                cmd.Parameters.AddWithValue("@SegmentName", (object?)result.SegmentName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@DataType", (object?)result.DataType ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@Optionality", (object?)result.Optionality ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@IsRepeating", result.IsRepeating ? 1 : 0);
                // This is serialized after the flags were restored above, so the stored JSON
                // carries the IsMapped values the user had already approved.
                cmd.Parameters.AddWithValue("@IdTypeCodeMappingsJson", result.IdTypeCodeMappings == null || result.IdTypeCodeMappings.Count <= 0
                    ? DBNull.Value
                    : JsonSerializer.Serialize(result.IdTypeCodeMappings, jsonOptions));
                cmd.Parameters.AddWithValue("@IsIdTypeMappingPrimary", result.IsIdTypeMappingPrimary ? 1 : 0);
                cmd.Parameters.AddWithValue("@IsSourceOnly", result.IsSourceOnly ? 1 : 0);
                SqliteParameterCollection parameters = cmd.Parameters;
                object value2;
                // CxXcnRole.None is stored as NULL and any other role as its enum name. Reading a
                // row back therefore has to treat NULL as None.
                if (result.CxXcnRole != CxXcnRole.None)
                {
                    value2 = result.CxXcnRole.ToString();
                }
                else
                {
                    value2 = DBNull.Value;
                }

                parameters.AddWithValue("@CxXcnRole", value2);
                SqliteParameterCollection parameters2 = cmd.Parameters;
                value2 = result.SourceComponentSeparators;
                // Null separators are stored as NULL; any other string is stored as is.
                if (value2 == null)
                {
                    value2 = DBNull.Value;
                }

                parameters2.AddWithValue("@SourceComponentSeparators", value2);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            // The commit is reached only after every insert succeeds. Any exception before this
            // point, including cancellation, goes to the catch.
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Rolling back restores the deleted rows, so a failed insert leaves the earlier
            // results and their flags in place. The bare throw rethrows the original exception
            // unchanged.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Replaces the plan's unique source value rows in one transaction: it deletes them, then
    /// inserts one row per value, carrying nothing over.
    /// </summary>
    public async Task SaveSourceValuesAsync(string planId, string eventTypeId, List<SourceUniqueValue> values, CancellationToken cancellationToken = default)
    {
        await using SqliteConnection conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using DbTransaction transaction = await conn.BeginTransactionAsync(cancellationToken);
        try
        {
            await using (SqliteCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = (SqliteTransaction)transaction;
                cmd.CommandText = "\r\n                    DELETE FROM interface_plan_source_unique_values\r\n                    WHERE PlanId = @PlanId AND EventTypeId = @EventTypeId";
                cmd.Parameters.AddWithValue("@PlanId", planId);
                cmd.Parameters.AddWithValue("@EventTypeId", eventTypeId);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            {
                using IEnumerator<SourceUniqueValue> enumerator = values.GetEnumerator();
                // With an empty list the loop runs zero times, so the commit leaves the plan and
                // event type with no rows.
                while (enumerator.MoveNext())
                {
                    SourceUniqueValue suv = enumerator.Current;
                    await using (SqliteCommand cmd2 = conn.CreateCommand())
                    {
                        cmd2.Transaction = (SqliteTransaction)transaction;
                        cmd2.CommandText = "\r\n                    INSERT INTO interface_plan_source_unique_values (Id, PlanId, EventTypeId, InboundFile, SourceValue, OccurrenceCount, CreatedAt, ParsedValueJson)\r\n                    VALUES (@Id, @PlanId, @EventTypeId, @InboundFile, @SourceValue, @OccurrenceCount, @CreatedAt, @ParsedValueJson)";
                        cmd2.Parameters.AddWithValue("@Id", suv.Id);
                        // PlanId comes from each value, not from the planId argument.
                        cmd2.Parameters.AddWithValue("@PlanId", suv.PlanId);
                        cmd2.Parameters.AddWithValue("@EventTypeId", eventTypeId);
                        cmd2.Parameters.AddWithValue("@InboundFile", suv.InboundFile);
                        cmd2.Parameters.AddWithValue("@SourceValue", suv.SourceValue);
                        cmd2.Parameters.AddWithValue("@OccurrenceCount", suv.OccurrenceCount);
                        // Uses the same round-trip timestamp text as AnalyzedAt.
                        cmd2.Parameters.AddWithValue("@CreatedAt", suv.CreatedAt.ToString("o"));
                        SqliteParameterCollection parameters = cmd2.Parameters;
                        string? parsedValueJson = suv.ParsedValueJson;
                        object value;
                        // ParsedValueJson is already text and is stored as given, with no
                        // serialization here; null becomes NULL.
                        if (parsedValueJson != null)
                        {
                            value = parsedValueJson;
                        }
                        else
                        {
                            value = DBNull.Value;
                        }

                        parameters.AddWithValue("@ParsedValueJson", value);
                        await cmd2.ExecuteNonQueryAsync(cancellationToken);
                    }
                }
            }

            // Nothing is committed unless the delete and every insert succeed.
            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // The rollback restores the deleted rows, then the original exception is rethrown to
            // the caller.
            await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }
}
