/*
 * Holds the progress, status and most document operations of a view model for message documents.
 * Synchronous helpers run a one-second refresh timer on the UI thread, reset the progress fields
 * and choose status lines. A status recorded in lastErrorText stays on screen through ShowReady
 * until something else replaces it. Each public async operation (filtering, advanced search,
 * identifier removal, deletion, edits) packs its arguments into a state struct, starts it with an
 * AsyncTaskMethodBuilder and returns the builder's Task, so the work runs synchronously up to its
 * first pending await. Parsed trees are cached by message id with oldest-first eviction, and the
 * shown list is classified and keyed from the search text, message type, field filters, advanced
 * criteria and sort.
 */
using System;
using System.Runtime.InteropServices;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.Text.Json;

namespace WelviRo
{
    public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
    {
        // Starts the progress timer on the UI thread, creating it on first use.
        private void EnsureProgressTimerRunning()
        {
            // Application.Current can be null, for example when no WPF application is running; the
            // empty first branch then leaves the timer alone and the call does nothing.
            Dispatcher? disp = Application.Current?.Dispatcher;
            if(disp == null)
            {
            }
            else if(!disp.CheckAccess())
            {
                // Called from a worker thread, the method queues itself on the UI dispatcher and
                // returns at once, so the timer is created or started later rather than before
                // this call returns.
                disp.BeginInvoke(new Action(EnsureProgressTimerRunning));
            }
            else if(progressTimer == null)
            {
                // The timer is created once and bound to the application dispatcher; it fires
                // OnRefreshTick every second at Background priority, so its ticks yield to input
                // and rendering.
                progressTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, new EventHandler(this.OnRefreshTick), disp);
                progressTimer.Start();
            }
            else
            {
                // StopProgressTimer never sets the field back to null, so later runs restart this
                // same instance.
                progressTimer.Start();
            }
        }

        /// <summary>
        /// A DispatcherTimer must be stopped on the thread that owns it, so the stop runs on the
        /// timer's own dispatcher; from any other thread it is only queued and takes effect later.
        /// </summary>
        private void StopProgressTimer()
        {
            // The field is read once into a local so that the null check and the stop act on the
            // same instance, even if progressTimer is reassigned in between.
            DispatcherTimer illuminateTimer = progressTimer;
            if(illuminateTimer != null)
            {
                if(illuminateTimer.Dispatcher.CheckAccess())
                {
                    illuminateTimer.Stop();
                }
                else
                {
                    illuminateTimer.Dispatcher.BeginInvoke(new Action(illuminateTimer.Stop));
                }
            }
        }

        /// <summary>
        /// Returns every progress property to its idle value and stops the timer; if an activity
        /// start time was recorded, it also writes a status line with the elapsed time.
        /// </summary>
        private void ResetProgress()
        {
            this.IsProgressVisible = false;
            this.IsProgressIndeterminate = true;
            this.ProgressValue = 0.0;
            this.ProgressTitle = Resources2.UiStrings.ProcessingProgressTitle();
            this.ShowProgressCount = false;
            this.ProgressTotalMessages = 0L;
            StopProgressTimer();
            progressHeading = Resources2.UiStrings.ProcessingProgressTitle();
            // The estimator is cleared so the next run does not build its estimate on samples from
            // this one.
            progressEstimator.Reset();
            progressDetail = Resources2.UiStrings.ProcessingProgressTitle();
            this.ProgressDetailText = Resources2.UiStrings.ProcessingProgressTitle();
            if(this.lastActivity.HasValue)
            {
                // Example: a lastActivity 95 seconds ago gives an elapsed time of 1:35, which
                // FormatElapsed renders through its minutes branch.
                TimeSpan elapsed = DateTime.UtcNow - this.lastActivity.Value;
                this.StatusText = Resources2.UiStrings.TimerProcessingNow() + FormatElapsed(elapsed);
            }
            // The time is cleared after use, so only the first reset after an activity reports its
            // duration and a second reset writes no elapsed status.
            lastActivity = null;
        }

        // Set a plain status line after resetting the progress state.
        private void SetProgressStatus(string status)
        {
            // The reset runs first because it may write an elapsed-time status; the assignment
            // after it replaces that text with the caller's.
            this.ResetProgress();
            this.StatusText = status;
        }

