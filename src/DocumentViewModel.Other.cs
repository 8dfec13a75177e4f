// Second copies of DocumentViewModel members, moved out of the built pieces: the copy the callers use
// stays in its piece (see notes/duplicates-DocumentView.md). This file stays out of the build.

// ---- moved from DocumentViewModel.ImportSession.cs (second copy) ----
    public async Task<bool> RemoveFieldFilterMatchingAsync(string segment, int fieldIndex, int componentIndex, string value)
    {
        // Only the first filter matching all four parts is removed, so a duplicate added twice
        // needs two calls; values are compared with ordinal, case-sensitive equality.
        var index = fieldFilters.FindIndex(f => f.Segment == segment && f.FieldIndex == fieldIndex && f.ComponentIndex == componentIndex && f.Value == value);
        if (index < 0)
        {
            return false;
        }

        fieldFilters.RemoveAt(index);
        return true;
    }

// ---- moved from DocumentViewModel.ImportSession.cs (second copy) ----
    private async Task<List<string>> ImportPathsAsync(string[] paths, IProgress<ImportProgress> progress, bool excludeAcks, CancellationToken cancellationToken)
    {
        // The whole parse runs on the thread pool and starts by resetting the repository. For each
        // file the parser is handed to abI together with HandleReady, and the collected warnings
        // are returned.
        return await Task.Run(() =>
        {
            repository.Reset();

            var parser = new Hl7Parser();
            // The using block disposes the writer even when cancellation or a parse error throws
            // out of the loop.
            using var chunkWriter = new SqliteChunkWriter(repository, cancellationToken);
            const int ChunkSize = 5000;
            var chunk = new List<(long Id, Hl7Message Message)>(ChunkSize);
            // Ids start at 1 and keep counting across files, so rows from later files follow those
            // from earlier ones.
            long nextId = 1;
            var totalFiles = paths.Length;
            var scratch = new List<string>();
            var warnings = new List<string>();

            foreach (var file in paths)
            {
                // The progress percent restarts at 0 for each file.
                var percent = 0;
                const int FlushAt = ChunkSize * 2;

                // Callback run by abI when the parser has input. It reports progress, checks
                // cancellation, then moves every available message into chunks.
                void HandleReady()
                {
                    if (progress != null)
                    {
                        var newPercent = chunk.Count + nextId >= parser.TotalBytesRead
                            ? 100
                            : (int)(parser.TotalBytesRead * 100 / Math.Max(1, file.Length));
                        if (chunk.Count >= FlushAt && newPercent != percent)
                        {
                            percent = newPercent;
                            progress.Report(new ImportProgress(file, percent, totalFiles));
                        }
                    }

                    // Each callback is a cancellation point; the exception leaves Task.Run and
                    // reaches ImportAsync's cancellation handler.
                    cancellationToken.ThrowIfCancellationRequested();

                    // Drains all ready messages, then enqueues any partial chunk before waiting,
                    // so rows reach the writer promptly. AwaitNext returning false drains again,
                    // and any other result ends this callback. For example, 12,000 ready messages
                    // become two 5,000-message chunks in the inner loop plus a 2,000-message chunk
                    // after it.
                    while (true)
                    {
                        while (parser.TryRead(out var message))
                        {
                            // Acknowledgments are skipped before an id is taken, so ids stay
                            // contiguous when they are excluded.
                            if (excludeAcks && MessageDetailChanges.IsAcknowledgment(message))
                            {
                                continue;
                            }

                            chunk.Add((nextId++, message));
                            if (chunk.Count >= ChunkSize)
                            {
                                chunkWriter.Enqueue(chunk);
                                // A fresh list is allocated instead of clearing the old one, so a
                                // list handed to the writer is never modified afterwards.
                                chunk = new List<(long Id, Hl7Message Message)>(ChunkSize);
                            }
                        }

                        if (chunk.Count > 0)
                        {
                            chunkWriter.Enqueue(chunk);
                            chunk = new List<(long Id, Hl7Message Message)>(ChunkSize);
                        }

                        if (parser.AwaitNext() == false)
                        {
                            continue;
                        }

                        break;
                    }
                }

                _ = Resources2.UiStrings.abI(file, scratch, parser, HandleReady);
                foreach (var warning in scratch)
                {
                    warnings.Add(warning);
                }
            }

            // Reached only when every file parsed without throwing.
            chunkWriter.Finish();

            importingFile = null;
            return warnings;
        }, cancellationToken);
    }

