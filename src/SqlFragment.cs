/*
 * SQL pieces the search and aggregate readers of SqliteRepository put together. They work on the
 * Messages table that SqliteRepository.InitializeAsync creates (id, source, msg7, msgtype, controlid,
 * patientname, patientid, msh_raw, hl7_compressed, hl7_text). Free text is matched against hl7_text:
 * the single-pattern form finds the whole query case-insensitively, the per-term form needs every term,
 * with LIKE and '&' as its escape character. Values are bound as parameters.
 */
namespace WelviRo;

internal static class SqlFragment
{
    // Parameter names.
    public const string IdParam = "@id";
    public const string TextParam = "@text";
    public const string PatternParamName = "@pattern";
    public const string MsgTypeParam = "@f";

    // Columns (and column expressions) the readers group or sort by.
    public const string MsgTypeCol = "msgtype";
    public const string ControlIdCol = "controlid";
    public const string PatientNameCol = "patientname";
    public const string PatientIdCol = "patientid";
    public const string FileCol = "source";
    public const string TimestampCol = "msg7";
    public const string DefaultSortCol = "id";
    public const string MsgHourCol = "substr(msg7, 1, 10)";
    // MSH-4, cut out of msh_raw field by field.
    private const string Msh2On = "substr(msh_raw, instr(msh_raw, '|') + 1)";
    private const string Msh3On = "substr(" + Msh2On + ", instr(" + Msh2On + ", '|') + 1)";
    private const string Msh4On = "substr(" + Msh3On + ", instr(" + Msh3On + ", '|') + 1)";
    public const string FacilityCol = "nullif(substr(" + Msh4On + ", 1, instr(" + Msh4On + " || '|', '|') - 1), '')";

    // Free-text matching: the escape character and what it protects inside a LIKE pattern.
    public const string SpaceChar = " ";
    public const string Ampersand = "&";
    public const string EscAmpersand = "&&";
    public const string PercentSign = "%";
    public const string EscPercent = "&%";
    public const string NotChar = "_";
    public const string EscNot = "&_";
    public const string LikePatternClause = "AND hl7_text LIKE @pattern{0} ESCAPE '&'";
    public const string AndMsgTypeEqualsParam = " AND msgtype = @f";
    public const string Close = ")";

    // Tails of the count query (after SelectCountFromMessagesM); each is closed with Close.
    public const string SelectCountFromMessagesM = "SELECT COUNT(*) FROM Messages m";
    public const string FtsMatchAll = " WHERE m.id IN (SELECT id FROM Messages WHERE 1 = 1";
    public const string UnionOverSegmentQuery = " WHERE m.id IN (SELECT id FROM Messages WHERE instr(lower(hl7_text), lower(@pattern)) > 0";
    public const string FtsJoinMsgRawMatch = " WHERE m.id IN (SELECT id FROM Messages WHERE 1 = 1 ";

    // Whole row selects in ReadMessageRow order (id, file, offset, msh7, type, control id, name, patient id,
    // msh_raw) plus the compressed message as column 9; each is closed with Close.
    private const string RowColumns = "m.id, m.source, m.id, m.msg7, m.msgtype, m.controlid, m.patientname, m.patientid, m.msh_raw";
    private const string RowSelect = "SELECT " + RowColumns + ", m.hl7_compressed FROM Messages m";
    // The same row with the message's plain text as column 9, for BuildSql's column list.
    public const string RowColumnsWithText = RowColumns + ", m.hl7_text";
    public const string FtsMatchSnippetAll = RowSelect + FtsMatchAll;
    public const string WrapUnionExpanded = RowSelect + UnionOverSegmentQuery;
    public const string FtsSnippetStart = RowSelect + FtsJoinMsgRawMatch;

