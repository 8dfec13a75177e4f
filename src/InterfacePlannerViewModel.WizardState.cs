/*
 * Keeps the state of a multi-step planning wizard and exposes it to WPF bindings by raising
 * PropertyChanged with names taken from Resources2.UiStrings. The summary counts are computed from
 * Results on every read, so each method that changes Results has to raise the count notifications
 * itself. Navigation methods move CurrentStep and clear data; some also reset highestStepValue.
 * NewPlan resets every collection, the connectivity flags and the status strings in one pass.
 * Static predicates are created once on first use in the nested CachedDelegates and bound to its
 * single Instance. Dispose cancels pending work and releases the owned services.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace WelviRo;

/// <summary>
/// ViewModel driving the Interface Planner wizard — orchestrates
/// persistence, AI extraction, and source analysis so the view code
/// behind can stay focused on presentation.
/// </summary>
public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
{
    // ── Result Summary Counts ──
    public int MatchCount =>
        Results.Count(CachedDelegates.matchCountPredicate ??= CachedDelegates.Instance.IsIncludedMatch);

    /// <summary>
    /// Each count is recounted over all of Results on every get. On first use the ??= stores a
    /// delegate bound to CachedDelegates.Instance in a static field, and every later read reuses
    /// that delegate. The cache is shared by all view model instances.
    /// </summary>
    public int TranslationCount =>
        Results.Count(CachedDelegates.translationCountPredicate ??= CachedDelegates.Instance.IsIncludedTranslation);

    public int StaticMappingCount =>
        Results.Count(CachedDelegates.staticMappingCountPredicate ??= CachedDelegates.Instance.IsIncludedStaticMapping);

    public int MissingCount =>
        Results.Count(CachedDelegates.missingCountPredicate ??= CachedDelegates.Instance.IsIncludedMissing);

    public int NoSpecValuesCount =>
        Results.Count(CachedDelegates.noSpecValuesCountPredicate ??= CachedDelegates.Instance.IsIncludedNoSpecValues);

    public int ExcludedCount =>
        Results.Count(CachedDelegates.excludedCountPredicate ??= CachedDelegates.Instance.IsExcluded);

    /// <summary>
    /// Counts are not stored, so bindings only refresh when this method runs. Call it after any
    /// change to Results or to a value the count predicates read.
    /// </summary>
    private void NotifyCountsChanged()
    {
        // Raises six notifications one after another, each with the name returned by a separate
        // resource method.
        OnPropertyChanged(Resources2.UiStrings.aqD());
        OnPropertyChanged(Resources2.UiStrings.aqd());
        OnPropertyChanged(Resources2.UiStrings.aqE());
        OnPropertyChanged(Resources2.UiStrings.aqe());
        OnPropertyChanged(Resources2.UiStrings.aqF());
        OnPropertyChanged(Resources2.UiStrings.aqf());
    }

    // ════════════════════════════════════════════
    //  FIELD MATCHING HELPERS
    // ════════════════════════════════════════════

    private static bool MatchesMessageType(SpecField field, string messageType, bool restrictUntypedToHeaders)
    {
        // The matcher holds the expected name, so the Any call below can use its method group as
        // the predicate.
        var matcher = new MessageTypeMatcher();
        matcher.ExpectedName = messageType;
        List<string> messageTypes = field.MessageTypes;
        // A field that lists message types matches only when one of its entries satisfies the
        // matcher. For example, a field listing two types matches if either one passes.
        if (messageTypes != null && messageTypes.Count > 0)
            return field.MessageTypes.Any(matcher.MatchesExpectedName);

        // Fields with a null or empty MessageTypes list match every message type unless the caller
        // asks for the restriction.
        if (!restrictUntypedToHeaders)
            return true;

        // When the restriction is on, an untyped field is kept only if its segment equals one of
        // two resource values, ignoring case. A null Segment gives false here.
        return string.Equals(field.Segment, Resources2.UiStrings.GS(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(field.Segment, Resources2.UiStrings.Gt(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Splits a path of the form segment-field[.component] and returns only the segment and the
    /// field number; any component part is ignored.
    /// </summary>
    private static bool TryParseFieldPath(string fieldPath, out string segment, out int fieldNumber)
    {
        // The out values are set first, so every early return still leaves them assigned.
        segment = Resources2.UiStrings.al();
        fieldNumber = 0;
        if (string.IsNullOrEmpty(fieldPath))
            return false;

        // Only the first dash counts. For "PID-3.1", dash is 3, so segment becomes "PID" and the
        // remainder is "3.1".
        int dash = fieldPath.IndexOf('-');
        // Rejects a leading dash ("-3", dash 0), a trailing dash ("PID-", dash equal to Length -
        // 1) and a path with no dash (-1).
        if (dash <= 0 || dash >= fieldPath.Length - 1)
            return false;

        segment = fieldPath.Substring(0, dash);
        string remainder = fieldPath.Substring(dash + 1);
        // For the remainder "3.1", dot is 1, so only "3" is parsed and fieldNumber becomes 3.
        // Without a dot, the whole remainder is parsed.
        int dot = remainder.IndexOf('.');
        // A remainder that isn't a number, or that overflows int, returns false with fieldNumber
        // 0. segment still holds the text before the dash.
        return int.TryParse(dot < 0 ? remainder : remainder.Substring(0, dot), out fieldNumber);
    }

    // ════════════════════════════════════════════
    //  WIZARD NAVIGATION
    // ════════════════════════════════════════════

    public void GoToSourceFiles()
    {
        // Only moves backward. From step 5 this goes to 3; from steps 1 or 2 CurrentStep is left
        // unchanged.
        if (CurrentStep >= 3)
            CurrentStep = 3;
    }

    /// <summary>
    /// Re-Analyze drops the detailed results and returns to step 4.
    /// </summary>
    public void GoToReAnalyze()
    {
        // The counts are derived from Results, so the notification has to follow the Clear for
        // bound counts to show zero.
        Results.Clear();
        NotifyCountsChanged();
        // highestStepValue is left as it was, unlike in GoToNewSpec and NewPlan.
        CurrentStep = 4;
    }

    /// <summary>
    /// Clears the results and drops the user on the new-spec wizard's first step.
    /// </summary>
    public void GoToNewSpec()
    {
        Results.Clear();
        NotifyCountsChanged();
        // Resets highestStepValue to 1 before CurrentStep is set to the first step.
        highestStepValue = 1;
        CurrentStep = 1;
    }

    /// <summary>
    /// Busy flag while the report is being generated.
    /// </summary>
    public bool IsGeneratingReport
    {
        get => generatingReport;
        // Raises the notification on every set, even when the value doesn't change.
        set { generatingReport = value; OnPropertyChanged(Resources2.UiStrings.aqG()); }
    }

    // ════════════════════════════════════════════
    //  PLAN SHELL LIFECYCLE
    // ════════════════════════════════════════════

    public InterfacePlan? CurrentPlan => activePlan;

    /// <summary>All saved interface plans.</summary>
    public ObservableCollection<InterfacePlan> ExistingPlans => existingPlans;

    /// <summary>
    /// The existing plan currently chosen in the picker.
    /// </summary>
    public InterfacePlan? SelectedExistingPlan
    {
        get => chosenPlan;
        set
        {
            // No equality check, so assigning the same plan still raises a notification.
            chosenPlan = value;
            OnPropertyChanged(Resources2.UiStrings.aqg());
        }
    }

    /// <summary>
    /// Becomes false whenever apiKey is set to null, as NewPlan does.
    /// </summary>
    public bool IsAiReady => apiKey is not null;

    /// <summary>
    /// Creates a fresh unsaved plan and resets every wizard step to its initial state.
    /// </summary>
    public void NewPlan()
    {
        // The old plan object is replaced outright, not reset in place; CurrentPlan returns this
        // new instance from here on.
        activePlan = new InterfacePlan();
        InterfacePlanName = Resources2.UiStrings.al();
        Description = Resources2.UiStrings.al();
        // Every wizard collection is emptied in place, so bindings to these same collection
        // instances stay attached.
        EventTypes.Clear();
        SpecDocuments.Clear();
        ExtractedFields.Clear();
        ExtractedExamples.Clear();
        SourceFileSets.Clear();
        Results.Clear();
        NotifyCountsChanged();
        // Wizard progress goes back to step 1 together with the step limit, the same as in
        // GoToNewSpec.
        highestStepValue = 1;
        CurrentStep = 1;
        // Dropping the key makes IsAiReady false. The connectivity fields below are reset as well,
        // so stale status from the previous plan isn't shown.
        apiKey = null;
        InternetConnected = false;
        ApiConnected = false;
        ConnectivityError = null;
        ConnectivityStatus = Resources2.UiStrings.al();
        ExtractionStatus = Resources2.UiStrings.al();
        AnalysisStatus = Resources2.UiStrings.al();
        // A single notification is raised here under the resource name aQh.
        OnPropertyChanged(Resources2.UiStrings.aQh());
    }

    /// <summary>
    /// Reads the hasPendingChange field directly; the value is not stored separately.
    /// </summary>
    public bool SuppressListSelection => hasPendingChange;

    // ════════════════════════════════════════════
     #region DISPOSE (MEMORY CLEANUP)
    // ════════════════════════════════════════════

    public void CancelOperation() => cancellationSource?.Cancel();

    /// <summary>Releases resources owned by the view model (CTS, AI client, repository).</summary>
    public void Dispose()
    {
        // Pending work is cancelled before the source is disposed. The null-conditional calls make
        // both steps do nothing when no operation was started.
        cancellationSource?.Cancel();
        cancellationSource?.Dispose();
        // SiblingProvider is static and shared. It is cleared only when its Target is this
        // instance, so a registration made by another instance is left in place.
        if (AnalysisResult.SiblingProvider?.Target == this)
            AnalysisResult.SiblingProvider = null;
        aiService.Dispose();
        planRepository.Dispose();
    }

    #endregion

    // ════════════════════════════════════════════
    //  PROPERTY CHANGED (for ComboBox/TextBox bindings)
    // ════════════════════════════════════════════

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // CallerMemberName fills in the calling member's name only when no name is passed; every
        // caller shown here passes a resource string. With no subscribers, the handler is null and
        // nothing happens.
        propertyChangedHandler?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // ════════════════════════════════════════════
    //  HELPERS
    // ════════════════════════════════════════════

    private void OnExtractionProgress(SpecExtractionProgress p)
    {
        // Status and percent are copied from the progress report before the log line is written.
        ExtractionStatus = p.Stage;
        ExtractionProgress = p.PercentComplete;
        if (!string.IsNullOrEmpty(p.Detail))
        {
            // When Detail is present, the log line is prefix, stage, separator and detail;
            // otherwise it is prefix and stage only.
            AppendAiLog(Resources2.UiStrings.aqH() + p.Stage + Resources2.UiStrings.aFm() + p.Detail);
            return;
        }
        AppendAiLog(Resources2.UiStrings.aqH() + p.Stage);
    }

    /// <summary>
    /// Ignores which property changed and always raises the same two notifications, aml and aQh.
    /// </summary>
    private void OnSourceChanged(object? s, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(Resources2.UiStrings.aml());
        OnPropertyChanged(Resources2.UiStrings.aQh());
    }

    /// <summary>
    /// Same steps and output as OnExtractionProgress: it sets the status and percent, then logs the
    /// stage with or without the detail.
    /// </summary>
    private void HandleExtractionProgress(SpecExtractionProgress p)
    {
        ExtractionStatus = p.Stage;
        ExtractionProgress = p.PercentComplete;
        if (!string.IsNullOrEmpty(p.Detail))
        {
            AppendAiLog(Resources2.UiStrings.aqH() + p.Stage + Resources2.UiStrings.aFm() + p.Detail);
            return;
        }
        AppendAiLog(Resources2.UiStrings.aqH() + p.Stage);
    }

    /// <summary>
    /// Like OnSourceChanged, it raises aml and aQh for any property change on the sender.
    /// </summary>
    private void HandleSourceChanged(object? s, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(Resources2.UiStrings.aml());
        OnPropertyChanged(Resources2.UiStrings.aQh());
    }

    /// <summary>
    /// Only the stage text is taken from the report; no percent or log entry is recorded.
    /// </summary>
    private void OnAnalysisProgress(SourceAnalysisProgress p) => AnalysisStatus = p.Stage;

    private void OnSelectionPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        // Only a change to the property named by aGY triggers a recount; all other property
        // changes are ignored.
        if (e.PropertyName == Resources2.UiStrings.aGY())
            NotifyCountsChanged();
    }

    // ════════════════════════════════════════════
    //  TEST CONNECTIVITY
    // ════════════════════════════════════════════

    private async Task RunConnectivityCheckAsync()
    {
        // Any exception from TestConnectivityAsync is caught here and dropped; nothing is rethrown
        // or logged.
        try
        {
            await TestConnectivityAsync();
        }
        catch
        {
        }
    }

    private void OnPlanDataChanged(object? s, PropertyChangedEventArgs e)
    {
        // Raises the same pair of notifications as OnSourceChanged, whatever property changed on
        // the sender.
        OnPropertyChanged(Resources2.UiStrings.aml());
        OnPropertyChanged(Resources2.UiStrings.aQh());
    }

    private void OnRefreshPropertyChanged(object? s, PropertyChangedEventArgs e)
    {
        // Same filter as OnSelectionPropertyChanged: counts are renotified only for the aGY
        // property name.
        if (e.PropertyName == Resources2.UiStrings.aGY())
            NotifyCountsChanged();
    }

    // ════════════════════════════════════════════
    //  CONNECTIVITY TEST RESULT
    // ════════════════════════════════════════════
    private readonly record struct AllowanceDecision(bool Allowed, string Holder, string Failure);

    // ════════════════════════════════════════════
    //  CACHED SELECTORS AND PREDICATES
    // ════════════════════════════════════════════
    [Serializable]
    private sealed partial class CachedDelegates
    {
        /// <summary>
        /// Each static field starts as null and is filled once on first use, usually with a method
        /// group bound to Instance, then reused by every later query.
        /// </summary>
        public static Func<PlanEventType, bool> planEventSelectedPredicate;

        public static Func<PlanEventType, string> planEventInterfaceNameSelector;

        public static Func<PlanEventType, bool> planEventSelectedCheck;

        public static Func<PlanEventType, bool> planEventSelectedForExport;

        public static Func<PlanEventType, bool> planEventSelectedForGeneration;

        public static Func<EventTypeSourceFiles, bool> sourceFilesSelectedPredicate;

        public static Func<EventTypeSourceFiles, bool> sourceFilesSelectedCheck;

        public static Func<EventTypeSourceFiles, bool> sourceFilesNonEmptyPredicate;

        public static Func<PlanEventType, bool> planEventSelectedForSpecs;

        public static Func<PlanEventType, string> planEventTypeNameSelector;

        public static Func<SpecField, bool> specFieldHasMessageTypes;

        public static Func<SpecField, int> specFieldSegmentCodeSelector;

        public static Func<SpecField, int> specFieldIndexSelector;

        public static Func<SpecField, int> specFieldComponentSelector;

        public static Func<SpecDocument, bool> specDocumentHasText;

        public static Func<SpecDocument, string> specDocumentTextSelector;

        public static Func<SpecField, string> specFieldFirstMessageType;

        public static Func<SpecField, int> specFieldSegmentIndexSelector;

        public static Func<SpecField, int> specFieldNumberSelector;

        public static Func<SpecField, int> specFieldComponentNumberSelector;

        public static Func<SpecDocument, bool> specDocumentHasTextCheck;

        public static Func<SpecDocument, string> specDocumentTextCheck;

        public static Func<SpecField, bool> specFieldHasMessageTypeList;

        public static Func<SpecField, string> specFieldMessageTypeNameSelector;

        public static Func<IGrouping<string, SpecField>, string> groupSegmentKeySelector;

        public static Func<IGrouping<string, SpecField>, List<SpecField>> groupFieldsSelector;

        public static Func<AnthropicService.EnrichedField, string> enrichedFieldNameSelector;

        public static Func<SpecField, bool> specFieldRequiredPredicate;

        public static Func<SpecField, bool> specFieldOptionalPredicate;

        public static Func<EventTypeSourceFiles, string> sourceFilesNameSelector;

        public static Func<PlanEventType, string> planEventNameSelector;

        public static Func<EventTypeSourceFiles, bool> sourceFilesEventSelectedPredicate;

        public static Func<EventTypeSourceFiles, bool> sourceFilesHasFilesPredicate;

        public static Func<SpecField, bool> specFieldMatchPredicate;

        public static Func<SpecField, bool> specFieldValidPredicate;

        public static Func<SpecField, bool> specFieldUniquePredicate;

        public static Func<SpecField, bool> specFieldRepeatablePredicate;

        public static Func<SourceUniqueValue, bool> uniqueValueFilter;

        public static Func<SourceUniqueValue, string> uniqueValueTextSelector;

        public static Func<AnalysisResult, bool> resultMatchPredicate;

        public static Func<AnalysisResult, bool> resultTranslationPredicate;

        public static Func<AnalysisResult, bool> resultStaticMappingPredicate;

        public static Func<AnalysisResult, bool> resultMissingPredicate;

        public static Func<AnalysisResult, bool> resultNoSpecValuesPredicate;

        public static Func<AnalysisResult, bool> resultExcludedPredicate;

        public static Func<AnalysisResult, FieldValueComparison> resultComparisonSelector;

        public static Func<AnalysisResult, bool> matchCountPredicate;

        public static Func<AnalysisResult, bool> translationCountPredicate;

        public static Func<AnalysisResult, bool> staticMappingCountPredicate;

        public static Func<AnalysisResult, bool> missingCountPredicate;

        public static Func<AnalysisResult, bool> noSpecValuesCountPredicate;

        public static Func<AnalysisResult, bool> excludedCountPredicate;

        public static Func<PlanEventType, bool> planEventSelectedForAnalysis;

        public static Func<EventTypeSourceFiles, bool> sourceFilesSelectedForAnalysis;

        public static Func<PlanEventType, bool> planEventSelectedForReport;

        public static Func<PlanEventType, string> planEventReportNameSelector;

        /// <summary>
        /// The single instance that every cached delegate is bound to; the methods below read no
        /// instance state.
        /// </summary>
        public static readonly CachedDelegates Instance = new CachedDelegates();

        internal bool IsSelectedWithInterfaceName(PlanEventType be)
        {
            // Both conditions are required: a selected event whose InterfaceName is null, empty or
            // whitespace is rejected.
            return be.IsSelected && !string.IsNullOrWhiteSpace(be.InterfaceName);
        }

        internal string GetInterfaceName(PlanEventType be)
        {
            return be.InterfaceName;
        }

        internal bool IsSelected(PlanEventType be)
        {
            return be.IsSelected;
        }

        internal bool IsEventSelected(PlanEventType be)
        {
            return be.IsSelected;
        }

        internal bool HasAllConnectionNames(PlanEventType be)
        {
            // All three names must contain non-whitespace text. Selection is not checked here.
            return !string.IsNullOrWhiteSpace(be.InboundConnectionName) && !string.IsNullOrWhiteSpace(be.OutboundConnectionName) && !string.IsNullOrWhiteSpace(be.InterfaceName);
        }

        internal bool EventIsSelected(EventTypeSourceFiles set)
        {
            // Reads through EventType, so each set passed in needs a non-null EventType.
            return set.EventType.IsSelected;
        }

        internal bool EventTypeIsSelected(EventTypeSourceFiles set)
        {
            return set.EventType.IsSelected;
        }

        internal bool HasSourceFiles(EventTypeSourceFiles s)
        {
            // True for a set with at least one file; an empty Files list gives false.
            return s.Files.Count > 0;
        }

        internal bool IsSelectedForSources(PlanEventType e)
        {
            return e.IsSelected;
        }

        internal string GetEventTypeName(PlanEventType e)
        {
            return e.EventType;
        }

        internal bool HasMessageTypes(SpecField e)
        {
            List<string> messageTypes = e.MessageTypes;
            return messageTypes != null && messageTypes.Count > 0;
        }

        internal int GetSegmentCode(SpecField e)
        {
            string segment = e.Segment;
            // Maps known segment strings to fixed ranks used as a sort key: 0 to 8, then 11 to 16.
            // Comparison is ordinal and case-sensitive.
            if (segment == Resources2.UiStrings.GS()) return 0;
            if (segment == Resources2.UiStrings.Gt()) return 1;
            if (segment == Resources2.UiStrings.ib()) return 2;
            if (segment == Resources2.UiStrings.ic()) return 3;
            if (segment == Resources2.UiStrings.id()) return 4;
            if (segment == Resources2.UiStrings.ie()) return 5;
            if (segment == Resources2.UiStrings.@if()) return 6;
            if (segment == Resources2.UiStrings.Jf()) return 7;
            if (segment == Resources2.UiStrings.ig()) return 8;
            if (segment == Resources2.UiStrings.ik()) return 11;
            if (segment == Resources2.UiStrings.il()) return 12;
            if (segment == Resources2.UiStrings.im()) return 13;
            if (segment == Resources2.UiStrings.ir()) return 14;
            if (segment == Resources2.UiStrings.@is()) return 15;
            if (segment == Resources2.UiStrings.it()) return 16;
            // Any other segment gets 99, so an ascending sort puts it after every listed segment.
            return 99;
        }

        internal int GetFieldIndex(SpecField e)
        {
            return e.FieldIndex;
        }

        internal int GetComponentIndex(SpecField e)
        {
            return e.ComponentIndex;
        }

        internal bool HasExtractedText(SpecDocument d)
        {
            // Null or empty text counts as missing. Text that is only whitespace still counts as
            // present.
            return !string.IsNullOrEmpty(d.ExtractedText);
        }

        internal string GetExtractedText(SpecDocument d)
        {
            return d.ExtractedText;
        }

        internal string GetFirstMessageType(SpecField e)
        {
            // Uses the first listed message type, or falls back to the BJV resource value when the
            // list is null or empty.
            if (e.MessageTypes != null && e.MessageTypes.Count > 0)
            {
                return e.MessageTypes[0];
            }

            return Resources2.UiStrings.BJV();
        }

        internal int GetSegmentIndex(SpecField e)
        {
            string segment = e.Segment;
            // Same mapping as GetSegmentCode: listed segments rank 0 to 8 and 11 to 16, and
            // anything else ranks 99.
            if (segment == Resources2.UiStrings.GS()) return 0;
            if (segment == Resources2.UiStrings.Gt()) return 1;
            if (segment == Resources2.UiStrings.ib()) return 2;
            if (segment == Resources2.UiStrings.ic()) return 3;
            if (segment == Resources2.UiStrings.id()) return 4;
            if (segment == Resources2.UiStrings.ie()) return 5;
            if (segment == Resources2.UiStrings.@if()) return 6;
            if (segment == Resources2.UiStrings.Jf()) return 7;
            if (segment == Resources2.UiStrings.ig()) return 8;
            if (segment == Resources2.UiStrings.ik()) return 11;
            if (segment == Resources2.UiStrings.il()) return 12;
            if (segment == Resources2.UiStrings.im()) return 13;
            if (segment == Resources2.UiStrings.ir()) return 14;
            if (segment == Resources2.UiStrings.@is()) return 15;
            if (segment == Resources2.UiStrings.it()) return 16;
            return 99;
        }

        internal int GetFieldNumber(SpecField e)
        {
            return e.FieldIndex;
        }

        internal int GetComponentNumber(SpecField e)
        {
            return e.ComponentIndex;
        }

        internal bool HasDocumentText(SpecDocument d)
        {
            // Same test as HasExtractedText: only null or empty text is rejected.
            return !string.IsNullOrEmpty(d.ExtractedText);
        }

        internal string GetDocumentText(SpecDocument d)
        {
            return d.ExtractedText;
        }

        internal bool HasMessageTypeList(SpecField e)
        {
            List<string> messageTypes = e.MessageTypes;
            // True only for a non-null list with at least one entry.
            return messageTypes != null && messageTypes.Count > 0;
        }

        internal string GetFirstMessageTypeName(SpecField e)
        {
            // Reads index 0 with no check, so callers must pass only fields whose MessageTypes
            // list has an entry, such as those that HasMessageTypeList accepts.
            return e.MessageTypes[0];
        }
    }
}