// ---- moved from DocumentViewModel.ImportSession.cs (second copy) ----
    /// <summary>
    /// Adds files to the existing data between BeginAppend and FinishAppend, both run through aD.
    /// columnNames is left as it is, and an empty array returns false at once.
    /// </summary>
    public async Task<bool> AppendFilesAsync(string[] files, bool excludeAcks = false)
    {
        if (files.Length == 0)
        {
            return false;
        }

        IsBusy = true;
        Title = Resources2.UiStrings.aMm();
        StatusText = $"{Resources2.UiStrings.et} {files.Length} {Resources2.UiStrings.aNj()}";

        try
        {
            await Resources2.UiStrings.aD(() => repository.BeginAppend());

            var cancellationToken = ResetImportToken();
            var progress = CreateProgressReporter();
            var archiveWarnings = await ImportPathsAsync(files, progress, excludeAcks, cancellationToken);

            Rows = [];
            Rows2 = [];
            CurrentPage = 0;
            TotalPages = 0;
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = ApplyMessageTypes(Enumerable.Empty<ParsedNode>());
            matchCount = 0;
            RaisePropertyChanged(nameof(ParsedRoot));
            RefreshPagingStatus();

            // FinishAppend returns the number of rows skipped, which the final status reports.
            var skippedAfterRepair = await Resources2.UiStrings.aD(() => repository.FinishAppend());

            if (archiveWarnings.Count > 0)
            {
                StatusText += $"  -  {string.Join("; ", archiveWarnings)}";
            }

            var skipped = skippedAfterRepair;
            var truncatingQuotesWarning = repository.PopTruncatingQuotesWarning();
            if (truncatingQuotesWarning != null)
            {
                StatusText += $"  -  {truncatingQuotesWarning}";
            }

            // For example, 1,234 rows from 2 files with 1 skipped uses the singular word from aOo.
            // When nothing is skipped, the empty string from al is appended instead.
            StatusText = $"{RowCount:n0} {Resources2.UiStrings.Ig()} {files.Length} {Resources2.UiStrings.aOp()}{(skipped > 0 ? $" {Resources2.UiStrings.D9} {skipped} {(skipped == 1 ? Resources2.UiStrings.aOo() : Resources2.UiStrings.aOn())}" : Resources2.UiStrings.al())}";
            return true;
        }
        catch (InvalidOperationException ex)
        {
            StatusText = ex.Message;
            return false;
        }
        catch (Exception ex)
        {
            Rows = [];
            Rows2 = [];
            CurrentPage = 0;
            TotalPages = 0;
            matchCount = 0;
            NotifySearchAvailability();
            NotifyPostCompleteAvailability();
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = ApplyMessageTypes(Enumerable.Empty<ParsedNode>());
            RaisePropertyChanged(nameof(ParsedRoot));
            RefreshPagingStatus();
            AppLogger.Error(Resources2.UiStrings.aOh, ex);
            StatusText = Resources2.UiStrings.aOU + AppLogger.Describe(ex);
            return false;
        }
        finally
        {
            IsBusy = false;
            ClearImportTokenSource();
        }
    }

