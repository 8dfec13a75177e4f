/*
 * Writes interface plans, generated reports, imported source files and batches of example messages
 * to the SQLite database at ConnectionString. Each method opens its own connection, binds an
 * object's properties to parameters named after InterfacePlannerSchema columns and runs one of
 * that schema's SQL statements. Optional values are bound as DBNull, timestamps as invariant
 * round-trip text and enums as lowercase names. Only the example-message batch shares a
 * transaction across its inserts; the other methods each run one statement with no explicit
 * transaction.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository : IDisposable
{
    /// <summary>
    /// Inserts every message in one transaction, so either all rows are committed or none are.
    /// </summary>
    public async Task SaveSpecExampleMessagesAsync(List<SpecExampleMessage> messages, CancellationToken cancellationToken = default)
    {
        // An empty list returns before any connection is opened, so nothing is written and no
        // transaction is started.
        if (messages.Count == 0)
            return;

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // The transaction belongs to this connection, so every command in the loop must run on the
        // same connection.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        try
        {
            foreach (var row in messages)
            {
                // A new command is built and disposed for each row, with its parameters bound
                // again from scratch.
                await using var cmd = connection.CreateCommand();
                // BeginTransactionAsync returns the base DbTransaction type, so it is cast to
                // SqliteTransaction to match the command's Transaction property. The provider
                // rejects a command that runs outside the connection's open transaction.
                cmd.Transaction = (SqliteTransaction)transaction;
                cmd.CommandText = InterfacePlannerSchema.InsertSpecExampleMessageSql;
                cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Id.Name, row.Id);
                cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.PlanId.Name, row.PlanId);
                // A null optional value is bound as DBNull, so the column is stored as SQL NULL.
                cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.EventTypeId.Name, (object?)row.EventTypeId ?? DBNull.Value);
                cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.RawMessage.Name, row.RawMessage);
                cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.SourceDocumentId.Name, (object?)row.SourceDocumentId ?? DBNull.Value);
                cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Description.Name, (object?)row.Description ?? DBNull.Value);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }
        catch
        {
            // Any failure, including cancellation, rolls back the earlier inserts of this batch,
            // leaving none of its rows stored.
            await transaction.RollbackAsync(cancellationToken);
            // The bare throw rethrows the original exception with its stack trace intact.
            throw;
        }
    }

    public async Task SaveInterfacePlanAsync(InterfacePlan plan, CancellationToken cancellationToken = default)
    {
        // UpdatedAt is set on the caller's object before the write. The caller sees the new time
        // even if the statement then fails.
        plan.UpdatedAt = DateTime.UtcNow;
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = InterfacePlannerSchema.UpsertInterfacePlanSql;
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Id.Name, plan.Id);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Name.Name, plan.Name);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Description.Name, (object?)plan.Description ?? DBNull.Value);
        // The "O" format with the invariant culture writes the same round-trip text whatever the
        // user's locale is.
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.CreatedAt.Name, plan.CreatedAt.ToString("O", CultureInfo.InvariantCulture));
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.UpdatedAt.Name, plan.UpdatedAt.ToString("O", CultureInfo.InvariantCulture));
        // The enum name is stored in lowercase, so a member named Active would be written as
        // active.
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Status.Name, plan.Status.ToString().ToLowerInvariant());
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task SavePlanReportAsync(GeneratedReport report, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = InterfacePlannerSchema.UpsertPlanReportSql;
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Id.Name, report.Id);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.PlanId.Name, report.PlanId);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.ReportName.Name, report.ReportName);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.ReportData.Name, report.ReportData);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.GeneratedAt.Name, report.GeneratedAt.ToString("O", CultureInfo.InvariantCulture));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task SaveSourceFileAsync(SourceFile file, CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = InterfacePlannerSchema.UpsertSourceFileSql;
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Id.Name, file.Id);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.PlanId.Name, file.PlanId);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.FilePath.Name, file.FilePath);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.FileName.Name, file.FileName);
        // FileType is stored as its lowercase enum name, the same way a plan's Status is.
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.FileType.Name, file.FileType.ToString().ToLowerInvariant());
        // FileSize, Sha256 and ExtractedContent may each be null and are then stored as SQL NULL.
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.FileSize.Name, (object?)file.FileSize ?? DBNull.Value);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.Sha256.Name, (object?)file.Sha256 ?? DBNull.Value);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.ExtractedContent.Name, (object?)file.ExtractedContent ?? DBNull.Value);
        cmd.Parameters.AddWithValue(InterfacePlannerSchema.Columns.ImportedAt.Name, file.ImportedAt.ToString("O", CultureInfo.InvariantCulture));
        await cmd.ExecuteNonQueryAsync(cancellationToken);
    }
}
