/*
 * Stores interface-planning data in a single SQLite file and reads it back as plan, event type,
 * source file, unique value, spec document, spec field, example message, analysis result and
 * report objects. All methods share one lazily opened connection, so InitializeAsync must run once
 * to create the tables before any other call. Most single-row saves are upserts keyed on Id, while
 * batch saves and the Replace methods run inside a transaction on that same connection. Dates are
 * written as round-trip text, enums are written as their names, and lists are written as joined
 * text or JSON. On load each value is parsed back with a fallback when it can't be read.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// SQLite-backed repository for the interface planner: event types, source files, spec documents, and plans.
/// </summary>
public sealed partial class InterfacePlannerRepository : IDisposable
{
    /// <summary>
    /// One connection opened on first use and reused by every method. Each command in a transaction
    /// must be enlisted on it, and Dispose resets it to null so the next call opens a fresh one.
    /// </summary>
    private SqliteConnection? connection;

    private static string DbDirectory => AppPaths.RoamingAppDataRoot;

    private static string DbPath => Path.Combine(DbDirectory, AppIdentity.PlannerDbFileName);

    /// <summary>
    /// Built anew on every read. ReadWriteCreate makes SQLite create the database file if it is
    /// absent, but the folder in DbDirectory must already exist. Shared cache lets connections to
    /// the same file within the process share one page cache.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DbPath,
        Mode = SqliteOpenMode.ReadWriteCreate,
        Cache = SqliteCacheMode.Shared
    }.ToString();

    private SqliteConnection OpenConnection()
    {
        if (connection == null)
        {
            connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var pragma = connection.CreateCommand();
            pragma.CommandText = _sqlPragma;
            pragma.ExecuteNonQuery();
        }

        return connection;
    }

    public void Dispose()
    {
        connection?.Dispose();
        connection = null;
    }

    #region Initialization

    /// <summary>
    /// Must complete before any load or save, because every other method assumes the tables exist.
    /// Calling it again is harmless, since every statement uses IF NOT EXISTS.
    /// </summary>
    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var connection = OpenConnection();
        await CreateSchema(connection, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates all nine tables and their indexes in one transaction, so a failure part way leaves
    /// no half-built schema. The transaction ends without a commit and is rolled back when
    /// disposed. It is static and internal, so it can run against any open connection, not only the
    /// repository's own.
    /// </summary>
    internal static async Task CreateSchema(SqliteConnection connection, CancellationToken ct)
    {
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Local helper that enlists each statement in the captured transaction.
        // Microsoft.Data.Sqlite refuses to run a command without the connection's pending
        // transaction set, so every statement here must go through this helper.
        async Task ExecAsync(SqliteConnection conn, string sql, CancellationToken token)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync(token).ConfigureAwait(false);
        }

        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plans (
            Id TEXT PRIMARY KEY, Name TEXT NOT NULL, Description TEXT,
            CreatedAt TEXT NOT NULL, UpdatedAt TEXT NOT NULL, Status TEXT NOT NULL
        )", ct).ConfigureAwait(false);
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_event_types (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL, EventCode TEXT NOT NULL,
            TriggerEvent TEXT, Direction TEXT NOT NULL, Notes TEXT,
            InboundConnectionName TEXT NOT NULL DEFAULT '', OutboundConnectionName TEXT NOT NULL DEFAULT '', InterfaceName TEXT NOT NULL DEFAULT '',
            FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);
        // EventTypeId is plain text with no foreign key, here and in the later tables. Deleting an
        // event type therefore leaves its source files, values, fields and results in place, and a
        // blank or NULL EventTypeId is read elsewhere as "applies to every event type".
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_source_files (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL, EventTypeId TEXT, Filename TEXT NOT NULL,
            OriginalPath TEXT NOT NULL, FileType TEXT NOT NULL, Content TEXT, SortOrder INTEGER NOT NULL,
            MessageCount INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);
        // FieldNumber, ComponentNumber and SubComponentNumber are nullable here, but the save
        // methods always write 0 in place of null, and the load maps 0 back to null.
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_unique_values (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL, EventTypeId TEXT, Direction TEXT NOT NULL, SourceFileId TEXT,
            SourceFileName TEXT NOT NULL, SegmentId TEXT NOT NULL, FieldNumber INTEGER,
            ComponentNumber INTEGER, SubComponentNumber INTEGER, Value TEXT NOT NULL,
            Occurrences INTEGER NOT NULL, FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_analysis_results (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL, EventTypeId TEXT,
            AnalyzerName TEXT NOT NULL, FieldPath TEXT NOT NULL, Segment TEXT NOT NULL,
            DataType TEXT, Optionality TEXT NOT NULL, IsRepeating INTEGER NOT NULL,
            ValueCount INTEGER NOT NULL, SortOrder INTEGER NOT NULL,
            AnalyzerVersion TEXT, DetailsJson TEXT, IdTypeCodes TEXT,
            CustomLabel TEXT, Notes TEXT, Classification TEXT, CheckOutValue TEXT, Disposition TEXT,
            AiSuggestedMeaning TEXT, AiTransformRule TEXT, AiConfidence TEXT, AiPlanningNotes TEXT,
            UserOverrode INTEGER NOT NULL DEFAULT 0,
            FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_spec_documents (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL,
            VendorName TEXT, VendorVersion TEXT, VendorConformanceProfile TEXT,
            VendorSection TEXT, VendorTableSection TEXT, RawMarkdown TEXT,
            ParseWarnings TEXT, DocumentName TEXT, IsPrimarySpec INTEGER NOT NULL, UploadedAt TEXT NOT NULL,
            FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_spec_fields (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL, EventTypeId TEXT, SpecDocumentId TEXT,
            Segment TEXT NOT NULL, FieldIndex INTEGER NOT NULL, ComponentIndex INTEGER NOT NULL,
            SubComponentIndex INTEGER NOT NULL, FieldPath TEXT NOT NULL, FieldName TEXT,
            DataType TEXT, MaxLength INTEGER, Optionality TEXT NOT NULL, IsRepeating INTEGER NOT NULL,
            AcceptableValues TEXT, ValueTable TEXT, Notes TEXT,
            UserEdited INTEGER NOT NULL, SortOrder INTEGER NOT NULL, MessageTypes TEXT,
            FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_example_messages (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL, EventTypeId TEXT, SpecDocumentId TEXT,
            EventType TEXT NOT NULL, Category TEXT NOT NULL,
            MessageText TEXT NOT NULL, SegmentIdsPresent TEXT NOT NULL, SortOrder INTEGER NOT NULL,
            FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);
        await ExecAsync(connection, @"CREATE TABLE IF NOT EXISTS plan_reports (
            Id TEXT PRIMARY KEY, PlanId TEXT NOT NULL, ReportType TEXT NOT NULL,
            Engine TEXT NOT NULL, Outcome TEXT NOT NULL, ReportText TEXT NOT NULL,
            Prompt TEXT, Model TEXT, Duration TEXT, FilePath TEXT,
            CreatedAt TEXT NOT NULL,
            FOREIGN KEY (PlanId) REFERENCES plans(Id) ON DELETE CASCADE
        )", ct).ConfigureAwait(false);

        // The indexes cover the PlanId filters used by the per-plan loads and deletes, plus the
        // EventTypeId filters on unique values and analysis results.
        await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS idx_spec_documents_plan ON plan_spec_documents(PlanId)", ct).ConfigureAwait(false);
        await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS idx_spec_fields_plan ON plan_spec_fields(PlanId)", ct).ConfigureAwait(false);
        await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS idx_example_messages_plan ON plan_example_messages(PlanId)", ct).ConfigureAwait(false);
        await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS idx_analysis_results_plan ON plan_analysis_results(PlanId)", ct).ConfigureAwait(false);
        await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS idx_unique_values_plan ON plan_unique_values(PlanId)", ct).ConfigureAwait(false);
        await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS idx_unique_values_event_type ON plan_unique_values(EventTypeId)", ct).ConfigureAwait(false);
        await ExecAsync(connection, "CREATE INDEX IF NOT EXISTS idx_analysis_results_event_type ON plan_analysis_results(EventTypeId)", ct).ConfigureAwait(false);

        // Only this commit makes the tables visible. If cancellation or an error skips it,
        // disposal rolls everything back.
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    #endregion
    #region Plans

    /// <summary>
    /// Upsert keyed on Id. On conflict, CreatedAt is not overwritten, so the first save's creation
    /// time is kept while Name, Description, UpdatedAt and Status follow the latest call.
    /// </summary>
    public async Task SavePlanAsync(InterfacePlan plan, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO plans (Id, Name, Description, CreatedAt, UpdatedAt, Status)
            VALUES (@Id, @Name, @Description, @CreatedAt, @UpdatedAt, @Status)
            ON CONFLICT(Id) DO UPDATE SET Name=excluded.Name, Description=excluded.Description, UpdatedAt=excluded.UpdatedAt, Status=excluded.Status";
        cmd.Parameters.AddWithValue("@Id", plan.Id);
        cmd.Parameters.AddWithValue("@Name", plan.Name);
        cmd.Parameters.AddWithValue("@Description", InterfacePlannerRepository.ToDbValue(plan.Description));
        // The "O" round-trip format is fixed-width text. That is what lets LoadAllPlansAsync sort
        // UpdatedAt as a string, as long as the stored values share the same Kind or offset
        // suffix.
        cmd.Parameters.AddWithValue("@CreatedAt", plan.CreatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@UpdatedAt", plan.UpdatedAt.ToString("O"));
        cmd.Parameters.AddWithValue("@Status", plan.Status.ToString());
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no row has this Id; otherwise maps the first row through MapPlan and adds
    /// the plan's event types.
    /// </summary>
    public async Task<InterfacePlan?> LoadPlanAsync(string id, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, Name, Description, CreatedAt, UpdatedAt, Status FROM plans WHERE Id = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var plan = await reader.ReadAsync(ct).ConfigureAwait(false) ? MapPlan(reader) : null;
        // The plan comes back with its event types; only ticked ones are saved, so all are ticked.
        if (plan != null)
        {
            plan.EventTypes = await LoadEventTypesAsync(id, ct).ConfigureAwait(false);
            plan.EventTypes.ForEach(et => et.IsSelected = true);
        }
        return plan;
    }

    public async Task<List<InterfacePlan>> LoadAllPlansAsync(CancellationToken ct = default)
    {
        var list = new List<InterfacePlan>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        // Sorting is done on the stored text, newest first. This follows time order because "O"
        // strings put the most significant parts first.
        cmd.CommandText = "SELECT Id, Name, Description, CreatedAt, UpdatedAt, Status FROM plans ORDER BY UpdatedAt DESC";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            list.Add(MapPlan(reader));
        return list;
    }

    /// <summary>
    /// Removes only the plans row. Child rows go with it only through ON DELETE CASCADE, which
    /// depends on foreign key enforcement being on.
    /// </summary>
    public async Task DeletePlanAsync(string id, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM plans WHERE Id = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads columns by position, so the SELECT lists in LoadPlanAsync and LoadAllPlansAsync must
    /// keep the order Id, Name, Description, CreatedAt, UpdatedAt, Status.
    /// </summary>
    private static InterfacePlan MapPlan(SqliteDataReader r)
    {
        // An unreadable date becomes the current UTC time rather than failing the load. TryParse
        // without a round-trip style turns a "Z" suffixed value into local time with Kind Local.
        DateTime createdAt = DateTime.TryParse(r.GetString(3), out var c) ? c : DateTime.UtcNow;
        DateTime updatedAt = DateTime.TryParse(r.GetString(4), out var u) ? u : DateTime.UtcNow;
        return new InterfacePlan
        {
            Id = r.GetString(0),
            Name = r.GetString(1),
            Description = r.IsDBNull(2) ? null : r.GetString(2),
            CreatedAt = createdAt,
            UpdatedAt = updatedAt,
            Status = Enum.TryParse<PlanStatus>(r.GetString(5), true, out var s) ? s : PlanStatus.Draft
        };
    }

    #endregion
    #region Event Types

    /// <summary>
    /// Upsert keyed on Id. PlanId is not in the update list, so saving an existing event type with
    /// another PlanId does not move it to that plan.
    /// </summary>
    public async Task SaveEventTypeAsync(PlanEventType eventType, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO plan_event_types (Id, PlanId, EventCode, TriggerEvent, Direction, Notes, InboundConnectionName, OutboundConnectionName, InterfaceName)
            VALUES (@Id, @PlanId, @EventCode, @TriggerEvent, @Direction, @Notes, @Inbound, @Outbound, @InterfaceName)
            ON CONFLICT(Id) DO UPDATE SET EventCode=excluded.EventCode, TriggerEvent=excluded.TriggerEvent,
            Direction=excluded.Direction, Notes=excluded.Notes, InboundConnectionName=excluded.InboundConnectionName,
            OutboundConnectionName=excluded.OutboundConnectionName, InterfaceName=excluded.InterfaceName";
        cmd.Parameters.AddWithValue("@Id", eventType.Id);
        cmd.Parameters.AddWithValue("@PlanId", eventType.PlanId);
        cmd.Parameters.AddWithValue("@EventCode", eventType.EventCode);
        cmd.Parameters.AddWithValue("@TriggerEvent", InterfacePlannerRepository.ToDbValue(eventType.TriggerEvent));
        cmd.Parameters.AddWithValue("@Direction", eventType.Direction.ToString());
        cmd.Parameters.AddWithValue("@Notes", InterfacePlannerRepository.ToDbValue(eventType.Notes));
        cmd.Parameters.AddWithValue("@Inbound", eventType.InboundConnectionName ?? "");
        cmd.Parameters.AddWithValue("@Outbound", eventType.OutboundConnectionName ?? "");
        cmd.Parameters.AddWithValue("@InterfaceName", eventType.InterfaceName ?? "");
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns every event type of the plan. The query has no ORDER BY, so the order is whatever
    /// SQLite returns.
    /// </summary>
    public async Task<List<PlanEventType>> LoadEventTypesAsync(string planId, CancellationToken ct = default)
    {
        var list = new List<PlanEventType>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, PlanId, EventCode, TriggerEvent, Direction, Notes, InboundConnectionName, OutboundConnectionName, InterfaceName FROM plan_event_types WHERE PlanId = @PlanId";
        cmd.Parameters.AddWithValue("@PlanId", planId);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Direction is parsed case-insensitively from its stored name; anything unrecognised
            // becomes InterfaceDirection.Unknown instead of throwing.
            list.Add(new PlanEventType
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                EventCode = reader.GetString(2),
                TriggerEvent = reader.IsDBNull(3) ? null : reader.GetString(3),
                Direction = Enum.TryParse<InterfaceDirection>(reader.GetString(4), true, out var d) ? d : InterfaceDirection.Unknown,
                Notes = reader.IsDBNull(5) ? null : reader.GetString(5),
                InboundConnectionName = reader.GetString(6),
                OutboundConnectionName = reader.GetString(7),
                InterfaceName = reader.GetString(8),
                // Only ticked event types are saved, so each stored one is ticked.
                IsSelected = true
            });
        }

        return list;
    }

    /// <summary>
    /// Deletes only the event type row. Rows in other tables that carry this EventTypeId are
    /// untouched, because those columns have no foreign key.
    /// </summary>
    public async Task DeleteEventTypeAsync(string id, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM plan_event_types WHERE Id = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    #endregion
    #region Spec Documents

    /// <summary>
    /// Upsert keyed on Id. PlanId and UploadedAt are kept from the first insert; all descriptive
    /// columns, the markdown, the warnings and the primary flag take the new values.
    /// </summary>
    public async Task SaveSpecDocumentAsync(SpecDocument doc, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO plan_spec_documents (Id, PlanId, VendorName, VendorVersion, VendorConformanceProfile, VendorSection, VendorTableSection, RawMarkdown, ParseWarnings, DocumentName, IsPrimarySpec, UploadedAt)
            VALUES (@Id, @PlanId, @VendorName, @VendorVersion, @VendorConformanceProfile, @VendorSection, @VendorTableSection, @RawMarkdown, @ParseWarnings, @DocumentName, @IsPrimarySpec, @UploadedAt)
            ON CONFLICT(Id) DO UPDATE SET VendorName=excluded.VendorName, VendorVersion=excluded.VendorVersion, VendorConformanceProfile=excluded.VendorConformanceProfile, VendorSection=excluded.VendorSection, VendorTableSection=excluded.VendorTableSection, RawMarkdown=excluded.RawMarkdown, ParseWarnings=excluded.ParseWarnings, DocumentName=excluded.DocumentName, IsPrimarySpec=excluded.IsPrimarySpec";
        cmd.Parameters.AddWithValue("@Id", doc.Id);
        cmd.Parameters.AddWithValue("@PlanId", doc.PlanId);
        cmd.Parameters.AddWithValue("@VendorName", InterfacePlannerRepository.ToDbValue(doc.VendorName));
        cmd.Parameters.AddWithValue("@VendorVersion", InterfacePlannerRepository.ToDbValue(doc.VendorVersion));
        cmd.Parameters.AddWithValue("@VendorConformanceProfile", InterfacePlannerRepository.ToDbValue(doc.VendorConformanceProfile));
        cmd.Parameters.AddWithValue("@VendorSection", InterfacePlannerRepository.ToDbValue(doc.VendorSection));
        cmd.Parameters.AddWithValue("@VendorTableSection", InterfacePlannerRepository.ToDbValue(doc.VendorTableSection));
        cmd.Parameters.AddWithValue("@RawMarkdown", doc.RawMarkdown);
        // Warnings are stored as one newline-joined string. Any warning that itself contains a
        // newline will come back as several entries, since the loaders split on '\n'.
        cmd.Parameters.AddWithValue("@ParseWarnings", InterfacePlannerRepository.ToDbValue(string.Join("\n", doc.ParseWarnings)));
        cmd.Parameters.AddWithValue("@DocumentName", InterfacePlannerRepository.ToDbValue(doc.DocumentName));
        cmd.Parameters.AddWithValue("@IsPrimarySpec", doc.IsPrimarySpec ? 1 : 0);
        cmd.Parameters.AddWithValue("@UploadedAt", doc.UploadedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads all spec documents of one plan without ordering. The warnings are split back from the
    /// stored text, and IsPrimarySpec is read as nonzero meaning true.
    /// </summary>
    public async Task<List<SpecDocument>> LoadSpecDocumentsAsync(string planId, CancellationToken ct = default)
    {
        var list = new List<SpecDocument>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, PlanId, VendorName, VendorVersion, VendorConformanceProfile, VendorSection, VendorTableSection, RawMarkdown, ParseWarnings, DocumentName, IsPrimarySpec, UploadedAt FROM plan_spec_documents WHERE PlanId = @PlanId";
        cmd.Parameters.AddWithValue("@PlanId", planId);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // A stored upload time that fails to parse falls back to the current UTC time, so a
            // bad value never aborts the whole list.
            DateTime uploadedAt = DateTime.TryParse(reader.GetString(11), out var u) ? u : DateTime.UtcNow;
            // The warnings text is split on '\n', blank pieces are dropped and the rest are
            // trimmed. For example, "a\n \nb " becomes ["a", "b"], and an empty list saved as ""
            // comes back empty.
            list.Add(new SpecDocument
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                VendorName = reader.IsDBNull(2) ? null : reader.GetString(2),
                VendorVersion = reader.IsDBNull(3) ? null : reader.GetString(3),
                VendorConformanceProfile = reader.IsDBNull(4) ? null : reader.GetString(4),
                VendorSection = reader.IsDBNull(5) ? null : reader.GetString(5),
                VendorTableSection = reader.IsDBNull(6) ? null : reader.GetString(6),
                RawMarkdown = reader.GetString(7),
                ParseWarnings = reader.IsDBNull(8) ? new List<string>() : (from w in reader.GetString(8).Split('\n')
                    where !string.IsNullOrWhiteSpace(w)
                    select w.Trim()).ToList(),
                DocumentName = reader.IsDBNull(9) ? null : reader.GetString(9),
                IsPrimarySpec = reader.GetInt32(10) != 0,
                UploadedAt = uploadedAt
            });
        }

        return list;
    }

    /// <summary>
    /// Lists every spec document across all plans, newest upload first, each paired with its plan's
    /// name for display.
    /// </summary>
    public async Task<List<(SpecDocument Doc, string PlanName)>> LoadAllSpecDocumentSummariesAsync(CancellationToken ct = default)
    {
        var list = new List<(SpecDocument, string)>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        // The LEFT JOIN keeps documents whose PlanId matches no plan row. For those, p.Name at
        // position 12 is NULL.
        cmd.CommandText = "SELECT d.Id, d.PlanId, d.VendorName, d.VendorVersion, d.VendorConformanceProfile, d.VendorSection, d.VendorTableSection, d.RawMarkdown, d.ParseWarnings, d.DocumentName, d.IsPrimarySpec, d.UploadedAt, p.Name FROM plan_spec_documents d LEFT JOIN plans p ON d.PlanId = p.Id ORDER BY d.UploadedAt DESC";
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            DateTime uploadedAt = DateTime.TryParse(reader.GetString(11), out var u) ? u : DateTime.UtcNow;
            // Position 12 is the joined plan name. A NULL there, meaning no matching plan, is
            // shown as "(no case)" so the tuple always carries a string.
            list.Add((new SpecDocument
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                VendorName = reader.IsDBNull(2) ? null : reader.GetString(2),
                VendorVersion = reader.IsDBNull(3) ? null : reader.GetString(3),
                VendorConformanceProfile = reader.IsDBNull(4) ? null : reader.GetString(4),
                VendorSection = reader.IsDBNull(5) ? null : reader.GetString(5),
                VendorTableSection = reader.IsDBNull(6) ? null : reader.GetString(6),
                RawMarkdown = reader.GetString(7),
                ParseWarnings = reader.IsDBNull(8) ? new List<string>() : (from w in reader.GetString(8).Split('\n')
                    where !string.IsNullOrWhiteSpace(w)
                    select w.Trim()).ToList(),
                DocumentName = reader.IsDBNull(9) ? null : reader.GetString(9),
                IsPrimarySpec = reader.GetInt32(10) != 0,
                UploadedAt = uploadedAt
            }, reader.IsDBNull(12) ? "(no case)" : reader.GetString(12)));
        }

        return list;
    }

    /// <summary>
    /// Same mapping as the per-plan loader, but for a single Id. It returns null when no row
    /// matches.
    /// </summary>
    public async Task<SpecDocument?> LoadSpecDocumentByIdAsync(string id, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, PlanId, VendorName, VendorVersion, VendorConformanceProfile, VendorSection, VendorTableSection, RawMarkdown, ParseWarnings, DocumentName, IsPrimarySpec, UploadedAt FROM plan_spec_documents WHERE Id = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
            return null;
        DateTime uploadedAt = DateTime.TryParse(reader.GetString(11), out var u) ? u : DateTime.UtcNow;
        return new SpecDocument
        {
            Id = reader.GetString(0),
            PlanId = reader.GetString(1),
            VendorName = reader.IsDBNull(2) ? null : reader.GetString(2),
            VendorVersion = reader.IsDBNull(3) ? null : reader.GetString(3),
            VendorConformanceProfile = reader.IsDBNull(4) ? null : reader.GetString(4),
            VendorSection = reader.IsDBNull(5) ? null : reader.GetString(5),
            VendorTableSection = reader.IsDBNull(6) ? null : reader.GetString(6),
            RawMarkdown = reader.GetString(7),
            ParseWarnings = reader.IsDBNull(8) ? new List<string>() : (from w in reader.GetString(8).Split('\n')
                where !string.IsNullOrWhiteSpace(w)
                select w.Trim()).ToList(),
            DocumentName = reader.IsDBNull(9) ? null : reader.GetString(9),
            IsPrimarySpec = reader.GetInt32(10) != 0,
            UploadedAt = uploadedAt
        };
    }

    /// <summary>
    /// Removes the document row only. Spec fields and example messages referencing its
    /// SpecDocumentId stay, since that column has no foreign key.
    /// </summary>
    public async Task DeleteSpecDocumentAsync(string id, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM plan_spec_documents WHERE Id = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    #endregion
    #region Example Messages

    /// <summary>
    /// Saves many example messages as upserts in one transaction, so either all rows land or none
    /// do.
    /// </summary>
    public async Task SaveExampleMessagesAsync(List<SpecExampleMessage> messages, CancellationToken ct = default)
    {
        // An empty list returns before the connection is opened or a transaction begun.
        if (messages.Count == 0)
            return;
        var connection = OpenConnection();
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        // One command is reused for every row; clearing its parameters at the top of each pass
        // keeps values from the previous message from being bound twice.
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // EventTypeId is not among the inserted columns, so new rows get NULL there and updates
        // never change it. On conflict, PlanId and SpecDocumentId also keep their first values.
        cmd.CommandText = @"INSERT INTO plan_example_messages (Id, PlanId, SpecDocumentId, EventType, Category, MessageText, SegmentIdsPresent, SortOrder)
            VALUES (@Id, @PlanId, @SpecDocumentId, @EventType, @Category, @MessageText, @SegmentIdsPresent, @SortOrder)
            ON CONFLICT(Id) DO UPDATE SET EventType=excluded.EventType, Category=excluded.Category, MessageText=excluded.MessageText, SegmentIdsPresent=excluded.SegmentIdsPresent, SortOrder=excluded.SortOrder";
        foreach (var message in messages)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Id", message.Id);
            cmd.Parameters.AddWithValue("@PlanId", message.PlanId);
            cmd.Parameters.AddWithValue("@SpecDocumentId", InterfacePlannerRepository.ToDbValue(message.SpecDocumentId));
            cmd.Parameters.AddWithValue("@EventType", message.EventType);
            cmd.Parameters.AddWithValue("@Category", message.Category.ToString());
            cmd.Parameters.AddWithValue("@MessageText", message.MessageText);
            // Segment ids are stored comma-joined, so ["MSH","PID"] becomes "MSH,PID". An id
            // containing a comma would split apart on load.
            cmd.Parameters.AddWithValue("@SegmentIdsPresent", string.Join(",", message.SegmentIdsPresent));
            cmd.Parameters.AddWithValue("@SortOrder", message.SortOrder);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns all example messages of the plan. SortOrder is read but not used to order the query,
    /// so callers must sort if order matters.
    /// </summary>
    public async Task<List<SpecExampleMessage>> LoadExampleMessagesAsync(string planId, CancellationToken ct = default)
    {
        var list = new List<SpecExampleMessage>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, PlanId, SpecDocumentId, EventType, Category, MessageText, SegmentIdsPresent, SortOrder FROM plan_example_messages WHERE PlanId = @PlanId";
        cmd.Parameters.AddWithValue("@PlanId", planId);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Reverses the comma join: "MSH, PID,," gives ["MSH", "PID"], because blank pieces are
            // dropped and the rest trimmed.
            List<string> segmentIdsPresent = reader.IsDBNull(6) ? new List<string>() : (from s in reader.GetString(6).Split(',')
                    where !string.IsNullOrWhiteSpace(s)
                    select s.Trim()).ToList();
            // Category is parsed case-sensitively, unlike Direction and Status elsewhere; a stored
            // name that doesn't match exactly becomes MessageCategory.Other.
            list.Add(new SpecExampleMessage
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                SpecDocumentId = reader.IsDBNull(2) ? null : reader.GetString(2),
                EventType = reader.GetString(3),
                Category = Enum.TryParse<MessageCategory>(reader.GetString(4), out var cat) ? cat : MessageCategory.Other,
                MessageText = reader.GetString(5),
                SegmentIdsPresent = segmentIdsPresent,
                SortOrder = reader.GetInt32(7)
            });
        }

        return list;
    }

    /// <summary>
    /// Upserts spec fields in one transaction. First, per field, it rewrites an "INTERFACE:" path
    /// into segment and index columns. It then deletes a matching earlier row that still carries a
    /// tagged path and was not user-edited, and finally inserts or updates the field by Id.
    /// </summary>
    public async Task SaveSpecFieldsAsync(List<SpecField> fields, CancellationToken ct = default)
    {
        // An empty list returns before the connection is opened or a transaction begun.
        if (fields.Count == 0)
            return;
        var connection = OpenConnection();
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = @"INSERT INTO plan_spec_fields (Id, PlanId, EventTypeId, SpecDocumentId, Segment, FieldIndex, ComponentIndex, SubComponentIndex, FieldPath, FieldName, DataType, MaxLength, Optionality, IsRepeating, AcceptableValues, ValueTable, Notes, UserEdited, SortOrder, MessageTypes)
            VALUES (@Id, @PlanId, @EventTypeId, @SpecDocumentId, @Segment, @FieldIndex, @ComponentIndex, @SubComponentIndex, @FieldPath, @FieldName, @DataType, @MaxLength, @Optionality, @IsRepeating, @AcceptableValues, @ValueTable, @Notes, @UserEdited, @SortOrder, @MessageTypes)
            ON CONFLICT(Id) DO UPDATE SET EventTypeId=excluded.EventTypeId, Segment=excluded.Segment, FieldIndex=excluded.FieldIndex, ComponentIndex=excluded.ComponentIndex, SubComponentIndex=excluded.SubComponentIndex, FieldPath=excluded.FieldPath, FieldName=excluded.FieldName, DataType=excluded.DataType, MaxLength=excluded.MaxLength, Optionality=excluded.Optionality, IsRepeating=excluded.IsRepeating, AcceptableValues=excluded.AcceptableValues, ValueTable=excluded.ValueTable, Notes=excluded.Notes, UserEdited=excluded.UserEdited, SortOrder=excluded.SortOrder, MessageTypes=excluded.MessageTypes";
        foreach (var field in fields)
        {
            cmd.Parameters.Clear();
            var segmentValue = field.Segment;
            var fieldIndexValue = field.FieldIndex;
            var componentIndexValue = field.ComponentIndex;
            var subComponentIndexValue = field.SubComponentIndex;
            var fieldPathValue = field.FieldPath;
            // Runs only when Segment is blank and FieldPath starts with "INTERFACE:"
            // (case-sensitive). Fields that already have a segment keep their FieldPath and
            // indexes as given.
            if (string.IsNullOrWhiteSpace(segmentValue) && !string.IsNullOrWhiteSpace(fieldPathValue) && fieldPathValue.StartsWith("INTERFACE:"))
            {
                var rawPath = fieldPathValue["INTERFACE:".Length..];
                // The part after the prefix is split on dots and trimmed. For example,
                // "INTERFACE:pid.3.1" gives ["pid","3","1"], which is read as segment "PID", field
                // 3, component 1, subcomponent 0. Non-numeric or missing parts read as 0.
                var parts = rawPath.Split('.', StringSplitOptions.TrimEntries);

                string? parsedSegment = null;
                int parsedFieldIndex = 0;
                int parsedComponentIndex = 0;
                int parsedSubComponentIndex = 0;

                if (parts.Length >= 1)
                    parsedSegment = parts[0].ToUpperInvariant();

                if (parts.Length >= 2)
                    parsedFieldIndex = int.TryParse(parts[1], out var p2) ? p2 : 0;

                if (parts.Length >= 3)
                    parsedComponentIndex = int.TryParse(parts[2], out var p3) ? p3 : 0;

                if (parts.Length >= 4)
                    parsedSubComponentIndex = int.TryParse(parts[3], out var p4) ? p4 : 0;

                // An empty remainder ("INTERFACE:") still yields one empty part, so parsedSegment
                // is "" and not null. That case is caught by the blank check just below, which
                // sets "MSH".
                segmentValue = parsedSegment ?? "MSH";
                fieldIndexValue = parsedFieldIndex;
                componentIndexValue = parsedComponentIndex;
                subComponentIndexValue = parsedSubComponentIndex;
                // Once parsed, the tagged path is stored as an empty FieldPath, so the saved row
                // keeps its position only in the segment and index columns.
                fieldPathValue = "";
            }

            // Any field still without a segment is stored under "MSH", because the Segment column
            // is NOT NULL.
            if (string.IsNullOrWhiteSpace(segmentValue))
                segmentValue = "MSH";

            // The segment is trimmed and upper-cased only for the delete's WHERE clause. The value
            // inserted below is segmentValue as it stands.
            var segmentForWhere = (segmentValue ?? "").Trim().ToUpperInvariant();
            var eventTypeForWhere = field.EventTypeId ?? "";
            var specDocForWhere = field.SpecDocumentId ?? "";
            // The prefix "INTERFACE:<SEG>." becomes a LIKE pattern with a trailing %, so it
            // matches any stored tagged path for that segment. SQLite LIKE ignores ASCII case.
            var taggedPathPrefix = "INTERFACE:" + segmentForWhere + ".";
            // A new delete command per field, enlisted in the same transaction, so the deletes and
            // inserts commit or roll back together.
            var deleteTaggedCmd = connection.CreateCommand();
            deleteTaggedCmd.Transaction = tx;
            // The two branches differ only in how SpecDocumentId is matched. A non-blank id is
            // compared for equality; a blank one matches only rows whose SpecDocumentId IS NULL.
            if (!string.IsNullOrWhiteSpace(field.SpecDocumentId))
            {
                deleteTaggedCmd.CommandText = "DELETE FROM plan_spec_fields WHERE PlanId=@PlanId AND EventTypeId=@ETid AND SpecDocumentId=@SpecDoc AND IFNULL(UserEdited,0)=0 AND SortOrder=@SortOrder AND IFNULL(Segment,'')=@Segment AND IFNULL(FieldIndex,0)=@FieldIdx AND IFNULL(ComponentIndex,0)=@CompIdx AND IFNULL(SubComponentIndex,0)=@SubIdx AND FieldPath LIKE @FPTag";
            }
            else
            {
                deleteTaggedCmd.CommandText = "DELETE FROM plan_spec_fields WHERE PlanId=@PlanId AND EventTypeId=@ETid AND SpecDocumentId IS NULL AND IFNULL(UserEdited,0)=0 AND SortOrder=@SortOrder AND IFNULL(Segment,'')=@Segment AND IFNULL(FieldIndex,0)=@FieldIdx AND IFNULL(ComponentIndex,0)=@CompIdx AND IFNULL(SubComponentIndex,0)=@SubIdx AND FieldPath LIKE @FPTag";
            }

            deleteTaggedCmd.Parameters.AddWithValue("@PlanId", field.PlanId);
            deleteTaggedCmd.Parameters.AddWithValue("@ETid", eventTypeForWhere);
            deleteTaggedCmd.Parameters.AddWithValue("@SpecDoc", specDocForWhere);
            deleteTaggedCmd.Parameters.AddWithValue("@SortOrder", field.SortOrder);
            deleteTaggedCmd.Parameters.AddWithValue("@Segment", segmentForWhere);
            deleteTaggedCmd.Parameters.AddWithValue("@FieldIdx", fieldIndexValue);
            deleteTaggedCmd.Parameters.AddWithValue("@CompIdx", componentIndexValue);
            deleteTaggedCmd.Parameters.AddWithValue("@SubIdx", subComponentIndexValue);
            deleteTaggedCmd.Parameters.AddWithValue("@FPTag", taggedPathPrefix + "%");
            // The delete runs before the upsert. Rows marked UserEdited are excluded by the
            // IFNULL(UserEdited,0)=0 condition, so user changes are never removed here.
            await deleteTaggedCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);

            cmd.Parameters.AddWithValue("@Id", field.Id);
            cmd.Parameters.AddWithValue("@PlanId", field.PlanId);
            // A null event type or spec document id is stored as an empty string rather than NULL.
            // The event-type filters in the loaders treat '' as plan-wide.
            cmd.Parameters.AddWithValue("@EventTypeId", field.EventTypeId ?? "");
            cmd.Parameters.AddWithValue("@SpecDocumentId", field.SpecDocumentId ?? "");
            cmd.Parameters.AddWithValue("@Segment", segmentValue);
            cmd.Parameters.AddWithValue("@FieldIndex", fieldIndexValue);
            cmd.Parameters.AddWithValue("@ComponentIndex", componentIndexValue);
            cmd.Parameters.AddWithValue("@SubComponentIndex", subComponentIndexValue);
            cmd.Parameters.AddWithValue("@FieldPath", fieldPathValue);
            cmd.Parameters.AddWithValue("@FieldName", InterfacePlannerRepository.ToDbValue(field.FieldName));
            cmd.Parameters.AddWithValue("@DataType", InterfacePlannerRepository.ToDbValue(field.DataType));
            cmd.Parameters.AddWithValue("@MaxLength", InterfacePlannerRepository.ToDbValue(field.MaxLength));
            cmd.Parameters.AddWithValue("@Optionality", InterfacePlannerRepository.GetOptionalityLabel(field.Optionality));
            cmd.Parameters.AddWithValue("@IsRepeating", field.IsRepeating ? 1 : 0);
            // List columns are stored as JSON arrays, or as an empty string when the list is null.
            cmd.Parameters.AddWithValue("@AcceptableValues", field.AcceptableValues != null ? JsonSerializer.Serialize(field.AcceptableValues) : "");
            cmd.Parameters.AddWithValue("@ValueTable", InterfacePlannerRepository.ToDbValue(field.ValueTable));
            cmd.Parameters.AddWithValue("@Notes", InterfacePlannerRepository.ToDbValue(field.Notes));
            cmd.Parameters.AddWithValue("@UserEdited", field.UserEdited ? 1 : 0);
            cmd.Parameters.AddWithValue("@SortOrder", field.SortOrder);
            cmd.Parameters.AddWithValue("@MessageTypes", field.MessageTypes != null ? JsonSerializer.Serialize(field.MessageTypes) : "");
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// With no event type, every field of the plan is returned. With one, fields of that event type
    /// plus plan-wide fields (EventTypeId blank or NULL) are returned.
    /// </summary>
    public async Task<List<SpecField>> LoadSpecFieldsAsync(string planId, string? eventTypeId = null, CancellationToken ct = default)
    {
        var list = new List<SpecField>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(eventTypeId))
        {
            cmd.CommandText = _sqlSelectSpecFields;
            cmd.Parameters.AddWithValue("@PlanId", planId);
        }
        else
        {
            // The filter is appended to the shared select text, so that text must end in a WHERE
            // clause that can take a following AND.
            cmd.CommandText = _sqlSelectSpecFields + " AND (EventTypeId = @ETid OR EventTypeId = '' OR EventTypeId IS NULL)";
            cmd.Parameters.AddWithValue("@PlanId", planId);
            cmd.Parameters.AddWithValue("@ETid", eventTypeId);
        }

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
            list.Add(MapSpecField(reader));
        return list;
    }

    /// <summary>
    /// With an event type, only rows whose EventTypeId equals it exactly are removed, so plan-wide
    /// rows survive even though LoadSpecFieldsAsync returns them for that event type.
    /// </summary>
    public async Task DeleteSpecFieldsAsync(string planId, string? eventTypeId = null, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(eventTypeId))
        {
            cmd.CommandText = "DELETE FROM plan_spec_fields WHERE PlanId = @PlanId";
            cmd.Parameters.AddWithValue("@PlanId", planId);
        }
        else
        {
            cmd.CommandText = "DELETE FROM plan_spec_fields WHERE PlanId = @PlanId AND EventTypeId = @ETid";
            cmd.Parameters.AddWithValue("@PlanId", planId);
            cmd.Parameters.AddWithValue("@ETid", eventTypeId);
        }

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads columns by name through GetOrdinal, so it does not depend on the order of columns in
    /// the select text. Every named column except MessageTypes must be present.
    /// </summary>
    private static SpecField MapSpecField(SqliteDataReader reader)
    {
        var acceptableValuesJson = reader.IsDBNull(reader.GetOrdinal(_colAcceptableValues)) ? null : reader.GetString(reader.GetOrdinal(_colAcceptableValues));
        string? messageTypesColumn = null;
        // MessageTypes is found by scanning the column names case-insensitively instead of calling
        // GetOrdinal. A select without that column therefore yields null rather than throwing.
        for (int i = 0; i < reader.FieldCount; i++)
        {
            if (string.Equals(reader.GetName(i), _colMessageTypes, StringComparison.OrdinalIgnoreCase))
            {
                messageTypesColumn = reader.IsDBNull(i) ? null : reader.GetString(i);
                break;
            }
        }

        List<string>? messageTypes = null;
        if (!string.IsNullOrEmpty(messageTypesColumn))
        {
            // An empty or malformed MessageTypes value is swallowed and leaves the list null, so
            // one bad row does not abort the whole load.
            try
            {
                messageTypes = JsonSerializer.Deserialize<List<string>>(messageTypesColumn, jsonOptions);
            }
            catch (JsonException)
            {
            }
        }

        // AcceptableValues is parsed as a JSON string list whenever the column holds text; NULL and
        // the empty string a null list is saved as both give null. The
        // MessageTypes value already read above is placed into the new field.
        return new SpecField
        {
            MessageTypes = messageTypes,
            Id = reader.GetString(reader.GetOrdinal(_colId)),
            PlanId = reader.GetString(reader.GetOrdinal(_colPlanId)),
            EventTypeId = reader.IsDBNull(reader.GetOrdinal(_colEventTypeId)) ? null : reader.GetString(reader.GetOrdinal(_colEventTypeId)),
            Segment = reader.GetString(reader.GetOrdinal(_colSegment)),
            FieldIndex = reader.GetInt32(reader.GetOrdinal(_colFieldIndex)),
            ComponentIndex = reader.GetInt32(reader.GetOrdinal(_colComponentIndex)),
            SubComponentIndex = reader.GetInt32(reader.GetOrdinal(_colSubComponentIndex)),
            FieldPath = reader.GetString(reader.GetOrdinal(_colFieldPath)),
            FieldName = reader.IsDBNull(reader.GetOrdinal(_colFieldName)) ? null : reader.GetString(reader.GetOrdinal(_colFieldName)),
            DataType = reader.IsDBNull(reader.GetOrdinal(_colDataType)) ? null : reader.GetString(reader.GetOrdinal(_colDataType)),
            MaxLength = reader.IsDBNull(reader.GetOrdinal(_colMaxLength)) ? null : reader.GetInt32(reader.GetOrdinal(_colMaxLength)),
            Optionality = ParseFieldOptionality(reader.GetString(reader.GetOrdinal(_colOptionality))),
            IsRepeating = reader.GetInt32(reader.GetOrdinal(_colIsRepeating)) != 0,
            AcceptableValues = !string.IsNullOrEmpty(acceptableValuesJson) ? JsonSerializer.Deserialize<List<string>>(acceptableValuesJson, jsonOptions) : null,
            ValueTable = reader.IsDBNull(reader.GetOrdinal(_colValueTable)) ? null : reader.GetString(reader.GetOrdinal(_colValueTable)),
            Notes = reader.IsDBNull(reader.GetOrdinal(_colNotes)) ? null : reader.GetString(reader.GetOrdinal(_colNotes)),
            UserEdited = reader.GetInt32(reader.GetOrdinal(_colUserEdited)) != 0,
            SortOrder = reader.GetInt32(reader.GetOrdinal(_colSortOrder))
        };
    }

    #endregion
    #region Source Files

    /// <summary>
    /// Upsert keyed on Id. PlanId is kept from the first insert, and the event type, name, path,
    /// type, content, order and message count are replaced.
    /// </summary>
    public async Task SaveSourceFileAsync(SourceFile file, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO plan_source_files (Id, PlanId, EventTypeId, Filename, OriginalPath, FileType, Content, SortOrder, MessageCount)
            VALUES (@Id, @PlanId, @EventTypeId, @Filename, @OriginalPath, @FileType, @Content, @SortOrder, @MessageCount)
            ON CONFLICT(Id) DO UPDATE SET EventTypeId=excluded.EventTypeId, Filename=excluded.Filename, OriginalPath=excluded.OriginalPath, FileType=excluded.FileType, Content=excluded.Content, SortOrder=excluded.SortOrder, MessageCount=excluded.MessageCount";
        cmd.Parameters.AddWithValue("@Id", file.Id);
        cmd.Parameters.AddWithValue("@PlanId", file.PlanId);
        cmd.Parameters.AddWithValue("@EventTypeId", InterfacePlannerRepository.ToDbValue(file.EventTypeId));
        cmd.Parameters.AddWithValue("@Filename", file.Filename);
        cmd.Parameters.AddWithValue("@OriginalPath", file.OriginalPath);
        cmd.Parameters.AddWithValue("@FileType", file.FileType.ToString());
        cmd.Parameters.AddWithValue("@Content", InterfacePlannerRepository.ToDbValue(file.Content));
        cmd.Parameters.AddWithValue("@SortOrder", file.SortOrder);
        cmd.Parameters.AddWithValue("@MessageCount", file.MessageCount);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Without an event type, returns all files of the plan. With one, returns that type's files
    /// plus plan-wide files whose EventTypeId is blank or NULL, both ordered by SortOrder.
    /// </summary>
    public async Task<List<SourceFile>> LoadSourceFilesAsync(string planId, string? eventTypeId = null, CancellationToken ct = default)
    {
        var list = new List<SourceFile>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(eventTypeId))
        {
            cmd.CommandText = "SELECT Id, PlanId, EventTypeId, Filename, OriginalPath, FileType, Content, SortOrder, MessageCount FROM plan_source_files WHERE PlanId = @PlanId ORDER BY SortOrder";
            cmd.Parameters.AddWithValue("@PlanId", planId);
        }
        else
        {
            cmd.CommandText = "SELECT Id, PlanId, EventTypeId, Filename, OriginalPath, FileType, Content, SortOrder, MessageCount FROM plan_source_files WHERE PlanId = @PlanId AND (EventTypeId = @ETid OR EventTypeId = '' OR EventTypeId IS NULL) ORDER BY SortOrder";
            cmd.Parameters.AddWithValue("@PlanId", planId);
            cmd.Parameters.AddWithValue("@ETid", eventTypeId);
        }

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // FileType is parsed case-sensitively from its stored name; an unknown name becomes
            // SourceFileType.RawHl7Example.
            list.Add(new SourceFile
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                EventTypeId = reader.IsDBNull(2) ? null : reader.GetString(2),
                Filename = reader.GetString(3),
                OriginalPath = reader.GetString(4),
                FileType = Enum.TryParse<SourceFileType>(reader.GetString(5), out var t) ? t : SourceFileType.RawHl7Example,
                Content = reader.IsDBNull(6) ? null : reader.GetString(6),
                SortOrder = reader.GetInt32(7),
                MessageCount = reader.GetInt32(8)
            });
        }

        return list;
    }

    /// <summary>
    /// Removes the file row only. Unique values carrying this SourceFileId are not deleted with it.
    /// </summary>
    public async Task DeleteSourceFileAsync(string id, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM plan_source_files WHERE Id = @Id";
        cmd.Parameters.AddWithValue("@Id", id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    #endregion
    #region Unique Values

    /// <summary>
    /// Inserts extracted values in one transaction. An empty list returns before the connection is
    /// opened or a transaction begun.
    /// </summary>
    public async Task BulkInsertUniqueValuesAsync(List<SourceUniqueValue> values, CancellationToken ct = default)
    {
        if (values.Count == 0)
            return;
        var connection = OpenConnection();
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // A plain INSERT, not an upsert. A duplicate Id raises a constraint error, and the
        // uncommitted transaction then rolls back every row of the batch.
        cmd.CommandText = @"INSERT INTO plan_unique_values (Id, PlanId, EventTypeId, Direction, SourceFileId, SourceFileName, SegmentId, FieldNumber, ComponentNumber, SubComponentNumber, Value, Occurrences) VALUES (@Id, @PlanId, @EventTypeId, @Direction, @SourceFileId, @SourceFileName, @SegmentId, @FieldNumber, @ComponentNumber, @SubComponentNumber, @Value, @Occurrences)";
        foreach (var value in values)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Id", value.Id);
            cmd.Parameters.AddWithValue("@PlanId", value.PlanId);
            cmd.Parameters.AddWithValue("@EventTypeId", InterfacePlannerRepository.ToDbValue(value.EventTypeId));
            cmd.Parameters.AddWithValue("@Direction", value.Direction.ToString());
            cmd.Parameters.AddWithValue("@SourceFileId", InterfacePlannerRepository.ToDbValue(value.SourceFileId));
            cmd.Parameters.AddWithValue("@SourceFileName", value.SourceFileName);
            cmd.Parameters.AddWithValue("@SegmentId", value.SegmentId);
            // Null position numbers are written as 0. LoadUniqueValuesAsync turns 0 back into
            // null, so a genuine 0 and a missing number cannot be told apart.
            cmd.Parameters.AddWithValue("@FieldNumber", value.FieldNumber ?? 0);
            cmd.Parameters.AddWithValue("@ComponentNumber", value.ComponentNumber ?? 0);
            cmd.Parameters.AddWithValue("@SubComponentNumber", value.SubComponentNumber ?? 0);
            cmd.Parameters.AddWithValue("@Value", value.Value);
            cmd.Parameters.AddWithValue("@Occurrences", value.Occurrences);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Filters by plan, optionally by event type (plus plan-wide rows), and optionally by a field
    /// path of the form "SEG.FIELD". When a path is given, only its first two parts are used.
    /// </summary>
    public async Task<List<SourceUniqueValue>> LoadUniqueValuesAsync(string planId, string? eventTypeId = null, string? fieldPath = null, CancellationToken ct = default)
    {
        var list = new List<SourceUniqueValue>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(fieldPath))
        {
            if (string.IsNullOrWhiteSpace(eventTypeId))
            {
                cmd.CommandText = "SELECT Id, PlanId, EventTypeId, Direction, SourceFileId, SourceFileName, SegmentId, FieldNumber, ComponentNumber, SubComponentNumber, Value, Occurrences FROM plan_unique_values WHERE PlanId = @PlanId";
                cmd.Parameters.AddWithValue("@PlanId", planId);
            }
            else
            {
                cmd.CommandText = "SELECT Id, PlanId, EventTypeId, Direction, SourceFileId, SourceFileName, SegmentId, FieldNumber, ComponentNumber, SubComponentNumber, Value, Occurrences FROM plan_unique_values WHERE PlanId = @PlanId AND (EventTypeId = @ETid OR EventTypeId = '' OR EventTypeId IS NULL)";
                cmd.Parameters.AddWithValue("@PlanId", planId);
                cmd.Parameters.AddWithValue("@ETid", eventTypeId);
            }
        }
        else
        {
            // The path is split on dots and trimmed. For example, "PID.3.1" gives SegmentId "PID"
            // and FieldNumber 3, with the ".1" ignored, so every component of PID-3 is returned. A
            // non-numeric field part becomes 0, which matches values saved with no field number.
            var parts = fieldPath.Split('.', StringSplitOptions.TrimEntries);
            if (parts.Length >= 2)
            {
                if (string.IsNullOrWhiteSpace(eventTypeId))
                {
                    cmd.CommandText = "SELECT Id, PlanId, EventTypeId, Direction, SourceFileId, SourceFileName, SegmentId, FieldNumber, ComponentNumber, SubComponentNumber, Value, Occurrences FROM plan_unique_values WHERE PlanId = @PlanId AND SegmentId = @SegId AND FieldNumber = @FNum";
                    cmd.Parameters.AddWithValue("@PlanId", planId);
                    cmd.Parameters.AddWithValue("@SegId", parts[0]);
                    cmd.Parameters.AddWithValue("@FNum", int.TryParse(parts[1], out var f) ? f : 0);
                }
                else
                {
                    cmd.CommandText = "SELECT Id, PlanId, EventTypeId, Direction, SourceFileId, SourceFileName, SegmentId, FieldNumber, ComponentNumber, SubComponentNumber, Value, Occurrences FROM plan_unique_values WHERE PlanId = @PlanId AND (EventTypeId = @ETid OR EventTypeId = '' OR EventTypeId IS NULL) AND SegmentId = @SegId AND FieldNumber = @FNum";
                    cmd.Parameters.AddWithValue("@PlanId", planId);
                    cmd.Parameters.AddWithValue("@ETid", eventTypeId);
                    cmd.Parameters.AddWithValue("@SegId", parts[0]);
                    cmd.Parameters.AddWithValue("@FNum", int.TryParse(parts[1], out var f) ? f : 0);
                }
            }
            else
            {
                // A path with fewer than two parts, such as "PID", returns an empty list without
                // running any query.
                return list;
            }
        }

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Each stored 0 in a position column becomes null, mirroring the ?? 0 used on save.
            // For example, FieldNumber 0 comes back as null and 5 stays 5.
            list.Add(new SourceUniqueValue
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                EventTypeId = reader.IsDBNull(2) ? null : reader.GetString(2),
                Direction = Enum.TryParse<InterfaceDirection>(reader.GetString(3), true, out var dir) ? dir : InterfaceDirection.Unknown,
                SourceFileId = reader.IsDBNull(4) ? null : reader.GetString(4),
                SourceFileName = reader.GetString(5),
                SegmentId = reader.GetString(6),
                FieldNumber = reader.IsDBNull(7) ? null : reader.GetInt32(7) == 0 ? null : reader.GetInt32(7),
                ComponentNumber = reader.IsDBNull(8) ? null : reader.GetInt32(8) == 0 ? null : reader.GetInt32(8),
                SubComponentNumber = reader.IsDBNull(9) ? null : reader.GetInt32(9) == 0 ? null : reader.GetInt32(9),
                Value = reader.GetString(10),
                Occurrences = reader.GetInt32(11)
            });
        }

        return list;
    }

    /// <summary>
    /// With an event type, deletes only rows with that exact EventTypeId and keeps plan-wide rows;
    /// without one, deletes every value of the plan.
    /// </summary>
    public async Task DeleteUniqueValuesAsync(string planId, string? eventTypeId = null, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(eventTypeId))
        {
            cmd.CommandText = "DELETE FROM plan_unique_values WHERE PlanId = @PlanId";
            cmd.Parameters.AddWithValue("@PlanId", planId);
        }
        else
        {
            cmd.CommandText = "DELETE FROM plan_unique_values WHERE PlanId = @PlanId AND EventTypeId = @ETid";
            cmd.Parameters.AddWithValue("@PlanId", planId);
            cmd.Parameters.AddWithValue("@ETid", eventTypeId);
        }

        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    #endregion
    #region Analysis Results

    /// <summary>
    /// Upserts analysis results in one transaction. An empty list returns before the connection is
    /// opened.
    /// </summary>
    public async Task SaveAnalysisResultsAsync(List<AnalysisResult> results, CancellationToken ct = default)
    {
        if (results.Count == 0)
            return;
        var connection = OpenConnection();
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // On conflict only the computed columns change. PlanId, EventTypeId, AnalyzerName,
        // FieldPath and Segment keep their first-saved values.
        cmd.CommandText = @"INSERT INTO plan_analysis_results (Id, PlanId, EventTypeId, AnalyzerName, FieldPath, Segment, DataType, Optionality, IsRepeating, ValueCount, SortOrder, AnalyzerVersion, DetailsJson)
            VALUES (@Id, @PlanId, @EventTypeId, @AnalyzerName, @FieldPath, @Segment, @DataType, @Optionality, @IsRepeating, @ValueCount, @SortOrder, @AnalyzerVersion, @DetailsJson)
            ON CONFLICT(Id) DO UPDATE SET DataType=excluded.DataType, Optionality=excluded.Optionality, IsRepeating=excluded.IsRepeating, ValueCount=excluded.ValueCount, SortOrder=excluded.SortOrder, AnalyzerVersion=excluded.AnalyzerVersion, DetailsJson=excluded.DetailsJson";
        foreach (var result in results)
        {
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@Id", result.Id);
            cmd.Parameters.AddWithValue("@PlanId", result.PlanId);
            cmd.Parameters.AddWithValue("@EventTypeId", InterfacePlannerRepository.ToDbValue(result.EventTypeId));
            cmd.Parameters.AddWithValue("@AnalyzerName", result.AnalyzerName);
            cmd.Parameters.AddWithValue("@FieldPath", result.FieldPath);
            cmd.Parameters.AddWithValue("@Segment", result.Segment);
            cmd.Parameters.AddWithValue("@DataType", InterfacePlannerRepository.ToDbValue(result.DataType));
            cmd.Parameters.AddWithValue("@Optionality", InterfacePlannerRepository.GetOptionalityLabel(result.Optionality));
            cmd.Parameters.AddWithValue("@IsRepeating", result.IsRepeating ? 1 : 0);
            cmd.Parameters.AddWithValue("@ValueCount", result.ValueCount);
            cmd.Parameters.AddWithValue("@SortOrder", result.SortOrder);
            cmd.Parameters.AddWithValue("@AnalyzerVersion", InterfacePlannerRepository.ToDbValue(result.AnalyzerVersion));
            cmd.Parameters.AddWithValue("@DetailsJson", InterfacePlannerRepository.ToDbValue(result.DetailsJson));
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns results of the plan, or of one event type plus plan-wide results. Only the filtered
    /// query appends ORDER BY SortOrder.
    /// </summary>
    public async Task<List<AnalysisResult>> LoadAnalysisResultsAsync(string planId, string? eventTypeId = null, CancellationToken ct = default)
    {
        var list = new List<AnalysisResult>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        if (string.IsNullOrWhiteSpace(eventTypeId))
        {
            cmd.CommandText = _sqlSelectResults;
            cmd.Parameters.AddWithValue("@PlanId", planId);
        }
        else
        {
            // The event filter and ORDER BY are appended to the shared select text, so that text
            // must end in a WHERE clause and carry no ordering of its own.
            cmd.CommandText = _sqlSelectResults + " AND (EventTypeId = @ETid OR EventTypeId = '' OR EventTypeId IS NULL) ORDER BY SortOrder";
            cmd.Parameters.AddWithValue("@PlanId", planId);
            cmd.Parameters.AddWithValue("@ETid", eventTypeId);
        }

        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // Columns are read by position 0 to 12, so the shared select must list Id, PlanId,
            // EventTypeId, AnalyzerName, FieldPath, Segment, DataType, Optionality, IsRepeating,
            // ValueCount, SortOrder, AnalyzerVersion, DetailsJson in that order.
            string? dataType = reader.IsDBNull(6) ? null : reader.GetString(6);
            list.Add(new AnalysisResult
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                EventTypeId = reader.IsDBNull(2) ? null : reader.GetString(2),
                AnalyzerName = reader.GetString(3),
                FieldPath = reader.GetString(4),
                Segment = reader.GetString(5),
                DataType = dataType,
                Optionality = reader.GetString(7),
                IsRepeating = reader.GetInt32(8) != 0,
                ValueCount = reader.GetInt32(9),
                SortOrder = reader.GetInt32(10),
                AnalyzerVersion = reader.IsDBNull(11) ? null : reader.GetString(11),
                DetailsJson = reader.IsDBNull(12) ? null : reader.GetString(12)
            });
        }

        return list;
    }

    /// <summary>
    /// Deletes the results in scope and inserts the new list in one transaction, so readers never
    /// see the scope half-replaced and a failure restores the old rows.
    /// </summary>
    public async Task ReplaceAnalysisResultsAsync(string planId, string eventTypeId, List<AnalysisResult> results, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        var deleteCmd = connection.CreateCommand();
        deleteCmd.Transaction = tx;
        if (string.IsNullOrWhiteSpace(eventTypeId))
        {
            // With a blank event type, the scope is the plan-wide rows plus every row from the two
            // ReportGenerator analyzers. Rows of specific event types from other analyzers
            // survive.
            deleteCmd.CommandText = "DELETE FROM plan_analysis_results WHERE PlanId = @PlanId AND (EventTypeId IS NULL OR EventTypeId = '' OR AnalyzerName = 'ReportGenerator:planning-support' OR AnalyzerName = 'ReportGenerator:ai-report')";
            deleteCmd.Parameters.AddWithValue("@PlanId", planId);
        }
        else
        {
            // With an event type, the scope adds that type's rows to the plan-wide and
            // ReportGenerator rows. Other event types' analyzer rows are kept.
            deleteCmd.CommandText = "DELETE FROM plan_analysis_results WHERE PlanId = @PlanId AND (EventTypeId = @ETid OR EventTypeId IS NULL OR EventTypeId = '' OR AnalyzerName = 'ReportGenerator:planning-support' OR AnalyzerName = 'ReportGenerator:ai-report')";
            deleteCmd.Parameters.AddWithValue("@PlanId", planId);
            deleteCmd.Parameters.AddWithValue("@ETid", eventTypeId);
        }

        // The delete always runs, so an empty list clears the scope and inserts nothing.
        await deleteCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        if (results.Count != 0)
        {
            var insertCmd = connection.CreateCommand();
            insertCmd.Transaction = tx;
            // A plain INSERT: an Id still present outside the deleted scope, or repeated in the
            // list, raises a constraint error, and the rollback brings back the deleted rows.
            insertCmd.CommandText = @"INSERT INTO plan_analysis_results (Id, PlanId, EventTypeId, AnalyzerName, FieldPath, Segment, DataType, Optionality, IsRepeating, ValueCount, SortOrder, AnalyzerVersion, DetailsJson)
                    VALUES (@Id, @PlanId, @EventTypeId, @AnalyzerName, @FieldPath, @Segment, @DataType, @Optionality, @IsRepeating, @ValueCount, @SortOrder, @AnalyzerVersion, @DetailsJson)";
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                insertCmd.Parameters.Clear();
                insertCmd.Parameters.AddWithValue("@Id", r.Id);
                insertCmd.Parameters.AddWithValue("@PlanId", r.PlanId);
                insertCmd.Parameters.AddWithValue("@EventTypeId", InterfacePlannerRepository.ToDbValue(r.EventTypeId));
                insertCmd.Parameters.AddWithValue("@AnalyzerName", r.AnalyzerName);
                insertCmd.Parameters.AddWithValue("@FieldPath", r.FieldPath);
                insertCmd.Parameters.AddWithValue("@Segment", r.Segment);
                insertCmd.Parameters.AddWithValue("@DataType", InterfacePlannerRepository.ToDbValue(r.DataType));
                insertCmd.Parameters.AddWithValue("@Optionality", InterfacePlannerRepository.GetOptionalityLabel(r.Optionality));
                insertCmd.Parameters.AddWithValue("@IsRepeating", r.IsRepeating ? 1 : 0);
                insertCmd.Parameters.AddWithValue("@ValueCount", r.ValueCount);
                insertCmd.Parameters.AddWithValue("@SortOrder", r.SortOrder);
                insertCmd.Parameters.AddWithValue("@AnalyzerVersion", InterfacePlannerRepository.ToDbValue(r.AnalyzerVersion));
                insertCmd.Parameters.AddWithValue("@DetailsJson", InterfacePlannerRepository.ToDbValue(r.DetailsJson));
                await insertCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Same delete-then-insert in one transaction as for analysis results, but here a blank event
    /// type clears every unique value of the plan, not just the plan-wide rows.
    /// </summary>
    public async Task ReplaceUniqueValuesAsync(string planId, string eventTypeId, List<SourceUniqueValue> values, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        await using var tx = (SqliteTransaction)await connection.BeginTransactionAsync(ct).ConfigureAwait(false);
        var deleteCmd = connection.CreateCommand();
        deleteCmd.Transaction = tx;
        if (string.IsNullOrWhiteSpace(eventTypeId))
        {
            deleteCmd.CommandText = "DELETE FROM plan_unique_values WHERE PlanId = @PlanId";
            deleteCmd.Parameters.AddWithValue("@PlanId", planId);
        }
        else
        {
            // With an event type, its values and the plan-wide ones (blank or NULL EventTypeId)
            // are removed; values of other event types are kept.
            deleteCmd.CommandText = "DELETE FROM plan_unique_values WHERE PlanId = @PlanId AND (EventTypeId = @ETid OR EventTypeId IS NULL OR EventTypeId = '')";
            deleteCmd.Parameters.AddWithValue("@PlanId", planId);
            deleteCmd.Parameters.AddWithValue("@ETid", eventTypeId);
        }

        await deleteCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        if (values.Count != 0)
        {
            var insertCmd = connection.CreateCommand();
            insertCmd.Transaction = tx;
            insertCmd.CommandText = @"INSERT INTO plan_unique_values (Id, PlanId, EventTypeId, Direction, SourceFileId, SourceFileName, SegmentId, FieldNumber, ComponentNumber, SubComponentNumber, Value, Occurrences)
                    VALUES (@Id, @PlanId, @EventTypeId, @Direction, @SourceFileId, @SourceFileName, @SegmentId, @FieldNumber, @ComponentNumber, @SubComponentNumber, @Value, @Occurrences)";
            for (int i = 0; i < values.Count; i++)
            {
                var v = values[i];
                insertCmd.Parameters.Clear();
                insertCmd.Parameters.AddWithValue("@Id", v.Id);
                insertCmd.Parameters.AddWithValue("@PlanId", v.PlanId);
                insertCmd.Parameters.AddWithValue("@EventTypeId", InterfacePlannerRepository.ToDbValue(v.EventTypeId));
                insertCmd.Parameters.AddWithValue("@Direction", v.Direction.ToString());
                insertCmd.Parameters.AddWithValue("@SourceFileId", InterfacePlannerRepository.ToDbValue(v.SourceFileId));
                insertCmd.Parameters.AddWithValue("@SourceFileName", v.SourceFileName);
                insertCmd.Parameters.AddWithValue("@SegmentId", v.SegmentId);
                insertCmd.Parameters.AddWithValue("@FieldNumber", v.FieldNumber ?? 0);
                insertCmd.Parameters.AddWithValue("@ComponentNumber", v.ComponentNumber ?? 0);
                insertCmd.Parameters.AddWithValue("@SubComponentNumber", v.SubComponentNumber ?? 0);
                insertCmd.Parameters.AddWithValue("@Value", v.Value);
                insertCmd.Parameters.AddWithValue("@Occurrences", v.Occurrences);
                await insertCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
        }

        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Tells whether the plan has at least one analysis result. LIMIT 1 stops the scan at the first
    /// match.
    /// </summary>
    public async Task<bool> HasAnalysisResultsAsync(string planId, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT 1 FROM plan_analysis_results WHERE PlanId = @PlanId LIMIT 1";
        cmd.Parameters.AddWithValue("@PlanId", planId);
        var result = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        // ExecuteScalarAsync yields null when the query returns no row, so null means "no results"
        // and any value means at least one.
        return result != null;
    }

    /// <summary>
    /// Removes every analysis result of the plan, whatever its event type or analyzer.
    /// </summary>
    public async Task DeleteAnalysisResultsAsync(string planId, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM plan_analysis_results WHERE PlanId = @PlanId";
        cmd.Parameters.AddWithValue("@PlanId", planId);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes only IdTypeCodes for the row with this Id. An Id with no row updates nothing and
    /// raises no error.
    /// </summary>
    public async Task UpdateAnalysisResultIdTypeCodesAsync(AnalysisResult result, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "UPDATE plan_analysis_results SET IdTypeCodes = @IdTypeCodes WHERE Id = @Id";
        cmd.Parameters.AddWithValue("@Id", result.Id);
        cmd.Parameters.AddWithValue("@IdTypeCodes", InterfacePlannerRepository.ToDbValue(result.IdTypeCodes));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes only the annotation columns (labels, notes, classification, disposition, AI
    /// suggestions and the override flag) by Id. The analyzer's own columns are left as saved, and
    /// a missing Id changes nothing.
    /// </summary>
    public async Task UpdateAnalysisResultAsync(AnalysisResult result, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = @"UPDATE plan_analysis_results SET CustomLabel=@CustomLabel, Notes=@Notes, Classification=@Classification, CheckOutValue=@CheckOutValue, Disposition=@Disposition, AiSuggestedMeaning=@AiSuggestedMeaning, AiTransformRule=@AiTransformRule, AiConfidence=@AiConfidence, AiPlanningNotes=@AiPlanningNotes, UserOverrode=@UserOverrode WHERE Id=@Id";
        cmd.Parameters.AddWithValue("@CustomLabel", InterfacePlannerRepository.ToDbValue(result.CustomLabel));
        cmd.Parameters.AddWithValue("@Notes", InterfacePlannerRepository.ToDbValue(result.Notes));
        cmd.Parameters.AddWithValue("@Classification", InterfacePlannerRepository.ToDbValue(result.Classification));
        cmd.Parameters.AddWithValue("@CheckOutValue", InterfacePlannerRepository.ToDbValue(result.CheckOutValue));
        cmd.Parameters.AddWithValue("@Disposition", InterfacePlannerRepository.ToDbValue(result.Disposition));
        cmd.Parameters.AddWithValue("@AiSuggestedMeaning", InterfacePlannerRepository.ToDbValue(result.AiSuggestedMeaning));
        cmd.Parameters.AddWithValue("@AiTransformRule", InterfacePlannerRepository.ToDbValue(result.AiTransformRule));
        cmd.Parameters.AddWithValue("@AiConfidence", InterfacePlannerRepository.ToDbValue(result.AiConfidence));
        cmd.Parameters.AddWithValue("@AiPlanningNotes", InterfacePlannerRepository.ToDbValue(result.AiPlanningNotes));
        cmd.Parameters.AddWithValue("@UserOverrode", result.UserOverrode ? 1 : 0);
        cmd.Parameters.AddWithValue("@Id", result.Id);
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    #endregion
    #region Reports

    /// <summary>
    /// Upsert keyed on Id. On conflict PlanId, ReportType, Engine and CreatedAt keep their first
    /// values; text, outcome, prompt, model, duration and path are replaced.
    /// </summary>
    public async Task SaveReportAsync(GeneratedReport report, CancellationToken ct = default)
    {
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = @"INSERT INTO plan_reports (Id, PlanId, ReportType, Engine, Outcome, ReportText, Prompt, Model, Duration, FilePath, CreatedAt)
            VALUES (@Id, @PlanId, @ReportType, @Engine, @Outcome, @ReportText, @Prompt, @Model, @Duration, @FilePath, @CreatedAt)
            ON CONFLICT(Id) DO UPDATE SET ReportText=excluded.ReportText, Outcome=excluded.Outcome, Prompt=excluded.Prompt, Model=excluded.Model, Duration=excluded.Duration, FilePath=excluded.FilePath";
        cmd.Parameters.AddWithValue("@Id", report.Id);
        cmd.Parameters.AddWithValue("@PlanId", report.PlanId);
        // Nulls are stored as empty strings (Outcome as "Success"). The NOT NULL columns are
        // always filled, and the nullable ones come back from LoadReportsAsync as "" rather than
        // null.
        cmd.Parameters.AddWithValue("@ReportType", report.ReportType ?? "");
        cmd.Parameters.AddWithValue("@Engine", report.Engine ?? "");
        cmd.Parameters.AddWithValue("@Outcome", report.Outcome ?? "Success");
        cmd.Parameters.AddWithValue("@ReportText", report.ReportText ?? "");
        cmd.Parameters.AddWithValue("@Prompt", report.Prompt ?? "");
        cmd.Parameters.AddWithValue("@Model", report.Model ?? "");
        cmd.Parameters.AddWithValue("@Duration", report.Duration ?? "");
        cmd.Parameters.AddWithValue("@FilePath", report.FilePath ?? "");
        cmd.Parameters.AddWithValue("@CreatedAt", report.CreatedAt.ToString("O"));
        await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the plan's reports newest first, sorting the round-trip CreatedAt text. A CreatedAt
    /// that fails to parse reads back as the current UTC time.
    /// </summary>
    public async Task<List<GeneratedReport>> LoadReportsAsync(string planId, CancellationToken ct = default)
    {
        var list = new List<GeneratedReport>();
        var connection = OpenConnection();
        var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT Id, PlanId, ReportType, Engine, Outcome, ReportText, Prompt, Model, Duration, FilePath, CreatedAt FROM plan_reports WHERE PlanId = @PlanId ORDER BY CreatedAt DESC";
        cmd.Parameters.AddWithValue("@PlanId", planId);
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            list.Add(new GeneratedReport
            {
                Id = reader.GetString(0),
                PlanId = reader.GetString(1),
                ReportType = reader.GetString(2),
                Engine = reader.GetString(3),
                Outcome = reader.GetString(4),
                ReportText = reader.GetString(5),
                Prompt = reader.IsDBNull(6) ? null : reader.GetString(6),
                Model = reader.IsDBNull(7) ? null : reader.GetString(7),
                Duration = reader.IsDBNull(8) ? null : reader.GetString(8),
                FilePath = reader.IsDBNull(9) ? null : reader.GetString(9),
                CreatedAt = DateTime.TryParse(reader.GetString(10), out var c) ? c : DateTime.UtcNow
            });
        }

        return list;
    }

    /// <summary>
    /// Maps each optionality to its stored label. The labels spell the enum names, and any value
    /// outside the four listed is stored as "Optional".
    /// </summary>
    private static string GetOptionalityLabel(FieldOptionality opt)
    {
        return opt switch
        {
            FieldOptionality.Required => "Required",
            FieldOptionality.Optional => "Optional",
            FieldOptionality.Conditional => "Conditional",
            FieldOptionality.RequiredButEmpty => "RequiredButEmpty",
            _ => "Optional"
        };
    }

    #endregion
}
