/*
 * Records user actions as rows in a local SQLite database and mirrors them in an observable
 * in-memory list. LoadAsync prepares the directory and schema, runs a table command and reads all
 * rows on pool threads, then fills Entries after resuming on the captured context. Record writes
 * each new entry to the database first and only then appends it to Entries. The displayedDate
 * field ties the list to one day, and RefreshIfDayChanged swaps the list's contents when the
 * injected clock reports a different day. Every public method catches failures and logs a warning
 * instead of throwing.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// SQLite で永続化する操作ログ。アプリ上の操作を時系列に記録し、タイムライン表示用の一覧を保持する。
/// </summary>
public sealed class ActivityTimelineService
{
    /// <summary>
    /// Only this class clears or adds to it; LoadAsync fills it after awaiting with
    /// ConfigureAwait(true), so the additions run on the context that called LoadAsync rather than
    /// on a pool thread.
    /// </summary>
    public ObservableCollection<ActivityEntry> Entries { get; } = [];

    private static string DbPath => AppPaths.ActivityTimelineDbPath;

    /// <summary>
    /// A new string is built on each access. ReadWriteCreate lets the first Open create the
    /// database file, but only if its directory already exists, which is why EnsureDirectory runs
    /// before any connection is opened.
    /// </summary>
    private static string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DbPath,
        Mode = SqliteOpenMode.ReadWriteCreate
    }.ToString();

    internal static string DatabasePath => DbPath;

    /// <summary>現在表示している日付。</summary>
    private DateTime displayedDate = DateTime.Today;

    /// <summary>当日判定の基準。差し替え可能。</summary>
    internal Func<DateTime> TodayProvider { get; set; } = static () => DateTime.Today;

    /// <summary>日付が変わったときに一覧へ読み込むエントリの取得元。</summary>
    internal Func<ActivityEntry[]> TodayEntriesLoader { get; set; } = LoadAll;

    /// <summary>表示中の日付が「今日」と変わっていたら一覧を入れ替える。変わっていなければ何もしない。</summary>
    /// <returns>入れ替えを行った場合のみ true。</returns>
    public bool RefreshIfDayChanged()
    {
        // Plain equality, so the default clock, which always returns midnight, only triggers a
        // reload once per calendar day. A provider that returned times of day would make every
        // call look like a day change.
        var today = TodayProvider();
        if (displayedDate == today) return false;
        displayedDate = today;
        // The list is cleared and the new date stored before loading. If the loader throws, the
        // list stays empty and true is still returned, and no reload is retried until the date
        // changes again.
        Entries.Clear();
        try
        {
            foreach (var entry in TodayEntriesLoader())
                Entries.Add(entry);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.ahN() + AppLogger.Describe(ex));
        }
        return true;
    }

    /// <summary>再生中は記録しない。</summary>
    public bool IsReplaying { get; set; }

    /// <summary>ログに 1 件記録する。再生中やアプリケーションが起動していない場合は記録しない。</summary>
    public void Record(
        string category,
        string description,
        string? details = null,
        string? documentId = null,
        string? tabTitle = null,
        string? replayData = null)
    {
        // Actions performed while a replay is running are neither saved nor shown.
        if (IsReplaying) return;
        // Without a running WPF application, for example when the class is used outside the UI,
        // nothing is written.
        if (System.Windows.Application.Current is null) return;
        try
        {
            var entry = new ActivityEntry
            {
                Category = category,
                Description = description,
                Details = details,
                DocumentId = documentId,
                TabTitle = tabTitle,
                ReplayData = replayData,
            };
            // Saving comes first, so a database failure jumps to the catch and the entry never
            // appears in Entries without also having been written.
            SaveEntry(entry);
            // 日付が変わっていれば一覧を入れ替えてから追加する。
            RefreshIfDayChanged();
            Entries.Add(entry);
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.ahn() + AppLogger.Describe(ex));
        }
    }

    /// <summary>DB を準備して読み込む（起動時に呼ぶ。UI ブロックを避けてバックグラウンド実行）。</summary>
    public async Task LoadAsync()
    {
        try
        {
            // Only the directory is created on the calling thread. Schema setup and the table
            // command then run together on a pool thread, strictly before the rows are read.
            EnsureDirectory();
            await Task.Run(static () =>
            {
                EnsureSchema();
                ClearTable();
            }).ConfigureAwait(true);
            var rows = await Task.Run(LoadAll).ConfigureAwait(true);
            // The date is taken only after the rows have loaded. Later RefreshIfDayChanged calls
            // compare against this value.
            displayedDate = TodayProvider();
            foreach (var entry in rows)
                Entries.Add(entry);
            AppLogger.Info(Resources2.UiStrings.BDs() + ApiPayloads.Pluralizer.FormatWithCount(rows.Length, Resources2.UiStrings.BDT(), Resources2.UiStrings.BDt()) + Resources2.UiStrings.BDU());
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.BDu() + AppLogger.Describe(ex));
        }
    }

    /// <summary>指定した日のログを返す（ログ画面表示用）。</summary>
    public ActivityEntry[] SelectEntriesForDate(DateTime date)
    {
        try
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = Resources2.UiStrings.ahO();
            // The date is sent as text in the format from aA(), so matching depends on stored
            // timestamps sharing that text form.
            command.Parameters.AddWithValue(Resources2.UiStrings.aho(), date.ToString(Resources2.UiStrings.aA()));
            using var reader = command.ExecuteReader();
            var result = new List<ActivityEntry>();
            while (reader.Read())
                result.Add(ReadEntry(reader));
            return result.ToArray();
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.ahP() + AppLogger.Describe(ex));
            return [];
        }
    }

    /// <summary>ログが存在する日付の集合。</summary>
    public HashSet<DateTime> GetDatesWithEntries()
    {
        var result = new HashSet<DateTime>();
        try
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = Resources2.UiStrings.ahp();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Null values and text that DateTime.TryParse rejects are skipped rather than
                // failing the whole query. The remaining values are truncated to their date part,
                // so the set holds each day once however many entries it has.
                if (reader.IsDBNull(0)) continue;
                if (DateTime.TryParse(reader.GetString(0), out var value))
                    result.Add(value.Date);
            }
        }
        catch (Exception ex) { AppLogger.Warn(Resources2.UiStrings.ahQ() + AppLogger.Describe(ex)); }
        return result;
    }

    /// <summary>指定した文書のログのうち、<paramref name="entryId"/> の行までを返す。</summary>
    public ActivityEntry[] GetDocumentEntriesUpTo(string documentId, string entryId)
    {
        try
        {
            using var connection = new SqliteConnection(ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = Resources2.UiStrings.ahq();
            command.Parameters.AddWithValue(Resources2.UiStrings.ahR(), documentId);
            using var reader = command.ExecuteReader();
            var result = new List<ActivityEntry>();
            while (reader.Read())
            {
                var entry = ReadEntry(reader);
                result.Add(entry);
                // The matching row is included before stopping. If entryId never matches, every
                // row returned for the document is kept.
                if (entry.Id == entryId) break;
            }
            return result.ToArray();
        }
        catch (Exception ex)
        {
            AppLogger.Warn(Resources2.UiStrings.ahr() + AppLogger.Describe(ex));
            return [];
        }
    }

    // ---------------------------------------------------------------- DB access

    private static void EnsureDirectory()
    {
        var dir = Path.GetDirectoryName(DbPath);
        // GetDirectoryName returns null for a root path, and then there is nothing to create.
        if (dir is not null) Directory.CreateDirectory(dir);
    }

    private static void EnsureSchema()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        CreateSchema(connection);
    }

    /// <summary>スキーマを作成し、不足している列があれば追加する。</summary>
    internal static void CreateSchema(SqliteConnection connection)
    {
        using (var create = connection.CreateCommand())
        {
            create.CommandText = Resources2.UiStrings.ahS();
            create.ExecuteNonQuery();
        }
        // When the column check succeeds, the add command is never run, so repeated calls from
        // every SaveEntry stay cheap.
        if (HasColumn(connection)) return;
        // After a SqliteException, the filter checks the column again. The exception is swallowed
        // only if the column now exists; otherwise it propagates to the caller, such as Record's
        // catch.
        try
        {
            using var add = connection.CreateCommand();
            add.CommandText = Resources2.UiStrings.ahs();
            add.ExecuteNonQuery();
        }
        catch (SqliteException) when (HasColumn(connection))
        {
            // 先に列が追加されていた場合は追加不要。
        }
    }

    /// <summary>移行対象の列がテーブルにあるかを返す。</summary>
    private static bool HasColumn(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = Resources2.UiStrings.ahT();
        // Any scalar greater than zero counts as present. Convert.ToInt64 turns a DBNull result
        // into 0, which counts as missing.
        return Convert.ToInt64(command.ExecuteScalar()) > 0;
    }

    private static void ClearTable()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Resources2.UiStrings.aht();
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// This has no catch of its own. Errors reach the catch in LoadAsync or RefreshIfDayChanged,
    /// the latter because it is the default TodayEntriesLoader.
    /// </summary>
    private static ActivityEntry[] LoadAll()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = Resources2.UiStrings.ahU();
        using var reader = command.ExecuteReader();
        var result = new List<ActivityEntry>();
        while (reader.Read())
            result.Add(ReadEntry(reader));
        return result.ToArray();
    }

    /// <summary>
    /// Reads by position, so every query passed here must return its columns in this order.
    /// DateTime.Parse throws on a malformed timestamp, ending the caller's read in its catch.
    /// </summary>
    private static ActivityEntry ReadEntry(SqliteDataReader reader) => new()
    {
        Id = reader.GetString(0),
        Timestamp = DateTime.Parse(reader.GetString(1)),
        Category = reader.GetString(2),
        Description = reader.GetString(3),
        Details = reader.IsDBNull(4) ? null : reader.GetString(4),
        DocumentId = reader.IsDBNull(5) ? null : reader.GetString(5),
        TabTitle = reader.IsDBNull(6) ? null : reader.GetString(6),
        ReplayData = reader.IsDBNull(7) ? null : reader.GetString(7),
    };

    private static void SaveEntry(ActivityEntry entry)
    {
        EnsureDirectory();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        // The directory and schema are checked on every save, so recording works even if LoadAsync
        // never ran or failed.
        CreateSchema(connection);
        using var command = connection.CreateCommand();
        command.CommandText = Resources2.UiStrings.ahu();
        command.Parameters.AddWithValue(Resources2.UiStrings.ahV(), entry.Id);
        command.Parameters.AddWithValue(Resources2.UiStrings.ahv(), entry.Timestamp.ToString(Resources2.UiStrings.ahW()));
        command.Parameters.AddWithValue(Resources2.UiStrings.ahw(), entry.Category);
        command.Parameters.AddWithValue(Resources2.UiStrings.ahX(), entry.Description);
        // A null optional value is stored as database NULL, and ReadEntry turns it back into null
        // through IsDBNull.
        command.Parameters.AddWithValue(Resources2.UiStrings.ahx(), (object?)entry.Details ?? DBNull.Value);
        command.Parameters.AddWithValue(Resources2.UiStrings.ahY(), (object?)entry.DocumentId ?? DBNull.Value);
        command.Parameters.AddWithValue(Resources2.UiStrings.ahy(), (object?)entry.TabTitle ?? DBNull.Value);
        command.Parameters.AddWithValue(Resources2.UiStrings.ahZ(), (object?)entry.ReplayData ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
