/*
 * Keeps both sides of one structure comparison, each with its tab, side choice and last-seen
 * state, plus shared navigation and filter settings. ClassifyChange checks a side's saved state
 * against a new one, and the per-side wrappers feed it that side's saved state, choice and
 * selection key. IsSourceSelection builds on the source wrapper.
 */
using WelviRo;

namespace App.Diagnostics;

/// <summary>Independent source/compare-to trees and state signatures for one compare session.</summary>
internal sealed class StructureCompareSession
{
    internal required StructureCompareTab SourceTab { get; init; }
    internal required StructureSideChoice SourceChoice { get; init; }
    internal required StructureCompareTab CompareToTab { get; init; }
    internal required StructureSideChoice CompareToChoice { get; init; }
    internal required StructureOutcome Outcome { get; init; }

    internal StructureState? SourceState { get; set; }
    internal StructureState? CompareToState { get; set; }
    internal int TypeIndex { get; set; }
    internal int RowIndex { get; set; } = -1;
    internal bool DifferencesOnly { get; set; } = true;
    internal string FindText { get; set; } = "";

    internal bool InvolvesDocument(DocumentViewModel d) => ReferenceEquals(SourceTab.Document, d) || ReferenceEquals(CompareToTab.Document, d);

    internal static StructureTabChange ClassifyChange(StructureState previous,
        StructureState next, StructureSideChoice choice, string? fixedSelectionKey = null)
    {
        // Checks run in priority order: a generation change wins over any list or selection
        // difference.
        if (previous.Generation != next.Generation) return StructureTabChange.Messages;
        if (!string.Equals(previous.ListKey, next.ListKey, StringComparison.Ordinal)) return StructureTabChange.List;
        // A selection change only counts for a Selection side, and not when the new key equals the
        // fixed key that side already compares.
        if (choice != StructureSideChoice.Selection
            || string.Equals(previous.SelectionKey, next.SelectionKey, StringComparison.Ordinal)
            || string.Equals(fixedSelectionKey, next.SelectionKey, StringComparison.Ordinal))
            return StructureTabChange.None;
        return StructureTabChange.Selection;
    }

    /// <summary>
    /// SourceState must be set first, since ClassifyChange reads it straight away and a null fails
    /// there.
    /// </summary>
    internal StructureTabChange ClassifySourceChange(StructureState next)
        => ClassifyChange(SourceState!, next, SourceChoice, JoinMessageIds(SourceTab.Selected));

    internal StructureTabChange ClassifyCompareToChange(StructureState next)
        => ClassifyChange(CompareToState!, next, CompareToChoice, JoinMessageIds(CompareToTab.Selected));

    /// <summary>
    /// True only when the document is the source tab's and its current selection keys match the ids
    /// this session already compares.
    /// </summary>
    internal bool IsSourceSelection(DocumentViewModel selectedDocument,
        StructureState selectedState)
        => ReferenceEquals(SourceTab.Document, selectedDocument)
            && SourceChoice == StructureSideChoice.Selection
            && ClassifySourceChange(selectedState) == StructureTabChange.None
            && string.Equals(selectedState.SelectionKey, JoinMessageIds(SourceTab.Selected),
                StringComparison.Ordinal);

    /// <summary>
    /// Joins invariant-culture ids with char 30 in enumeration order, so ids 3 then 12 give "3",
    /// char 30, "12", while 12 then 3 give another key.
    /// </summary>
    internal static string JoinMessageIds(IEnumerable<MessageRef> refs)
        => string.Join((char)30, refs.Select(r => r.MessageId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
