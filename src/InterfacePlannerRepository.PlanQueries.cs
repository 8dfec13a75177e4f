/*
 * Loads plan data from SQLite for the repository. Each method opens its own connection from
 * ConnectionString and takes its query text from UiStrings. It binds the plan id as a parameter
 * and maps rows by column position into model objects. GetPlanAsync reads a single plan and then
 * fills its event types through a second lookup. The other two methods return every matching row
 * as a list, which is empty when nothing matches. Nothing is shared between calls except
 * ConnectionString.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Resources2;

namespace WelviRo
{
    public sealed partial class InterfacePlannerRepository : IDisposable
    {
        /// <summary>
        /// Single project by id, with its <see cref="InterfacePlan.EventTypes"/>
        /// loaded, or <c>null</c> if it doesn't exist.
        /// </summary>
        public async Task<InterfacePlan?> GetPlanAsync(string planId, CancellationToken ct = default)
        {
            await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(ConnectionString);
            await connection.OpenAsync(ct);

            await using var command = connection.CreateCommand();
            command.CommandText = UiStrings.SelectPlanById();
            command.Parameters.AddWithValue("@id", planId);

            await using var reader = await command.ExecuteReaderAsync(ct);
            // Only the first row is used; when the query returns nothing, null comes back and
            // event types are never loaded.
            if (!await reader.ReadAsync(ct)) return null;
            var plan = MapPlan(reader);
            // Event types are looked up by the caller's planId, not the mapped plan's Id. The
            // await using declarations dispose this reader and connection only on return, so they
            // are still open during this call.
            plan.EventTypes = await LoadEventTypesAsync(planId, ct);
            return plan;
        }

        /// <summary>
        /// All spec-example messages attached to a plan.
        /// </summary>
        public async Task<List<SpecExampleMessage>> GetSpecExamplesAsync(string planId, CancellationToken ct = default)
        {
            var rows = new List<SpecExampleMessage>();
            await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(ConnectionString);
            await connection.OpenAsync(ct);

            await using var command = connection.CreateCommand();
            command.CommandText = UiStrings.SelectSpecExamplesByPlanAscending();
            command.Parameters.AddWithValue("@plan_id", planId);

            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // Columns are read by position, so the query must return id, plan id, event type
                // id, raw message, source document id and description in that order. Columns 2, 4
                // and 5 may be NULL and become null; a NULL elsewhere makes GetString fail.
                rows.Add(new SpecExampleMessage
                {
                    Id = reader.GetString(0),
                    PlanId = reader.GetString(1),
                    EventTypeId = reader.IsDBNull(2) ? null : reader.GetString(2),
                    RawMessage = reader.GetString(3),
                    SourceDocumentId = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Description = reader.IsDBNull(5) ? null : reader.GetString(5),
                });
            }
            return rows;
        }

        /// <summary>
        /// Returns every report stored for the plan, with the report body as raw bytes; an unknown
        /// plan gives an empty list.
        /// </summary>
        public async Task<List<GeneratedReport>> GetGeneratedReportsAsync(string planId, CancellationToken ct = default)
        {
            var rows = new List<GeneratedReport>();
            await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(ConnectionString);
            await connection.OpenAsync(ct);

            await using var command = connection.CreateCommand();
            command.CommandText = UiStrings.SelectGeneratedReportsByPlan();
            command.Parameters.AddWithValue("@plan_id", planId);

            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                // The cast expects column 3 to hold a BLOB. Column 4 is parsed as text with the
                // current culture, and an unparseable value falls back to the current UTC time
                // instead of failing.
                rows.Add(new GeneratedReport
                {
                    Id = reader.GetString(0),
                    PlanId = reader.GetString(1),
                    ReportName = reader.GetString(2),
                    ReportData = (byte[])reader[3],
                    GeneratedAt = DateTime.TryParse(reader.GetString(4), out var d) ? d : DateTime.UtcNow
                });
            }
            return rows;
        }
    }
}
