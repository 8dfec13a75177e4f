/*
 * Applies browsing filters, sort changes and advanced search results to the message list of a
 * document. Each filter method clears any advanced search, snapshots the current field filters,
 * adds its new filters, records where they start with SetFilterOrder and then calls
 * ScanWithFilters with the snapshot. Afterwards it serializes its arguments to JSON and passes
 * them to RecordActivity with a summary and the match count. ApplyAdvancedSearchResultAsync works
 * the other way round: it clears the field filters and takes its rows and count from a finished
 * search.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using ApiPayloads;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Returns matchCount unchanged when both lists are empty. It returns null when the scan does
    /// not complete, and otherwise returns the new matchCount.
    /// </summary>
    public async Task<long?> ApplyStatisticsSelectionAsync(IReadOnlyList<string> fieldValues, IReadOnlyList<string> messageTypes2)
    {
        if (fieldValues == null) fieldValues = [];
        if (messageTypes2 == null) messageTypes2 = [];
        if (fieldValues.Count == 0 && messageTypes2.Count == 0)
        {
            return matchCount;
        }

        // These snapshots feed ScanWithFilters; the page, type and order snapshots are put back by
        // the rollback callback below if the scan stops.
        ClearAdvancedSearch();
        List<FieldFilter> beforeFilters = fieldFilters.ToList();
        string filterType = SelectedMessageType;
        List<FilterOrderEntry> beforeFilterOrder = filterOrder.ToList();
        var beforeCurrentPage = currentPage;

        // Existing filters of the IsPrimaryMessageTypeFilter kind are dropped only when the first
        // list brings replacements, so an empty list leaves them in place.
        if (fieldValues.Count > 0)
        {
            int removed = fieldFilters.RemoveAll(IsPrimaryMessageTypeFilter);
            if (removed > 0)
            {
                // The stored exclusion entry is found by the key built from a filter with these
                // same constructor arguments, so BuildFilterKey must build the same key as when
                // the entry was stored.
                excludedFieldValues.Remove(BuildFilterKey(new FieldFilter(StringTable.GS(), 4, 0, StringTable.al(), false, 0, false, null, false, false)));
            }
        }

        if (messageTypes2.Count > 0)
            fieldFilters.RemoveAll(DelegateCache2.Instance.IsOnMessageType);

        if (fieldValues.Count > 0)
        {
            // The count before adding is the index of the first new filter, which SetFilterOrder
            // uses as the start of this group.
            int beforeMessageTypes = fieldFilters.Count;
            // Ordinal Distinct collapses exact duplicates only, case-sensitively; for example
            // ["A", "A", "a"] adds two filters.
            foreach (string type in fieldValues.Distinct(StringComparer.Ordinal))
            {
                fieldFilters.Add(new FieldFilter(StringTable.GS(), 4, 0, type, false, 0, true, null, false, false));
            }

            SetFilterOrder(StringTable.aNb(), beforeMessageTypes);
        }

        if (messageTypes2.Count > 0)
        {
            // One value that is not StringTable.WI() and is listed in messageTypes becomes the
            // selected type. Two values, or one unknown value, take the else branch and become
            // include filters at field index 9 instead.
            if (messageTypes2.Count == 1 && messageTypes2[0] != StringTable.WI() && messageTypes.Contains(messageTypes2[0]))
            {
                SelectedMessageType = messageTypes2[0];
                SetFilterOrder(StringTable.aNa(), -1);
            }
            else
            {
                // The selection is reset and its order entry removed, so the type is no longer
                // applied through SelectedMessageType as well as through the filters added below.
                SelectedMessageType = StringTable.aMV();
                RemoveFilterOrder(StringTable.aNa(), -1);
                int beforeFieldIncludes = fieldFilters.Count;
                foreach (string value in messageTypes2.Distinct(StringComparer.Ordinal))
                {
                    fieldFilters.Add(new FieldFilter(StringTable.GS(), 9, 0, value, false, 0, true, null, false, true));
                }

                SetFilterOrder(StringTable.aNb(), beforeFieldIncludes);
            }
        }

        // If the removals left no field filter, the filtered ID set and any pending field search
        // are dropped and a plain search runs instead of a scan.
        if (!HasFieldFilter)
        {
            filteredMessageIds = null;
            pendingFieldSearch = null;
            await NewSearchAsync();
        }
        else
        {
            // This callback runs if the scan does not complete and puts back the selected type,
            // filter order and page captured before any change.
            FilterScanOutcome outcome = await ScanWithFilters(StringTable.BHx(), beforeFilters, true, () =>
            {
                SelectedMessageType = filterType;
                filterOrder.Clear(); filterOrder.AddRange(beforeFilterOrder);
                currentPage = beforeCurrentPage;
            });
            // A scan that stops before completing skips the status update and activity record, and
            // the caller gets null.
            if (outcome != FilterScanOutcome.Completed)
            {
                return null;
            }
        }

        StatusText = StringTable.aNx();
        // Both lists are copied to arrays so the JSON records the values as passed, with
        // duplicates kept.
        string messageTypesJson = JsonSerializer.Serialize(new FacilityTypeKey<string, string[], string[]>(
            StringTable.BHY(),
            fieldValues.ToArray(),
            messageTypes2.ToArray()));
        RecordActivity(StringTable.aTD(), StringTable.BHy() + JoinFacilityAndTypeSummary(fieldValues, messageTypes2), Pluralizer.FormatWithCount(matchCount, StringTable.HI(), StringTable.amr()), DocumentId, Title, messageTypesJson);
        return matchCount;
    }

    public async Task ApplySortAsync(MessageSort sort4)
    {
        // Choosing the sort already in use does nothing, so no property change is raised and no
        // page is reloaded.
        if (sort4 == messageSort)
        {
            return;
        }

        messageSort = sort4;
        RaisePropertyChanged(StringTable.BHX());
        // A new sort always restarts at page 1, because page positions under the old order no
        // longer apply.
        await LoadPageAsync(1, default);
    }

    /// <summary>
    /// Adds one filter that only requires the field path to be present. The ninth constructor
    /// argument is true here, while the value argument is StringTable.al().
    /// </summary>
    public async Task ApplyExistsFieldFilterAsync(string fieldName, int fieldIndex, int componentIndex, int subComponentIndex = 0)
    {
        ClearAdvancedSearch();
        List<FieldFilter> beforeFilters = fieldFilters.ToList();
        int beforeFilterCount = fieldFilters.Count;

        fieldFilters.Add(new FieldFilter(fieldName, fieldIndex, componentIndex, StringTable.al(),
            false, subComponentIndex, false, null, true, false));
        // The start index given here is the position of the single added filter.
        SetFilterOrder(StringTable.aFR(), beforeFilterCount);
        string fieldDescription = FormatFieldPath(fieldName, fieldIndex, componentIndex, subComponentIndex);

        // The scan outcome is not checked, so ShowReady and the activity record run whether or not
        // the scan completed.
        await ScanWithFilters(
            string.Concat(StringTable.BHT(), fieldDescription, StringTable.BHt()),
            beforeFilters,
            true,
            null);

        ShowReady();
        string filterJson = JsonSerializer.Serialize(new ComponentKey<string, string, int, int, int>(
            StringTable.BHU(),
            fieldName,
            fieldIndex,
            componentIndex,
            subComponentIndex));
        RecordActivity(StringTable.aTD(),
            string.Concat(StringTable.BHu(), fieldDescription, StringTable.aME()),
            Pluralizer.FormatWithCount(matchCount, StringTable.HI(), StringTable.amr()), DocumentId, Title, filterJson);
    }

    public async Task ApplyIncludeAnyFieldFiltersAsync(string fieldName, int fieldIndex, int componentIndex,
        List<string> values, int subComponentIndex = 0, FieldCondition? condition = null)
    {
        // A null or empty list returns before anything is cleared, so current filters and any
        // advanced search stay as they were.
        if (values == null || values.Count == 0)
        {
            return;
        }

        ClearAdvancedSearch();
        List<FieldFilter> beforeFilters = fieldFilters.ToList();
        int beforeFilterCount = fieldFilters.Count;

        // Every value gets its own filter with the seventh argument true. Each one shares the same
        // optional condition, and all are grouped under one order entry from beforeFilterCount.
        foreach (string value in values)
        {
            fieldFilters.Add(new FieldFilter(fieldName, fieldIndex, componentIndex,
                value, false, subComponentIndex, true, condition, false, false));
        }

        SetFilterOrder(StringTable.aNb(), beforeFilterCount);
        string fieldDescription = FormatFieldPathWithCondition(fieldName, fieldIndex, componentIndex, subComponentIndex, condition);

        await ScanWithFilters(StringTable.BHT() + fieldDescription + StringTable.Wq(), beforeFilters, true, null);

        ShowReady();
        string filterJson = JsonSerializer.Serialize(new ConditionalKey<string, string, int, int, List<string>, int, int?, int?, int?, string>(
            StringTable.BHw(),
            fieldName,
            fieldIndex,
            componentIndex,
            values,
            subComponentIndex,
            condition?.FieldIndex,
            condition?.ComponentIndex,
            condition?.SubComponentIndex,
            condition?.Value));
        string fieldPath = FormatFieldPath(fieldName, fieldIndex, componentIndex, subComponentIndex);
        // With a condition, the summary names the condition path and its value, and an empty value
        // is shown as StringTable.WI(). Without one, StringTable.al() is appended.
        string conditionDescription = condition is not null
            ? StringTable.aNr() + FormatFieldPath(fieldName, condition.FieldIndex, condition.ComponentIndex,
                condition.SubComponentIndex) + StringTable.aMe() + (string.IsNullOrEmpty(condition.Value)
                    ? StringTable.WI()
                    : condition.Value) + StringTable.aNS()
            : StringTable.al();
        // One value is named in the summary; several are reported only by their count, for example
        // three values give the count 3.
        string description = values.Count == 1
            ? StringTable.BHW() + fieldPath + StringTable.aMe() + values[0] + StringTable.Fl() + conditionDescription
            : StringTable.BHW() + fieldPath + StringTable.aEM() + values.Count + StringTable.aNC() + conditionDescription;
        RecordActivity(StringTable.aTD(), description, Pluralizer.FormatWithCount(matchCount, StringTable.HI(), StringTable.amr()), DocumentId, Title, filterJson);
    }

    public async Task ApplyFieldFilterAsync(string fieldName, int fieldIndex, int componentIndex,
        string value, int subComponentIndex = 0)
    {
        ClearAdvancedSearch();
        List<FieldFilter> beforeFilters = fieldFilters.ToList();
        int beforeFilterCount = fieldFilters.Count;

        // Adds a single filter for a value match, with the fifth and seventh arguments false.
        // Otherwise it follows the same snapshot, scan and record steps as the other filter
        // methods.
        fieldFilters.Add(new FieldFilter(fieldName, fieldIndex, componentIndex, value,
            false, subComponentIndex, false, null, false, false));
        SetFilterOrder(StringTable.aFR(), beforeFilterCount);
        string fieldDescription = FormatFieldPath(fieldName, fieldIndex, componentIndex,
            subComponentIndex);

        await ScanWithFilters(
            StringTable.BHT() + fieldDescription + StringTable.aMe() + value + StringTable.BHV(),
            beforeFilters,
            true,
            null);

        ShowReady();
        string filterJson = JsonSerializer.Serialize(new FieldPatch<string, string, int, int, string, int>(
            StringTable.BHv(),
            fieldName,
            fieldIndex,
            componentIndex,
            value,
            subComponentIndex));
        RecordActivity(StringTable.aTD(),
            string.Concat(StringTable.BHW(), fieldDescription, StringTable.aMe(), value, StringTable.Fl()),
            Pluralizer.FormatWithCount(matchCount, StringTable.HI(), StringTable.amr()), DocumentId, Title, filterJson);
    }

    public async Task ApplyExcludeFieldFiltersAsync(string fieldName, int fieldIndex, int componentIndex,
        List<string> values, int subComponentIndex = 0, List<string>? alternatives = null, FieldCondition? condition = null)
    {
        if (values == null || values.Count == 0)
        {
            return;
        }

        ClearAdvancedSearch();
        List<FieldFilter> beforeFilters = fieldFilters.ToList();
        int beforeFilterCount = fieldFilters.Count;

        foreach (string value in values)
        {
            // Each value becomes a filter with the fifth argument true, and all share the same
            // condition.
            fieldFilters.Add(new FieldFilter(fieldName, fieldIndex, componentIndex,
                value, true, subComponentIndex, false, condition, false, false));
        }

        // The early return guarantees at least one filter was added, so
        // fieldFilters[beforeFilterCount] is the first new one. The alternatives are stored under
        // that filter's key, and a later call with the same key overwrites them.
        if (alternatives != null)
        {
            string filterKey = BuildFilterKey(fieldFilters[beforeFilterCount]);
            excludedFieldValues[filterKey] = alternatives;
        }

        SetFilterOrder(StringTable.aND(), beforeFilterCount);
        string fieldDescription = FormatFieldPathWithCondition(fieldName, fieldIndex, componentIndex, subComponentIndex, condition);

        await ScanWithFilters(StringTable.BHq() + fieldDescription + StringTable.Wq(), beforeFilters, true, null);

        ShowReady();

        string filterJson = JsonSerializer.Serialize(new ConditionalComponentKey<string, string, int, int, List<string>, int, string[]?, int?, int?, int?, string?>(
            StringTable.BHR(),
            fieldName,
            fieldIndex,
            componentIndex,
            values,
            subComponentIndex,
            alternatives?.ToArray(),
            condition?.FieldIndex,
            condition?.ComponentIndex,
            condition?.SubComponentIndex,
            condition?.Value));
        // The plural suffix StringTable.Fk() is added only when more than one value was excluded;
        // for example 1 value adds StringTable.al() and 2 add StringTable.Fk().
        string description = StringTable.BHr() + values.Count + StringTable.BHS()
            + (values.Count == 1 ? StringTable.al() : StringTable.Fk())
            + StringTable.BHs() + fieldDescription;
        // Unlike the other filter methods, no match-count text is passed to RecordActivity.
        RecordActivity(StringTable.aTD(), description, null, DocumentId, Title, filterJson);
    }

    public async Task ApplyAdvancedSearchResultsAsync(List<SearchCriteria> criteria, bool isNewSearch, AdvancedSearchResult result)
    {
        // isNewSearch sets advancedAndLogic and also picks the separator used to join the criteria
        // texts in the status line.
        searchCriteria = criteria;
        advancedAndLogic = isNewSearch;
        advancedSearchApplied = true;
        advancedMatchIds = result.MatchingIds;
        tertiarySort = MessageSort.Default;
        // Field filters are cleared because the result's matching IDs and rows now decide which
        // messages are listed.
        ClearFieldFilters();
        matchCount = result.TotalMatches;
        // With no matches the method returns early, after Rows, the raw message and the parsed
        // tree are emptied and pageCount is reset to a single page.
        if (matchCount == 0)
        {
            pageCount = 1;
            pageIndexBase = 1;
            Rows = new ObservableCollection<MessageRow>();
            SelectedRawMessage = StringTable.al();
            ParsedRoot = BuildRootNode(Enumerable.Empty<ParsedNode>());
            RefreshPagingStatus();
            StatusText = StringTable.BHP();
            return;
        }

        // Pages hold 250 rows. For example, 501 matches give Ceiling(2.004) = 3 pages, and
        // Math.Max keeps at least one page.
        pageCount = Math.Max(1, (int)Math.Ceiling(matchCount / 250d));
        pageIndexBase = 1;
        Rows = new ObservableCollection<MessageRow>(result.Rows);
        RefreshPagingStatus();
        // The result rows are used as given for the default sort. Any other sort reloads page 1 so
        // the rows follow messageSort.
        if (!messageSort.IsDefault)
        {
            await LoadAdvancedSearchPageAsync(1);
        }

        RefreshMessagesInBackground();
        IEnumerable<string> criteriaTexts = criteria.Select(DelegateCache2.Instance.BuildCriteriaText);
        string separator = isNewSearch ? StringTable.gS() : StringTable.alx();
        StatusText = string.Concat(StringTable.BHp(), string.Join(separator, criteriaTexts), StringTable.WN(),
            Pluralizer.FormatWithCount(matchCount, StringTable.BHQ(), null));
        RefreshActiveFilters();
    }
}
