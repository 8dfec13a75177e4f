/*
 * Keeps a (message id, facility key, blank kind) index in a SQLite database on one connection,
 * which the instance owns from OpenAsync2 until DisposeAsync. AddAsync opens a transaction lazily
 * and reuses one prepared insert, committing every CommitBatch rows. FlushAsync or FinishAsync
 * must commit the last partial batch before any query runs. The queries create a fresh command
 * each time, and BuildFilteredSql fills its filter placeholders with numbered parameters.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// Disk-backed (message, facility) index kept in a temporary SQLite database.
/// A single connection is used, inserts are committed in batches, and the
/// count, hourly-volume and id-streaming queries share one parameterised
/// facility/type filter.
/// </summary>
public sealed class FacilityIndex : IAsyncDisposable
{
    /// <summary>
    /// Owned by the index and disposed last in DisposeAsync; every command, including the reused
    /// insert, runs on it.
    /// </summary>
    private readonly SqliteConnection _con;
    private readonly SqliteCommand _insert;
    private readonly SqliteParameter _idParam;
    private readonly SqliteParameter _keyParam;
    private readonly SqliteParameter _blankParam;
    /// <summary>
    /// Null whenever no batch is open; AddAsync starts one and FlushAsync or DisposeAsync ends it.
    /// </summary>
    private SqliteTransaction? _txn;
    /// <summary>
    /// Rows inserted since the last commit; FlushAsync resets it to zero.
    /// </summary>
    private int _sinceCommit;
    private bool _disposed;

    // Blank-kind values stored with each indexed row.
    public const int NotBlank = 0;
    /// <summary>
    /// These two values are written into the facility-count SQL, so each bucket there is counted by
    /// matching these exact numbers.
    /// </summary>
    public const int BlankNotSent = 1;
    public const int BlankEmptyComponents = 2;

    /// <summary>
    /// Turns a NULL or empty msg_type into the literal '(blank)', so both cases land in one group.
    /// </summary>
    private const string MessageTypeExpression = "COALESCE(NULLIF(m.msg_type, ''), '(blank)')";

    // Batched commits — per-row commits are the classic disk-index trap.
    private const int CommitBatch = 20000;

    /// <summary>
    /// Private, so OpenAsync2 is the only way to build an index with its connection already open
    /// and its insert prepared.
    /// </summary>
    private FacilityIndex(SqliteConnection con, SqliteCommand insert, SqliteParameter idParam, SqliteParameter keyParam, SqliteParameter blankParam)
    {
        _con = con;
        _insert = insert;
        _idParam = idParam;
        _keyParam = keyParam;
        _blankParam = blankParam;
    }

    /// <summary>
    /// On success the connection passes to the new index; on any failure it is disposed here and
    /// the exception is rethrown, so no open connection leaks.
    /// </summary>
    internal static async Task<FacilityIndex> OpenAsync2(string connectionString, CancellationToken ct)
    {
        SqliteConnection con = new(connectionString);
        await con.OpenAsync(ct);
        try
        {
            // The three setup statements run in this order on the new connection before the insert
            // is prepared.
            await using (SqliteCommand ddl = con.CreateCommand())
            {
                ddl.CommandText = Resources2.UiStrings.azm();
                await ddl.ExecuteNonQueryAsync(ct);
                ddl.CommandText = Resources2.UiStrings.azN();
                await ddl.ExecuteNonQueryAsync(ct);
                ddl.CommandText = Resources2.UiStrings.azn();
                await ddl.ExecuteNonQueryAsync(ct);
            }
            // The insert and its three typed parameters are created once; AddAsync only rebinds
            // values, so no command is built per row.
            SqliteCommand insert = con.CreateCommand();
            insert.CommandText = Resources2.UiStrings.azO();
            SqliteParameter idParam = insert.Parameters.Add(Resources2.UiStrings.Hm(), SqliteType.Integer);
            SqliteParameter keyParam = insert.Parameters.Add(Resources2.UiStrings.gp(), SqliteType.Text);
            SqliteParameter blankParam = insert.Parameters.Add(Resources2.UiStrings.azo(), SqliteType.Integer);
            return new FacilityIndex(con, insert, idParam, keyParam, blankParam);
        }
        catch
        {
            await con.DisposeAsync();
            throw;
        }
    }

    public Task AddAsync(long messageId, string facilityKey, CancellationToken ct)
    {
        return AddAsync(messageId, facilityKey, NotBlank, ct);
    }

    public async Task AddAsync(long messageId, string facilityKey, int blankKind, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Under Microsoft.Data.Sqlite, a command on a connection with a pending transaction must
        // carry that transaction, so the insert is bound whenever a batch opens.
        if (_txn is null)
        {
            _txn = _con.BeginTransaction(true);
            _insert.Transaction = _txn;
        }
        _idParam.Value = messageId;
        // A null key is stored as the al() fallback rather than as NULL.
        _keyParam.Value = facilityKey ?? Resources2.UiStrings.al();
        _blankParam.Value = blankKind;
        await _insert.ExecuteNonQueryAsync(ct);
        // With 45,000 rows, commits happen after rows 20,000 and 40,000. The last 5,000 stay
        // pending until FlushAsync or FinishAsync; DisposeAsync rolls them back if neither runs.
        if (++_sinceCommit >= CommitBatch)
        {
            await FlushAsync(ct);
        }
    }

    public async Task FlushAsync(CancellationToken ct)
    {
        // Also detaches the transaction from the insert, so the next AddAsync starts a fresh batch
        // cleanly.
        if (_txn is not null)
        {
            await _txn.CommitAsync(ct);
            await _txn.DisposeAsync();
            _txn = null;
            _insert.Transaction = null;
        }
        // Reset even when no batch was open, so a later batch counts from zero.
        _sinceCommit = 0;
    }

    // Commits pending rows, then runs the finishing statement without a timeout.
    public async Task FinishAsync(CancellationToken ct)
    {
        // Committing first keeps the pending rows from being rolled back. It also leaves no open
        // transaction, which this unbound command would otherwise conflict with.
        await FlushAsync(ct);
        await using SqliteCommand cmd = _con.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.azP();
        // A CommandTimeout of 0 means ADO.NET waits without a time limit.
        cmd.CommandTimeout = 0;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Every query command is built through Cmd, which calls WarnIfOffThread before creating the
    /// command. These commands get no transaction, so callers should flush pending inserts first.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private SqliteCommand Cmd() { ApiPayloads.DispatcherViolationReporter.WarnIfOffThread(); return _con.CreateCommand(); }

    // Message-type distribution; facilityKeys optionally restricts to the selected values (null/empty = all).
    public Task<List<CountedValue>> GetMessageTypeCountsAsync(
        IReadOnlyCollection<string>? facilityKeys, CancellationToken ct)
    {
        // Only facility filtering applies here; the type filter is always null.
        return GetCountedValuesCoreAsync(Resources2.UiStrings.go(), facilityKeys, null, ct);
    }

    // Facility distribution; types optionally restricts to the selected message types (null/empty = all).
    public async Task<List<FacilityCount>> GetFacilityCountsAsync(
        IReadOnlyCollection<string>? types, CancellationToken ct)
    {
        List<FacilityCount> result = new();
        await using SqliteCommand cmd = Cmd();
        // Only the type filter is passed. Columns 0–3 come back as key, total, then the counts for
        // the BlankNotSent and BlankEmptyComponents buckets.
        cmd.CommandText = BuildFilteredSql(
            $"{Resources2.UiStrings.azp()}{BlankNotSent}{Resources2.UiStrings.azQ()}{BlankEmptyComponents}{Resources2.UiStrings.azq()}",
            null, types, cmd);
        cmd.CommandTimeout = 0;
        await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            // A NULL key becomes the al() fallback, and a NULL bucket count becomes 0.
            result.Add(new FacilityCount(
                reader.IsDBNull(0) ? Resources2.UiStrings.al() : reader.GetString(0),
                reader.GetInt64(1),
                reader.IsDBNull(2) ? 0L : reader.GetInt64(2),
                reader.IsDBNull(3) ? 0L : reader.GetInt64(3)));
        }
        return result;
    }

    // Hourly volume for the selected facilities and message types (null/empty = all).
    public Task<List<CountedValue>> GetHourlyVolumeAsync(IReadOnlyCollection<string>? facilityKeys, CancellationToken ct)
    {
        // Same as the two-filter overload with no type filter.
        return GetHourlyVolumeAsync(facilityKeys, null, ct);
    }

    public Task<List<CountedValue>> GetHourlyVolumeAsync(
        IReadOnlyCollection<string>? facilityKeys, IReadOnlyCollection<string>? types, CancellationToken ct)
    {
        // Shares the read loop with the type counts; only the SQL template and the filters differ.
        return GetCountedValuesCoreAsync(Resources2.UiStrings.gP(), facilityKeys, types, ct);
    }

    // Message count honouring the selected facilities and message types (null/empty = no filter).
    public Task<long> CountMessagesAsync(IReadOnlyCollection<string>? facilityKeys, CancellationToken ct)
    {
        return CountMessagesAsync(facilityKeys, null, ct);
    }

    public async Task<long> CountMessagesAsync(IReadOnlyCollection<string>? facilityKeys, IReadOnlyCollection<string>? types, CancellationToken ct)
    {
        await using SqliteCommand cmd = Cmd();
        cmd.CommandText = BuildFilteredSql(Resources2.UiStrings.azM(), facilityKeys, types, cmd);
        cmd.CommandTimeout = 0;
        object? value = await cmd.ExecuteScalarAsync(ct);
        // SQLite integers arrive as long. Any other value is converted, and a null scalar becomes
        // 0.
        return value is long l ? l : Convert.ToInt64(value ?? 0L);
    }

    // Streams message ids matching the selected facilities and message types.
    public IAsyncEnumerable<long> StreamIdsAsync(IReadOnlyCollection<string>? facilityKeys, CancellationToken ct)
    {
        return StreamIdsAsync(facilityKeys, null, ct);
    }

    /// <summary>
    /// EnumeratorCancellation merges the token passed to WithCancellation with ct. The command and
    /// reader stay open until enumeration ends or the enumerator is disposed.
    /// </summary>
    public async IAsyncEnumerable<long> StreamIdsAsync(IReadOnlyCollection<string>? facilityKeys, IReadOnlyCollection<string>? types, [EnumeratorCancellation] CancellationToken ct)
    {
        await using SqliteCommand cmd = Cmd();
        cmd.CommandText = BuildFilteredSql(Resources2.UiStrings.azR(), facilityKeys, types, cmd);
        cmd.CommandTimeout = 0;
        await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            yield return reader.GetInt64(0);
        }
    }

    private async Task<List<CountedValue>> GetCountedValuesCoreAsync(
        string sql, IReadOnlyCollection<string>? facilityKeys, IReadOnlyCollection<string>? types, CancellationToken ct)
    {
        List<CountedValue> result = new();
        await using SqliteCommand cmd = Cmd();
        // Parameters are added to this fresh command, so the numbered names from BuildFilteredSql
        // cannot clash with earlier calls.
        cmd.CommandText = BuildFilteredSql(sql, facilityKeys, types, cmd);
        cmd.CommandTimeout = 0;
        await using SqliteDataReader reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            result.Add(new CountedValue(
                reader.IsDBNull(0) ? Resources2.UiStrings.al() : reader.GetString(0),
                reader.GetInt64(1)));
        }
        return result;
    }

    // Fills the SQL template's placeholders with parameterised facility/type filters.
    private static string BuildFilteredSql(
        string sql, IReadOnlyCollection<string>? facilityKeys, IReadOnlyCollection<string>? types, SqliteCommand cmd)
    {
        // At most two clauses: facilities first, then types.
        List<string> clauses = new(2);
        if (facilityKeys != null && facilityKeys.Count > 0)
        {
            List<string> names = new(facilityKeys.Count);
            int index = 0;
            foreach (string key in facilityKeys)
            {
                // Names are numbered per call. Keys {"A","B"} give gp()+"0" and gp()+"1", joined
                // by gq() between gQ() and ai().
                string name = $"{Resources2.UiStrings.gp()}{index++}";
                names.Add(name);
                cmd.Parameters.AddWithValue(name, key ?? Resources2.UiStrings.al());
            }
            // Values only ever go in as parameters; the SQL text holds just the generated names.
            clauses.Add(Resources2.UiStrings.gQ() + string.Join(Resources2.UiStrings.gq(), names) + Resources2.UiStrings.ai());
        }
        bool hasTypes = types != null && types.Count > 0;
        if (hasTypes)
        {
            List<string> names = new(types!.Count);
            int index = 0;
            foreach (string type in types)
            {
                string name = $"{Resources2.UiStrings.gR()}{index++}";
                names.Add(name);
                cmd.Parameters.AddWithValue(name, type ?? Resources2.UiStrings.al());
            }
            clauses.Add(Resources2.UiStrings.gr() + string.Join(Resources2.UiStrings.gq(), names) + Resources2.UiStrings.ai());
        }
        // Both clauses are joined with gS(); if neither filter is given, filter stays empty.
        string filter = string.Join(Resources2.UiStrings.gS(), clauses);
        // Three placeholders are replaced. The first changes only when a type filter exists, and
        // the other two receive the joined filter behind different prefixes. When a filter is
        // empty, each placeholder gets the al() fallback.
        return sql
            .Replace(Resources2.UiStrings.gs(), hasTypes ? Resources2.UiStrings.gT() : Resources2.UiStrings.al())
            .Replace(Resources2.UiStrings.gt(), filter.Length > 0 ? Resources2.UiStrings.gU() + filter : Resources2.UiStrings.al())
            .Replace(Resources2.UiStrings.gu(), filter.Length > 0 ? Resources2.UiStrings.gV() + filter : Resources2.UiStrings.al());
    }

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return here; AddAsync is the only method that checks this flag.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // A pending batch is rolled back, and any error is swallowed so the rest of the cleanup
        // still runs.
        try
        {
            if (_txn is not null)
            {
                await _txn.RollbackAsync(default);
                await _txn.DisposeAsync();
                _txn = null;
            }
        }
        catch { }
        // Disposed before the connection, since it belongs to it.
        _insert.Dispose();
        // Runs the same statement text as the second setup statement, with errors ignored and no
        // cancellation.
        try
        {
            await using SqliteCommand dropCmd = _con.CreateCommand();
            dropCmd.CommandText = Resources2.UiStrings.azN();
            await dropCmd.ExecuteNonQueryAsync(CancellationToken.None);
        }
        catch { }
        // Closing the connection last lets the statements above still run on it.
        await _con.DisposeAsync();
    }
}
