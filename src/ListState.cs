/*
 * Holds list view settings in one immutable positional record. Its list and dictionary members are
 * references, so with-copies share those collections unless they are replaced.
 */
using System.Collections.Generic;

namespace WelviRo
{
    public sealed record ListState(
        List<string> Queries,
        string MessageType,
        bool ThisMessageOnly,
        List<FieldFilter> FieldFilters,
        Dictionary<string, List<string>> ExcludeLabels,
        List<SearchCriteria> AdvancedGroups,
        bool AdvancedAndLogic,
        string SortColumn,
        bool SortDescending,
        List<FilterOrderEntry> Order,
        int OrderSequence
    );
}