// ---- moved from DocumentViewModel.ImportSession.cs (second copy) ----
    private Task RestoreListStateAsync(ListState? state)
    {
        // Queries, text and message type are reset first. A null state then clears every filter
        // and refreshes.
        LoadRecentQueries([]);
        QueryText = Resources2.UiStrings.al();
        SelectedMessageType = Resources2.UiStrings.aMV();

        if (state is null)
        {
            SearchThisMessageOnly = false;
            ClearFieldFilters();
            ClearAdvancedSearch();
            RefreshActiveFilters();
            return Task.CompletedTask;
        }

        // Restored queries skip aps entries and are capped at maxRecentSearches.
        LoadRecentQueries((state.Queries ?? [])
            .Where(q => !string.Equals(q, Resources2.UiStrings.aps, StringComparison.Ordinal))
            .Take(maxRecentSearches));

        var types = MessageTypeEntries;
        // A message type is restored only if the current data still lists it; otherwise the
        // all-types entry stays selected.
        if (!string.IsNullOrEmpty(state.MessageType) && state.MessageType != Resources2.UiStrings.aMV() &&
            types.Any(entry => string.Equals(entry.Key, state.MessageType, StringComparison.Ordinal)))
        {
            SelectedMessageType = state.MessageType;
        }

        // Depends on LoadRecentQueries having filled excludedValues, and is ignored when
        // IsSearchThisMessageOnlyBlocked is set.
        SearchThisMessageOnly = state.ThisMessageOnly &&
            excludedValues.Count > 0 &&
            !IsSearchThisMessageOnlyBlocked;

        fieldFilters.Clear();
        foreach (var filter in state.FieldFilters ?? [])
        {
            fieldFilters.Add(filter);
        }

        excludedFieldValues.Clear();
        foreach (var pair in state.FieldFilterExclusions ?? [])
        {
            excludedFieldValues[pair.Key] = pair.Value;
        }

        // Cleared before layering. A recorded filter order is replayed through
        // ApplyFilterLayering; otherwise groups are normalized to EffectiveDocumentPageSize, empty
        // ones are dropped, and ApplyFilters runs once.
        filterOrder.Clear();

        var order = state.FilterOrder ?? [];
        // A missing or unknown sort column falls back to MessageSort.CreatedAscending.
        var sort = Enum.TryParse<MessageSortColumn>(state.SortColumn, out var column)
            ? new MessageSort(column, state.SortDescending)
            : MessageSort.CreatedAscending;

        bool advanced;
        if (order.Count > 0)
        {
            ApplyFilterLayering(order, sort);
            advanced = anyAdvancedCriteria;
        }
        else
        {
            var groups = (state.AdvancedGroups ?? [])
                .Select(group => group.NormalizeRangeBounds(EffectiveDocumentPageSize))
                .Where(group => group.Criteria.Count > 0)
                .ToList();
            ApplyFilters(state.MessageType, state.ThisMessageOnly && excludedValues.Count > 0, sort,
                state.AdvancedAndLogic, groups);
            advanced = groups.Count > 0;
        }

        // Only a positive bookmark replaces currentPage; 0 keeps the page the filters produced.
        if (state.Bookmark > 0)
        {
            currentPage = state.Bookmark;
        }
        wasAdvancedSearch = false;

        // Also true when the state had groups that normalization emptied.
        hasAdvancedSearch = advanced || state.AdvancedGroups is { Count: > 0 };
        RefreshActiveFilters();
        return Task.CompletedTask;
    }
// ---- moved from DocumentViewModel.TreeFiltersProgress.cs (second copy) ----
    /// <summary>
    /// Computes the set of distinct values of a field across all messages, optionally
    /// restricted to messages whose another field matches a given value.
    /// </summary>
    public async Task<List<UniqueValue>> GetUniqueValuesAsync(
        string segment,
        int fieldIndex,
        int componentIndex,
        int subComponentIndex = 0,
        FieldCondition condition = null)
    {
        // Without data the result is an empty list and no database is opened.
        if (!HasData)
        {
            return [];
        }

        // The database must exist before the repository is queried.
        await EnsureDatabaseAsync();

        return await repository.GetUniqueValuesAsync(segment, fieldIndex, componentIndex, subComponentIndex, condition);
    }

// ---- moved from DocumentViewModel.TreeFiltersProgress.cs (second copy) ----
    /// <summary>Changes the ordering and re-queries. Idempotent for an unchanged sort.</summary>
    public async Task ApplySortAsync(MessageSort sort)
    {
        // An equal sort returns at once without re-querying or leaving the current page.
        if (sort.Equals(messageSort)) return;

        messageSort = sort;
        // A new order starts again from page 1.
        pageIndexBase = 1;
        await QueryAndDisplayPageAsync();
    }
// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Copies the filter arguments into a state struct and starts it. Builder.Start runs the
        /// operation synchronously up to its first incomplete await, and any exception is stored in
        /// the returned Task instead of being thrown here.
        /// </summary>
        public Task ApplyFieldFilterAsync(string segment, int fieldIndex, int componentIndex, string value, int subComponentIndex = 0)
        {
            ApplyFieldFilterState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.FieldName = segment;
            state.FieldIndex = fieldIndex;
            state.ComponentIndex = componentIndex;
            state.Value = value;
            state.SubComponentIndex = subComponentIndex;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern as ApplyFieldFilterAsync but takes no value argument.
        /// </summary>
        public Task ApplyExistsFieldFilterAsync(string segment, int fieldIndex, int componentIndex, int subComponentIndex = 0)
        {
            ApplyExistsFieldFilterState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.FieldName = segment;
            state.FieldIndex = fieldIndex;
            state.ComponentIndex = componentIndex;
            state.SubComponentIndex = subComponentIndex;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern; intendedIncludeValues is carried in Alternatives, and
        /// both it and condition may be null.
        /// </summary>
        public Task ApplyExcludeFieldFiltersAsync(string segment, int fieldIndex, int componentIndex, List<string> values, int subComponentIndex = 0, List<string>? intendedIncludeValues = null, FieldCondition? condition = null)
        {
            ApplyExcludeFieldFiltersState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.FieldName = segment;
            state.FieldIndex = fieldIndex;
            state.ComponentIndex = componentIndex;
            state.Values = values;
            state.SubComponentIndex = subComponentIndex;
            state.Alternatives = intendedIncludeValues;
            state.Condition = condition;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern with a list of values and an optional condition.
        /// </summary>
        public Task ApplyIncludeAnyFieldFiltersAsync(string segment, int fieldIndex, int componentIndex, List<string> values, int subComponentIndex = 0, FieldCondition? condition = null)
        {
            ApplyIncludeAnyFieldFiltersState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.FieldName = segment;
            state.FieldIndex = fieldIndex;
            state.ComponentIndex = componentIndex;
            state.Values = values;
            state.SubComponentIndex = subComponentIndex;
            state.Condition = condition;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// The started operation yields a nullable count; facilities are carried in FieldValues and
        /// types in MessageTypes2.
        /// </summary>
        public Task<long?> ApplyStatisticsSelectionAsync(IReadOnlyList<string> facilities, IReadOnlyList<string> types)
        {
            ApplyFiltersStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder<long?>.Create();
            state.Owner = this;
            state.FieldValues = facilities;
            state.MessageTypes2 = types;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern and carries firstIndex in Index.
        /// </summary>
        public Task RemoveExcludeFieldFiltersAsync(int firstIndex)
        {
            RemoveExcludeFieldFiltersState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.Index = firstIndex;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// reset defaults to true, and the optional restoreOnRollback callback is carried in
        /// OnComplete; the Task yields a FilterScanOutcome.
        /// </summary>
        private Task<FilterScanOutcome> ScanWithFilters(string searchText, List<FieldFilter> filters, bool reset = true, Action? restoreOnRollback = null)
        {
            FilterScanStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder<FilterScanOutcome>.Create();
            state.Owner = this;
            state.SearchText = searchText;
            state.FieldFilters = filters;
            state.Reset = reset;
            state.OnComplete = restoreOnRollback;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        public Task RemoveSingleFieldFilterAsync(int index)
        {
            RemoveFieldFilterStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.FilterIndex = index;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern and hands groups, useAndLogic and initialResult to the
        /// state struct.
        /// </summary>
        public Task ApplyAdvancedSearchResultsAsync(List<SearchCriteria> groups, bool useAndLogic, AdvancedSearchResult initialResult)
        {
            AdvancedSearchStateMachine2 state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.Criteria = groups;
            state.IsNewSearch = useAndLogic;
            state.Result = initialResult;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern; page is carried in Limit and the Task yields a bool.
        /// </summary>
        public Task<bool> LoadAdvancedSearchPageAsync(int page)
        {
            ApplyFilterStateMachine2 state = default;
            state.Builder = AsyncTaskMethodBuilder<bool>.Create();
            state.Owner = this;
            state.Limit = page;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern and takes no arguments.
        /// </summary>
        public Task ClearAdvancedSearchAsync()
        {
            ClearAdvancedSearchState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern and carries the group index in Index.
        /// </summary>
        public Task RemoveAdvancedSearchGroupAsync(int index)
        {
            ClearAdvancedFiltersStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.Index = index;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern with only the owner set.
        /// </summary>
        private Task RunDeferredRefresh()
        {
            AdvancedSearchRefreshStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern; it takes no arguments and works on the current
        /// selection.
        /// </summary>
        public Task RemovePhiFromSelectedMessageAsync()
        {
            RemovePhiFromSelectedMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern and carries the ids in DocumentIds.
        /// </summary>
        public Task RemovePhiFromMessagesAsync(IReadOnlyList<long> messageIds)
        {
            FilterReloadMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Document = this;
            state.DocumentIds = messageIds;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern; the Task yields a nullable string and the token is
        /// passed through unchanged.
        /// </summary>
        private Task<string?> BuildExportText(List<long> messageIds, CancellationToken cancellationToken)
        {
            BuildFieldJsonStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder<string>.Create();
            state.Owner = this;
            state.MessageIds = messageIds;
            state.CancellationToken = cancellationToken;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern with only the view model set.
        /// </summary>
        public Task RemovePhiFromAllMessagesAsync()
        {
            PhiRemovalMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.ViewModel = this;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern; the Task yields a nullable string for the given id.
        /// </summary>
        public Task<string?> GetRawMessageAsync(long messageId)
        {
            GetRawMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder<string>.Create();
            state.Owner = this;
            state.MessageId = messageId;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Takes the same arguments as GetRawMessageAsync but starts its own state struct.
        /// </summary>
        public Task<string?> GetRawMessageFreshAsync(long messageId)
        {
            GetRawMessageFreshState state = default;
            state.Builder = AsyncTaskMethodBuilder<string>.Create();
            state.Owner = this;
            state.MessageId = messageId;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern and carries the id in MessageId.
        /// </summary>
        public Task DeleteMessageAsync(long messageId)
        {
            DeleteMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.MessageId = messageId;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern; segmentRepetition is carried in SegmentIndex.
        /// </summary>
        public Task DeleteSegmentInSelectedMessageAsync(string segmentName, int segmentRepetition)
        {
            DeleteSegmentInSelectedMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.SegmentName = segmentName;
            state.SegmentIndex = segmentRepetition;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Takes the same arguments and carries them the same way as
        /// DeleteSegmentInSelectedMessageAsync.
        /// </summary>
        public Task DuplicateSegmentInSelectedMessageAsync(string segmentName, int segmentRepetition)
        {
            DuplicateSegmentInSelectedMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.SegmentName = segmentName;
            state.SegmentIndex = segmentRepetition;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// segment, segmentRepetition, fieldIndex and fieldRepetitionIndex go into FieldName,
        /// StartIndex, Index and EndIndex.
        /// </summary>
        public Task DeleteFieldInSelectedMessageAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetitionIndex)
        {
            DeleteFieldInSelectedMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.FieldName = segment;
            state.StartIndex = segmentRepetition;
            state.Index = fieldIndex;
            state.EndIndex = fieldRepetitionIndex;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Carries its arguments the same way as DeleteFieldInSelectedMessageAsync.
        /// </summary>
        public Task DuplicateFieldInSelectedMessageAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetitionIndex)
        {
            DuplicateFieldInSelectedMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.FieldName = segment;
            state.StartIndex = segmentRepetition;
            state.Index = fieldIndex;
            state.EndIndex = fieldRepetitionIndex;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// The five arguments go into Segment, RepetitionIndex, FieldIndex, ComponentIndex and
        /// Value, in parameter order.
        /// </summary>
        public Task AddFieldRepetitionInSelectedMessageAsync(string segment, int segmentRepetition, int fieldIndex, int fieldRepetitionIndex, string newValue)
        {
            AddFieldRepetitionInSelectedMessageState state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.Segment = segment;
            state.RepetitionIndex = segmentRepetition;
            state.FieldIndex = fieldIndex;
            state.ComponentIndex = fieldRepetitionIndex;
            state.Value = newValue;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern with the source text, status prefix and title.
        /// </summary>
        private Task ReplaceSegmentField(string sourceText, string statusPrefix, string title)
        {
            ReselectRowStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.SourceText = sourceText;
            state.StatusPrefix = statusPrefix;
            state.Title2 = title;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern; the values go into ScopeId, PageNumber, PageSize,
        /// ScopeName and MaxRows, in parameter order.
        /// </summary>
        public Task UpdateFieldInAllMessagesAsync(string segment, int fieldIndex, int componentIndex, string newValue, int subComponentIndex = 0)
        {
            SearchPipelineStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.ScopeId = segment;
            state.PageNumber = fieldIndex;
            state.PageSize = componentIndex;
            state.ScopeName = newValue;
            state.MaxRows = subComponentIndex;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// Follows the same start pattern and carries the id to keep in SelectedId.
        /// </summary>
        public Task DeleteAllMessagesExceptAsync(long keepMessageId)
        {
            ApplyAdvancedSearchStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.ViewModel = this;
            state.SelectedId = keepMessageId;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// The above flag is carried in IsBackward.
        /// </summary>
        private Task DeleteMessagesRelativeTo(long messageId, bool above)
        {
            ApplySearchStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.ViewModel = this;
            state.SelectedId = messageId;
            state.IsBackward = above;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }

// ---- moved from DocumentViewModel.StatusAndOperations.cs (second copy) ----
        /// <summary>
        /// ignoreCancellation defaults to true, and scanProgress may be null.
        /// </summary>
        private Task<List<long>> CollectMatchingIds(CancellationToken cancellationToken, bool ignoreCancellation = true, IProgress<int>? scanProgress = null)
        {
            CollectMatchingIdsState2 state = default;
            state.Builder = AsyncTaskMethodBuilder<List<long>>.Create();
            state.Owner = this;
            state.CancellationToken = cancellationToken;
            state.IgnoreCancellation = ignoreCancellation;
            state.Progress = scanProgress;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }
// ---- moved from DocumentViewModel.StateHelpers.cs (second copy) ----
    private sealed partial record IdGenerationKey(HashSet<long> IdSet, int Generation);
// ---- moved from DocumentViewModel.BackgroundWork.cs (second copy) ----
        private async Task<long?> ResolveDocumentId(string controlId)
        {
            if (string.IsNullOrEmpty(controlId))
                return null;
            try
            {
                // The lookup runs off the UI thread, and any failure is logged and turned into
                // null, so callers see it as not found.
                return await Task.Run(() => FindMessageIdAsync(controlId));
            }
            catch (Exception ex)
            {
                AppLogger.Warn(Resources2.UiStrings.BIa() + AppLogger.Describe(ex));
                return null;
            }
        }
// ---- moved from DocumentViewModel.Paging.cs (second copy) ----
    /// <summary>
    /// Returns true only when the re-import completes. It returns false when no column names are
    /// loaded, on cancellation and on any failure.
    /// </summary>
    private async Task<bool> SetExcludeAcks(bool excludeAcks)
    {
        var ackScope = new ExcludeAcksScope();
        ackScope.Owner = this;
        ackScope.ForceReimport = excludeAcks;
        // With no column names loaded, the status is set and ExcludeAcks is left unchanged.
        if (columnNames.Count == 0)
        {
            StatusText = UiStrings.BID();
            return false;
        }

        ExcludeAcks = ackScope.ForceReimport;
        // Cancelling the old source before replacing it lets an earlier call's import see the
        // cancellation.
        cancelPendingImport?.Cancel();
        cancelPendingImport = new CancellationTokenSource();
        ackScope.Token = cancelPendingImport.Token;
        importCancellation?.Cancel();
        // Other import work is cancelled and backgroundTask is awaited first, so older work never
        // overlaps the reload.
        Task? pending = backgroundTask;
        if (pending != null)
        {
            await pending.ConfigureAwait(true);
        }

        await ReanalyseAsync(false);
        await ReloadDataAsync();
        IsImportInProgress = true;
        try
        {
            var workItem = new ImportWorkItem();
            workItem.Context = ackScope;
            BeginProgress(UiStrings.BId(), true, true);
            workItem.Progress = CreateProgressReporter();
            // Initialisation and import run on the thread pool with the scope's token; the message
            // types are applied back on the captured context.
            List<string> messageTypes = await Task.Run(workItem.RunInitializeAndImport, ackScope.Token).ConfigureAwait(true);
            ApplyMessageTypes(messageTypes);
            StampIdentity(UiStrings.BIE(), 1);
            // The match count kept in indexStartOffset feeds both the status text and the summary.
            indexStartOffset = await Task.Run(ackScope.CountMatches, ackScope.Token);
            await NewSearchAsync(default);

            // The elapsed time is added only when lastActivity has a value, and it is read before
            // ResetProgress runs.
            DateTime? startedAt = lastActivity;
            ResetProgress();
            StatusText = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null)
                + (startedAt.HasValue ? UiStrings.aEH() + FormatElapsed(DateTime.UtcNow - startedAt.Value) : UiStrings.al());
            pendingReload = true;
            EnsureSearchIndex();

            string sources;
            string summary;
            DocumentSourceInfo info = sourceInfo;
            // With more than one remote file, each path is joined with the host. Otherwise the
            // host is followed by the original path.
            if (info != null && info.IsRemote)
            {
                string location = sourceInfo.RemoteHost + UiStrings.fo() + sourceInfo.OriginalPath;
                string[] remoteFilePaths = sourceInfo.RemoteFilePaths;
                if (remoteFilePaths != null && remoteFilePaths.Length > 1)
                {
                    string remote = string.Join(UiStrings.ae(), sourceInfo.RemoteFilePaths.Select(ackScope.JoinWithHost));
                    sources = remote;
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs()
                        + sourceInfo.RemoteFilePaths.Length + UiStrings.BIF() + remote;
                }
                else
                {
                    sources = location;
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs() + location;
                }
            }
            else
            {
                sources = string.Join(UiStrings.ae(), columnNames);
                // Exactly one name is shown alone; any other count, three for example, shows the
                // count followed by the joined list.
                if (columnNames.Count != 1)
                {
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs()
                        + columnNames.Count + UiStrings.BIf() + sources;
                }
                else
                {
                    summary = UiStrings.BIe() + Pluralizer.FormatWithCount(indexStartOffset, UiStrings.aEl(), null) + UiStrings.BHs() + columnNames[0];
                }
            }

            // The payload carries the column names and the flag, so the action is recorded
            // together with its inputs.
            string payload = JsonSerializer.Serialize(new FileActionRequest<string, string[], bool>(UiStrings.aNj(), columnNames.ToArray(), ackScope.ForceReimport));
            RecordActivity(UiStrings.asH(), summary, sources, DocumentId, Title, payload);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation and other failures both hide progress and reset the session. They
            // differ only in the status text, and a failure adds ex.Message.
            IsProgressVisible = false;
            ResetSession();
            StatusText = UiStrings.BHO();
            return false;
        }
        catch (Exception ex)
        {
            IsProgressVisible = false;
            ResetSession();
            StatusText = UiStrings.BHo() + ex.Message;
            return false;
        }
        finally
        {
            IsImportInProgress = false;
        }
    }
// ---- moved from DocumentViewModel.NewSearch.cs (second copy) ----
    private async Task RebuildRowsAsync(
        List<MessageRow> messages,
        List<CustomFieldColumn> resolvedFixedFields)
    {
        if (messages.Count == 0 || resolvedFixedFields.Count == 0)
        {
            return;
        }

        try
        {
            // Extraction runs on a thread-pool thread, and the results are applied back on the
            // calling context.
            List<(MessageRow Row, Dictionary<string, string> Fields)> loaded = await Task.Run(() =>
                messages.Select(row => (Row: row,
                    Fields: _detailLoader!.ExtractMessageFields(
                        row.Id, resolvedFixedFields))).ToList());
            bool previous = hasPendingSearch;
            // hasPendingSearch stays true while rows are written back and is restored to its
            // previous value even if a write throws.
            hasPendingSearch = true;
            try
            {
                foreach (var (row, fields) in loaded)
                {
                    row.CustomFields = fields;
                    // Rows no longer in messageRows, for example after a new search, still receive
                    // their fields but are not written back.
                    int index = messageRows.IndexOf(row);
                    if (index >= 0)
                    {
                        messageRows[index] = row;
                    }
                }
            }
            finally
            {
                hasPendingSearch = previous;
            }
        }
        catch
        {
        }
    }
// ---- moved from DocumentViewModel.ImportSession.cs (another version's re-import, see ReloadDataAsync) ----
    /// <summary>
    /// Re-parses every path in columnNames into a reset repository, without progress,
    /// acknowledgment filtering or warnings. It first cancels and replaces importCancellation,
    /// which the index build uses, and drops intraImportHoldCts.
    /// </summary>
    public async Task NewSearchAsync(System.Threading.CancellationToken ct = default)
    {
        lastSearchKey = null;
        filterCancellation?.Dispose();
        filterCancellation = new CancellationTokenSource();
        var cancellationToken = filterCancellation.Token;

        IsBusy = true;

        importCancellation?.Cancel();
        importCancellation?.Dispose();
        importCancellation = new CancellationTokenSource();
        intraImportHoldCts?.Dispose();
        intraImportHoldCts = null;

        try
        {
            StatusText = Resources2.UiStrings.aNb;
            repository.Reset();

            var parser = new Hl7Parser();
            using var chunkWriter = new SqliteChunkWriter(repository, cancellationToken);
            const int ChunkSize = 5000;
            var chunk = new List<(long Id, Hl7Message Message)>(ChunkSize);
            long nextId = 1;

            // The lambda captures parser, chunk, nextId and chunkWriter, so all chunk handling
            // happens on the pool thread.
            await Task.Run(() =>
            {
                foreach (var file in columnNames)
                {
                    // Passing null means no warning list is collected.
                    _ = Resources2.UiStrings.abI(file, null, parser, () =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        while (true)
                        {
                            while (parser.TryRead(out var message))
                            {
                                chunk.Add((nextId++, message));
                                if (chunk.Count >= ChunkSize)
                                {
                                    chunkWriter.Enqueue(chunk);
                                    chunk = new List<(long Id, Hl7Message Message)>(ChunkSize);
                                }
                            }

                            if (chunk.Count > 0)
                            {
                                chunkWriter.Enqueue(chunk);
                                chunk = new List<(long Id, Hl7Message Message)>(ChunkSize);
                            }

                            if (parser.AwaitNext() == false)
                            {
                                continue;
                            }

                            break;
                        }
                    });
                }

                chunkWriter.Finish();
            }, cancellationToken);

            Rows = [];
            Rows2 = [];
            CurrentPage = 0;
            TotalPages = 0;
            SelectedRawMessage = Resources2.UiStrings.al();
            ParsedRoot = ApplyMessageTypes(Enumerable.Empty<ParsedNode>());
            matchCount = 0L;
            RaisePropertyChanged(nameof(ParsedRoot));
            RefreshPagingStatus();
            IsDetached = false;
            // On success the results are emptied and the detached flag cleared. Any error,
            // including cancellation, is logged and shown, and busy is always cleared.
            StatusText = $"{Resources2.UiStrings.Ig()} {RowCount:n0} {Resources2.UiStrings.aMW()}";
        }
        catch (Exception ex)
        {
            AppLogger.Error(Resources2.UiStrings.aNS(), ex);
            StatusText = Resources2.UiStrings.aMY + AppLogger.Describe(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }
// ---- moved from DocumentViewModel.StatusAndOperations.cs (kick-off stub; the body now stands in DocumentViewModel.StatusAndOperations.cs) ----
        /// <summary>
        /// Follows the same start pattern; in parameter order the seven values go into DocumentKey,
        /// PageNumber, PageSize, Label, MaxRows, Total and Offset.
        /// </summary>
        public Task UpdateFieldInSelectedMessageAsync(string segment, int fieldIndex, int componentIndex, string newValue, int fieldRepetitionIndex = 0, int segmentRepetition = 0, int subComponentIndex = 0)
        {
            DocumentLoadStateMachine state = default;
            state.Builder = AsyncTaskMethodBuilder.Create();
            state.Owner = this;
            state.DocumentKey = segment;
            state.PageNumber = fieldIndex;
            state.PageSize = componentIndex;
            state.Label = newValue;
            state.MaxRows = fieldRepetitionIndex;
            state.Total = segmentRepetition;
            state.Offset = subComponentIndex;
            state.State = -1;
            state.Builder.Start(ref state);
            return state.Builder.Task;
        }
