/*
 * Nested helpers of the document view model. IdGenerationKey, RawMessageDisplay and SearchRequest are
 * immutable carriers that compare field by field, and their list and set fields compare by
 * reference. ScopeDisposer and NoOpDisposable hand back IDisposable scopes: only the first has any
 * effect, which is a single call to ResumeIndexing. A FilterSnapshot keeps a SearchRequest, a
 * fixed count and a lease, and passes the request back to the owning document's StreamMatches each
 * time results are enumerated. DelegateCache2 holds a shared instance, static delegate slots whose
 * signatures match its methods, and small string, filter and number routines.
 */
namespace WelviRo;

public sealed partial class DocumentViewModel : System.ComponentModel.INotifyPropertyChanged, System.IDisposable
{
    private sealed class IdGenerationKey : System.IEquatable<DocumentViewModel.IdGenerationKey>
    {
        private System.Collections.Generic.HashSet<long> idSet;
        private int generation;

        public bool Contains(long id) => this.idSet.Contains(id);

        public IdGenerationKey(System.Collections.Generic.HashSet<long> Ids, int Generation)
        {
            this.idSet = Ids;
            this.generation = Generation;
        }

        /// <summary>
        /// Equals checks this on both sides; because the class is sealed it matches for any
        /// non-null key.
        /// </summary>
        private System.Type EqualityContract =>
            typeof(DocumentViewModel.IdGenerationKey);

        public System.Collections.Generic.HashSet<long> Ids
        {
            get =>
                this.idSet;
            init =>
                this.idSet = value;
        }

        public int Generation
        {
            get =>
                this.generation;
            init =>
                this.generation = value;
        }

        /// <summary>
        /// Writes a type label and an opening piece, then the members. AppendMembers always returns
        /// true, so the space before the closing brace is always added.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(Resources2.UiStrings.BgX());
            builder.Append(Resources2.UiStrings.Bf());
            if(this.AppendMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(
                    System.Text.StringBuilder builder)
        {
            // Throws InsufficientExecutionStackException when the stack is nearly exhausted, which
            // stops runaway nesting when member ToString calls recurse.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources2.UiStrings.Bgx());
            // A HashSet appended as an object writes its type name, not its elements.
            builder.Append((object)this.Ids);
            builder.Append(Resources2.UiStrings.BgY());
            builder.Append(this.Generation.ToString());
            return true;
        }

        public static bool operator !=(
                    DocumentViewModel.IdGenerationKey left,
                    DocumentViewModel.IdGenerationKey right) =>
            !(left==right);

        /// <summary>
        /// If both sides are the same reference, including both null, the result is true; a null
        /// left side with a non-null right gives false without calling Equals.
        /// </summary>
        public static bool operator ==(
                    DocumentViewModel.IdGenerationKey left,
                    DocumentViewModel.IdGenerationKey right) =>
            object.ReferenceEquals(left,right)||(object)left!=null&&left.Equals(right);

        /// <summary>
        /// Mixes the type, the set's reference hash and the generation with the multiplier
        /// -1521134295. A null set contributes 0. Because the set hashes by reference, this stays
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode() =>
            (System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract)*-1521134295+System.Collections.Generic.EqualityComparer<System.Collections.Generic.HashSet<long>>.Default.GetHashCode(this.idSet))*-1521134295+System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.generation);

        public override bool Equals(object obj) =>
            this.Equals(obj as DocumentViewModel.IdGenerationKey);