        // Set a status that stays on screen until replaced. The
        // sticky marker is kept in sync so ShowReady won't wipe it.
        private void SetPersistentStatus(string status)
        {
            this.SetProgressStatus(status);
            // The marker is written after StatusText and holds the same string, so ShowReady's
            // equality test finds the sticky status still shown.
            this.lastErrorText = status;
        }

        // Restore the default ready line — but only if no sticky status is currently shown.
        public void ShowReady()
        {
            if(this.lastErrorText != null && this.StatusText == this.lastErrorText) return;       // sticky status visible — don't clobber
            this.lastErrorText = null;                                                  // otherwise clear any marker
            this.StatusText = Resources2.UiStrings.TimerMsReady();
        }

        // Render an elapsed time as hours + minutes, minutes + seconds, or seconds.
        private static string FormatElapsed(TimeSpan elapsed)
        {
            // Example: 3725 seconds is 1.03 hours; the floor gives 1, formatted with the hhmmh
            // pattern, followed by the Minutes component 2 rather than the total minutes.
            if(elapsed.TotalHours >= 1.0)
            {
                return Math.Floor(elapsed.TotalHours).ToString(Resources2.UiStrings.hhmmh())
                    + Resources2.UiStrings.hhmmcat()
                    + elapsed.Minutes.ToString()
                    + Resources2.UiStrings.hhmmm();
            }
            // Example: 95 seconds is 1.58 minutes; the floor gives 1, followed by the Seconds
            // component 35.
            if(elapsed.TotalMinutes >= 1.0)
            {
                return Math.Floor(elapsed.TotalMinutes).ToString(Resources2.UiStrings.hhmmh())
                    + Resources2.UiStrings.mmsscat()
                    + elapsed.Seconds.ToString()
                    + Resources2.UiStrings.mmssm();
            }
            // Below one minute the fractional total seconds are formatted with the SSss pattern,
            // so 4.2 seconds keeps its fraction.
            return elapsed.TotalSeconds.ToString(Resources2.UiStrings.SSss())
                + Resources2.UiStrings.mmssm();
        }
        #region Field-Specific Filtering


        /// <summary>
        /// True only for a plain filter: not OnMessageType, segment MSH in any letter case,
        /// FieldIndex 4, component and subcomponent 0, and no Condition. Any extra qualifier makes
        /// the result false.
        /// </summary>
        private static bool IsPrimaryMessageTypeFilter(FieldFilter filter)
        {
            return !filter.OnMessageType && string.Equals(filter.Segment, Resources2.UiStrings.MSH(), StringComparison.OrdinalIgnoreCase) && filter.FieldIndex == 4 && filter.ComponentIndex == 0 && filter.SubComponentIndex == 0 && filter.Condition == null;
        }

        // Status fragment for a Statistics selection: the single name, or the count with its label,
        // for facilities and for types.
        private static string JoinFacilityAndTypeSummary(IReadOnlyList<string> facilities, IReadOnlyList<string> types)
        {
            // The capacity is 2 because at most two parts are ever added.
            List<string> parts = new List<string>(2);
            if(facilities.Count > 0)
            {
                // Example: facilities ["A","B","C"] add "3" followed by the faccats label, while a
                // single facility adds its own name unchanged.
                parts.Add((facilities.Count == 1) ? facilities[0] : facilities.Count.ToString() + Resources2.UiStrings.faccats());
            }
            if(types.Count > 0)
            {
                parts.Add((types.Count == 1) ? types[0] : types.Count.ToString() + Resources2.UiStrings.typecats());
            }
            // With both lists empty the result is an empty string; with only one part there is no
            // separator.
            return string.Join(Resources2.UiStrings.FlatMenu(), parts);
        }

        private void ClearFieldFilters()
        {
            fieldFilters.Clear();
            // The match set, the pending field search, the unique-value cache and the excluded
            // values are dropped together with the filters, so none of them outlives the filters
            // it was built from.
            filteredMessageIds = null;
            pendingFieldSearch = null;
            uniqueValueCache = null;
            excludedFieldValues.Clear();
            // Only entries matched by IsSegmentFilterType leave filterOrder; entries of other
            // kinds stay, and ClearAdvancedSearch removes those.
            filterOrder.RemoveAll(DelegateCache2.Instance.IsSegmentFilterType);
        }

