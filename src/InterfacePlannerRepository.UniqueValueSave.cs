/*
 * Writes one loaded_source row and the merged field values of a sample set to the local SQLite
 * database in a single transaction. Every command is bound to the same transaction, so the commit
 * at the end makes all rows visible together. Any exception rolls them all back and is then
 * rethrown.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository : IDisposable
{
    public async Task SaveUniqueValuesAsync(
        string planId,
        string eventTypeId,
        List<SourceUniqueValue> sourceValues,
        CancellationToken ct)
    {
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        await using DbTransaction tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);
        try
        {
            await using (SqliteCommand cmd = conn.CreateCommand())
            {
                // Microsoft.Data.Sqlite rejects a command on a connection with a pending
                // transaction unless the command is tied to that transaction.
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = @"INSERT INTO loaded_source (SourceLabel, MessageDataBase64) VALUES (@planId, @eventTypeId)";
                cmd.Parameters.AddWithValue("@planId", planId);
                cmd.Parameters.AddWithValue("@eventTypeId", eventTypeId);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // Deduplicate at the application level: aggregate by the
            // composite key (PlanId, EventTypeId, FieldPath, Value), sum
            // the OccurrenceCount, then insert one row per key.
            IEnumerable<SourceUniqueValue> uniqueValues = sourceValues
                .GroupBy(v => (v.PlanId, v.EventTypeId, v.FieldPath, v.Value))
                .Select(g => new SourceUniqueValue
                {
                    PlanId = g.Key.PlanId,
                    EventTypeId = g.Key.EventTypeId,
                    FieldPath = g.Key.FieldPath,
                    Value = g.Key.Value,
                    OccurrenceCount = g.Sum(v => v.OccurrenceCount)
                });

            // The grouping is deferred and runs here, once. Each row takes PlanId and EventTypeId
            // from its item, not from the method arguments. For example, two items with equal keys
            // and counts 2 and 3 become one row with count 5. An empty list inserts nothing here,
            // but the loaded_source row is still committed.
            foreach (SourceUniqueValue item in uniqueValues)
            {
                await using SqliteCommand cmd = conn.CreateCommand();
                cmd.Transaction = (SqliteTransaction)tx;
                cmd.CommandText = @"
INSERT INTO source_unique_value (PlanId, EventTypeId, FieldPath, Value, OccurrenceCount)
VALUES (@planId, @eventTypeId, @fieldPath, @value, @occ)";
                cmd.Parameters.AddWithValue("@planId", item.PlanId);
                // A null EventTypeId is stored as SQL NULL.
                cmd.Parameters.AddWithValue("@eventTypeId", item.EventTypeId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@fieldPath", item.FieldPath);
                cmd.Parameters.AddWithValue("@value", item.Value);
                cmd.Parameters.AddWithValue("@occ", item.OccurrenceCount);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await tx.RollbackAsync(ct).ConfigureAwait(false);
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }
    }
}