        public bool Equals(
                    DocumentViewModel.IdGenerationKey other) =>
            object.ReferenceEquals(this,other)||(object)other!=null&&this.EqualityContract==other.EqualityContract&&System.Collections.Generic.EqualityComparer<System.Collections.Generic.HashSet<long>>.Default.Equals(this.idSet,other.idSet)&&System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.generation,other.generation);

        /// <summary>
        /// Shallow copy: the clone shares the same HashSet, so changes made through either key are
        /// seen by both, and the two keys stay equal.
        /// </summary>
        public IdGenerationKey Clone() =>
            new DocumentViewModel.IdGenerationKey(this);

        /// <summary>
        /// Used only by Clone; copies both fields as they are.
        /// </summary>
        private IdGenerationKey(
                    DocumentViewModel.IdGenerationKey original)
        {
            this.idSet = original.idSet;
            this.generation = original.generation;
        }

        /// <summary>
        /// Lets callers write var (ids, generation) = key.
        /// </summary>
        public void Deconstruct(
                    out System.Collections.Generic.HashSet<long> Ids,
                    out int Generation)
        {
        Ids = this.Ids;
        Generation = this.Generation;
        }
    }

    /// <summary>
    /// A text plus two counts (RowsShown and Rows, stored in rowCount). Two instances compare equal
    /// when all three values match, so callers can compare states by value.
    /// </summary>
    internal sealed class RawMessageDisplay : System.IEquatable<DocumentViewModel.RawMessageDisplay>
    {
        private readonly string text;

        private readonly int rowsShown;

        private readonly int rowCount;

        public RawMessageDisplay(
                    string Text,
                    int RowsShown,
                    int Rows)
        {
            this.text = Text;
            this.rowsShown = RowsShown;
            this.rowCount = Rows;
        }

        private System.Type EqualityContract =>
            typeof(DocumentViewModel.RawMessageDisplay);

        public string Text
        {
            get =>
                this.text;
            init =>
                this.text = value;
        }

        public int RowsShown
        {
            get =>
                this.rowsShown;
            init =>
                this.rowsShown = value;
        }

        public int Rows
        {
            get =>
                this.rowCount;
            init =>
                this.rowCount = value;
        }

        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(Resources2.UiStrings.Bgy());
            builder.Append(Resources2.UiStrings.Bf());
            if(this.AppendMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(
                    System.Text.StringBuilder builder)
        {
            // Same stack guard as the other carriers' AppendMembers.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources2.UiStrings.aam());
            builder.Append((object)this.Text);
            builder.Append(Resources2.UiStrings.BgZ());
            builder.Append(this.RowsShown.ToString());
            builder.Append(Resources2.UiStrings.aoa());
            builder.Append(this.Rows.ToString());
            return true;
        }

        public static bool operator !=(
                    DocumentViewModel.RawMessageDisplay left,
                    DocumentViewModel.RawMessageDisplay right) =>
            !(left==right);

        public static bool operator ==(
                    DocumentViewModel.RawMessageDisplay left,
                    DocumentViewModel.RawMessageDisplay right) =>
            object.ReferenceEquals(left,right)||(object)left!=null&&left.Equals(right);

        /// <summary>
        /// Folds the type, the text and both counts into one hash with the same multiplier; a null
        /// text hashes as 0.
        /// </summary>
        public override int GetHashCode() =>
            ((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract)*-1521134295+System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.text))*-1521134295+System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.rowsShown))*-1521134295+System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(this.rowCount);

        public override bool Equals(object obj) =>
            this.Equals(obj as DocumentViewModel.RawMessageDisplay);

        /// <summary>
        /// Text is compared ordinally and case-sensitively, and a null text equals only a null
        /// text.
        /// </summary>
        public bool Equals(
                    DocumentViewModel.RawMessageDisplay other) =>
            object.ReferenceEquals(this,other)||(object)other!=null&&this.EqualityContract==other.EqualityContract&&System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.text,other.text)&&System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.rowsShown,other.rowsShown)&&System.Collections.Generic.EqualityComparer<int>.Default.Equals(this.rowCount,other.rowCount);

        /// <summary>
        /// Copies all three fields into a new instance that compares equal to this one.
        /// </summary>
        public RawMessageDisplay Clone() =>
            new DocumentViewModel.RawMessageDisplay(this);

        private RawMessageDisplay(
                    DocumentViewModel.RawMessageDisplay original)
        {
            this.text = original.text;
            this.rowsShown = original.rowsShown;
            this.rowCount = original.rowCount;
        }

        /// <summary>
        /// Outputs the same three values the constructor takes, in the same order.
        /// </summary>
        public void Deconstruct(
                    out string Text,
                    out int RowsShown,
                    out int Rows)
        {
        Text = this.Text;
        RowsShown = this.RowsShown;
        Rows = this.Rows;
        }
    }

    /// <summary>
    /// Gives back exactly one call to the owner's ResumeIndexing.
    /// </summary>
    private sealed class ScopeDisposer : System.IDisposable
    {
        private DocumentViewModel owner;

        public ScopeDisposer(DocumentViewModel owner) =>
            this.owner = owner;

        /// <summary>
        /// Interlocked.Exchange swaps the owner for null atomically. Only the first Dispose, even
        /// across threads, receives the owner and calls ResumeIndexing; later calls see null and do
        /// nothing.
        /// </summary>
        public void Dispose() =>
            System.Threading.Interlocked.Exchange<DocumentViewModel>(ref this.owner,(DocumentViewModel)null)?.ResumeIndexing();
    }

    /// <summary>
    /// Dispose does nothing, so the single shared Instance can be returned and disposed any number
    /// of times.
    /// </summary>
    private sealed class NoOpDisposable : System.IDisposable
    {
        public static readonly DocumentViewModel.NoOpDisposable Instance = new DocumentViewModel.NoOpDisposable();

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Everything one search needs: query text, a type, a field flag, cached id lists, field
    /// filters, and advanced criteria groups with their AdvAndLogic and HasAdvanced flags. The
    /// lists compare by reference, so two requests built over separate lists with the same contents
    /// are unequal; requests that share list instances, for example via Clone, compare equal.
    /// </summary>
    internal sealed class SearchRequest : System.IEquatable<DocumentViewModel.SearchRequest>
    {
        private readonly string query;

        private readonly string type;

        private readonly bool hasField;

        private readonly System.Collections.Generic.List<long> cachedIds;

        private readonly System.Collections.Generic.List<FieldFilter> filters;

        private readonly System.Collections.Generic.List<SearchCriteria> advGroups;

        private readonly bool advAndLogic;

        private readonly bool hasAdvanced;

        private readonly System.Collections.Generic.List<long> advCachedIds;

        /// <summary>
        /// AdvCachedIds defaults to null when the caller omits it; every other value must be
        /// passed.
        /// </summary>
        public SearchRequest(
                    string Query,
                    string Type,
                    bool HasField,
                    System.Collections.Generic.List<long> CachedIds,
                    System.Collections.Generic.List<FieldFilter> Filters,
                    System.Collections.Generic.List<SearchCriteria> AdvGroups,
                    bool AdvAndLogic,
                    bool HasAdvanced,
                    System.Collections.Generic.List<long> AdvCachedIds= null)
        {
            this.query = Query;
            this.type = Type;
            this.hasField = HasField;
            this.cachedIds = CachedIds;
            this.filters = Filters;
            this.advGroups = AdvGroups;
            this.advAndLogic = AdvAndLogic;
            this.hasAdvanced = HasAdvanced;
            this.advCachedIds = AdvCachedIds;
        }

        private System.Type EqualityContract =>
            typeof(DocumentViewModel.SearchRequest);

        public string Query
        {
            get =>
                this.query;
            init =>
                this.query = value;
        }

        public string Type
        {
            get =>
                this.type;
            init =>
                this.type = value;
        }

        public bool HasField
        {
            get =>
                this.hasField;
            init =>
                this.hasField = value;
        }

        public System.Collections.Generic.List<long> CachedIds
        {
            get =>
                this.cachedIds;
            init =>
                this.cachedIds = value;
        }

        public System.Collections.Generic.List<FieldFilter> Filters
        {
            get =>
                this.filters;
            init =>
                this.filters = value;
        }

        public System.Collections.Generic.List<SearchCriteria> AdvGroups
        {
            get =>
                this.advGroups;
            init =>
                this.advGroups = value;
        }

        public bool AdvAndLogic
        {
            get =>
                this.advAndLogic;
            init =>
                this.advAndLogic = value;
        }

        public bool HasAdvanced
        {
            get =>
                this.hasAdvanced;
            init =>
                this.hasAdvanced = value;
        }

        public System.Collections.Generic.List<long> AdvCachedIds
        {
            get =>
                this.advCachedIds;
            init =>
                this.advCachedIds = value;
        }

        /// <summary>
        /// The list fields below are appended as objects, so the text shows their type names rather
        /// than their elements.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            builder.Append(Resources2.UiStrings.Bgz());
            builder.Append(Resources2.UiStrings.Bf());
            if(this.AppendMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }

        private bool AppendMembers(
                    System.Text.StringBuilder builder)
        {
            // Stack guard before nine members are appended.
            System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append(Resources2.UiStrings.BHA());
            builder.Append((object)this.Query);
            builder.Append(Resources2.UiStrings.aDM());
            builder.Append((object)this.Type);
            builder.Append(Resources2.UiStrings.BHa());
            builder.Append(this.HasField.ToString());
            builder.Append(Resources2.UiStrings.BHB());
            builder.Append((object)this.CachedIds);
            builder.Append(Resources2.UiStrings.BHb());
            builder.Append((object)this.Filters);
            builder.Append(Resources2.UiStrings.BHC());
            builder.Append((object)this.AdvGroups);
            builder.Append(Resources2.UiStrings.BHc());
            builder.Append(this.AdvAndLogic.ToString());
            builder.Append(Resources2.UiStrings.BHD());
            builder.Append(this.HasAdvanced.ToString());
            builder.Append(Resources2.UiStrings.BHd());
            builder.Append((object)this.AdvCachedIds);
            return true;
        }

        public static bool operator !=(
                    DocumentViewModel.SearchRequest left,
                    DocumentViewModel.SearchRequest right) =>
            !(left==right);

        public static bool operator ==(
                    DocumentViewModel.SearchRequest left,
                    DocumentViewModel.SearchRequest right) =>
            object.ReferenceEquals(left,right)||(object)left!=null&&left.Equals(right);

        /// <summary>
        /// Combines all nine fields in declaration order. The three lists add their reference hash,
        /// or 0 when null.
        /// </summary>
        public override int GetHashCode() =>
            ((((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(this.EqualityContract)*-1521134295+System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.query))*-1521134295+System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.type))*-1521134295+System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.hasField))*-1521134295+System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<long>>.Default.GetHashCode(this.cachedIds))*-1521134295+System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<FieldFilter>>.Default.GetHashCode(this.filters))*-1521134295+System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<SearchCriteria>>.Default.GetHashCode(this.advGroups))*-1521134295+System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.advAndLogic))*-1521134295+System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.hasAdvanced))*-1521134295+System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<long>>.Default.GetHashCode(this.advCachedIds);

        public override bool Equals(object obj) =>
            this.Equals(obj as DocumentViewModel.SearchRequest);

        /// <summary>
        /// Strings compare ordinally; bools and list references compare directly. All nine must
        /// match.
        /// </summary>
        public bool Equals(
                    DocumentViewModel.SearchRequest other) =>
            object.ReferenceEquals(this,other)||(object)other!=null&&this.EqualityContract==other.EqualityContract&&System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.query,other.query)&&System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.type,other.type)&&System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.hasField,other.hasField)&&System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<long>>.Default.Equals(this.cachedIds,other.cachedIds)&&System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<FieldFilter>>.Default.Equals(this.filters,other.filters)&&System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<SearchCriteria>>.Default.Equals(this.advGroups,other.advGroups)&&System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.advAndLogic,other.advAndLogic)&&System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.hasAdvanced,other.hasAdvanced)&&System.Collections.Generic.EqualityComparer<System.Collections.Generic.List<long>>.Default.Equals(this.advCachedIds,other.advCachedIds);

        /// <summary>
        /// Shallow copy: the clone shares the same List instances, so adding a filter through
        /// either request changes both.
        /// </summary>
        public SearchRequest Clone() =>
            new DocumentViewModel.SearchRequest(this);

        private SearchRequest(
                    DocumentViewModel.SearchRequest original)
        {
            this.query = original.query;
            this.type = original.type;
            this.hasField = original.hasField;
            this.cachedIds = original.cachedIds;
            this.filters = original.filters;
            this.advGroups = original.advGroups;
            this.advAndLogic = original.advAndLogic;
            this.hasAdvanced = original.hasAdvanced;
            this.advCachedIds = original.advCachedIds;
        }

        /// <summary>
        /// Outputs the nine values in constructor order, AdvCachedIds last.
        /// </summary>
        public void Deconstruct(
                    out string Query,
                    out string Type,
                    out bool HasField,
                    out System.Collections.Generic.List<long> CachedIds,
                    out System.Collections.Generic.List<FieldFilter> Filters,
                    out System.Collections.Generic.List<SearchCriteria> AdvGroups,
                    out bool AdvAndLogic,
                    out bool HasAdvanced,
                    out System.Collections.Generic.List<long> AdvCachedIds)
        {
        Query = this.Query;
        Type = this.Type;
        HasField = this.HasField;
        CachedIds = this.CachedIds;
        Filters = this.Filters;
        AdvGroups = this.AdvGroups;
        AdvAndLogic = this.AdvAndLogic;
        HasAdvanced = this.HasAdvanced;
        AdvCachedIds = this.AdvCachedIds;
        }
    }

    /// <summary>
    /// Freezes one search for later enumeration. It keeps the owning document, the request and a
    /// count given at construction, and holds an index lease until disposed. Count is not rechecked
    /// against what EnumerateResults later yields.
    /// </summary>
    internal sealed class FilterSnapshot : System.IDisposable
    {
        private readonly DocumentViewModel document;

        private readonly DocumentViewModel.SearchRequest filters;

        /// <summary>
        /// Not readonly, because Dispose swaps it for null.
        /// </summary>
        private System.IDisposable indexLease;

        private readonly long count;

        internal FilterSnapshot(DocumentViewModel document, DocumentViewModel.SearchRequest filters, long count, System.IDisposable indexLease)
        {
            this.document = document;
            this.filters = filters;
            this.count = count;
            this.indexLease = indexLease;
        }

        public long Count => this.count;

        /// <summary>
        /// Each call starts a new stream from the owning document's StreamMatches, with the stored
        /// request and null as the third argument. The returned sequence is async and runs only
        /// when iterated.
        /// </summary>
        public System.Collections.Generic.IAsyncEnumerable<System.ValueTuple<long, string>> EnumerateResults(System.Threading.CancellationToken cancellationToken) =>
            this.document.StreamMatches(this.filters, cancellationToken, null);

        public void Dispose()
        {
            // Exchange clears the lease before disposing it, so repeated or concurrent Dispose
            // calls release it only once.
            System.Threading.Interlocked.Exchange<System.IDisposable>(ref this.indexLease, null)?.Dispose();
        }
    }

    [System.Serializable]
    private sealed partial class DelegateCache2
    {
        /// <summary>
        /// The shared object whose instance methods below have the same signatures as the static
        /// delegate slots.
        /// </summary>
        public static readonly DocumentViewModel.DelegateCache2 Instance = new DocumentViewModel.DelegateCache2();

        /// <summary>
        /// The slots hold null until assigned. Each matches a method below by signature; for
        /// example NotPrefixedPredicate fits IsNotPrefixed and GetOrderFunc fits GetOrder.
        /// </summary>
        public static System.Func<string, bool> NotPrefixedPredicate;

        public static System.Func<string, bool> NotFilteredPredicate;

        public static System.Func<string, bool> NonBlankPredicate;

        public static System.Func<string, bool> NonBlankTextPredicate;

        public static System.Func<string, bool> NonBlankWordPredicate;

        public static System.Func<string, bool> NotEmptyPredicate;

        public static System.Func<string, string> WrapStringFunc;

        public static System.Func<string, bool> NonBlankValuePredicate;

        public static System.Func<string, bool> NonBlankKeyPredicate;

        public static System.Func<string, bool> NonBlankItemPredicate;

        public static System.Action NoOpAction;

        public static System.Func<System.ValueTuple<int, string, string, int, System.Windows.Media.Brush, System.Windows.Media.Brush, string, System.ValueTuple<string>>, int> GetFirstItemFunc;

        public static System.Predicate<FilterOrderEntry> MessageFilterPredicate;

        public static System.Func<string, string> IdentityStringFunc;

        public static System.Func<char, bool> ParenthesisPredicate;

        public static System.Func<char, bool> NonSeparatorPredicate;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>, string> GetKeyFunc;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.List<string>>, System.Collections.Generic.List<string>> GetValueListFunc;

        public static System.Func<string, string> NormalizeUpperFunc;

        public static System.Func<string, bool> HasLengthPredicate;

        public static System.Func<string, string> IdentityFunc;

        public static System.Func<string, string> PassThroughFunc;

        public static System.Func<FilterOrderEntry, int> GetOrderFunc;

        public static System.Func<string, string> WrapDelimitedFunc;

        public static System.Func<SqliteRepository, System.Threading.CancellationToken, System.Threading.Tasks.Task<System.Collections.Generic.List<string>>> DistinctSegmentsLoader;

        public static System.Func<SqliteRepository, System.Threading.CancellationToken, System.Threading.Tasks.Task<long>> MatchCountLoader;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, UniqueValue> ToUniqueValueFunc;

        public static System.Func<double, int> FloorToIntFunc;

        public static System.Func<double, int, System.ValueTuple<int, double>> SplitFractionFunc;

        public static System.Func<System.ValueTuple<int, double>, double> GetFractionFunc;

        public static System.Predicate<FieldFilter> OnMessageTypePredicate;

        public static System.Predicate<FilterOrderEntry> SegmentFilterPredicate;

        public static System.Func<SearchCriteria, string> CriteriaTextFunc;

        public static System.Predicate<FilterOrderEntry> OtherFilterPredicate;

        public static System.Func<string, bool> HasTextPredicate;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc;

        public static System.Func<string, bool> NonEmptyTextPredicate;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc2;

        public static System.Func<string, bool> NonEmptyWordPredicate;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc3;

        public static System.Func<string, bool> NonEmptyItemPredicate;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc4;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc5;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc6;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc7;

        public static System.Func<System.Text.Json.JsonElement, string> JsonStringFunc8;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, string> GetPairNameFunc;

        public static System.Func<string, bool> NonEmptyKeyPredicate;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, int> GetPairCountFunc;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, double> GetPairRatioFunc;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, int> GetPairIndexFunc;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, System.DateTime> GetPairDateFunc;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, int> GetPairSizeFunc;

        public static System.Func<System.Collections.Generic.KeyValuePair<string, int>, string> GetPairLabelFunc;

        /// <summary>
        /// Ordinal, case-sensitive prefix test against a resource value. bf must not be null.
        /// </summary>
        internal bool IsNotPrefixed(string bf) =>
            !bf.StartsWith(Resources2.UiStrings.BHE(), System.StringComparison.Ordinal);

        /// <summary>
        /// Negation of IsStagingPath; IsNotFilteredValue below does the same.
        /// </summary>
        internal bool IsNotFilteredText(string bf) =>
            !DocumentViewModel.IsStagingPath(bf);

        /// <summary>
        /// HasNonBlank, HasNonBlankValue, HasNonBlankText and IsNonBlank all give false for null,
        /// empty or whitespace-only input: "  " gives false, " a" gives true.
        /// </summary>
        internal bool HasNonBlank(string bf) =>
            !string.IsNullOrWhiteSpace(bf);

        internal bool HasNonBlankValue(string bf) =>
            !string.IsNullOrWhiteSpace(bf);

        internal bool HasNonBlankText(string bf) =>
            !string.IsNullOrWhiteSpace(bf);

        internal bool IsNotFilteredValue(string bf) =>
            !DocumentViewModel.IsStagingPath(bf);

        /// <summary>
        /// String concatenation treats a null bf as empty, so the result is then just the resource
        /// suffix.
        /// </summary>
        internal string AppendSuffix(string bf) =>
            bf+Resources2.UiStrings.BHe();

        internal bool IsNonBlank(string bf) =>
            !string.IsNullOrWhiteSpace(bf);

        /// <summary>
        /// Unlike IsNonBlank, whitespace counts as content: "" gives false and "  " gives true. bf
        /// must not be null; HasLength below is the same test.
        /// </summary>
        internal bool HasContent(string bf) =>
            bf.Length>0;

        /// <summary>
        /// True only above 65536 characters; a string of exactly 65536 gives false.
        /// </summary>
        internal bool ExceedsMaxLength(string bf) =>
            bf.Length>65536;

        internal void DoNothing()
        {
        }

        /// <summary>
        /// Reads Item1 of an eight-element tuple whose last slot is a nested one-element tuple, the
        /// Rest part of an eight-item ValueTuple.
        /// </summary>
        internal int GetFirstItem(System.ValueTuple<int, string, string, int, System.Windows.Media.Brush, System.Windows.Media.Brush, string, System.ValueTuple<string>> f) =>
            f.Item1;

        /// <summary>
        /// Ordinal equality with one resource value; a null FilterType simply gives false.
        /// </summary>
        internal bool IsMessageFilterType(FilterOrderEntry bf) =>
            bf.FilterType==Resources2.UiStrings.amY();

        /// <summary>
        /// Runs NormalizeSearchQuery first, then puts one resource piece before the result and
        /// another after it.
        /// </summary>
        internal string WrapQuoted(string bf) =>
            Resources2.UiStrings.aJM()+DocumentViewModel.NormalizeSearchQuery(bf)+Resources2.UiStrings.ai();

        /// <summary>
        /// Matches only the ASCII round brackets.
        /// </summary>
        internal bool IsParenthesis(char bf) =>
            bf=='('||bf==')';

        /// <summary>
        /// Negation of IsSearchWordChar.
        /// </summary>
        internal bool IsNotSeparatorChar(char bf) =>
            !DocumentViewModel.IsSearchWordChar(bf);

        internal string GetKey(System.Collections.Generic.KeyValuePair<string,System.Collections.Generic.List<string>> bf) =>
            bf.Key;

        /// <summary>
        /// ToList builds a new list, so changes to the result leave the dictionary's list
        /// untouched. A null Value throws ArgumentNullException.
        /// </summary>
        internal System.Collections.Generic.List<string> GetValueList(System.Collections.Generic.KeyValuePair<string,System.Collections.Generic.List<string>> bf) =>
            System.Linq.Enumerable.ToList(bf.Value);

        /// <summary>
        /// A null input is replaced by a resource value so Trim never sees null. ToUpperInvariant
        /// ignores culture, so " adt " becomes "ADT" on any machine.
        /// </summary>
        internal string NormalizeUpper(string bf) =>
            (bf??Resources2.UiStrings.al()).Trim().ToUpperInvariant();

        internal bool HasLength(string bf) =>
            bf.Length>0;

        /// <summary>
        /// Identity and PassThrough both return the argument unchanged, null included.
        /// </summary>
        internal string Identity(string bf) =>
            bf;

        internal string PassThrough(string bf) =>
            bf;

        internal int GetOrder(FilterOrderEntry bf) =>
            bf.Order;

        /// <summary>
        /// Puts the same resource piece on both sides of bf.
        /// </summary>
        internal string WrapDelimited(string bf) =>
            Resources2.UiStrings.Fl()+bf+Resources2.UiStrings.Fl();

        /// <summary>
        /// Passes the token straight to the repository, which does the loading.
        /// </summary>
        internal System.Threading.Tasks.Task<System.Collections.Generic.List<string>> LoadDistinctSegments(SqliteRepository bf, System.Threading.CancellationToken bg) =>
            bf.GetDistinctSegmentsAsync(bg);

        /// <summary>
        /// Passes a resource string as the first argument and null as the second, along with the
        /// token.
        /// </summary>
        internal System.Threading.Tasks.Task<long> CountAllMatches(SqliteRepository bf, System.Threading.CancellationToken bg) =>
            bf.CountMatchesAsync(Resources2.UiStrings.al(),null,bg);

        /// <summary>
        /// Carries over the key and the count, and sets the third UniqueValue argument to 0.0.
        /// </summary>
        internal UniqueValue ToUniqueValue(System.Collections.Generic.KeyValuePair<string,int> bf) =>
            new UniqueValue(bf.Key,bf.Value,0.0);

        /// <summary>
        /// Floor rounds toward negative infinity before the cast, so 2.7 gives 2 and -1.5 gives -2,
        /// where a plain cast would give -1.
        /// </summary>
        internal int FloorToInt(double bf) =>
            (int)System.Math.Floor(bf);

        /// <summary>
        /// Returns bg unchanged with bf's fractional part above its floor: (3.25, 7) gives (7,
        /// 0.25), and -1.25 gives 0.75 because Floor(-1.25) is -2.
        /// </summary>
        internal System.ValueTuple<int,double> SplitFraction(double bf, int bg) =>
            new System.ValueTuple<int, double>(bg, bf-System.Math.Floor(bf));

        /// <summary>
        /// Reads the fraction that SplitFraction put in the second slot.
        /// </summary>
        internal double GetFraction(System.ValueTuple<int, double> r) =>
            r.Item2;

        internal bool IsOnMessageType(FieldFilter bf) =>
            bf.OnMessageType;

        /// <summary>
        /// True when FilterType equals any of three resource values, compared ordinally.
        /// </summary>
        internal bool IsSegmentFilterType(FilterOrderEntry bf)
        {
            string bg = bf.FilterType;
            return bg==Resources2.UiStrings.aFR()||bg==Resources2.UiStrings.aND()||bg==Resources2.UiStrings.aNb();
        }

        /// <summary>
        /// Builds a readable label for one criterion. A missing or non-positive FieldIndex leaves
        /// just the Segment. A positive FieldIndex adds a separator and the field number. If
        /// ComponentIndex is also positive, a second separator and that number follow. With
        /// FieldIndex 3 and ComponentIndex 0, the label is the segment, a separator and 3.
        /// </summary>
        internal string BuildCriteriaText(SearchCriteria bf)
        {
            string bg;
            int? bh = bf.FieldIndex;
            int bi = 0;
            string bl;
            // GetValueOrDefault turns null into 0, and the non-short-circuit & also requires
            // HasValue. The test passes only for a value above zero.
            if(!(bh.GetValueOrDefault()>bi&bh.HasValue))
            {
                bl = bf.Segment;
            }
            else
            {
                bh = bf.ComponentIndex;
                bi = 0;
                if(!(bh.GetValueOrDefault()>bi&bh.HasValue))
                {
                    // The constructor numbers are only buffer-size hints; the appends set the real
                    // content.
                    System.Runtime.CompilerServices.DefaultInterpolatedStringHandler bj = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(1,2);
                    bj.AppendFormatted(bf.Segment);
                    bj.AppendLiteral(Resources2.UiStrings.GQ());
                    bj.AppendFormatted<int?>(bf.FieldIndex);
                    bl = bj.ToStringAndClear();
                }
                else
                {
                    System.Runtime.CompilerServices.DefaultInterpolatedStringHandler bk = new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(2,3);
                    bk.AppendFormatted(bf.Segment);
                    bk.AppendLiteral(Resources2.UiStrings.GQ());
                    bk.AppendFormatted<int?>(bf.FieldIndex);
                    bk.AppendLiteral(Resources2.UiStrings.ay());
                    bk.AppendFormatted<int?>(bf.ComponentIndex);
                    bl = bk.ToStringAndClear();
                }
            }
            // MustExist chooses which of two resource words follows the location.
            bg = bf.MustExist?Resources2.UiStrings.aNH():Resources2.UiStrings.aNg();
            // A null or empty Phrase adds nothing after the word. Otherwise the phrase is wrapped
            // in two resource pieces.
            return bl+Resources2.UiStrings.FK()+bg+(string.IsNullOrEmpty(bf.Phrase)?Resources2.UiStrings.al():Resources2.UiStrings.aMe()+bf.Phrase+Resources2.UiStrings.Fl());
        }

        /// <summary>
        /// Ordinal equality with a single resource value.
        /// </summary>
        internal bool IsOtherFilterType(FilterOrderEntry bf) =>
            bf.FilterType==Resources2.UiStrings.aNG();

        /// <summary>
        /// HasText and HasNonEmptyText give false for null and "" but true for " ".
        /// </summary>
        internal bool HasText(string bf) =>
            !string.IsNullOrEmpty(bf);

        /// <summary>
        /// JsonElement.GetString returns null for a JSON null and throws InvalidOperationException
        /// for numbers, objects and other non-string kinds.
        /// </summary>
        internal string GetJsonString(System.Text.Json.JsonElement bf) =>
            bf.GetString();

        internal bool HasNonEmptyText(string bf) =>
            !string.IsNullOrEmpty(bf);
    }
}