        // Keeps at most 300 parsed trees, evicting the oldest first.
        private void CacheParsedTree(long messageId, string encoding, List<ParsedNode> nodes)
        {
            // Only a new id joins the order queue. Caching an id that is already present replaces
            // its value but keeps its original place, so eviction follows first insertion, not
            // last use.
            if(!parsedCache.ContainsKey(messageId))
            {
                parsedTreeCacheOrder.Enqueue(messageId);
                // Example: with 300 ids queued, the 301st is enqueued, the oldest is dequeued and
                // removed from parsedCache, and the new entry is then stored, which leaves 300.
                while(parsedTreeCacheOrder.Count > 300 && parsedTreeCacheOrder.TryDequeue(out long evictedId))
                {
                    parsedCache.TryRemove(evictedId, out _);
                }
            }
            // The indexer adds the entry or overwrites the existing tree and encoding for this id.
            parsedCache[messageId] = (encoding, nodes);
        }

        /// <summary>
        /// Starts tree building for the current rows on a thread-pool thread and returns at once.
        /// </summary>
        private void RefreshMessagesInBackground()
        {
            MessageTreeBuilder builder = new MessageTreeBuilder();
            builder.Owner = this;
            // Any previous build is cancelled before its source is replaced, so at most one build
            // holds a live token; stopping is cooperative and depends on BuildTrees checking the
            // token.
            exportCancellation?.Cancel();
            exportCancellation = new CancellationTokenSource();
            builder.CancelToken = exportCancellation.Token;
            // The rows are taken as a snapshot with ToList, so the background build never
            // enumerates messageRows while the UI thread changes it.
            builder.Messages = messageRows.ToList();
            builder.StrictMode = UseStrictParsing;
            // Because the token is also passed to Task.Run, the build never starts if it is
            // cancelled before being scheduled.
            Task.Run(new Action(builder.BuildTrees), builder.CancelToken);
        }

        /// <summary>
        /// The recursion goes as deep as the tree does, and every level gets new node objects.
        /// </summary>
        internal static ParsedNode CloneParsedNode
    (ParsedNode source)
        {
            // Deep copy carrying every display-relevant property and all children.
            ParsedNode clone = new ParsedNode
            {
                Display = source.Display,
                Segment = source.Segment,
                FieldIndex = source.FieldIndex,
                ComponentIndex = source.ComponentIndex,
                SubComponentIndex = source.SubComponentIndex,
                RepetitionIndex = source.RepetitionIndex,
                Value = source.Value,
                EmbeddedContentType = source.EmbeddedContentType,
                EmbeddedContentSubtype = source.EmbeddedContentSubtype,
                Base64PdfData = source.Base64PdfData,
                DataType = source.DataType,
                IsEncodingCharacters = source.IsEncodingCharacters,
                IsEncodingInfo = source.IsEncodingInfo,
                EncodingCharacters = source.EncodingCharacters
            };
            // Each child is cloned recursively, so the clone shares no Children list with the
            // source and structural edits to one tree leave the other unchanged.
            foreach(ParsedNode child in source.Children)
            {
                clone.Children.Add(CloneParsedNode(child));
            }
            return clone;
        }

        #endregion
        #region Advanced Search

        /// <summary>
        /// Resets only in-memory state, back to AND logic with nothing applied; it does not reload
        /// or refresh the list itself.
        /// </summary>
        public void ClearAdvancedSearch()
        {
            searchCriteria.Clear();
            this.advancedAndLogic = true;
            this.advancedSearchApplied = false;
            advancedMatchIds = null;
            // Only filterOrder entries matched by IsOtherFilterType are removed; segment filter
            // entries remain for ClearFieldFilters.
            filterOrder.RemoveAll(DelegateCache2.Instance.IsOtherFilterType);
        }

        #endregion
        #region Remove PHI From One Message / All Messages


        #endregion
        #region Edit Message Analysis

