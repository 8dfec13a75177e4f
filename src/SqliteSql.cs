/*
 * Holds the Messages table's SQL as constants: two index creations that do nothing when the index
 * exists, and an insert that stamps the receive time from SQLite's UTC clock and returns the new
 * id.
 */
namespace WelviRo;

/// <summary>
/// Statements of the Messages table (SqliteRepository.InitializeAsync and InsertMessageAsync).
/// </summary>
internal static class SqliteSql
{
    public const string CreateMessagesMsgTypeIdx = "CREATE INDEX IF NOT EXISTS idx_messages_msgtype ON Messages(msgtype)";
    public const string CreateMessagesSourceIdx = "CREATE INDEX IF NOT EXISTS idx_messages_source ON Messages(source)";
    public const string InsertMessage = """
        INSERT INTO Messages (source, received_utc, hl7_compressed, msg7, msgtype, controlid, patientname, patientid, msh_raw, hl7_text)
        VALUES (@source, strftime('%Y-%m-%dT%H:%M:%fZ', 'now'), @compressed, @msg7, @msgType, @ctrl, @pname, @pid, @mshRaw, @hl7Text)
        RETURNING id
        """;
}
