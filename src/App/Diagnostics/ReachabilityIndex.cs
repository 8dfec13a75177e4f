/*
 * Builds, from reference message structures, an anchor table for segments whose occurrences within
 * one structure are preceded by different sets of segments. It then keys a segment in an observed
 * message by the nearest earlier segment from that segment's anchor set. Build walks each
 * structure's item tree and collects, for every segment occurrence, the set of segments certain to
 * precede it. It then unions those sets across all structures for each ambiguous segment. When no
 * structures are available, the shared Unmodelled instance supplies a fixed table for three
 * segments and reports IsModelled as false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelviRo;

namespace App.Diagnostics
{
    /// <summary>
    /// For segments that occur in more than one structural context, records which
    /// earlier segments can anchor an occurrence, so a segment can be keyed by its anchor.
    /// </summary>
    internal sealed class ReachabilityIndex
    {
        /// <summary>
        /// Keyed by segment name with ordinal comparison. Only ambiguous segments have entries, so
        /// a missing key means the segment is keyed without an anchor.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _anchors;
        /// <summary>
        /// True for every index made by Build; false only for Unmodelled.
        /// </summary>
        private readonly bool _modelled;

        private ReachabilityIndex(Dictionary<string, HashSet<string>> anchors, bool modelled)
        {
            _anchors = anchors;
            _modelled = modelled;
        }

        internal bool IsModelled => _modelled;

        internal static ReachabilityIndex Build(IEnumerable<RefStructure> structures)
        {
            var ambiguous = new HashSet<string>(StringComparer.Ordinal);
            var allContexts = new Dictionary<string, List<HashSet<string>>>(StringComparer.Ordinal);

            foreach (RefStructure structure in structures)
            {
                var contexts = new Dictionary<string, List<HashSet<string>>>(StringComparer.Ordinal);
                CollectContexts(structure.Items, new HashSet<string>(StringComparer.Ordinal), contexts);

                foreach (var (segment, groups) in contexts)
                {
                    // A segment is ambiguous when its occurrences are preceded by different sets.
                    if (groups.Count > 1 && groups.Any(group => !group.SetEquals(groups[0])))
                    {
                        ambiguous.Add(segment);
                    }

                    if (!allContexts.TryGetValue(segment, out var list))
                    {
                        allContexts[segment] = list = new List<HashSet<string>>();
                    }
                    // Contexts are kept for every segment, not just ambiguous ones, because a
                    // segment found ambiguous in a later structure also needs the contexts from
                    // earlier structures.
                    list.AddRange(groups);
                }
            }

            var anchors = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (string segment in ambiguous)
            {
                var union = new HashSet<string>(StringComparer.Ordinal);
                foreach (HashSet<string> context in allContexts[segment])
                {
                    union.UnionWith(context);
                }
                // A segment never anchors itself; this matches ResolveSegmentKey, which also skips
                // predecessors with the same name.
                union.Remove(segment);
                anchors[segment] = union;
            }
            return new ReachabilityIndex(anchors, true);
        }

        // Records, for every segment, the set of segments guaranteed to precede it.
        private static void CollectContexts(IReadOnlyList<RefStructureItem> items, HashSet<string> preceding, Dictionary<string, List<HashSet<string>>> contexts)
        {
            // The set is copied so that segments added inside a group do not leak into the
            // caller's set; after a group returns, its members do not count as preceding later
            // siblings.
            var current = new HashSet<string>(preceding, StringComparer.Ordinal);
            for (int index = 0; index < items.Count; index++)
            {
                RefStructureItem item = items[index];
                // Groups recurse with everything guaranteed before them. Items with PlaceholderFor
                // set are skipped entirely: they are neither recorded nor added to the preceding
                // set.
                if (item.IsGroup)
                {
                    CollectContexts(item.Children, current, contexts);
                }
                else if (item.PlaceholderFor == null)
                {
                    if (!contexts.TryGetValue(item.Name, out var list))
                    {
                        contexts[item.Name] = list = new List<HashSet<string>>();
                    }
                    // A snapshot is stored so that later additions to current do not change this
                    // occurrence's context.
                    list.Add(new HashSet<string>(current, StringComparer.Ordinal));
                    // Only required segments, or the first item of a list, count as guaranteed to
                    // precede the items after them.
                    if (item.Required || index == 0)
                    {
                        current.Add(item.Name);
                    }
                }
            }
        }

        internal bool ContainsAnchor(string segment)
        {
            return _anchors.ContainsKey(segment);
        }

        internal SegmentKey ResolveSegmentKey(IReadOnlyList<SegmentCode> codes, int index)
        {
            SegmentCode code = codes[index];
            if (!_anchors.TryGetValue(code.Value, out var anchors))
            {
                return new SegmentKey(code, default(SegmentCode));
            }

            // Walks backwards and takes the nearest earlier segment that is in the anchor set and
            // has a different name. For example, codes MSH, PID, ORC, NTE with anchors {MSH, PID,
            // ORC} key NTE by ORC.
            for (int previousIndex = index - 1; previousIndex >= 0; previousIndex--)
            {
                SegmentCode previous = codes[previousIndex];
                if (previous.Value != code.Value && anchors.Contains(previous.Value))
                {
                    return new SegmentKey(code, previous);
                }
            }
            // When no predecessor qualifies, as for a segment at index 0, the default anchor is
            // used.
            return new SegmentKey(code, default(SegmentCode));
        }

        /// <summary>
        /// Shared by every entry of Unmodelled; each entry gets its own HashSet copied from this
        /// array.
        /// </summary>
        private static readonly string[] FallbackAnchors = new string[]
        {
            Resources2.UiStrings.GS(), Resources2.UiStrings.ib(), Resources2.UiStrings.ie(), Resources2.UiStrings.ir(),
            Resources2.UiStrings.@is(), Resources2.UiStrings.it(), Resources2.UiStrings.Jg(), Resources2.UiStrings.ij(),
            Resources2.UiStrings.il(), Resources2.UiStrings.ik(), Resources2.UiStrings.ix(), Resources2.UiStrings.iy(),
            Resources2.UiStrings.Jj(), Resources2.UiStrings.iw(), Resources2.UiStrings.Ja(), Resources2.UiStrings.Jz(),
            Resources2.UiStrings.Je(), Resources2.UiStrings.Jb(), Resources2.UiStrings.Jc(), Resources2.UiStrings.Jd(),
            Resources2.UiStrings.Ji(),
        };

        // Used when no reference structures are available.
        internal static readonly ReachabilityIndex Unmodelled = new ReachabilityIndex(
            new[] { Resources2.UiStrings.iu(), Resources2.UiStrings.iv(), Resources2.UiStrings.aGF() }.ToDictionary(
                segment => segment,
                segment => new HashSet<string>(FallbackAnchors, StringComparer.Ordinal),
                StringComparer.Ordinal),
            false);
    }
}