        /// <summary>
        /// Writes newValue at the field path of the selected message and stores it the way the
        /// other edits of the selected message do. MSH-1/2 and a message without text are refused
        /// with a status, and an unchanged message stores nothing.
        /// </summary>
        public async Task UpdateFieldInSelectedMessageAsync(string segment, int fieldIndex, int componentIndex, string newValue, int fieldRepetitionIndex = 0, int segmentRepetition = 0, int subComponentIndex = 0)
        {
            var current = ResolveSelectedSegment(segment, fieldIndex);
            if (current == null)
                return;
            var label = FormatFieldPath(segment, fieldIndex, componentIndex, subComponentIndex);
            var updated = SqliteRepository.UpdateFieldInText(current, segment, fieldIndex, componentIndex, newValue ?? string.Empty, fieldRepetitionIndex, segmentRepetition, subComponentIndex);
            if (string.Equals(updated, current, StringComparison.Ordinal))
            {
                StatusText = Resources2.UiStrings.BHJ() + label + Resources2.UiStrings.ay();
                return;
            }
            // The payload carries what DispatchActionAsync reads back for this kind.
            var replay = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                [Resources2.UiStrings.aNJ()] = Resources2.UiStrings.Bib(),
                [Resources2.UiStrings.gZ()] = segment,
                [Resources2.UiStrings.Bid()] = fieldIndex,
                [Resources2.UiStrings.BiE()] = componentIndex,
                [Resources2.UiStrings.Big()] = newValue,
                [Resources2.UiStrings.Bie()] = subComponentIndex,
                [Resources2.UiStrings.BiH()] = fieldRepetitionIndex,
                [Resources2.UiStrings.Bih()] = segmentRepetition,
                [Resources2.UiStrings.anE()] = selectedRow?.ControlId ?? Resources2.UiStrings.al(),
            });
            await ReplaceSegmentField(updated, Resources2.UiStrings.FieldUpdatedStatusPrefix() + label, replay);
        }

        #endregion

        /// <summary>
        /// Returns the encoding of the selected message's analysis when an edit may run
        /// against it, or sets a status line and returns null when no message is selected,
        /// no analysis is available, or the target is MSH-1/MSH-2.
        /// </summary>
        private string? ResolveSelectedSegment(string segment, int fieldIndex)
        {
            if(selectedRow == null)
            {
                this.StatusText = Resources2.UiStrings.ReopenToEditFirst();
                return null;
            }
            // The raw message is read from selectedRawMessage, and a null or empty value blocks
            // the edit.
            string? rawMessage = selectedRawMessage;
            if(string.IsNullOrEmpty(rawMessage))
            {
                this.StatusText = Resources2.UiStrings.CodeSearchStatusNoMessageAnalysisToEditAgain();
                return null;
            }
            // MSH-1/2 are the encoding characters and are never edited here.
            if(segment.Equals(Resources2.UiStrings.MSH(), StringComparison.OrdinalIgnoreCase) && fieldIndex <= 2)
            {
                // Example: "msh" with fieldIndex 2 stops here, and so does a fieldIndex of 0 or
                // below; "PID" with field 1 passes through.
                this.StatusText = Resources2.UiStrings.MSHReadOnlyStatus();
                return null;
            }
            return rawMessage;
        }

        // Re-parse the raw text; update the shown tree in place when its shape is unchanged.
        private void ReloadParsedMessage(string rawMessage)
        {
            // Parsing follows the current UseStrictParsing setting.
            ParsedNode parsed = Hl7Parser.ParseToTree(rawMessage, UseStrictParsing);
            if(NodesEqual(ParsedRoot, parsed))
            {
                // Copying values into the existing root keeps the same node objects on screen, so
                // nothing bound to them is replaced.
                CopyNodeValues(ParsedRoot, parsed);
                return;
            }
            // Otherwise a new root is built from clones of the parsed children and passed through
            // ApplyMessageTypes.
            ParsedRoot = BuildRootNode(parsed.Children.Select(CloneParsedNode));
        }

        /// <summary>
        /// Progress&lt;T&gt; captures the SynchronizationContext that is current when it is
        /// constructed, so ReportImportProgress runs on the UI thread only if this method is called
        /// there.
        /// </summary>
        private Progress<ImportProgress> CreateImportProgress(Func<bool> cancelCheck)
        {
            ImportProgressReporter reporter = new ImportProgressReporter();
            reporter.CancelCheck = cancelCheck;
            reporter.Owner = this;
            return new Progress<ImportProgress>(reporter.ReportImportProgress);
        }

        /// <summary>
        /// Passes true for above; DeleteAllMessagesBelowAsync passes false.
        /// </summary>
        public Task DeleteAllMessagesAboveAsync(long messageId)
        {
            return this.DeleteMessagesRelativeTo(messageId, true);
        }

        public Task DeleteAllMessagesBelowAsync(long messageId)
        {
            return this.DeleteMessagesRelativeTo(messageId, false);
        }

        internal Task<List<long>> CollectAllMatchingIds(IProgress<int> scanProgress, CancellationToken cancellationToken)
        {
            // This is the only caller here that passes ignoreCancellation as false together with a
            // progress sink.
            return this.CollectMatchingIds(cancellationToken, false, scanProgress);
        }

        internal bool ShownListNeedsCompleteIndex
        {
            get
            {
                // An applied advanced search with criteria always makes the result false.
                if(!advancedSearchApplied || searchCriteria.Count <= 0)
                {
                    if(!string.IsNullOrWhiteSpace(GetCombinedSearchQuery()))
                    {
                        // A non-blank combined query needs the complete index, so the result is
                        // true only while the repository reports the index as not ready.
                        return !repository.IsSearchIndexReady;
                    }
                }
                return false;
            }
        }

        internal long ShownMessageCount
        {
            get
            {
                // Returns the matchCount field unchanged.
                return matchCount;
            }
        }

        internal string BuildListCacheKey()
        {
            StringBuilder key = new StringBuilder();
            key.Append(GetCombinedSearchQuery()).Append('\u001F').Append(SelectedMessageType).Append('\u001F');
            foreach(FieldFilter filter in fieldFilters)
            {
                // Append(object) calls ToString, so each filter's text form decides its share of
                // the key.
                key.Append(filter).Append('\u001E');
            }
            // The booleans are appended as True or False.
            key.Append('\u001F').Append(advancedSearchApplied).Append(advancedAndLogic);
            foreach(SearchCriteria criteria in searchCriteria)
            {
                key.Append(criteria).Append('\u001E');
            }
            // The sort is part of the key, so changing only the order still produces a new key.
            key.Append('\u001F').Append(messageSort);
            return key.ToString();
        }

        internal ShownListKind ShownListKind
        {
            get
            {
                // An applied advanced search with criteria always yields Filter.
                if(!advancedSearchApplied || searchCriteria.Count <= 0)
                {
                    // Any field filter, or a selected type other than the all-types string, also
                    // yields Filter; the two strings are compared for ordinal equality.
                    if(!HasFieldFilter && SelectedMessageType == Resources2.UiStrings.AllMessageTypes())
                    {
                        if(string.IsNullOrWhiteSpace(GetCombinedSearchQuery()))
                        {
                            // Example: no filters, all types and a blank query give Everything,
                            // while the same settings with query "abc" give Search.
                            return WelviRo.ShownListKind.Everything;
                        }
                        return WelviRo.ShownListKind.Search;
                    }
                }
                return WelviRo.ShownListKind.Filter;
            }
        }

        internal static bool MatchesAdvancedGroups(SearchRequest request, string segment, int fieldIndex, int componentIndex, int subComponentIndex)
        {
            // The segment, field and component are held in a closure whose Matches method is
            // applied to each group.
            AdvancedMatchClosure closure = new AdvancedMatchClosure();
            closure.Segment = segment;
            closure.FieldIndex = fieldIndex;
            closure.ComponentIndex = componentIndex;
            // Returns false before testing any group when there is no advanced request, the groups
            // are null or empty, or subComponentIndex is nonzero.
            if(!request.HasAdvanced || request.AdvGroups == null || request.AdvGroups.Count == 0 || subComponentIndex != 0)
            {
                return false;
            }
            if(!request.AdvAndLogic)
            {
                return request.AdvGroups.All(closure.Matches);
            }
            return request.AdvGroups.Any(closure.Matches);
        }
    }
}
