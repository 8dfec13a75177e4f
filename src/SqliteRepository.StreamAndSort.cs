/*
 * Gives the repository two read paths over the SQLite store: streaming every stored message's raw
 * text, and ordering a caller's id list by a sort column. The text stream wraps the id-and-text
 * stream and keeps only the text. Column ordering opens its own connection and runs three setup
 * commands. It then inserts the ids inside one transaction and reads them back in the built order.
 * A cleanup command always runs afterwards, even after a failure or cancellation.
 */
using Microsoft.Data.Sqlite;
using Resources2;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo
{
    public sealed partial class SqliteRepository : IDisposable
    {
        /// <summary>
        /// Streams the raw HL7 text of every stored message, dropping the row id that
        /// <see cref="StreamMshRawWithIdsAsync"/> pairs with it.
        /// </summary>
        public async IAsyncEnumerable<string> StreamAllMshRawAsync(
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
        {
            // The id half of each tuple is discarded; ct is forwarded, and the attribute lets a
            // token given through WithCancellation reach it too.
            await foreach ((_, string raw) in StreamMshRawWithIdsAsync(ct))
                yield return raw;
        }

        /// <summary>
        /// Returns the supplied message ids ordered per <paramref name="sort"/>. Index order
        /// (or no sort) is plain id order and is done in memory; any other column loads the
        /// ids into a temporary table and lets SQLite order them.
        /// </summary>
        public async Task<List<long>> SortMessageIdsAsync(
            List<long> ids,
            MessageSort sort,
            CancellationToken cancellationToken = default)
        {
            // An empty input returns a fresh empty list without opening a connection.
            if (ids.Count == 0) return new List<long>();
            if (sort is null || sort.Column == MessageSortColumn.Index)
            {
                // No sort column: id order is insertion order.
                var sorted = new List<long>(ids);
                // The copy is sorted so the caller's list is untouched; for example [7,3,5] with
                // Descending becomes [3,5,7] and then [7,5,3], while a null sort stays ascending.
                sorted.Sort();
                if (sort?.Descending ?? false)
                    sorted.Reverse();
                return sorted;
            }

            await using var con = new SqliteConnection(ConnectionString);
            await con.OpenAsync(cancellationToken);

            await using (var cmd = con.CreateCommand())
            {
                // These commands run outside any transaction; the second one is the same command
                // the finally block runs.
                cmd.CommandText = UiStrings.azm();
                await cmd.ExecuteNonQueryAsync(cancellationToken);
                cmd.CommandText = UiStrings.BCr();
                await cmd.ExecuteNonQueryAsync(cancellationToken);
                cmd.CommandText = UiStrings.BCS();
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }

            try
            {
                // Wrapping every insert in one transaction gives a single commit, and the one
                // command is reused with only its parameter value changed.
                await using (var tran = con.BeginTransaction(true))
                {
                    await using var cmd = con.CreateCommand();
                    cmd.Transaction = tran;
                    cmd.CommandText = UiStrings.BCs();
                    var idParameter = cmd.Parameters.Add(UiStrings.Hm(), SqliteType.Integer);
                    foreach (long id in ids)
                    {
                        // Checking per id lets a long list stop between inserts, leaving the
                        // transaction uncommitted when it is disposed.
                        cancellationToken.ThrowIfCancellationRequested();
                        idParameter.Value = id;
                        await cmd.ExecuteNonQueryAsync(cancellationToken);
                    }
                    await tran.CommitAsync(cancellationToken);
                }

                var result = new List<long>(ids.Count);
                await using (var cmd = con.CreateCommand())
                {
                    // The ORDER BY text from BuildOrderBy sits between two fixed pieces, and only
                    // the first column of each row is read.
                    cmd.CommandText = UiStrings.BCT() + BuildOrderBy(sort) + UiStrings.hH();
                    await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                    while (await reader.ReadAsync(cancellationToken))
                        result.Add(reader.GetInt64(0));
                }
                return result;
            }
            finally
            {
                // Best-effort cleanup of the temporary id table.
                try
                {
                    await using var cmd = con.CreateCommand();
                    cmd.CommandText = UiStrings.BCr();
                    // CancellationToken.None lets cleanup run after the caller's token has fired,
                    // and the empty catch keeps a cleanup error from replacing the result or the
                    // original exception.
                    await cmd.ExecuteNonQueryAsync(CancellationToken.None);
                }
                catch
                {
                }
            }
        }
    }
}
