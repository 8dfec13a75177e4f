/*
 * Builds comma-separated text (RFC 4180: a cell with a comma, quote or line break is quoted and
 * its quotes doubled, lines end in CRLF) and writes it. A file another program holds open is
 * reported as a FileLockedException that names that program.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace WelviRo;

/// <summary>CSV text for the export buttons.</summary>
public static class CsvWriter
{
    public static string Escape(string? cell)
    {
        if (string.IsNullOrEmpty(cell)) return "";
        return cell.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? cell : "\"" + cell.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>A header line, then one line a row; every cell is escaped.</summary>
    public static string Build(IEnumerable<string> headers, IEnumerable<IEnumerable<string>> rows)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(",", headers.Select(Escape))).Append("\r\n");
        foreach (var row in rows)
            sb.Append(string.Join(",", row.Select(Escape))).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>A count without group separators, so spreadsheets read it as a number.</summary>
    public static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>A share of 0–1 as a percentage with one decimal, for example 0.125 gives 12.5%.</summary>
    public static string Percent(double share) => (share * 100).ToString("0.0", CultureInfo.InvariantCulture) + "%";

    public static void WriteFile(string path, string csv)
    {
        try
        {
            AtomicFile.WriteAllText(path, csv);
        }
        catch (IOException) when (File.Exists(path))
        {
            throw new FileLockedException(path, FileLockHelper.GetLockingProcesses(path));
        }
    }
}
