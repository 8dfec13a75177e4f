/*
 * Decides where a jump from a timeline entry should land among the open tabs, and gathers the set
 * of files that defines a merged context. ResolveJumpTarget checks three things in order: a tab
 * that already holds the target's document, then a tab whose loaded files exactly match the
 * context files, and otherwise a replay into a new tab. CollectLoadedFiles scans the entries for
 * the first load entry that yields paths, then adds paths from later entries of a second replay
 * kind. LoadAllPaths reads paths from JSON and PathsInText reads them from newline-separated text.
 * HasCustomReplayData decides whether an existing merged tab may be focused directly.
 */
using WelviRo;

namespace App.Diagnostics;

internal static class TimelineJumpResolver
{
    internal static (TimelineJumpKind Kind, DocumentViewModel? Tab) ResolveJumpTarget(
        ActivityEntry target, IReadOnlyList<ActivityEntry> entries,
        IReadOnlyCollection<string> contextFiles,
        IEnumerable<DocumentViewModel> tabs)
    {
        // The tabs are enumerated once, so both lookups below work on the same set of tabs.
        var snapshot = tabs.ToList();
        var viewing = snapshot.FirstOrDefault(t => t.DocumentId == target.DocumentId);
        // A tab holding the same DocumentId wins over any context match, and the kind depends only
        // on whether that tab shows the list for the target's replay data.
        if (viewing != null)
            return (viewing.ShowsListOf(target.ReplayData)
                ? TimelineJumpKind.ViewingThis
                : TimelineJumpKind.ViewingOther, viewing);

        if (contextFiles.Count > 0)
        {
            var contextSet = new HashSet<string>(contextFiles, StringComparer.OrdinalIgnoreCase);
            // This is exact set equality, ignoring case: the counts must be equal and every loaded
            // file must be in the context. For example, context {a.hl7, b.hl7} matches a tab with
            // B.HL7 and a.hl7, but not a tab with only a.hl7.
            var merged = snapshot
                .Where(t => t.LoadedFiles.Count == contextSet.Count &&
                            t.LoadedFiles.All(contextSet.Contains))
                .ToList();
            // If any entry carries custom replay data, no merged tab is focused directly, so the
            // first matching tab gets a replay instead.
            var focusable = !entries.Any(HasCustomReplayData);
            var mergedTab = focusable
                               ? merged.FirstOrDefault(t => t.ShowsListOf(target.ReplayData))
                               : null;
            if (mergedTab != null)
                return (TimelineJumpKind.Focus, mergedTab);
            if (merged.Count > 0)
                return (TimelineJumpKind.ReplayInTab, merged[0]);
        }

        // This is also the result when contextFiles is empty.
        return (TimelineJumpKind.ReplayInNewTab, null);
    }

    /// <summary>
    /// Returns true only when the entry has a replay kind that is neither of the two load kinds nor
    /// a replay marker, so entries with no kind never count as custom.
    /// </summary>
    internal static bool HasCustomReplayData(ActivityEntry e)
    {
        var op = DocumentViewModel.ReadReplayKind(e.ReplayData);
        return op != null &&
               op != Resources2.UiStrings.aNj() && op != Resources2.UiStrings.aNM() &&
               !DocumentViewModel.IsReplayMarker(op);
    }

    internal static (string[] Names, ActivityEntry? Source) CollectLoadedFiles(IEnumerable<ActivityEntry> entries)
    {
        var names = new List<string>();
        ActivityEntry? list = null;
        foreach (var e in entries)
        {
            if (e.Category != Resources2.UiStrings.asH()) continue;
            var op = DocumentViewModel.ReadReplayKind(e.ReplayData);
            // Until a source is found, an aNj() entry adds its JSON paths, an entry with no kind
            // adds paths from Details, and other kinds add nothing. An entry becomes the source
            // only if it yields at least one path, and after that only aNM() entries add more
            // paths.
            if (list == null)
            {
                List<string> got = op == Resources2.UiStrings.aNj() ? LoadAllPaths(e.ReplayData)
                                 : op == null                       ? PathsInText(e.Details)
                                 : [];
                if (got.Count > 0) { names.AddRange(got); list = e; }
            }
            else if (op == Resources2.UiStrings.aNM())
                names.AddRange(LoadAllPaths(e.ReplayData));
        }
        // Distinct keeps the first spelling seen, ignoring case, and keeps the first-seen order.
        // The source stays null if no entry yielded paths.
        return (names.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), list);
    }

    private static List<string> LoadAllPaths(string? replayData)
    {
        try
        {
            // Malformed JSON gives an empty list instead of an exception. The aNh() property must
            // be an array, and elements that are not strings, or that are empty, are dropped.
            using var doc = System.Text.Json.JsonDocument.Parse(replayData ?? Resources2.UiStrings.al());
            return doc.RootElement.TryGetProperty(Resources2.UiStrings.aNh(), out var files)
                   && files.ValueKind == System.Text.Json.JsonValueKind.Array
                ? files.EnumerateArray()
                       .Where(f => f.ValueKind == System.Text.Json.JsonValueKind.String)
                       .Select(f => f.GetString())
                       .Where(p => p!.Length > 0)
                       .ToList()!
                : [];
        }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>
    /// Each line is trimmed, which also removes a trailing '\r', and blank lines are dropped.
    /// </summary>
    private static List<string> PathsInText(string? text) =>
        (text ?? Resources2.UiStrings.al()).Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
}
