/*
 * Each method opens its own SQLite connection, runs one parameterized UPDATE on the
 * interface_plans row whose id equals the result's Id, and disposes the connection when it
 * returns. One method writes the notes and exclusion flag, and the other writes the code mappings
 * as JSON using the class's jsonOptions. They touch different columns, so they can be called in
 * either order.
 */
using WelviRo;
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelviRo
{
    public sealed partial class InterfacePlannerRepository : IDisposable
    {
        public async Task UpdateUserNotesAndExclusionAsync(AnalysisResult r, CancellationToken ct)
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "UPDATE interface_plans SET user_notes = @notes, is_excluded = @ex WHERE id = @idx";

            cmd.Parameters.AddWithValue("@idx", r.Id);
            // The object cast lets both sides of ?? share a type, so a null note is stored as SQL
            // NULL.
            cmd.Parameters.AddWithValue("@notes", (object?)r.UserNotes ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ex", r.IsExcluded ? 1 : 0);

            // If no row has that id, nothing changes and no error is raised, because the
            // affected-row count is ignored.
            await cmd.ExecuteNonQueryAsync(ct);
        }


        // ------------------------------------------------------------
        // Persist IDTYPE mappings
        // ------------------------------------------------------------
        public async Task UpdateIdTypeCodeMappingsAsync(AnalysisResult r, CancellationToken ct)
        {
            await using var conn = new SqliteConnection(ConnectionString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "UPDATE interface_plans SET idtype_mappings_json = @json WHERE id = @idx";

            cmd.Parameters.AddWithValue("@idx", r.Id);
            // A null or empty mapping collection gives null > 0 or 0 > 0, which is false, so the
            // column is cleared to NULL instead of holding an empty JSON value.
            cmd.Parameters.AddWithValue("@json",
                r.IdTypeCodeMappings?.Count > 0
                    ? System.Text.Json.JsonSerializer.Serialize(r.IdTypeCodeMappings, jsonOptions)
                    : (object)DBNull.Value);

            await cmd.ExecuteNonQueryAsync(ct);
        }
    }
}
