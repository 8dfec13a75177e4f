/*
 * Merges a primary table with extra tables, keeping the primary first; a null primary gives an
 * empty list even when extras exist.
 */
namespace ApiPayloads;

#nullable enable

internal static class TableHelpers
{
  internal static IReadOnlyList<string> JoinTables(string? first, IReadOnlyList<string>? others) =>
    first is null ? Array.Empty<string>()
    : others is null || others.Count == 0 ? new[] { first }
                                          : others.Prepend(first).ToArray();
}
