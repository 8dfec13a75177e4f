/*
 * Holds one page of rows with the match total and every matching ID.
 */
using System.Collections.Generic;

namespace WelviRo;

public record AdvancedSearchResult(
    List<MessageRow> Rows,
    long TotalMatches,
    List<long> MatchingIds);
