/*
 * Accumulates weighted key/value rows in a SQLite database reached through the given connection
 * string, then reads them back as grouped streams. CreateAsync opens the connection, runs three
 * setup statements and prepares one reusable insert command. Every AddAsync call rebinds that
 * command's four parameters and runs it again. Inserts are grouped into transactions of up to
 * TxBatchSize rows. A transaction opens lazily on the first insert and commits when the batch
 * fills or FlushAsync is called. The read methods share the same connection and never commit
 * pending rows themselves, and DisposeAsync tears everything down while ignoring failures at each
 * step.
 */
using Microsoft.Data.Sqlite;

namespace WelviRo;

/// <summary>
/// On-disk accumulator that groups values by a normalized key (e.g., a demographic
/// signature) without holding the full set in RAM. Inserts stream into a SQLite database.
/// Use when aggregating over hundreds of thousands of distinct keys and the input may not
/// fit in memory.
///
/// A monotonic <c>position</c> column on each insert lets callers run position-based
/// queries (e.g. "first variant per key") without an in-memory secondary index.
/// </summary>
public sealed class ValueAggregator : IAsyncDisposable {
    /// <summary>
    /// Rows per transaction: the 20,000th insert triggers a commit, so 50,000 adds commit twice and
    /// leave 10,000 rows pending until FlushAsync.
    /// </summary>
    private const int TxBatchSize = 20_000;
    private readonly SqliteConnection connection;
    private readonly SqliteCommand insertCommand;
    /// <summary>
    /// Parameters of insertCommand, kept so each AddAsync only assigns values instead of rebuilding
    /// the command.
    /// </summary>
    private readonly SqliteParameter keyParameter, valueParameter, weightParameter, positionParameter;
    /// <summary>
    /// Open batch transaction, or null between batches; insertCommand.Transaction always points at
    /// it while it is open.
    /// </summary>
    private SqliteTransaction? transaction;
    /// <summary>
    /// Inserts made in the open transaction; reset to zero on each commit.
    /// </summary>
    private int pendingInBatch;
    /// <summary>
    /// Counts AddAsync calls, not the sum of weights, and is never reset by commits.
    /// </summary>
    private long totalInstances;
    private bool disposed;

    private ValueAggregator(SqliteConnection con, SqliteCommand insert,
        SqliteParameter keyParam, SqliteParameter valueParam, SqliteParameter weightParam, SqliteParameter positionParam) {
        connection = con;
        insertCommand = insert;
        keyParameter = keyParam;
        valueParameter = valueParam;
        weightParameter = weightParam;
        positionParameter = positionParam;
    }

    /// <summary>Total instances ever added.</summary>
    public long TotalInstances => totalInstances;

