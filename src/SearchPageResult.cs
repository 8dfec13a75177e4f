namespace WelviRo;

/// Immutable DTO returned by <see cref="MessageIndex.Search"/> — the
/// current page rows plus the unbounded match count for the pager.
public sealed record SearchPageResult(
    List<MessageRow> Rows,
    long TotalMatches);
