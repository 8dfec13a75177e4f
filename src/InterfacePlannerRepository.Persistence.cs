/*
 * Writes notes for one unique-value row over its own short-lived SQLite connection; a single null
 * check on notes picks both the command text and whether the notes parameter is bound.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository
{
    /// <summary>
    /// Writes the notes of a unique-value row. Without notes, the statement
    /// that omits the notes parameter is used instead.
    /// </summary>
    public async Task UpdateUniqueValueNotesAsync(string plannerId, string? notes, CancellationToken ct = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(ct);

        await using var command = connection.CreateCommand();
        // Computed once so the statement choice and the binding below cannot disagree; an empty
        // string counts as notes.
        var hasNotes = notes != null;
        command.CommandText = hasNotes ? Resources2.UiStrings.BAB() : Resources2.UiStrings.BAa();
        command.Parameters.AddWithValue(Resources2.UiStrings.azT(), plannerId);
        if (hasNotes)
        {
            command.Parameters.AddWithValue(Resources2.UiStrings.azt(), notes);
        }

        await command.ExecuteNonQueryAsync(ct);
    }
}