    /// <summary>
    /// The constructor is private, so this is the only way to obtain an aggregator. If any setup
    /// statement or the command preparation throws, the catch disposes the connection and rethrows.
    /// A caller therefore never receives an aggregator over a half-prepared connection.
    /// </summary>
    internal static async Task<ValueAggregator> CreateAsync(string connectionString, CancellationToken ct) {
        var newConnection = new SqliteConnection(connectionString);
        await newConnection.OpenAsync(ct).ConfigureAwait(false);
        try {
            // The three setup statements run in this order on one throwaway command, before the
            // insert command is prepared.
            await using (var con = newConnection.CreateCommand()) {
                con.CommandText = Resources2.UiStrings.azm();
                await con.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                con.CommandText = Resources2.UiStrings.BCX();
                await con.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                con.CommandText = Resources2.UiStrings.BCx();
                await con.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }
            // The insert command is not disposed here; the aggregator takes ownership and disposes
            // it in DisposeAsync.
            var insert = newConnection.CreateCommand();
            insert.CommandText = Resources2.UiStrings.BCY();
            var keyParam      = insert.Parameters.Add(Resources2.UiStrings.gp(), SqliteType.Text);
            var valueParam    = insert.Parameters.Add(Resources2.UiStrings.BCy(), SqliteType.Text);
            var weightParam   = insert.Parameters.Add(Resources2.UiStrings.BCZ(), SqliteType.Integer);
            var positionParam = insert.Parameters.Add(Resources2.UiStrings.BbF(), SqliteType.Integer);
            return new ValueAggregator(newConnection, insert, keyParam, valueParam, weightParam, positionParam);
        } catch {
            await newConnection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Weight 1, position 0.</summary>
    /// <param name="groupingKey">the normalized key</param>
    /// <param name="value">originating value</param>
    /// <param name="ct">cancellation</param>
    public Task AddAsync(string groupingKey, string value, CancellationToken ct)
        => AddAsync(groupingKey, value, 1L, ct);

    /// <summary>Position 0.</summary>
    public Task AddAsync(string groupingKey, string value, long weight, CancellationToken ct)
        => AddAsync(groupingKey, value, weight, 0L, ct);

    /// <param name="groupingKey">the normalized key</param>
    /// <param name="value">originating value</param>
    /// <param name="weight">instance count contribution</param>
    /// <param name="position">monotonic position used by caller for "first variant" queries</param>
    /// <param name="ct">cancellation</param>
    public async Task AddAsync(string groupingKey, string value, long weight, long position, CancellationToken ct) {
        ObjectDisposedException.ThrowIf(disposed, this);
        // A deferred transaction is begun only when no batch is open, so the first insert after
        // each commit starts a new one. The command must be enlisted in that transaction, because
        // Microsoft.Data.Sqlite rejects a command whose transaction does not match the
        // connection's open one.
        if (transaction is null) {
            transaction = connection.BeginTransaction(true);
            insertCommand.Transaction = transaction;
        }
        // A null key or value is replaced by the default text rather than written as a database
        // null.
        keyParameter.Value      = groupingKey ?? Resources2.UiStrings.al();
        valueParameter.Value    = value ?? Resources2.UiStrings.al();
        weightParameter.Value   = weight;
        positionParameter.Value = position;
        await insertCommand.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        // Grows by one per call regardless of weight: adding with weight 5 and then weight 3 gives
        // TotalInstances 2.
        totalInstances++;
        // Pre-increment means the commit happens on the 20,000th insert of a batch, not the
        // 20,001st.
        if (++pendingInBatch >= TxBatchSize) {
            await CommitBatchAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>Commits the current batch; the next insert opens a fresh transaction.</summary>
    /// <param name="ct">cancellation</param>
    private async Task CommitBatchAsync(CancellationToken ct) {
        // Does nothing when no batch is open, so FlushAsync may be called repeatedly or before any
        // add. Clearing insertCommand.Transaction keeps the command from referring to a finished
        // transaction.
        if (transaction is not null) {
            await transaction.CommitAsync(ct).ConfigureAwait(false);
            await transaction.DisposeAsync().ConfigureAwait(false);
            transaction = null;
            insertCommand.Transaction = null;
            pendingInBatch = 0;
        }
    }

    /// <summary>Commits any pending writes. The aggregator stays usable for later reads.</summary>
    /// <param name="ct">cancellation</param>
    public Task FlushAsync(CancellationToken ct) => CommitBatchAsync(ct);

    /// <summary>The number of distinct keys currently in the aggregator table.</summary>
    /// <param name="ct">cancellation</param>
    public async Task<long> CountDistinctAsync(CancellationToken ct) {
        // A timeout of 0 lets a long scan run without limit. A null or DBNull result becomes 0;
        // any other value is converted to long.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.BCw();
        cmd.CommandTimeout = 0;
        object? scalar = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
        return scalar is null or DBNull ? 0L : Convert.ToInt64(scalar);
    }

    /// <summary>
    /// Streams <c>(key, count)</c> rows straight from the database, without materializing
    /// them in memory.
    /// </summary>
    /// <param name="ct">cancellation</param>
    public async IAsyncEnumerable<(string Key, long Count)> ReadCountsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct) {
        // The command and reader stay open for the whole enumeration, so rows are fetched one at a
        // time. Column 0 is read as the key text and column 1 as the count. The explicit token
        // check stops the loop between yields even after a row has already been read.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.BcA();
        cmd.CommandTimeout = 0;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) {
            ct.ThrowIfCancellationRequested();
            yield return (reader.GetString(0), reader.GetInt64(1));
        }
    }

    /// <summary>
    /// Streams <c>(key, count, minPos, maxPos, avgPos)</c> with position statistics
    /// per key. Summary statistics without enumerating every individual value.
    /// </summary>
    /// <param name="ct">cancellation</param>
    public async IAsyncEnumerable<(string Key, long Count, long MinPos, long MaxPos, double AvgPos)> ReadStatsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct) {
        // Same streaming pattern as ReadCountsAsync. Columns 2 and 3 are read as long and column 4
        // as double, so every row must return non-null values in that order.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.BcB();
        cmd.CommandTimeout = 0;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) {
            ct.ThrowIfCancellationRequested();
            yield return (reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt64(3), reader.GetDouble(4));
        }
    }

    /// <summary>
    /// Streams <c>(key, count, variantCount, firstValue)</c>. A missing first value
    /// is returned as the default text.
    /// </summary>
    /// <param name="ct">cancellation</param>
    public async IAsyncEnumerable<(string Key, long Count, int VariantCount, string FirstVariant)> ReadCountsWithVariantsAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct) {
        // Column 2 is read as int. Only column 3 is checked for DBNull, and a null there becomes
        // the default text.
        await using var cmd = connection.CreateCommand();
        cmd.CommandText = Resources2.UiStrings.Bca();
        cmd.CommandTimeout = 0;
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        while (await reader.ReadAsync(ct).ConfigureAwait(false)) {
            ct.ThrowIfCancellationRequested();
            yield return (reader.GetString(0), reader.GetInt64(1), reader.GetInt32(2),
                reader.IsDBNull(3) ? Resources2.UiStrings.al() : reader.GetString(3));
        }
    }

    /// <summary>
    /// The disposed flag is set before any cleanup, so a second call returns at once and later
    /// AddAsync calls throw. Each step has its own try block, so one failure does not skip the
    /// rest. An open transaction is disposed without a commit, which rolls back rows added since
    /// the last commit.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (disposed) return;
        disposed = true;
        try {
            if (transaction is not null) {
                await transaction.DisposeAsync().ConfigureAwait(false);
            }
        } catch {
        }
        transaction = null;
        try {
            insertCommand.Dispose();
        } catch {
        }
        try {
            // Runs one final statement on the connection before closing it; no cancellation token
            // is honoured here.
            await using (var back = connection.CreateCommand()) {
                back.CommandText = Resources2.UiStrings.BCz();
                await back.ExecuteNonQueryAsync(CancellationToken.None).ConfigureAwait(false);
            }
        } catch {
        }
        try {
            await connection.DisposeAsync().ConfigureAwait(false);
        } catch {
        }
    }
}
