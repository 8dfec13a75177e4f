/*
 * Searches and maintains HL7 messages held in SQLite, as one part of a partial repository class
 * that shares its open connection, command timeout and timing helpers with the other parts. A
 * free-text query is tokenized once and turned into SQL in one of three forms: match all, a
 * single-parameter query when every term has at least three characters, or per-term pattern
 * clauses. The SQL builders and the parameter binders must pick the same form for the same query.
 * Rule-based advanced search reads every message instead and tests segment, field and component
 * values in memory. Aggregate readers return counts by type, file, facility and hour plus the
 * timestamp range. The PHI removal path rewrites message text inside one transaction, keeping each
 * row's compressed or plain storage form.
 */
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace WelviRo
{
    public sealed partial class SqliteRepository : IDisposable
    {
        /// <summary>
        /// Tests one field filter against a message already split into segment lines. Values come
        /// from every matching segment instance and repetition. When the filter carries a
        /// condition, only values from segment instances whose condition field equals the condition
        /// value are extracted. Exists mode asks only whether any value has real content and
        /// ignores the expected value entirely.
        /// </summary>
        private static bool MatchesFieldFilter(string[] lines, FieldFilter filter)
        {
            // Encoding characters are read from the message itself, so custom separators are
            // honoured when judging structural emptiness and when comparing values.
            var ec = Hl7EncodingCharacters.FromLines(lines);
            List<string> values;
            FieldCondition condition = filter.Condition;

            values = condition != null ? Hl7Parser.ExtractAllFieldValuesWhere(lines, filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex, condition.FieldIndex, condition.ComponentIndex, condition.SubComponentIndex, condition.Value) : Hl7Parser.ExtractAllFieldValues(lines, filter.Segment, filter.FieldIndex, filter.ComponentIndex, filter.SubComponentIndex);

            if (filter.Exists)
            {
                foreach (string value in values)
                {
                    // Whitespace-only values and values that Hl7Parser.IsStructurallyEmpty rejects
                    // do not count, so a field that is present but carries no data fails Exists.
                    if (!string.IsNullOrWhiteSpace(value) && !Hl7Parser.IsStructurallyEmpty(value.AsSpan(), ec))
                    {
                        return true;
                    }
                }

                return false;
            }

            // With a condition, a message whose condition never held yields no values and is
            // rejected outright, rather than being judged by how FieldValuesContain treats an
            // empty list.
            if (filter.Condition != null)
            {
                return values.Count > 0 && FieldValuesContain(values, filter.Value, ec);
            }

            // Without a condition, an empty list still goes to FieldValuesContain, so a missing
            // field can match depending on the expected value.
            return FieldValuesContain(values, filter.Value, ec);
        }

        /// <summary>
        /// Returns true when any extracted value equals the expected one under
        /// Hl7Parser.FieldValueEquals. An empty list is compared as a single null value, which
        /// leaves it to the parser to decide whether absence matches the expected text. Duplicate
        /// values do not change the result.
        /// </summary>
        private static bool FieldValuesContain(List<string> allValues, string expected, Hl7EncodingCharacters ec)
        {
            if (allValues.Count == 0)
            {
                return Hl7Parser.FieldValueEquals(null, expected, ec);
            }

            foreach (string av in allValues)
            {
                if (Hl7Parser.FieldValueEquals(av, expected, ec))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Takes the text before the first '^' and compares it case-insensitively with the MSH
        /// segment name. A value with no '^' is compared whole, and null or empty input is never an
        /// MSH line.
        /// </summary>
        private static bool IsMshLine(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;
            string code = value.Split('^')[0];
            return code.Equals(SegmentNames.Msh, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses between the SQL search forms. It is true only when the query yields at least one
        /// term and every term, quoted phrases included, has three or more characters. For example
        /// 'PID Smith' passes, while 'PI Smith' fails, and so does a query left with no terms once
        /// operators are dropped.
        /// </summary>
        private static bool AllTokensValid(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return false;
            var tokens = TokenizeQuery(query);
            if (tokens.Count > 0)
                return tokens.All(t => t.Length >= 3);
            return false;
        }

        /// <summary>
        /// Parses search query into tokens (terms). Supports double-quoted phrases.
        /// </summary>
        private static List<string> TokenizeQuery(string query)
        {
            // Scans left to right. Whitespace separates terms, a double quote opens a phrase that
            // runs to the next lone quote, and a doubled quote inside a phrase stands for one
            // literal quote. For instance PID "John ""J"" Doe" (ADT) yields PID, then John "J"
            // Doe, then ADT.
            var tokens = new List<string>();
            int i = 0;
            while (i < query.Length)
            {
                char c = query[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                // An unterminated phrase consumes the rest of the query, and an empty phrase such
                // as "" adds no token.
                if (c == '"')
                {
                    var sb = new System.Text.StringBuilder();
                    i++;
                    while (i < query.Length)
                    {
                        if (query[i] == '"')
                        {
                            if (i + 1 < query.Length && query[i + 1] == '"')
                            {
                                sb.Append('"');
                                i += 2;
                            }
                            else
                            {
                                i++;
                                break;
                            }
                        }
                        else
                        {
                            sb.Append(query[i]);
                            i++;
                        }
                    }
                    if (sb.Length > 0)
                        tokens.Add(sb.ToString());
                    continue;
                }

                // An unquoted term also stops at a double quote, so ab"cd" gives ab and cd.
                // Surrounding parentheses are then trimmed from unquoted terms, but never from
                // quoted phrases.
                int start = i;
                while (i < query.Length && !char.IsWhiteSpace(query[i]) && query[i] != '"')
                    i++;
                string term = query.Substring(start, i - start).Trim('(', ')');
                // Logical operator words are compared in invariant upper case, so they are dropped
                // in any casing. Terms starting with the field-match prefix are dropped too, so
                // neither kind reaches the SQL pattern list.
                string termUpper = term.ToUpperInvariant();
                bool isLogical = termUpper == SearchConstants.And
                    || termUpper == SearchConstants.Or
                    || termUpper == SearchConstants.Not
                    || termUpper == SearchConstants.AndNot;
                if (!isLogical
                    && !termUpper.StartsWith(AstConstants.FieldMatchPrefix)
                    && !string.IsNullOrEmpty(term))
                    tokens.Add(term);
            }
            return tokens;
        }

        private static string JoinTokens(string query)
        {
            var tokens = TokenizeQuery(query);
            if (tokens.Count == 0)
                return string.Empty;
            return string.Join(SqlFragment.SpaceChar, tokens.Select((t, i) => string.Format(CultureInfo.InvariantCulture, SqlFragment.LikePatternClause, i)));
        }

        /// <summary>
        /// Replaces each of three special characters defined in SqlFragment with its escaped form
        /// before the term is wrapped in percent signs. It is applied only to the per-term
        /// patterns, never to the single-parameter query.
        /// </summary>
        private static string EscapeQuotes(string t)
        {
            return t.Replace(SqlFragment.Ampersand, SqlFragment.EscAmpersand).Replace(SqlFragment.PercentSign, SqlFragment.EscPercent).Replace(SqlFragment.NotChar, SqlFragment.EscNot);
        }

        private static void AddQueryParameters(SqliteCommand cmd, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return;
            if (AllTokensValid(query))
            {
                cmd.Parameters.AddWithValue(SqlFragment.PatternParamName, query);
                return;
            }

            var tokens = TokenizeQuery(query);
            for (int i = 0; i < tokens.Count; i++)
                cmd.Parameters.AddWithValue($"@pattern{i}", SqlFragment.PercentSign + EscapeQuotes(tokens[i]) + SqlFragment.PercentSign);
        }

        /// <summary>
        /// Returns the tail of a count query in one of three forms. A blank query matches all rows,
        /// all-valid terms use the segment union query, and anything else joins raw text with the
        /// per-term pattern clauses. When msgType is given, the type filter goes before the closing
        /// fragment and the caller must bind the type parameter.
        /// </summary>
        private static string BuildMatchClause(string query, string? msgType)
        {
            string andTypeFilter = msgType is not null ? SqlFragment.AndMsgTypeEqualsParam : string.Empty;

            if (string.IsNullOrWhiteSpace(query))
                return string.Concat(SqlFragment.FtsMatchAll, andTypeFilter, SqlFragment.Close);

            if (AllTokensValid(query))
                return string.Concat(SqlFragment.UnionOverSegmentQuery, andTypeFilter, SqlFragment.Close);

            return string.Concat(SqlFragment.FtsJoinMsgRawMatch, JoinTokens(query), andTypeFilter, SqlFragment.Close);
        }

        /// <summary>
        /// Makes the same three-way choice as BuildMatchClause from the snippet-oriented
        /// SqlFragment pieces. It expects the same parameters, so AddQueryParameters serves both.
        /// </summary>
        private static string BuildPlainMatchClause(string query, string? msgType)
        {
            string andTypeFilter = msgType is not null ? SqlFragment.AndMsgTypeEqualsParam : string.Empty;

            if (string.IsNullOrWhiteSpace(query))
                return string.Concat(SqlFragment.FtsMatchSnippetAll, andTypeFilter, SqlFragment.Close);

            if (AllTokensValid(query))
                return string.Concat(SqlFragment.WrapUnionExpanded, andTypeFilter, SqlFragment.Close);

            return string.Concat(SqlFragment.FtsSnippetStart, JoinTokens(query), andTypeFilter, SqlFragment.Close);
        }

        /// <summary>
        /// Ties a cancellation token to the connection, so that cancelling calls sqlite3_interrupt
        /// on the native handle and aborts whatever statement is running there. A token that can
        /// never be cancelled gets a default registration, which is harmless to dispose. The
        /// connection is passed as callback state instead of being captured. Callers should dispose
        /// the registration once their command ends, so a later cancel cannot interrupt other work
        /// on the connection.
        /// </summary>
        internal static CancellationTokenRegistration RegisterInterrupt(SqliteConnection conn, CancellationToken ct)
        {
            if (!ct.CanBeCanceled)
                return default;
            return ct.Register(state => raw.sqlite3_interrupt(((SqliteConnection)state!).Handle), conn);
        }

        /// <summary>
        /// Error code 9 is SQLite's interrupt result, which a statement stopped through
        /// RegisterInterrupt reports.
        /// </summary>
        internal static bool IsInterruptedError(SqliteException ex)
        {
            return ex.SqliteErrorCode == raw.SQLITE_INTERRUPT;
        }

        /// <summary>
        /// Counts the rows matching the free-text query and optional type through QueryCountAsync
        /// on the shared open connection. The timer records the query length, the type or the
        /// all-types marker, and that no cache was used.
        /// </summary>
        public async Task<long> CountMatchesAsync(string query, string? msgType, CancellationToken ct)
        {
            using var timer = NewDbTimer()
                .RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?>
                {
                    [Db_ExtraContextQueryChars] = query?.Length ?? 0,
                    [Db_ExtraContextMsgType] = msgType ?? Db_AllTypes,
                    [Db_ExtraContextCacheHit] = false,
                });
            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            return await QueryCountAsync(conn, query, msgType, ct);
        }

        /// <summary>
        /// Maps a sort column to its SQL column name. None and any unlisted value fall back to the
        /// default sort column.
        /// </summary>
        private static string ColumnToSql(MessageSortColumn col)
        {
            switch (col)
            {
                case MessageSortColumn.MsgType:
                    return SqlFragment.MsgTypeCol;
                case MessageSortColumn.ControlId:
                    return SqlFragment.ControlIdCol;
                case MessageSortColumn.PatientName:
                    return SqlFragment.PatientNameCol;
                case MessageSortColumn.PatientId:
                    return SqlFragment.PatientIdCol;
                case MessageSortColumn.File:
                    return SqlFragment.FileCol;
                case MessageSortColumn.Timestamp:
                    return SqlFragment.TimestampCol;
                default:
                    return SqlFragment.DefaultSortCol;
            }
        }

        /// <summary>
        /// Without a sort, or with column None, rows are ordered by file and offset: ascending
        /// unless the sort asks for descending, and always ascending for a null sort. Otherwise the
        /// mapped column is placed three times into a CASE expression built from SqlFragment
        /// pieces, followed by the direction and a separator. BuildSql inserts the result after
        /// SqlFragment.OrderByPrefix.
        /// </summary>
        internal static string BuildOrderBy(MessageSort? sort)
        {
            if (sort is null || sort.Column == MessageSortColumn.None)
            {
                if (sort?.Descending != true)
                    return SqlFragment.OrderByFileOffsetAsc;
                return SqlFragment.OrderByFileOffsetDesc;
            }
            string col = ColumnToSql(sort.Column);
            string dir = sort.Descending ? SqlFragment.Desc : SqlFragment.Asc;
            return string.Concat(SqlFragment.CaseWhenPrefix, col, SqlFragment.IsNullPathThen, col, SqlFragment.ElseDefault, col, SqlFragment.EndPrefix, dir, SqlFragment.CommaSep);
        }

        /// <summary>
        /// Builds a full select in the same three forms as BuildMatchClause. The default column
        /// list is ordered to match ReadMessageRow's indexes 0 to 8, so changing one means changing
        /// the other. Any other selectColumns, as in ListMatchingIdsAsync, needs reads that match
        /// it. The paging clause is appended only when includePaging is set.
        /// </summary>
        private static string BuildSql(string query, string? msgType, MessageSort? sort = null, string selectColumns = "m.id, m.file, m.offset, m.msh7, m.msg_type, m.control_id, m.patient_name, m.patient_id, m.msh_raw", bool includePaging = true)
        {
            string andTypeFilter = msgType is not null ? SqlFragment.AndMsgTypeEqualsParam : string.Empty;
            string orderBy = BuildOrderBy(sort);
            string pagingClause = includePaging ? SqlFragment.LimitOffsetClause : string.Empty;

            if (string.IsNullOrWhiteSpace(query))
                return string.Concat(SqlFragment.SelectFromMessagesWhere, selectColumns, SqlFragment.MWhereMatchAll, andTypeFilter, SqlFragment.OrderByPrefix, orderBy, pagingClause);

            if (AllTokensValid(query))
                return string.Concat(SqlFragment.SelectFromMessagesWhere, selectColumns, SqlFragment.FromUnionWhereMsgTypeEqExpanded, andTypeFilter, SqlFragment.OrderByPrefix, orderBy, pagingClause);

            return string.Concat(SqlFragment.SelectFromMessagesWhere, selectColumns, SqlFragment.MsgRawFtsJoinMatch, JoinTokens(query), andTypeFilter, SqlFragment.OrderByPrefix, orderBy, pagingClause);
        }

        /// <summary>
        /// Returns the matching message list as an ordered list of message <c>id</c> values.
        /// </summary>
        public async Task<List<long>> ListMatchingIdsAsync(string query, string? msgType, MessageSort? sort, CancellationToken ct)
        {
            using var timer = NewDbTimer()
                .RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?>
                {
                    [Db_ExtraContextQueryChars] = query?.Length ?? 0,
                    [Db_ExtraContextMsgType] = msgType ?? Db_AllTypes,
                    [Db_ExtraContextCacheHit] = false,
                });
            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            // Selects only ids and leaves out paging, so the whole ordered match list comes back
            // in one read. The sort applies just as it does in the paged listing.
            string sql = BuildSql(query, msgType, sort, SqlFragment.SelectIdColumnOnly, includePaging: false);
            await using var cmd = new SqliteCommand(sql, conn);
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            // Parameters must be bound from the same query text given to BuildSql, so they exist
            // under the names the SQL uses.
            AddQueryParameters(cmd, query);
            if (msgType is not null)
                cmd.Parameters.AddWithValue(SqlFragment.MsgTypeParam, msgType);
            var ids = new List<long>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                ids.Add(r.GetInt64(0));
            return ids;
        }

        /// <summary>
        /// Runs a count with the tail from BuildMatchClause and binds exactly the parameters that
        /// form needs. Parameters are bound by name, so their order across the three branches does
        /// not matter. The scalar result is converted to long.
        /// </summary>
        private static async Task<long> QueryCountAsync(SqliteConnection conn, string query, string? msgType, CancellationToken ct)
        {
            string matchClause = BuildMatchClause(query, msgType);
            await using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.CommandText = SqlFragment.SelectCountFromMessagesM + matchClause;
            // Fallback form: the per-term patterns are bound here directly, the same way
            // AddQueryParameters would bind them, since AllTokensValid is already known to be
            // false.
            if (!string.IsNullOrWhiteSpace(query) && !AllTokensValid(query))
            {
                if (msgType is not null)
                    cmd.Parameters.AddWithValue(SqlFragment.MsgTypeParam, msgType);
                var tokens = TokenizeQuery(query);
                for (int i = 0; i < tokens.Count; i++)
                    cmd.Parameters.AddWithValue($"@pattern{i}", SqlFragment.PercentSign + EscapeQuotes(tokens[i]) + SqlFragment.PercentSign);
            }
            else if (!string.IsNullOrWhiteSpace(query))
            {
                // All terms are valid here, so the whole query is bound as the single pattern
                // parameter.
                AddQueryParameters(cmd, query);
                if (msgType is not null)
                    cmd.Parameters.AddWithValue(SqlFragment.MsgTypeParam, msgType);
            }
            else
            {
                // Blank query: only the type filter can need a parameter.
                if (msgType is not null)
                    cmd.Parameters.AddWithValue(SqlFragment.MsgTypeParam, msgType);
            }
            return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct));
        }

        /// <summary>
        /// Maps a row in the default BuildSql column order. Id, file and offset are read as
        /// non-null, while the six columns from msh7 to msh_raw may be null. The row number comes
        /// from the caller, not from the row; AdvancedSearchAsync passes the match ordinal.
        /// </summary>
        private static MessageRow ReadMessageRow(SqliteDataReader r, int rowNumber)
        {
            return new MessageRow(
                r.GetInt64(0),
                rowNumber,
                r.GetString(1),
                r.GetInt64(2),
                r.IsDBNull(3) ? null : r.GetString(3),
                r.IsDBNull(4) ? null : r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5),
                r.IsDBNull(6) ? null : r.GetString(6),
                r.IsDBNull(7) ? null : r.GetString(7),
                r.IsDBNull(8) ? null : r.GetString(8)
            );
        }

        /// <summary>
        /// Returns the message types produced by SqlFragment.SelectMsgTypeFromMessagesOrderBy, one
        /// string per row in query order.
        /// </summary>
        public async Task<List<string>> GetAllEventTypesAsync(CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            var conn = await GetOpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.CommandText = SqlFragment.SelectMsgTypeFromMessagesOrderBy;
            var list = new List<string>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(r.GetString(0));
            return list;
        }

        /// <summary>
        /// Assembles the summary from four reads run in sequence on the open connection: distinct
        /// types grouped in SQL, counts per file, and counted values for type and for facility.
        /// Each helper starts its own timer, so this call's timing includes theirs.
        /// </summary>
        public async Task<FeedSummary> GetFeedSummaryAsync(CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            var eventTypes = new List<string>();
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
                cmd.CommandText = SqlFragment.SelectMsgTypeFromMessagesGroupByMsgType;
                await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
                while (await r.ReadAsync(ct).ConfigureAwait(false))
                    eventTypes.Add(r.GetString(0));
            }

            var fileCounts = await GetMessageCountsByFileAsync(ct).ConfigureAwait(false);
            var eventTypeCounts = await QueryCountedValuesAsync(SqlFragment.MsgTypeCol, ct).ConfigureAwait(false);
            var facilityCounts = await QueryCountedValuesAsync(SqlFragment.FacilityCol, ct).ConfigureAwait(false);
            var (first, last) = await GetMessageDateRangeAsync(ct).ConfigureAwait(false);
            return new FeedSummary(fileCounts.Values.Sum(), first == DateTime.MinValue ? string.Empty : first.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                last == DateTime.MinValue ? string.Empty : last.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), fileCounts.Count);
        }

        /// <summary>
        /// Keys compare without case, so file names that differ only in case share one entry, and a
        /// later row replaces the earlier count.
        /// </summary>
        public async Task<Dictionary<string, long>> GetMessageCountsByFileAsync(CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            var result = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.CommandText = SqlFragment.SelectFileCountFromMessagesGroupBy;
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                result[r.GetString(0)] = r.GetInt64(1);
            return result;
        }

        /// <summary>
        /// Counts per type come from the same counted-value query the summary uses.
        /// </summary>
        public Task<List<CountedValue>> GetMessageTypeCountsAsync(CancellationToken ct)
        {
            return QueryCountedValuesAsync(SqlFragment.MsgTypeCol, ct);
        }

        /// <summary>
        /// Hourly volume runs the same counted-value query over the hour column.
        /// </summary>
        public Task<List<CountedValue>> GetHourlyVolumeAsync(CancellationToken ct)
        {
            return QueryCountedValuesAsync(SqlFragment.MsgHourCol, ct);
        }

        /// <summary>
        /// Reads value and count pairs from the SQL that
        /// SqlFragment.SelectValueTotalCountFromLastCountCache builds around the given column. The
        /// column name is written into the SQL text rather than bound as a parameter, so callers
        /// pass SqlFragment column constants. Rows keep the order the query returns.
        /// </summary>
        private async Task<List<CountedValue>> QueryCountedValuesAsync(string columnName, CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            var result = new List<CountedValue>();
            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            await using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.CommandText = SqlFragment.SelectValueTotalCountFromLastCountCache(columnName);
            await using var r = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await r.ReadAsync(ct).ConfigureAwait(false))
                result.Add(new CountedValue(r.GetString(0), r.GetInt64(1)));
            return result;
        }

        /// <summary>
        /// Yields only the MSH text from StreamMshRawWithIdsAsync. The cancellation token flows
        /// through to the underlying reader.
        /// </summary>
        public async IAsyncEnumerable<string> StreamMshRawAsync([EnumeratorCancellation] CancellationToken ct)
        {
            await foreach (var (_, msh) in StreamMshRawWithIdsAsync(ct))
                yield return msh;
        }

        /// <summary>
        /// Streams id and MSH text pairs one row at a time. The command, reader and timer stay open
        /// until enumeration finishes or the enumerator is disposed, so the connection stays busy
        /// for that whole span. Because of EnumeratorCancellation, a token passed through
        /// WithCancellation reaches ct.
        /// </summary>
        public async IAsyncEnumerable<(long Id, string Msh)> StreamMshRawWithIdsAsync([EnumeratorCancellation] CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            var conn = await GetOpenConnectionAsync(ct);
            await using var cmd = conn.CreateCommand();
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.CommandText = SqlFragment.SelectIdMshRawFromMessages;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                yield return (r.GetInt64(0), r.GetString(1));
        }

        /// <summary>
        /// Gives the facility index the connection string rather than this repository's open
        /// connection.
        /// </summary>
        public Task<FacilityIndex> CreateFacilityIndexAsync(CancellationToken ct)
        {
            return FacilityIndex.OpenAsync2(ConnectionString, ct);
        }

        /// <summary>
        /// Returns ADT event types from a fixed query, in query order.
        /// </summary>
        public async Task<List<string>> GetAdtEventTypesAsync(CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            const string sql = SqlFragment.SelectAdtTypesOrderBy;
            var conn = await GetOpenConnectionAsync(ct);
            await using var cmd = new SqliteCommand(sql, conn);
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            var list = new List<string>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(r.GetString(0));
            return list;
        }

        /// <summary>
        /// Same as the ADT reader, but for MDM event types.
        /// </summary>
        public async Task<List<string>> GetMdmEventTypesAsync(CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            const string sql = SqlFragment.SelectMdmTypesOrderBy;
            var conn = await GetOpenConnectionAsync(ct);
            await using var cmd = new SqliteCommand(sql, conn);
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            var list = new List<string>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(r.GetString(0));
            return list;
        }

        /// <summary>
        /// Reads the smallest and largest stored timestamps and parses them as HL7 TS strings. If
        /// the query returns no row, both ends are MinValue. A null or unparsable column gives
        /// MinValue for that end only, so callers should treat MinValue as meaning no data.
        /// </summary>
        public async Task<(DateTime Min, DateTime Max)> GetMessageDateRangeAsync(CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            const string sql = SqlFragment.SelectMinAndMaxFromMessages;
            var conn = await GetOpenConnectionAsync(ct);
            await using var cmd = new SqliteCommand(sql, conn);
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            await using var r = await cmd.ExecuteReaderAsync(ct);
            if (!await r.ReadAsync(ct))
                return (DateTime.MinValue, DateTime.MinValue);
            string? minS = r.IsDBNull(0) ? null : r.GetString(0);
            string? maxS = r.IsDBNull(1) ? null : r.GetString(1);
            DateTime min = ParseHl7Timestamp(minS);
            DateTime max = ParseHl7Timestamp(maxS);
            return (min, max);
        }

        /// <summary>
        /// Returns hour, type and count rows for hour keys between fromHourKey and toHourKey, as
        /// the SQL bounds them, one row per sending facility. Rows with a null hour, type or count
        /// are skipped. includeMsh is applied in memory to an MSH segment of each row's facility
        /// (null keeps every row), so excluded facilities are still read from the database.
        /// </summary>
        public async Task<List<(string Hour, string MsgType, long Count)>> GetHourlyTypeCountsAsync(string fromHourKey, string toHourKey, Func<string, bool>? includeMsh, CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            const string sql = SqlFragment.SelectHourMsgTypeCount;
            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            await using var cmd = new SqliteCommand(sql, conn);
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.Parameters.AddWithValue("@fromHour", fromHourKey);
            cmd.Parameters.AddWithValue("@toHour", toHourKey);
            var results = new List<(string, string, long)>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
            {
                if (!r.IsDBNull(0) && !r.IsDBNull(1) && !r.IsDBNull(2))
                {
                    string hour = r.GetString(0);
                    string msgType = r.GetString(1);
                    long count = r.GetInt64(2);
                    if (includeMsh == null || includeMsh(r.IsDBNull(3) ? "" : r.GetString(3)))
                        results.Add((hour, msgType, count));
                }
            }

            return results;
        }

        /// <summary>Parses HL7 TS string to DateTime (yyyyMMddHHmmss). Empty/null returns DateTime.MinValue.</summary>
        private static DateTime ParseHl7Timestamp(string? ts)
        {
            // Fewer than eight characters cannot hold a date. Parts are read by position: eight
            // characters give midnight, ten add the hour, twelve the minute and fourteen the
            // second. Anything past fourteen characters, such as fractions or a zone offset, is
            // ignored.
            if (string.IsNullOrEmpty(ts) || ts.Length < 8)
                return DateTime.MinValue;
            // Non-digit text or an impossible date makes int.Parse or the DateTime constructor
            // throw, and the catch turns that into MinValue. The result has unspecified kind.
            try
            {
                int year = int.Parse(ts.Substring(0, 4));
                int month = int.Parse(ts.Substring(4, 2));
                int day = int.Parse(ts.Substring(6, 2));
                int hour = 0;
                int minute = 0;
                int second = 0;
                if (ts.Length >= 10)
                    hour = int.Parse(ts.Substring(8, 2));
                if (ts.Length >= 12)
                    minute = int.Parse(ts.Substring(10, 2));
                if (ts.Length >= 14)
                    second = int.Parse(ts.Substring(12, 2));
                return new DateTime(year, month, day, hour, minute, second);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Returns segment names from SqlFragment.SelectSegmentFromCodemappingOrderBy, one per row.
        /// </summary>
        public async Task<List<string>> GetDistinctSegmentsAsync(CancellationToken ct)
        {
            using var timer = NewDbTimer().RegisterExtraContext(() => new System.Collections.Generic.Dictionary<string, object?> { [Db_ExtraContextCacheHit] = false });
            const string sql = SqlFragment.SelectSegmentFromCodemappingOrderBy;
            var conn = await GetOpenConnectionAsync(ct);
            await using var cmd = new SqliteCommand(sql, conn);
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            var list = new List<string>();
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct))
                list.Add(r.GetString(0));
            return list;
        }

        /// <summary>
        /// Evaluates rule groups in memory over every stored message. It runs the match-all select
        /// with no type filter and no paging, so no parameters are bound, and reads rows in the
        /// default file and offset order.
        /// </summary>
        public async Task<AdvancedSearchResult> AdvancedSearchAsync(List<SearchCriteria> groups, bool useAndLogic, long offset, int pageSize, IProgress<int>? progress, CancellationToken ct)
        {
            var findings = new List<SearchResultItem>();
            var matchingIds = new List<long>();
            int totalMatches = 0;

            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            await using var cmd = new SqliteCommand(BuildSql(string.Empty, null, selectColumns: SqlFragment.RowColumnsWithText, includePaging: false), conn);
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;

            await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
            while (await reader.ReadAsync(ct).ConfigureAwait(false))
            {
                string hl7Content = reader.IsDBNull(9) ? string.Empty : reader.GetString(9);
                if (!MatchesCriteriaGroups(hl7Content, groups, useAndLogic))
                    continue;

                totalMatches++;
                matchingIds.Add(reader.GetInt64(0));
                // Every match is counted toward the total, but only matches whose 1-based ordinal
                // exceeds offset are kept, up to pageSize. With offset 50 and pageSize 25, matches
                // 51 to 75 are returned, and the scan still runs to the end to count the rest.
                if (totalMatches > offset && findings.Count < pageSize)
                    findings.Add(new SearchResultItem(ReadMessageRow(reader, totalMatches), hl7Content, string.Empty));
            }

            // Progress is reported only once, at completion.
            progress?.Report(100);
            return new AdvancedSearchResult(findings.Select(f => f.Row).ToList(), totalMatches, matchingIds);
        }

        /// <summary>
        /// Empty groups match nothing. Each group is tested with MatchesSegmentRule, with its
        /// NotToken flag turned into include false. The sequence is lazy, so Any stops at the first
        /// match and All at the first miss.
        /// </summary>
        internal static bool MatchesCriteriaGroups(string content, List<SearchCriteria> groups, bool matchAll)
        {
            if (groups.Count == 0)
                return false;

            var results = groups.Select(criteria => MatchesSegmentRule(content, criteria.Segment, criteria.FieldIndex, criteria.ComponentIndex, criteria.MustExist, criteria.Phrase, criteria.WildcardSearch));
            if (!matchAll)
                return results.Any(r => r);
            return results.All(r => r);
        }

        /// <summary>
        /// Decides one rule for one message. It collects values from every line of the named
        /// segment, then reports presence or a phrase match, inverted when include is false. A
        /// field index of null or 0 searches all fields of the segment. A positive index searches
        /// that field only, narrowed to one component when a component index is given.
        /// </summary>
        internal static bool MatchesSegmentRule(
            string hl7Message,
            string segment,
            int? rawFieldIndex,
            int? rawComponentIndex,
            bool include,
            string phrase,
            bool useContains)
        {
            var ec = Hl7EncodingCharacters.FromMessage(hl7Message);
            // Lines are kept when they start with the segment name, compared case-insensitively.
            // Separators come from the message, so non-standard encodings split correctly.
            var lines = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(l => l.StartsWith(segment, StringComparison.OrdinalIgnoreCase))
                .ToList();
            bool hasSegment = lines.Count > 0;

            if (rawFieldIndex is null or 0)
            {
                // With no such segment, an include rule fails and an exclude rule passes. An empty
                // phrase means presence alone.
                if (!hasSegment)
                    return !include;
                if (string.IsNullOrEmpty(phrase))
                    return include;

                var allContentNoField = new List<string>();
                bool isMshSegment = segment.Equals(SearchConstants.SegmentMsh, StringComparison.OrdinalIgnoreCase);
                foreach (var ln in lines)
                {
                    var fields = ln.Split(ec.FieldSeparator);
                    for (int fi = 1; fi < fields.Length; fi++)
                    {
                        string fval = fields[fi];
                        if (string.IsNullOrEmpty(fval))
                            continue;
                        // For MSH, the split leaves the encoding characters at index 1 because the
                        // field separator itself is MSH-1. That value is added whole, since
                        // splitting it on its own separators would break it into pieces.
                        if (isMshSegment &&
                            fi == 1)
                        {
                            allContentNoField.Add(fval);
                            continue;
                        }

                        // Each repetition is added unless it is structurally empty. When it
                        // contains component or subcomponent separators, its non-empty components
                        // and subcomponents are added as well. With standard separators, the field
                        // A^B&C~D contributes A^B&C, A, B&C, B, C and D.
                        foreach (string repetition in fval.Split(ec.RepetitionSeparator))
                        {
                            if (string.IsNullOrEmpty(repetition))
                                continue;
                            if (!Hl7Parser.IsStructurallyEmpty(repetition.AsSpan(), ec))
                                allContentNoField.Add(repetition);
                            if (repetition.IndexOf(ec.ComponentSeparator) >= 0 || repetition.IndexOf(ec.SubComponentSeparator) >= 0)
                            {
                                foreach (string component in repetition.Split(ec.ComponentSeparator))
                                {
                                    if (string.IsNullOrEmpty(component))
                                        continue;
                                    allContentNoField.Add(component);
                                    if (component.IndexOf(ec.SubComponentSeparator) >= 0)
                                    {
                                        foreach (string subComponent in component.Split(ec.SubComponentSeparator))
                                        {
                                            if (!string.IsNullOrEmpty(subComponent))
                                                allContentNoField.Add(subComponent);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                bool anyMatchNoField;
                // In exact mode, a phrase containing '|' is a list of alternatives, so ADT|ORU
                // matches a value equal to either. In contains mode the '|' is literal.
                if (!useContains && phrase.Contains('|'))
                {
                    var targets = phrase.Split('|');
                    anyMatchNoField = allContentNoField.Any(x => targets.Any(t => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)));
                }
                else
                {
                    anyMatchNoField = allContentNoField.Any(x => MatchesPhrase(x, phrase, useContains));
                }

                return include ? anyMatchNoField : !anyMatchNoField;
            }

            bool found = false;
            var allContent = new List<string>();
            // A negative field index is logged, and the rule fails whether it includes or
            // excludes.
            if (rawFieldIndex.Value < 1)
            {
                AppLogger.Warn(string.Format(CultureInfo.InvariantCulture, SqlFragment.Db_Log_FieldIndexIgnored, rawFieldIndex.Value, segment));
                return false;
            }

            foreach (string line in lines)
            {
                var fields = line.Split(ec.FieldSeparator);
                // MSH indexes shift down by one because MSH-1 is the separator and not a split
                // result. So MSH-3 is fields[2], while PID-5 is fields[5].
                int segFieldIdx = segment.Equals(SearchConstants.SegmentMsh, StringComparison.OrdinalIgnoreCase) ? rawFieldIndex.Value - 1 : rawFieldIndex.Value;
                if (segFieldIdx < 0 || segFieldIdx >= fields.Length)
                    continue;

                string segFieldVal = fields[segFieldIdx];
                if (string.IsNullOrEmpty(segFieldVal))
                    continue;

                foreach (string repetition in segFieldVal.Split(ec.RepetitionSeparator))
                {
                    if (string.IsNullOrEmpty(repetition))
                        continue;
                    // With a component index, only that 1-based component of each repetition is
                    // collected, whole and without subcomponent splitting. Repetitions that lack
                    // it or leave it empty add nothing.
                    if (rawComponentIndex is > 0)
                    {
                        string[] comps = repetition.Split(ec.ComponentSeparator);
                        if (comps.Length < rawComponentIndex.Value)
                            continue;

                        string component = comps[rawComponentIndex.Value - 1];
                        if (string.IsNullOrEmpty(component))
                            continue;

                        found = true;
                        allContent.Add(component);
                        continue;
                    }

                    // Without a component index, the repetition, its components and its
                    // subcomponents are all collected, as in the whole-segment search.
                    found = true;
                    allContent.Add(repetition);
                    if (repetition.IndexOf(ec.ComponentSeparator) >= 0 || repetition.IndexOf(ec.SubComponentSeparator) >= 0)
                    {
                        foreach (string component in repetition.Split(ec.ComponentSeparator))
                        {
                            if (!string.IsNullOrEmpty(component))
                            {
                                allContent.Add(component);
                                if (component.IndexOf(ec.SubComponentSeparator) >= 0)
                                {
                                    foreach (string subComponent in component.Split(ec.SubComponentSeparator))
                                    {
                                        if (!string.IsNullOrEmpty(subComponent))
                                            allContent.Add(subComponent);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // A non-empty phrase is tested against the collected values. With an empty phrase, or
            // when nothing was found, the outcome is presence alone, inverted for exclude rules.
            if (!string.IsNullOrEmpty(phrase) && found &&
                allContent.Count > 0)
            {
                bool anyMatch;
                if (!useContains && phrase.Contains('|'))
                {
                    string[] targs = phrase.Split('|');
                    anyMatch = allContent.Any(x => targs.Any(t => string.Equals(x, t, StringComparison.OrdinalIgnoreCase)));
                }
                else
                {
                    anyMatch = allContent.Any(x => MatchesPhrase(x, phrase, useContains));
                }

                return include ? anyMatch : !anyMatch;
            }

            return include ? found : !found;
        }

        /// <summary>
        /// Compares case-insensitively with ordinal rules: as a substring when useContains is set,
        /// as the whole value otherwise.
        /// </summary>
        private static bool MatchesPhrase(string value, string phrase, bool useContains)
        {
            return useContains
                ? value.Contains(phrase, StringComparison.OrdinalIgnoreCase)
                : string.Equals(value, phrase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the stored text of one message inside the transaction. A missing row or null text
        /// gives null. A byte array is treated as compressed and decompressed, and anything else is
        /// converted to a string. The flag records which form was found, so the update can write
        /// back the same form.
        /// </summary>
        private static async Task<ImportTarget?> LoadMessageForUpdate(SqliteConnection conn, SqliteTransaction tx, long messageId, CancellationToken ct)
        {
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.CommandText = SqlFragment.SelectMessageTextById;
            cmd.Parameters.AddWithValue(SqlFragment.IdParam, messageId);
            object? storedValue = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
            if (storedValue is null or DBNull)
                return null;
            if (storedValue is byte[] compressed)
                return new ImportTarget(true, DecompressText(compressed));
            return new ImportTarget(false, Convert.ToString(storedValue, CultureInfo.InvariantCulture) ?? string.Empty);
        }

        /// <summary>
        /// Writes the new text in the form the loaded row had, compressing it again when it was
        /// stored compressed, inside the caller's transaction.
        /// </summary>
        private static async Task UpdateMessageText(SqliteConnection conn, SqliteTransaction tx, long messageId, ImportTarget target, string newText, CancellationToken ct)
        {
            var (isCompressed, _) = target;
            await using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandTimeout = Db_DefaultCommandTimeoutSeconds;
            cmd.CommandText = SqlFragment.UpdateMessageTextById;
            cmd.Parameters.AddWithValue(SqlFragment.IdParam, messageId);
            cmd.Parameters.AddWithValue(SqlFragment.TextParam, isCompressed ? CompressText(newText) : newText);
            await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Single-message wrapper that runs the batch path with one id.
        /// </summary>
        public Task RemovePhiFromMessageAsync(long messageId, CancellationToken ct)
        {
            return RemovePhiFromMessagesAsync(new[] { messageId }, ct);
        }

        /// <summary>
        /// Strips PHI from each listed message inside one transaction. Either every change is
        /// committed, or, if anything throws or is cancelled before the commit, disposing the
        /// uncommitted transaction rolls all of them back. Ids with no stored text are skipped, and
        /// a repeated id is processed again on its already stripped text.
        /// </summary>
        public async Task RemovePhiFromMessagesAsync(IReadOnlyList<long> messageIds, CancellationToken ct)
        {
            var conn = await GetOpenConnectionAsync(ct).ConfigureAwait(false);
            await using var tx = conn.BeginTransaction();
            foreach (long id in messageIds)
            {
                var target = await LoadMessageForUpdate(conn, tx, id, ct).ConfigureAwait(false);
                if (target is null)
                    continue;
                var (_, text) = target;
                string newText = Hl7Deidentifier.RemovePhi(text);
                await UpdateMessageText(conn, tx, id, target, newText, ct).ConfigureAwait(false);
            }

            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
    }
}
