/*
 * Sets up and reads a local SQLite store of interface plans, their ordered steps and their
 * imported specification documents. InitializeAsync must run first: it makes the data folder, runs
 * the table-creation script and then CreateSchema on the same connection. Each load method opens
 * its own short-lived connection from ConnectionString, reads every row and returns a fully built
 * list, so no connection or reader outlives a call. Plan loading also folds in a per-plan
 * pass/fail summary drawn from AnalysisResults rows.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class InterfacePlannerRepository : IDisposable
{
    /// <summary>
    /// The order matters here: the folder must exist before SQLite can create the database file
    /// inside it, and the script must run before CreateSchema is called on the same open
    /// connection.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // CreateDirectory does nothing if the folder already exists, so calling this on every
        // start is harmless.
        Directory.CreateDirectory(DbDirectory);

        // The connection lives only for this method; await using closes it even if a statement
        // throws or the token is cancelled.
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using (var cmd = conn.CreateCommand())
        {
            // CREATE TABLE IF NOT EXISTS leaves existing tables and their data untouched.
            // Message-type lists are stored as text defaulting to '[]', flags as INTEGER 0/1, and
            // the acknowledgement timeout defaults to 10000 ms, that is 10 seconds. A step is
            // keyed by (PlanId, StepId), so one step id can recur across plans but not within one.
            // No foreign keys are declared, so steps and documents are not removed with their
            // plan. The two indexes serve lookups by plan in Position or ImportedAt order.
            var script = """
                CREATE TABLE IF NOT EXISTS InterfacePlans(
                    Id TEXT PRIMARY KEY,
                    Name TEXT NOT NULL,
                    Description TEXT NOT NULL DEFAULT '',
                    ClientCompany TEXT NOT NULL DEFAULT '',
                    QuestSource TEXT NOT NULL DEFAULT '',
                    QuestDestination TEXT NOT NULL DEFAULT '',
                    EmployeeName TEXT NOT NULL DEFAULT '',
                    PrimarySourceProtocol TEXT NOT NULL DEFAULT '',
                    PrimarySourceIp TEXT NOT NULL DEFAULT '',
                    PrimarySourcePort TEXT NOT NULL DEFAULT '',
                    PrimaryDestinationProtocol TEXT NOT NULL DEFAULT '',
                    PrimaryDestinationIp TEXT NOT NULL DEFAULT '',
                    PrimaryDestinationPort TEXT NOT NULL DEFAULT '',
                    BackupSourceProtocol TEXT NOT NULL DEFAULT '',
                    BackupSourceIp TEXT NOT NULL DEFAULT '',
                    BackupSourcePort TEXT NOT NULL DEFAULT '',
                    BackupDestinationProtocol TEXT NOT NULL DEFAULT '',
                    BackupDestinationIp TEXT NOT NULL DEFAULT '',
                    BackupDestinationPort TEXT NOT NULL DEFAULT '',
                    OutboundMessageTypes TEXT NOT NULL DEFAULT '[]',
                    InboundMessageTypes TEXT NOT NULL DEFAULT '[]',
                    StartDate TEXT NOT NULL DEFAULT '',
                    EndDate TEXT NOT NULL DEFAULT '',
                    TriggerSend INTEGER NOT NULL DEFAULT 0,
                    WaitForConfirmationAck INTEGER NOT NULL DEFAULT 0,
                    ConfirmationAckTimeoutMs INTEGER NOT NULL DEFAULT 10000
                );
                CREATE TABLE IF NOT EXISTS InterfacePlanSteps(
                    PlanId TEXT NOT NULL,
                    StepId TEXT NOT NULL,
                    Position INTEGER NOT NULL,
                    Description TEXT NOT NULL DEFAULT '',
                    PRIMARY KEY(PlanId, StepId)
                );
                CREATE TABLE IF NOT EXISTS SpecDocuments(
                    Id TEXT PRIMARY KEY,
                    PlanId TEXT NOT NULL,
                    FileName TEXT NOT NULL,
                    FileType TEXT NOT NULL DEFAULT '',
                    StoredPath TEXT NOT NULL,
                    ImportedAt TEXT NOT NULL
                );
                CREATE INDEX IF NOT EXISTS idx_plan_steps_plan ON InterfacePlanSteps(PlanId, Position);
                CREATE INDEX IF NOT EXISTS idx_spec_docs_plan ON SpecDocuments(PlanId, ImportedAt);

                ALTER TABLE InterfacePlans ADD COLUMN StartDate TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN EndDate TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN OutboundMessageTypes TEXT NOT NULL DEFAULT '[]';
                ALTER TABLE InterfacePlans ADD COLUMN InboundMessageTypes TEXT NOT NULL DEFAULT '[]';
                ALTER TABLE InterfacePlans ADD COLUMN TriggerSend INTEGER NOT NULL DEFAULT 0;
                ALTER TABLE InterfacePlans ADD COLUMN WaitForConfirmationAck INTEGER NOT NULL DEFAULT 0;
                ALTER TABLE InterfacePlans ADD COLUMN ConfirmationAckTimeoutMs INTEGER NOT NULL DEFAULT 10000;
                ALTER TABLE InterfacePlans ADD COLUMN EmployeeName TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN PrimarySourceProtocol TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN PrimarySourceIp TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN PrimarySourcePort TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN PrimaryDestinationProtocol TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN PrimaryDestinationIp TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN PrimaryDestinationPort TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN BackupSourceProtocol TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN BackupSourceIp TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN BackupSourcePort TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN BackupDestinationProtocol TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN BackupDestinationIp TEXT NOT NULL DEFAULT '';
                ALTER TABLE InterfacePlans ADD COLUMN BackupDestinationPort TEXT NOT NULL DEFAULT '';
                """;
            foreach (var statement in script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                cmd.CommandText = statement;
                try { await cmd.ExecuteNonQueryAsync(cancellationToken); }
                catch (SqliteException ex) when (ex.Message.Contains("duplicate column", StringComparison.OrdinalIgnoreCase)) { }
            }
        }

        // Runs after the script, on the connection that is still open.
        await CreateSchema(conn, cancellationToken);
    }

    /// <summary>
    /// Returns every plan sorted by name, ignoring case, so "adt feed" and "ADT Feed" sort
    /// together; an empty table gives an empty list, never null.
    /// </summary>
    public async Task<List<InterfacePlan>> LoadAllInterfacePlansAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<InterfacePlan>();
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        // The correlated subquery collects, for each plan, the AnalysisResults rows whose Source
        // starts with "plan:" followed by the plan Id. Each row becomes "PASS: " or "FAIL: " plus
        // its CheckedMessage, and the rows are joined with newlines (char(10)). For example, one
        // passing "ADT^A01" and one failing "ORU^R01" give "PASS: ADT^A01\nFAIL: ORU^R01", in no
        // guaranteed order. GROUP_CONCAT yields NULL when nothing matches, which COALESCE turns
        // into an empty string.
        cmd.CommandText = """
            SELECT p.Id, p.Name, p.Description, p.ClientCompany, p.QuestSource, p.QuestDestination,
                   p.PrimarySourceProtocol, p.PrimarySourceIp, p.PrimarySourcePort,
                   p.PrimaryDestinationProtocol, p.PrimaryDestinationIp, p.PrimaryDestinationPort,
                   p.BackupSourceProtocol, p.BackupSourceIp, p.BackupSourcePort,
                   p.BackupDestinationProtocol, p.BackupDestinationIp, p.BackupDestinationPort,
                   p.StartDate, p.EndDate, p.OutboundMessageTypes, p.InboundMessageTypes, p.TriggerSend,
                   p.WaitForConfirmationAck, p.ConfirmationAckTimeoutMs, p.EmployeeName,
                   COALESCE((
                        SELECT GROUP_CONCAT(CASE WHEN r.Status = 'Pass' THEN 'PASS: ' ELSE 'FAIL: ' END || r.CheckedMessage, char(10))
                        FROM AnalysisResults r
                        WHERE r.Source LIKE ('plan:' || p.Id || '%')
                   ), '') AS EventTypeSummary
            FROM InterfacePlans p
            ORDER BY p.Name COLLATE NOCASE;
            """;
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // MapPlan builds the plan from the current row; the summary is set separately
            // afterwards.
            var plan = MapPlan(reader);
            plan.EventTypeSummary = reader.IsDBNull(26) ? null : reader.GetString(26);
            result.Add(plan);
        }
        return result;
    }

    /// <summary>
    /// Returns each document paired with the path of its stored copy, so callers can open the file
    /// without a second query.
    /// </summary>
    public async Task<List<(SpecDocument Doc, string StoredPath)>> LoadAllSpecDocumentsAsync(CancellationToken cancellationToken = default)
    {
        var result = new List<(SpecDocument, string)>();
        await using var conn = new SqliteConnection(ConnectionString);
        await conn.OpenAsync(cancellationToken);
        await using var cmd = conn.CreateCommand();
        // No ORDER BY, so rows come back in whatever order SQLite returns them.
        cmd.CommandText = "SELECT Id, PlanId, FileName, FileType, StoredPath, ImportedAt FROM SpecDocuments;";
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // FileType is matched case-insensitively against SpecDocumentType, and an empty or
            // unknown value becomes Other. A date that does not parse falls back to the current
            // UTC time, so such a document shows a different import time on every load.
            var doc = new SpecDocument
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                FileName = reader.GetString(2),
                FileType = Enum.TryParse<SpecDocumentType>(reader.GetString(3), true, out var ft) ? ft : SpecDocumentType.Other,
                ImportedAt = DateTime.TryParse(reader.GetString(5), out var at) ? at : DateTime.UtcNow
            };
            result.Add((doc, reader.GetString(4)));
        }
        return result;
    }
}
