/*
 * The key RecentSearchService files a document's queries under: each search column keeps its own
 * recent list, and a search over the whole message (no column) uses the empty key.
 */
namespace WelviRo;

internal static class DocumentSearchPaths
{
    public static string Get(string? searchColumn) => searchColumn ?? string.Empty;
}
