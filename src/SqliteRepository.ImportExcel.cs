/*
 * Imports spreadsheet workbooks. ReadExcelTabs first loads every worksheet that has a header row
 * plus data into memory; ImportExcelAsync then handles the tabs one at a time. For each tab it
 * ensures an interface, adds a section row and inserts every data row as one tab-joined message.
 * The inserts run inside a single transaction on a dedicated connection, after which the section's
 * lineCount is set to the row count. Each tab commits separately, so cancellation or failure
 * part-way leaves earlier tabs stored and rolls back only the current tab's rows.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace WelviRo;

public sealed partial class SqliteRepository
{
    /// <summary>Import Excel file: each sheet tab is a separate interface. First row = column headers, subsequent rows = data. Auto-creates a section per tab.</summary>
    public async Task<long> ImportExcelAsync(string filePath, CancellationToken ct, IProgress<ImportProgress>? progress = null)
    {
        // Parsing is synchronous and reads every row up front, so it runs on the thread pool. The
        // token only prevents it from starting.
        var interfaceTabs = await Task.Run(() => ReadExcelTabs(filePath), ct).ConfigureAwait(false);

        // An extension other than .xlsx or .xls, or a workbook with no sheet holding a header plus
        // data, yields no tabs and imports nothing.
        if (interfaceTabs.Count == 0)
            return 0;

        long totalImported = 0;

        foreach (var tab in interfaceTabs)
        {
            // Cancellation is checked between tabs as well as between rows.
            ct.ThrowIfCancellationRequested();

            // Each tab becomes its own interface
            var interfaceName = string.IsNullOrWhiteSpace(tab.TabName) ? Path.GetFileNameWithoutExtension(filePath) : tab.TabName;
            long interfaceId = await EnsureInterfaceAsync(interfaceName, ct).ConfigureAwait(false);

            // Create a section for this tab automatically
            long sectionId = 0;
            // If section creation fails, sectionId stays 0, rows are stored with section_id 0, and
            // the later lineCount update is skipped.
            try
            {
                await using var cmd = NewCommand();
                // sort_order is one more than the highest value across all sections, not just this
                // interface's; for example, an existing maximum of 4 gives 5.
                cmd.CommandText = """
                    INSERT INTO interface_sections (startLine, lineCount, name, interface_id, sort_order, section_type)
                    VALUES (0, 0, @Name, @IntId, (SELECT COALESCE(MAX(sort_order), 0) + 1 FROM interface_sections), 2)
                    """;
                // Uses the raw sheet name even when the interface name fell back to the file name.
                cmd.Parameters.AddWithValue("@Name", $"Excel Data: {tab.TabName}");
                cmd.Parameters.AddWithValue("@IntId", interfaceId);
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                await using var idCmd = NewCommand();
                idCmd.CommandText = "SELECT last_insert_rowid();";
                // The cast unboxes the scalar; a null result throws, which the catch absorbs,
                // leaving sectionId at 0.
                sectionId = (long)(await idCmd.ExecuteScalarAsync(ct).ConfigureAwait(false))!;
            }
            catch
            {
                // Section creation failed but import can still proceed with section_id=0
            }

            // Import this tab's data
            const string insertSql = "INSERT INTO log_entries (rawMessage, logtime, log_file_name, interface_id, section_id, import_time) VALUES (@RawMessage, @LogTime, @LogFileName, @InterfaceId, @SectionId, @Time);";
            // One import timestamp in ISO 8601 round-trip form is shared by every row of this tab,
            // separate from each row's logtime.
            var importTime = DateTime.UtcNow.ToString("o");

            // If anything throws before commit, disposing the uncommitted transaction rolls back
            // this tab's rows.
            await using (var conn = new SqliteConnection(ConnectionString))
            {
                await conn.OpenAsync(ct).ConfigureAwait(false);
                await using var tx = await conn.BeginTransactionAsync(ct).ConfigureAwait(false);

                await using var cmd = conn.CreateCommand();
                cmd.CommandText = insertSql;
                cmd.Transaction = (SqliteTransaction)tx;
                // Parameters are declared once with their types; only their values are rebound for
                // each row.
                cmd.Parameters.Add("@RawMessage", SqliteType.Text);
                cmd.Parameters.Add("@LogTime", SqliteType.Text);
                cmd.Parameters.Add("@LogFileName", SqliteType.Text);
                cmd.Parameters.Add("@InterfaceId", SqliteType.Integer);
                cmd.Parameters.Add("@SectionId", SqliteType.Integer);
                cmd.Parameters.Add("@Time", SqliteType.Text);

                // Headers come from the header tuple; data rows are in tab.Rows
                var headers = tab.Headers;
                // The column count comes from the header row, so data beyond the last header
                // column is never read.
                int colCount = headers.Count;

                foreach (var row in tab.Rows)
                {
                    ct.ThrowIfCancellationRequested();

                    // Build the raw message from ALL columns as tab-delimited
                    var fields = new List<string>();
                    for (int ci = 0; ci < colCount; ci++)
                        fields.Add(ExcelValue(row, ci));
                    // Missing or empty cells become empty strings, so cells a, blank, c give a,
                    // tab, tab, c.
                    string rawMessage = string.Join("\t", fields);

                    // Extract logtime from a column whose header contains "time" (case-insensitive)
                    string logTime = "";
                    // The first header containing "time" anywhere wins; for example, headers Id,
                    // Timestamp, EventTime pick Timestamp. If that cell is blank, no later column
                    // is tried.
                    for (int ci = 0; ci < colCount; ci++)
                    {
                        if (headers[ci].IndexOf("time", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            logTime = ExcelValue(row, ci);
                            break;
                        }
                    }
                    // The fallback is the insert moment, so it differs from row to row, unlike
                    // importTime.
                    if (string.IsNullOrWhiteSpace(logTime))
                        logTime = DateTime.UtcNow.ToString("o");

                    cmd.Parameters["@RawMessage"].Value = rawMessage;
                    cmd.Parameters["@LogTime"].Value = logTime;
                    cmd.Parameters["@LogFileName"].Value = filePath;
                    cmd.Parameters["@InterfaceId"].Value = interfaceId;
                    cmd.Parameters["@SectionId"].Value = sectionId;
                    cmd.Parameters["@Time"].Value = importTime;
                    await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    // The count includes rows not yet committed, but a failure later in the tab
                    // throws, so the total is never returned in that case.
                    totalImported++;
                }

                await tx.CommitAsync(ct).ConfigureAwait(false);
            }

            // Update section line count
            if (sectionId > 0)
            {
                // lineCount counts data rows only, excluding the header. Failures are ignored
                // because the rows are already committed.
                try
                {
                    await using var updateCmd = NewCommand();
                    updateCmd.CommandText = "UPDATE interface_sections SET lineCount = @Count WHERE id = @SectionId";
                    updateCmd.Parameters.AddWithValue("@Count", tab.Rows.Count);
                    updateCmd.Parameters.AddWithValue("@SectionId", sectionId);
                    await updateCmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        return totalImported;
    }

    /// <summary>
    /// Holds one in-memory sheet: each Rows entry is an array sized to Headers.Count, with null for
    /// empty or missing cells.
    /// </summary>
    private sealed class ExcelTab
    {
        public string TabName { get; set; } = "Sheet1";
        public List<string> Headers { get; set; } = [];
        public List<object?[]> Rows { get; set; } = [];
    }

    private static List<ExcelTab> ReadExcelTabs(string filePath)
    {
        var tabs = new List<ExcelTab>();
        // The extension check is case-insensitive, and both accepted extensions are read through
        // the same ClosedXML path.
        var ext = Path.GetExtension(filePath).ToLowerInvariant();

        if (ext == ".xlsx")
        {
            using var wb = new ClosedXML.Excel.XLWorkbook(filePath);
            foreach (var ws in wb.Worksheets)
            {
                // The used range starts at the first used cell, so the first used row becomes the
                // header even if it is not row 1. Column positions are relative to that range.
                var range = ws.RangeUsed();
                if (range == null) continue;

                var rows = range.Rows().ToList();
                if (rows.Count < 2) continue; // Need at least header + 1 data row

                var headerRow = rows[0];
                // A blank header takes its name from the absolute worksheet column; for example, a
                // blank header in column C becomes Col3.
                var headers = headerRow.Cells().Select(c => !string.IsNullOrEmpty(c.GetString()) ? c.GetString() : $"Col{c.Address.ColumnNumber}").ToList();
                var dataRows = new List<object?[]>();

                for (int r = 1; r < rows.Count; r++)
                {
                    var row = new object?[headers.Count];
                    // Cell(c + 1) is 1-based within the range. Positions past the row's cell count
                    // stay null.
                    for (int c = 0; c < headers.Count && c < rows[r].CellCount(); c++)
                        row[c] = ConvertExcelCell(rows[r].Cell(c + 1));
                    dataRows.Add(row);
                }

                if (dataRows.Count > 0)
                    tabs.Add(new ExcelTab { TabName = ws.Name, Headers = headers, Rows = dataRows });
            }
            return tabs;
        }

        if (ext == ".xls")
        {
            using var wb = new ClosedXML.Excel.XLWorkbook(filePath);
            foreach (var ws in wb.Worksheets)
            {
                var range = ws.RangeUsed();
                if (range == null) continue;

                var rows = range.Rows().ToList();
                if (rows.Count < 2) continue; // Need at least header + 1 data row

                var headerRow = rows[0];
                var headers = headerRow.Cells().Select(c => !string.IsNullOrEmpty(c.GetString()) ? c.GetString() : $"Col{c.Address.ColumnNumber}").ToList();
                var dataRows = new List<object?[]>();

                for (int r = 1; r < rows.Count; r++)
                {
                    var row = new object?[headers.Count];
                    for (int c = 0; c < headers.Count && c < rows[r].CellCount(); c++)
                        row[c] = ConvertExcelCell(rows[r].Cell(c + 1));
                    dataRows.Add(row);
                }

                if (dataRows.Count > 0)
                    tabs.Add(new ExcelTab { TabName = ws.Name, Headers = headers, Rows = dataRows });
            }
            return tabs;
        }

        return [];
    }

    /// <summary>Convert ClosedXML cell to display string, handling empty cells, string values, and dates.</summary>
    private static object? ConvertExcelCell(ClosedXML.Excel.IXLCell cell)
    {
        // Cells without data return null, which ExcelValue later turns into an empty field.
        if (cell.IsEmpty()) return null;

        // Date/time cells
        if (cell.DataType == ClosedXML.Excel.XLDataType.DateTime)
            return cell.GetDateTime().ToString("o");

        // Number cells -- detect date/time format by checking number format
        if (cell.DataType == ClosedXML.Excel.XLDataType.Number)
        {
            // A number whose format mentions date or time, or contains m/d, d/m or any y, is
            // returned as an ISO 8601 string instead of its serial value.
            string fmt = (cell.Style.NumberFormat.Format ?? "").ToLowerInvariant();
            if (fmt.Contains("date") || fmt.Contains("time") || fmt.Contains("m/d") || fmt.Contains("d/m") || fmt.Contains("y"))
                return cell.GetDateTime().ToString("o");
        }

        // Rich-text selection errors → treat as empty
        var str = cell.GetFormattedString();
        if (string.Equals(str, "- -", StringComparison.Ordinal) || string.Equals(str, "--", StringComparison.Ordinal))
            return null;

        // Any other value is returned as its displayed text, so number formatting such as decimals
        // or percent signs is kept.
        return str;
    }

    private static string ExcelValue(object?[] row, int idx)
    {
        // Out-of-range indexes and null cells both yield an empty string.
        if (idx >= row.Length) return "";
        var val = row[idx];
        return val?.ToString() ?? "";
    }
}
