/*
 * Builds a sanitized copy of every stored message inside one SQLite transaction. It counts and
 * collects the ids of messages with non-blank text, then reads each message, decompresses it and
 * removes PHI. It stores the compressed result and its parsed MSH and PID fields in lis_messages,
 * then deletes placeholder patient rows. The work commits only if every step succeeds, and
 * progress is reported along the way.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WelviRo;

public sealed partial class SqliteRepository : IDisposable
{
	public async Task RemovePhiFromAllInDatabaseAsync(CancellationToken cancellationToken, IProgress<PhiRemovalProgress> progress)
	{
		await using SqliteConnection sqliteConnection = new SqliteConnection(this.ConnectionString);
		await sqliteConnection.OpenAsync(cancellationToken);
		// All commands below run in this transaction, so nothing written to lis_messages becomes
		// visible unless the commit at the end is reached.
		await using SqliteTransaction sqliteTransaction = (SqliteTransaction)await sqliteConnection.BeginTransactionAsync(cancellationToken);
		long total = 0L;
		long processed = 0L;
		try
		{
			await using (SqliteCommand cmd = sqliteConnection.CreateCommand())
			{
				cmd.Transaction = sqliteTransaction;
				// The count uses the same filter as the id query, so total matches the id list,
				// but processed can end lower because messages that do not decompress to text are
				// skipped.
				cmd.CommandText = "SELECT COUNT(*) FROM messages WHERE \"Message Text\" IS NOT NULL AND TRIM(\"Message Text\") <> ''";
				total = Convert.ToInt64(await cmd.ExecuteScalarAsync(cancellationToken));
			}
			progress?.Report(new PhiRemovalProgress
			{
				ProcessedMessages = 0L,
				TotalMessages = total,
				Stage = "Loading messages"
			});
			// The ids are gathered in full before the loop, so this reader is closed before the
			// per-id read and upsert commands reuse the connection.
			List<long> ids = new List<long>();
			await using (SqliteCommand cmd2 = sqliteConnection.CreateCommand())
			{
				cmd2.Transaction = sqliteTransaction;
				cmd2.CommandText = "SELECT id FROM messages WHERE \"Message Text\" IS NOT NULL AND TRIM(\"Message Text\") <> ''";
				await using (SqliteDataReader reader = await cmd2.ExecuteReaderAsync(cancellationToken))
				{
					while (await reader.ReadAsync(cancellationToken))
					{
						ids.Add(reader.GetInt64(0));
					}
				}
			}
			await this.EnsureIndexAsync(sqliteConnection, cancellationToken, sqliteTransaction);
			await using (SqliteCommand readCmd = sqliteConnection.CreateCommand())
			{
				readCmd.Transaction = sqliteTransaction;
				readCmd.CommandText = "SELECT \"Message Text\" FROM messages WHERE id = @id";
				SqliteParameter idParameter = readCmd.Parameters.Add("@id", SqliteType.Integer);
				await using (SqliteCommand updateCmd = sqliteConnection.CreateCommand())
				{
					updateCmd.Transaction = sqliteTransaction;
					// The upsert is keyed on message_id, so running the removal again overwrites
					// earlier sanitized rows instead of duplicating them.
					updateCmd.CommandText = "\r\nINSERT INTO lis_messages (\r\n  message_id,\r\n  sanitized_message,\r\n  message_text,\r\n  msh,\r\n  msg_type,\r\n  msg_control_id,\r\n  patient_name,\r\n  national_id,\r\n  msh_raw\r\n) VALUES (\r\n  @id,\r\n  @clean,\r\n  @text,\r\n  @msh,\r\n  @mt,\r\n  @ctrl,\r\n  @pname,\r\n  @nid,\r\n  @mshraw\r\n)\r\nON CONFLICT(message_id) DO UPDATE SET\r\n  sanitized_message = excluded.sanitized_message,\r\n  message_text = excluded.message_text,\r\n  msh = excluded.msh,\r\n  msg_type = excluded.msg_type,\r\n  msg_control_id = excluded.msg_control_id,\r\n  patient_name = excluded.patient_name,\r\n  national_id = excluded.national_id,\r\n  msh_raw = excluded.msh_raw;";
					SqliteParameter pMessageId = updateCmd.Parameters.Add("@id", SqliteType.Integer);
					SqliteParameter pClean = updateCmd.Parameters.Add("@clean", SqliteType.Blob);
					SqliteParameter pMsgTextSanitized = updateCmd.Parameters.Add("@text", SqliteType.Text);
					SqliteParameter pMsh = updateCmd.Parameters.Add("@msh", SqliteType.Text);
					SqliteParameter pMsgType = updateCmd.Parameters.Add("@mt", SqliteType.Text);
					SqliteParameter pCtrl = updateCmd.Parameters.Add("@ctrl", SqliteType.Text);
					SqliteParameter pPName = updateCmd.Parameters.Add("@pname", SqliteType.Text);
					SqliteParameter pNid = updateCmd.Parameters.Add("@nid", SqliteType.Text);
					SqliteParameter pMshRaw = updateCmd.Parameters.Add("@mshraw", SqliteType.Text);
					int updateBatch = 0;
					foreach (long id in ids)
					{
						// The counter runs 0 to 99 without reporting, fires on the 101st id and
						// resets to 1, so progress and cancellation are checked once every 100
						// ids.
						if (updateBatch++ == 100)
						{
							updateBatch = 1;
							cancellationToken.ThrowIfCancellationRequested();
							progress?.Report(new PhiRemovalProgress
							{
								ProcessedMessages = processed,
								TotalMessages = total,
								Stage = "Removing PHI"
							});
						}
						idParameter.Value = id;
						// Only BLOB values are decompressed. Any other stored type yields null and
						// the id is skipped without counting toward processed.
						string? text = (await readCmd.ExecuteScalarAsync(cancellationToken) is byte[] blob) ? SqliteRepository.DecompressText(blob) : null;
						if (string.IsNullOrEmpty(text))
						{
							continue;
						}
						string sanitizedMessage = PhiRemover.RemovePhi(text, this.PhiMap);
						MshFields msh = Hl7Msh.ParseMshFields(sanitizedMessage);
						PidFields pid = Hl7Msh.ParsePidFields(sanitizedMessage);
						pMessageId.Value = id;
						pClean.Value = SqliteRepository.CompressText(sanitizedMessage);
						pMsgTextSanitized.Value = sanitizedMessage;
						// Fields the parser could not find are stored as SQL NULL, and the delete
						// below relies on that for patient_name.
						pMsh.Value = msh.Msh7 ?? (object)DBNull.Value;
						pMsgType.Value = msh.MsgType ?? (object)DBNull.Value;
						pCtrl.Value = msh.ControlId ?? (object)DBNull.Value;
						pPName.Value = pid.PatientName ?? (object)DBNull.Value;
						pNid.Value = pid.PatientId ?? (object)DBNull.Value;
						pMshRaw.Value = msh.MshRaw ?? (object)DBNull.Value;
						await updateCmd.ExecuteNonQueryAsync(cancellationToken);
						processed++;
					}
					await using (SqliteCommand cmd3 = sqliteConnection.CreateCommand())
					{
						cmd3.Transaction = sqliteTransaction;
						// Removes rows whose patient name is missing or a placeholder, or whose
						// national id matches either listed value once hyphens are stripped, so
						// hyphenated forms of those ids also match.
						cmd3.CommandText = "\r\nDELETE FROM lis_messages\r\nWHERE patient_name IS NULL\r\n   OR TRIM(patient_name) = ''\r\n   OR TRIM(patient_name) IN ('(masked)', 'PATIENT', 'UNKNOWN', 'NULL')\r\n   OR REPLACE(TRIM(national_id), '-', '') = '0000000000000'\r\n   OR REPLACE(TRIM(national_id), '-', '') = '1234567890123'";
						cmd3.CommandTimeout = 600;
						await cmd3.ExecuteNonQueryAsync(cancellationToken);
					}
					cancellationToken.ThrowIfCancellationRequested();
					// Cancellation is checked one last time above, and the commit itself ignores
					// the token so it is not interrupted partway.
					await sqliteTransaction.CommitAsync(CancellationToken.None);
				}
			}
		}
		catch (Exception)
		{
			// After cleanup the exception is rethrown, and disposing the uncommitted transaction
			// rolls back every upsert and delete.
			await this.DeleteSearchIndexRowsAsync(sqliteConnection, sqliteTransaction, "patient_uid, patient_name, national_id");
			throw;
		}
		// The Done stage is reported only after a successful commit, so a failed run never sends
		// it.
		progress?.Report(new PhiRemovalProgress
		{
			ProcessedMessages = processed,
			TotalMessages = total,
			Stage = "Done"
		});
	}
}
