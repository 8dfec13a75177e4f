/*
 * Small context classes carry captured state (owner view model, cancellation token, query, sort,
 * page offset) into one-line methods that forward to the repository, the HL7 parser or the UI
 * dispatcher. The largest path is the distinct-value scan. It counts the rows to examine if no
 * total was given, streams matching raw messages and extracts a field's values from each. It then
 * tallies them case-insensitively in a repository-backed aggregator and turns the counts into
 * shares that add up to exactly one. Progress from background work is throttled and marshalled to
 * the dispatcher before it touches view-model state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace WelviRo;

public sealed partial class DocumentViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Bundles the advanced-search arguments so the call can be started later with only the
    /// repository and a token supplied.
    /// </summary>
    private sealed class AdvancedSearchArgs
    {
        public List<SearchCriteria> Criteria = null!;
        public bool IncludeEmpty;
        public long Offset;
        public int PageSize;
        public IProgress<int>? Progress;

        internal Task<AdvancedSearchResult> ExecuteAdvancedSearch(SqliteRepository repository, CancellationToken token)
        {
            return repository.AdvancedSearchAsync(Criteria, IncludeEmpty, Offset, PageSize, Progress, token);
        }
    }

    /// <summary>
    /// Shared by FetchMessagesContext and SearchPageContext, which reach the owner, query, message
    /// type and token through it rather than copying them.
    /// </summary>
    private sealed class CountContext
    {
        public DocumentViewModel Owner = null!;
        public CancellationToken Token;
        public string Query = null!;
        public string MessageType = null!;

        internal Task<long> CountMatches()
        {
            return Owner.repository.CountMatchesAsync(Query, MessageType, Token);
        }
    }

    private sealed class FetchMessagesContext
    {
        public List<long> Ids3 = null!;
        public int Skip;
        public CountContext Counter = null!;

        internal Task<List<MessageRow>> FetchPageByIds()
        {
            // Always asks for 250 rows starting at Skip within the given id list, the same page
            // size the text search uses.
            return Counter.Owner.repository.FetchPageByIdsAsync(Ids3, Skip, 250, Counter.Token);
        }
    }

    private sealed class SearchPageContext
    {
        public int Offset;
        public MessageSort Sort;
        public CountContext Context = null!;

        internal Task<SearchPageResult> SearchPage()
        {
            // The int offset is widened to long for the repository call; the page size is fixed at
            // 250.
            return Context.Owner.repository.SearchPageAsync(Context.Query, Context.MessageType, (long)Offset, PageSize, Sort, Context.Token);
        }
    }

    private sealed class MessageSelectContext
    {
        public CancellationToken Token;
        public DocumentViewModel Owner = null!;
        public MessageRow Message = null!;
        public bool Strict;

        /// <summary>
        /// Returns the raw text together with the top-level parsed nodes, so the caller gets both
        /// from one background call.
        /// </summary>
        internal (string, List<ParsedNode>) ParseMessage()
        {
            // Cancellation is checked before the database read and again before parsing, so a
            // selection that changed meanwhile skips the slower step.
            Token.ThrowIfCancellationRequested();
            string raw = Owner.repository.GetRawMessage(Message.Id);
            Token.ThrowIfCancellationRequested();
            // The root node is dropped: its children, each passed through CloneParsedNode, form
            // the returned list.
            List<ParsedNode> nodes = Hl7Parser.ParseToTree(raw, Strict).Children.Select(CloneParsedNode).ToList();
            return (raw, nodes);
        }
    }

    /// <summary>
    /// Total may start at zero, in which case ScanUniqueValues counts it first; Clock and Estimator
    /// are shared between progress calls to throttle reports and estimate rate and time left.
    /// </summary>
    private sealed class UniqueValueLoadContext
    {
        public long Total;
        public Stopwatch Clock = null!;
        public ProgressEstimator Estimator = null!;
        public Dispatcher? Dispatcher;
        public DocumentViewModel Owner = null!;
        public string Suffix = null!;
        public SearchRequest Source = null!;
        public CancellationToken Token;
        public FieldCondition? Condition;
        public string SegmentId = null!;
        public int FieldIndex;
        public int ComponentIndex;
        public int RepeatIndex;
        public bool SkipEmptyFields;
        public Action<long>? ProgressCallback;

        /// <summary>
        /// Nothing is reported while Total is unknown. Unforced reports closer than 120 ms apart
        /// are dropped, and the restart means the gap is measured from the last report sent.
        /// </summary>
        internal void ReportProgress(long processed, bool force)
        {
            var report = new ProgressReportContext { Owner = this };
            if (Total <= 0L)
            {
                return;
            }

            if (!force && Clock.ElapsedMilliseconds < 120L)
            {
                return;
            }

            Clock.Restart();
            // Clamping keeps the ratio at most 1; with Total 500, processed 600 reports 1.0, and
            // processed 125 reports 0.25.
            long done = Math.Min(processed, Total);
            report.Ratio = (double)done / Total;
            Estimator.Sample(done, DateTime.UtcNow);
            report.Detail = ProgressEstimator.JoinDetail(new[]
            {
                ProgressEstimator.FormatUnitRate(Estimator.RatePerSecond),
                ProgressEstimator.FormatRemaining(Estimator.Remaining(done, Total))
            });
            // With no dispatcher the sample still feeds the estimator, but no UI update is made.
            Dispatcher?.BeginInvoke(new Action(report.ApplyProgressDetail));
        }

        internal async Task<List<UniqueValue>> ScanUniqueValues()
        {
            var estimate = new EstimateContext { Owner = this };
            if (Total <= 0L)
            {
                Total = await Owner.CountExaminedAsync(Source, Token);
            }

            if (Total > 0L)
            {
                var totalContext = new ProgressTotalContext { Estimate = estimate, Total = Total };
                Dispatcher?.BeginInvoke(new Action(totalContext.ApplyProgressTotal));
            }

            // The aggregator is disposed asynchronously when the method exits, including on
            // cancellation or error.
            await using ValueAggregator aggregator = await Owner.repository.CreateValueAggregatorAsync(Token);

            long rowIndex = 0L;
            // If no callback was supplied, the single-argument ReportProgress is stored and used,
            // so stream progress goes through the throttled path.
            await foreach ((long, string) row in Owner.StreamMatches(Source, Token, ProgressCallback ??= ReportProgress))
            {
                Token.ThrowIfCancellationRequested();
                rowIndex++;

                List<string> values = Condition != null
                    ? Hl7Parser.ExtractAllFieldValuesWhere(row.Item2, SegmentId, FieldIndex, ComponentIndex, RepeatIndex,
                        Condition.FieldIndex, Condition.ComponentIndex, Condition.SubComponentIndex, Condition.Value)
                    : Hl7Parser.ExtractAllFieldValues(row.Item2, SegmentId, FieldIndex, ComponentIndex, RepeatIndex);

                // A row with no values adds one placeholder entry only when there is no condition
                // and empties are kept; with a condition, a row that does not qualify adds
                // nothing.
                if (values.Count == 0)
                {
                    if (Condition == null && !SkipEmptyFields)
                    {
                        await aggregator.AddAsync(Resources2.UiStrings.WI().ToUpperInvariant(), Resources2.UiStrings.WI(), Token);
                    }

                    continue;
                }

                // Encoding characters are read from each message because the structural-empty test
                // depends on that message's own separators.
                Hl7EncodingCharacters encoding = Hl7EncodingCharacters.FromMessage(row.Item2);
                foreach (string value in values)
                {
                    bool isEmpty = string.IsNullOrWhiteSpace(value) || Hl7Parser.IsStructurallyEmptyField(SegmentId, FieldIndex, value, encoding);
                    if (SkipEmptyFields && isEmpty)
                    {
                        continue;
                    }

                    // The uppercased label is the grouping key and the trimmed label is what is
                    // shown, so values differing only in case or surrounding spaces fall into one
                    // entry.
                    string label = isEmpty || value == null ? Resources2.UiStrings.WI() : value.Trim();
                    await aggregator.AddAsync(label.ToUpperInvariant(), label, Token);
                }
            }

            // Flushing first makes sure buffered additions are included in TotalInstances and in
            // the counts read below.
            await aggregator.FlushAsync(Token);
            // A forced final report shows completion even if the last unforced one was throttled.
            ReportProgress(Total, true);
            estimate.TotalInstances = aggregator.TotalInstances;

            var counts = new List<KeyValuePair<string, int>>();
            await foreach ((string, long) entry in aggregator.ReadCountsAsync(Token))
            {
                // Counts above int.MaxValue are clamped to fit the int result type.
                counts.Add(new KeyValuePair<string, int>(entry.Item1, (int)Math.Min(entry.Item2, int.MaxValue)));
            }

            List<KeyValuePair<string, int>> ordered = OrderByDetectedType(counts);
            // With no instances the percentage step would divide by zero, so entries are returned
            // without it.
            if (estimate.TotalInstances == 0L)
            {
                return ordered.Select(DelegateCache2.Instance.ToUniqueValue).ToList();
            }

            // Shares are worked in tenths of a percent: 1 of 3 instances scales to 333.33.
            List<double> scaled = ordered.Select(estimate.ComputePercent).ToList();
            List<int> shares = scaled.Select(DelegateCache2.Instance.FloorToInt).ToList();
            List<(int, double)> fractions = scaled.Select(DelegateCache2.Instance.SplitFraction).ToList();
            // Whatever the shares fall short of 1000 is handed out one unit at a time, in the
            // order of the selector, to the entry whose position is in Item1. If they add up to
            // 999, exactly one entry gets one more.
            int remaining = 1000 - shares.Sum();
            foreach ((int, double) fraction in fractions.OrderByDescending(DelegateCache2.Instance.GetFraction))
            {
                if (remaining <= 0)
                {
                    break;
                }

                shares[fraction.Item1]++;
                remaining--;
            }

            var result = new List<UniqueValue>(ordered.Count);
            for (int i = 0; i < ordered.Count; i++)
            {
                // Dividing by 1000 turns a share of 334 into 0.334, so the results add up to
                // exactly 1.
                result.Add(new UniqueValue(ordered[i].Key, ordered[i].Value, shares[i] / 1000d));
            }

            return result;
        }

        internal void ReportProgress(long processed)
        {
            ReportProgress(processed, false);
        }
    }

    private sealed class ProgressReportContext
    {
        public double Ratio;
        public string Detail = null!;
        public UniqueValueLoadContext Owner = null!;

        /// <summary>
        /// Runs on the dispatcher thread; the label is a resource string followed by the context's
        /// Suffix.
        /// </summary>
        internal void ApplyProgressDetail()
        {
            Owner.Owner.UpdateProgress(string.Concat(Resources2.UiStrings.BHg(), Owner.Suffix), Ratio);
            Owner.Owner.SetProgressDetail(Detail);
        }
    }

    private sealed class EstimateContext
    {
        public long TotalInstances;
        public UniqueValueLoadContext Owner = null!;

        internal double ComputePercent(KeyValuePair<string, int> entry)
        {
            // Gives parts per thousand of all recorded instances, placeholders included: 25 of 200
            // gives 125.
            return (double)entry.Value / TotalInstances * 1000d;
        }
    }

    private sealed class ProgressTotalContext
    {
        public long Total;
        public EstimateContext Estimate = null!;

        /// <summary>
        /// Sets the total and shows the count before any per-row report arrives, and starts the
        /// stamp at 0.
        /// </summary>
        internal void ApplyProgressTotal()
        {
            Estimate.Owner.Owner.ProgressTotalMessages = Total;
            Estimate.Owner.Owner.ShowProgressCount = true;
            Estimate.Owner.Owner.UpdateProgress(string.Concat(Resources2.UiStrings.BHg(), Estimate.Owner.Suffix), 0d);
        }
    }

    private sealed class SecondaryRefreshScope
    {
        public DocumentViewModel Owner = null!;
        public CancellationToken Token;
    }

    private sealed class SecondaryRefreshBatch
    {
        public List<long> Ids4 = null!;
        public MessageSort Sort5;
        public SecondaryRefreshScope Host = null!;

        /// <summary>
        /// Reorders the given ids by Sort5 in the repository under the scope's token.
        /// </summary>
        internal Task<List<long>> SortIds()
        {
            return Host.Owner.repository.SortIdsAsync(Ids4, Sort5, Host.Token);
        }
    }

    private sealed class PrimaryRefreshScope
    {
        public DocumentViewModel Owner = null!;
        public CancellationToken Token;
    }

    private sealed class PrimaryRefreshBatch
    {
        public List<long> Ids5 = null!;
        public MessageSort Sort6;
        public PrimaryRefreshScope Host = null!;

        internal Task<List<long>> SortIds()
        {
            return Host.Owner.repository.SortIdsAsync(Ids5, Sort6, Host.Token);
        }
    }

    private sealed class FilterStateRestorer
    {
        public DocumentViewModel Owner = null!;
        public string MessageType = null!;
        public List<FilterOrderEntry> FilterOrder = null!;
        public int Index;

        /// <summary>
        /// The message type is restored before the filters and page. Clear followed by AddRange
        /// refills the existing list in place, so any holder of that list sees the restored order.
        /// </summary>
        internal void ApplyFilterOrder()
        {
            Owner.SelectedMessageType = MessageType;
            Owner.filterOrder.Clear();
            Owner.filterOrder.AddRange(FilterOrder);
            Owner.currentPage = Index;
        }
    }

    private sealed class FieldFilterIdentityMatcher
    {
        public FieldFilter Filter = null!;
        public DocumentViewModel Owner = null!;

        /// <summary>
        /// Filters match when the exclude and any-of flags, message type, segment and field
        /// position agree; Condition uses object.Equals, so two nulls count as equal.
        /// </summary>
        internal bool Matches(FieldFilter other)
        {
            return other.Exclude == Filter.Exclude
                && other.IncludeAny == Filter.IncludeAny
                && other.OnMessageType == Filter.OnMessageType
                && other.Segment == Filter.Segment
                && other.FieldIndex == Filter.FieldIndex
                && other.ComponentIndex == Filter.ComponentIndex
                && other.SubComponentIndex == Filter.SubComponentIndex
                && Equals(other.Condition, Filter.Condition);
        }
    }

    private sealed class FirstPageSearch
    {
        public CancellationTokenSource Cts = null!;
        public string Query = null!;
        public string MessageType = null!;
        public FieldFilterIdentityMatcher Host = null!;

        internal async Task<SearchPageResult> RunSearchPage()
        {
            // Always fetches the first page of 250 results and is cancelled through Cts.
            return await Host.Owner.repository.SearchPageAsync(Query, MessageType, 0L, PageSize, Cts.Token);
        }
    }

    private sealed class ProgressSampleHandler
    {
        public DocumentViewModel Owner = null!;
        public string Key = null!;

        /// <summary>
        /// The tuple is (processed, total); reports with total zero are ignored, which also avoids
        /// dividing by zero.
        /// </summary>
        internal void ReportScanProgress((long, long) progress)
        {
            if (progress.Item2 > 0L)
            {
                Owner.UpdateProgress(Key, (double)progress.Item1 / progress.Item2);
                Owner.ReportStageProgress(Resources2.UiStrings.aio(), progress.Item1, progress.Item2);
                Owner.ReportDetailProgress(progress.Item1, progress.Item2, 500L);
            }
        }
    }

    private sealed partial class ScanContext
    {
        public CancellationToken Token;
        public string Key = null!;
        public string SegmentId = null!;
        public List<FieldFilter> Filters3 = null!;
        public Progress<(long, long)> Progress = null!;
        public ProgressSampleHandler Callback = null!;
    }
}
