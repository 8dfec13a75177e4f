/*
 * Updates one stored record's notes over a fresh SQLite connection that is disposed when the call
 * ends, choosing the statement by whether notes is null and binding the planner id in both cases.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository : IDisposable
{
    /// <summary>
    /// Updates the notes for a single row. A null value runs the statement
    /// that does not take a notes parameter.
    /// </summary>
    public async Task UpdateNotesAsync(string plannerId, string? notes, CancellationToken ct = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);

        await using var cmd = connection.CreateCommand();
        // An empty string is not null, so it still takes the BAA statement and binds the notes
        // parameter.
        cmd.CommandText = notes != null ? Resources2.UiStrings.BAA() : Resources2.UiStrings.azz();
        cmd.Parameters.AddWithValue(Resources2.UiStrings.azT(), plannerId);
        if (notes != null)
        {
            cmd.Parameters.AddWithValue(Resources2.UiStrings.azt(), notes);
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }
}
