namespace WelviRo;

/// <summary>
/// The query held back from the recent-search list while the search box had focus: a query that
/// matches it is not saved again, and choosing a recent search clears it.
/// </summary>
public sealed class SearchFocusBackup
{
    private string? _query;

    public bool IsMatch(string query) => _query != null && string.Equals(_query, query, StringComparison.Ordinal);

    public void Clear() => _query = null;
}