    // BuildSql: SELECT <columns> <from/where> [type filter] ORDER BY <order> [paging].
    public const string SelectFromMessagesWhere = "SELECT ";
    public const string SelectIdColumnOnly = "m.id";
    public const string MWhereMatchAll = " FROM Messages m WHERE 1 = 1";
    public const string FromUnionWhereMsgTypeEqExpanded = " FROM Messages m WHERE instr(lower(m.hl7_text), lower(@pattern)) > 0";
    public const string MsgRawFtsJoinMatch = " FROM Messages m WHERE 1 = 1 ";
    public const string OrderByPrefix = " ORDER BY ";
    public const string LimitOffsetClause = " LIMIT @pageSize OFFSET @offset";
    public const string OrderByFileOffsetAsc = "m.source ASC, m.id ASC";
    public const string OrderByFileOffsetDesc = "m.source DESC, m.id DESC";
    // CASE WHEN col IS NULL OR col = '' THEN 1 ELSE 0 END, col <dir>, m.id: blanks sort last.
    public const string CaseWhenPrefix = "CASE WHEN ";
    public const string IsNullPathThen = " IS NULL OR ";
    public const string ElseDefault = " = '' THEN 1 ELSE 0 END, ";
    public const string EndPrefix = " ";
    public const string Asc = "ASC";
    public const string Desc = "DESC";
    public const string CommaSep = ", m.id";

    // Aggregate readers.
    public const string SelectMsgTypeFromMessagesOrderBy = "SELECT DISTINCT msgtype FROM Messages WHERE msgtype IS NOT NULL ORDER BY msgtype";
    public const string SelectMsgTypeFromMessagesGroupByMsgType = "SELECT msgtype FROM Messages WHERE msgtype IS NOT NULL GROUP BY msgtype ORDER BY msgtype";
    public const string SelectFileCountFromMessagesGroupBy = "SELECT source, COUNT(*) FROM Messages GROUP BY source";
    public const string SelectIdMshRawFromMessages = "SELECT id, msh_raw FROM Messages WHERE msh_raw IS NOT NULL ORDER BY id";
    public const string SelectAdtTypesOrderBy = "SELECT DISTINCT msgtype FROM Messages WHERE msgtype LIKE 'ADT%' ORDER BY msgtype";
    public const string SelectMdmTypesOrderBy = "SELECT DISTINCT msgtype FROM Messages WHERE msgtype LIKE 'MDM%' ORDER BY msgtype";
    public const string SelectMinAndMaxFromMessages = "SELECT MIN(msg7), MAX(msg7) FROM Messages WHERE msg7 <> ''";
    // One row per hour, type and sending facility, with one of the group's MSH segments for the caller's facility test.
    public const string SelectHourMsgTypeCount = "SELECT substr(msg7, 1, 10) AS hour, msgtype, COUNT(*), MIN(msh_raw) FROM Messages WHERE substr(msg7, 1, 10) BETWEEN @fromHour AND @toHour GROUP BY hour, msgtype, " + FacilityCol + " ORDER BY hour, msgtype";
    // The distinct segment names of the stored messages: each message's text is cut into its lines (segments end in CR)
    // and each line's name is the text before its first field separator.
    public const string SelectSegmentFromCodemappingOrderBy =
        "WITH RECURSIVE seg(line, rest) AS (SELECT '', hl7_text || char(13) FROM Messages " +
        "UNION ALL SELECT substr(rest, 1, instr(rest, char(13)) - 1), substr(rest, instr(rest, char(13)) + 1) FROM seg WHERE rest <> '') " +
        "SELECT DISTINCT substr(line, 1, instr(line || '|', '|') - 1) AS segment FROM seg WHERE segment <> '' ORDER BY segment";

    public static string SelectValueTotalCountFromLastCountCache(string columnName) =>
        $"SELECT {columnName} AS value, COUNT(*) AS total FROM Messages WHERE {columnName} IS NOT NULL GROUP BY value ORDER BY total DESC, value";

    // One message's stored text, read and written back inside a transaction. hl7_text follows the
    // compressed copy through the hl7_text_of function the repository registers on its connections.
    public const string SelectMessageTextById = "SELECT hl7_compressed FROM Messages WHERE id = @id";
    public const string UpdateMessageTextById = "UPDATE Messages SET hl7_compressed = @text, hl7_text = hl7_text_of(@text) WHERE id = @id";

    public const string Db_Log_FieldIndexIgnored = "Field index {0} of segment {1} is below 1; the rule does not match.";
}
