/*
 * Reports whether stored analysis results exist for a key, and brings an existing database's
 * layout up to date. HasAnalysisResultsAsync opens its own connection for each call, runs one
 * scalar query with the key bound as a parameter, and compares the result to zero. CreateSchema
 * works on a connection the caller has already opened. It runs one setup command, then a fixed
 * series of ExecuteParameterized calls, a conditional rename, more such calls, and a final
 * command. Every step shares that connection in order, so later steps see what earlier ones
 * changed.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository : IDisposable
{
    public async Task<bool> HasAnalysisResultsAsync(CancellationToken cancellationToken, string key)
    {
        // Each call gets a fresh connection that is disposed on return, so no state is shared
        // between calls.
        await using SqliteConnection connection = new(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = Resources2.UiStrings.BAj();
        command.Parameters.AddWithValue(Resources2.UiStrings.azT(), key);
        // SQLite returns integers as Int64, so the scalar has to be one for this unboxing to work.
        // A null or other type throws here instead of returning false. Any value above zero gives
        // true.
        return (long)(await command.ExecuteScalarAsync(cancellationToken))! > 0L;
    }

    /// <summary>
    /// The caller owns the connection and must open it first, because no step here opens or closes
    /// it.
    /// </summary>
    private static async Task CreateSchema(SqliteConnection connection, CancellationToken cancellationToken)
    {
        await using SqliteCommand pragmaCommand = connection.CreateCommand();
        pragmaCommand.CommandText = Resources2.UiStrings.BAb();
        await pragmaCommand.ExecuteNonQueryAsync(cancellationToken);

        // Each call passes a first argument, a second argument that changes from call to call, and
        // one of two third arguments, BAD or BAE.
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAc(),
            Resources2.UiStrings.BAD(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAd(),
            Resources2.UiStrings.BAE(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAe(),
            Resources2.UiStrings.BAD(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.HC(),
            Resources2.UiStrings.BAD(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.HD(),
            Resources2.UiStrings.BAD(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.Hd(),
            Resources2.UiStrings.BAE(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAF(),
            Resources2.UiStrings.BAD(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAf(),
            Resources2.UiStrings.BAE(),
            cancellationToken);

        // The rename is tried only when the BAG item is absent and the BAg item is present. On
        // later runs the first check fails, so the step is skipped.
        if (!await Exists(connection, Resources2.UiStrings.BAC(), Resources2.UiStrings.BAG(), cancellationToken)
            && await Exists(connection, Resources2.UiStrings.BAC(), Resources2.UiStrings.BAg(), cancellationToken))
        {
            try
            {
                await using SqliteCommand renameCommand = connection.CreateCommand();
                renameCommand.CommandText = Resources2.UiStrings.BAH();
                await renameCommand.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (SqliteException)
            {
                // A failed rename is ignored only if BAG exists by now. Any other failure is
                // rethrown and stops CreateSchema.
                if (!await Exists(connection, Resources2.UiStrings.BAC(), Resources2.UiStrings.BAG(), cancellationToken))
                {
                    throw;
                }
            }
        }

        // This call comes after the rename step, so it finds BAG whichever way it came to exist.
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAG(),
            Resources2.UiStrings.BAE(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAh(),
            Resources2.UiStrings.BAD(),
            cancellationToken);
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAC(),
            Resources2.UiStrings.BAI(),
            Resources2.UiStrings.BAD(),
            cancellationToken);
        // This call is the only one whose first argument is BAi instead of BAC.
        await ExecuteParameterized(
            connection,
            Resources2.UiStrings.BAi(),
            Resources2.UiStrings.gX(),
            Resources2.UiStrings.BAD(),
            cancellationToken);

        // This command runs last, after every earlier step has finished on the same connection.
        await using SqliteCommand indexCommand = connection.CreateCommand();
        indexCommand.CommandText = Resources2.UiStrings.BAJ();
        await indexCommand.ExecuteNonQueryAsync(cancellationToken);
    }
}
