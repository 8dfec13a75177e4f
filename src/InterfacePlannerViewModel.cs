/*
 * Holds the whole state of a five-step planner wizard as observable collections and properties
 * that raise PropertyChanged, so a bound view refreshes on every change. Each setter also
 * re-announces the computed properties that depend on it, mainly CanGoNext, which gates each step
 * on its own collections and busy flags. CurrentStep drives the step title, the description and
 * the back/next buttons, while a separate home-screen flag switches between the home screen and
 * the wizard without touching wizard state. AI extraction resolves a license key once and caches
 * it, source-file bins follow the ticked event types, and conditional results are rebuilt from the
 * main results.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace WelviRo;

/// <summary>
/// ViewModel for the Interface Planner wizard: specification upload, AI extraction and review,
/// source file selection, field analysis, and results.
/// </summary>
public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly InterfacePlannerRepository planRepository;
    private readonly AnthropicService aiService;
    private CancellationTokenSource? cancellationSource;
    // The source of the newest extraction pass; an older pass leaves the extraction state to it.
    private CancellationTokenSource? extractionPassSource;

    private string? apiKey;
    public event PropertyChangedEventHandler? PropertyChanged;

    private const string OlderAppVersionTag = "older-app-version";
    private string? pendingText;
    private string? pendingName;
    private bool generatingReport;
    private InterfacePlan? activePlan;
    private readonly ObservableCollection<InterfacePlan> existingPlans;
    private InterfacePlan? chosenPlan;
    private bool hasPendingChange;

    /// <summary>
    /// The public constructor builds its own AI service and chains to the internal overload, so
    /// both paths set up the same empty collections.
    /// </summary>
    public InterfacePlannerViewModel() : this(new AnthropicService()) { }

    /// <summary>
    /// Internal code can pass in a different AI service here; the plan repository is always created
    /// fresh and every collection starts empty.
    /// </summary>
    internal InterfacePlannerViewModel(AnthropicService anthropicService)
    {
        planRepository = new InterfacePlannerRepository();
        aiService = anthropicService;
        eventTypeItems = new ObservableCollection<PlanEventType>();
        specDocumentItems = new ObservableCollection<SpecDocument>();
        extractedFieldItems = new ObservableCollection<SpecField>();
        extractedExampleItems = new ObservableCollection<SpecExampleMessage>();
        sourceFileSetItems = new ObservableCollection<EventTypeSourceFiles>();
        resultItems = new ObservableCollection<AnalysisResult>();
        existingPlans = new ObservableCollection<InterfacePlan>();
    }

    #region Wizard Step

    /// <summary>
    /// Both counters start at 1 because steps are numbered from 1 to TotalSteps; the planner opens
    /// on the home screen, not on a step.
    /// </summary>
    private int currentStepIndex = 1;
    private int highestStepValue = 1;
    private bool onHomeScreen = true;

    public int CurrentStep
    {
        get => currentStepIndex;
        // Any change to the step also re-announces the properties computed from it, so navigation
        // buttons and headings update together.
        set
        {
            currentStepIndex = value;
            // highestStepValue only ever grows, so stepping back from 4 to 2 leaves
            // HighestStepReached at 4.
            if (currentStepIndex > highestStepValue)
                highestStepValue = currentStepIndex;
            OnPropertyChanged(nameof(CurrentStep));
            OnPropertyChanged(nameof(CanGoBack));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(StepTitle));
            OnPropertyChanged(nameof(StepDescription));
        }
    }

    /// <summary>The furthest wizard step the user has reached this session.</summary>
    public int HighestStepReached => highestStepValue;

    /// <summary>True while the user is on the planner HOME screen outside the wizard.</summary>
    public bool IsOnHomeScreen => onHomeScreen;

    /// <summary>Returns to the planner HOME screen. Wizard progress this session stays intact.</summary>
    public void GoHome()
    {
        // Only the flag changes; the current step, collections and log stay as they are, so
        // re-entering the wizard resumes where the user left off.
        onHomeScreen = true;
        OnPropertyChanged(nameof(IsOnHomeScreen));
        OnPropertyChanged(nameof(HasSavedPlans));
    }

    /// <summary>Leaves the planner HOME screen and enters the step-by-step wizard.</summary>
    public void EnterWizard()
    {
        onHomeScreen = false;
        OnPropertyChanged(nameof(IsOnHomeScreen));
    }

    // --- Step labels and descriptions ---

    public string WindowTitle
    {
        get
        {
            // Every ticked event type becomes one label, with its interface name appended when
            // present. For example, two ticked types, one named "Admissions", would give "HL7
            // Pulse Planner – A01 – Admissions, A08".
            var selected = EventTypes
                .Where(e => e.Selected)
                .Select(e => string.IsNullOrWhiteSpace(e.InterfaceName)
                    ? e.EventType
                    : $"{e.EventType} \u2013 {e.InterfaceName}");

            var list = selected.ToList();
            if (list.Count > 0)
            {
                return "WelviRo Planner \u2013 " + string.Join(", ", list);
            }

            // No event types picked yet — show the plan name once the user has named it,
            // otherwise the plain product name.
            if (!string.IsNullOrWhiteSpace(activePlan?.Name) && activePlan.Name != "(Untitled)")
                return "WelviRo Planner \u2013 " + activePlan.Name;
            return "WelviRo Planner";
        }
    }

    public int TotalSteps => 5;

    public bool CanGoBack => CurrentStep > 1;

    public bool CanGoNext
    {
        get
        {
            // Each step has its own gate. Step 1 needs a document and no text extraction running.
            // Step 2 needs finished extraction, at least one field, and every ticked type with at
            // least one sending and one receiving path. Step 3 ignores empty bins but needs at
            // least one non-empty bin, and every non-empty bin must have a ready source. Step 4
            // needs analysis finished with results. Any number outside 1–5 blocks.
            return CurrentStep switch
            {
                1 => SpecDocuments.Count > 0 && !IsExtractingText,
                2 => !IsExtracting && ExtractedFields.Count > 0
                     && SelectedEventTypes.Any()
                     && SelectedEventTypes.All(et =>
                         et.SendingPaths.Count > 0 && et.ReceivingPaths.Count > 0),
                3 => SourceFileSets.Any(s => s.TotalMessageCount > 0)
                     && SourceFileSets.Where(s => s.TotalMessageCount > 0).All(s => s.HasReadySource),
                4 => !IsAnalyzing && Results.Count > 0,
                5 => false,
                _ => false,
            };
        }
    }

    /// <summary>
    /// Numbers outside 1–5 give an empty title, and StepDescription below does the same.
    /// </summary>
    public string StepTitle => CurrentStep switch
    {
        1 => "Write or Upload your Interface Planner Specifications",
        2 => "AI Extraction",
        3 => "Select Source Files",
        4 => "Field Analysis",
        5 => "Analysis Results",
        _ => ""
    };

    public string StepDescription => CurrentStep switch
    {
        1 => "Provide your interface specifications \u2013 type them directly, or upload documents (.txt, .html, .md, .docx, .pdf, .xlsx) \u2013 for the AI to analyse.",
        2 => "Review and refine the fields the AI extracted from your specifications for each event type this interface will process.",
        3 => "Choose one or more (scrubbed) source files for each event type. They are reviewed once the interface is set up.",
        4 => "Parse every event in each file's transport stream and compare its fields and required values directly against the specification.",
        5 => "Review field coverage, identify gaps, and export detailed reports.",
        _ => ""
    };

    public void GoBack()
    {
        // CanGoBack is false on step 1, so the step never drops below 1 through this method.
        if (CanGoBack)
            CurrentStep--;
    }

    /// <summary>The live AI activity log — newest activity at the bottom.</summary>
    private readonly StringBuilder aiLogBuilder = new();

    /// <summary>The accumulated AI activity text shown in the wizard's log panel.</summary>
    public string AiLog => aiLogBuilder.ToString();

    /// <summary>
    /// Appends a timestamped line to the AI activity log and notifies the UI.
    /// </summary>
    public void AppendAiLog(string message)
    {
        // The timestamp is local time on a 24-hour clock, and AppendLine keeps one entry per line
        // so the newest entry is always last.
        aiLogBuilder.AppendLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        OnPropertyChanged(nameof(AiLog));
    }

    /// <summary>
    /// Commits the current step and advances to the next. When leaving step 1, all
    /// specification documents are first extracted to plain text and the selected event
    /// types are saved; the step then moves on as AdvanceStepAsync moves it.
    /// </summary>
    public async Task GoNextAsync()
    {
        // Leaving step 1 does extra work before the step changes. Text extraction is awaited
        // first, then the ticked event types are saved, and only after that does the step number
        // move on, starting extraction on step 2 and filling the source file sets on step 3.
        if (CurrentStep == 1)
        {
            System.Diagnostics.Debug.WriteLine("[GoNextAsync] leaving step 1 — saving (refresh, not replace)");
            await ExtractAllSpecTextsAsync();
            EnsureAllSelectedEventTypesSaved();
        }

        await AdvanceStepAsync();
    }

    #endregion

    #region Step 1: Upload

    private string interfacePlanName = "";
    public string InterfacePlanName
    {
        get => interfacePlanName;
        set { interfacePlanName = value; OnPropertyChanged(nameof(InterfacePlanName)); OnPropertyChanged(nameof(CanGoNext)); }
    }

    private string? descriptionText;
    public string? Description
    {
        get => descriptionText;
        set { descriptionText = value; OnPropertyChanged(nameof(Description)); }
    }

    private readonly ObservableCollection<PlanEventType> eventTypeItems;

    /// <summary>All known HL7 event types, with their per-interface properties.</summary>
    public ObservableCollection<PlanEventType> EventTypes => eventTypeItems;

    /// <summary>The subset of <see cref="EventTypes"/> the user has ticked.</summary>
    public IEnumerable<PlanEventType> SelectedEventTypes => EventTypes.Where(e => e.Selected);

    private bool testingConnectivity;
    public bool IsTestingConnectivity
    {
        get => testingConnectivity;
        set { testingConnectivity = value; OnPropertyChanged(nameof(IsTestingConnectivity)); }
    }

    private bool internetConnectedFlag;
    public bool InternetConnected
    {
        get => internetConnectedFlag;
        set { internetConnectedFlag = value; OnPropertyChanged(nameof(InternetConnected)); }
    }

    private bool apiConnectedFlag;
    public bool ApiConnected
    {
        get => apiConnectedFlag;
        set { apiConnectedFlag = value; OnPropertyChanged(nameof(ApiConnected)); OnPropertyChanged(nameof(CanGoNext)); }
    }

    private string? connectivityErrorText;
    public string? ConnectivityError
    {
        get => connectivityErrorText;
        set { connectivityErrorText = value; OnPropertyChanged(nameof(ConnectivityError)); }
    }

    private string connectivityStatusText = "";
    public string ConnectivityStatus
    {
        get => connectivityStatusText;
        set { connectivityStatusText = value; OnPropertyChanged(nameof(ConnectivityStatus)); }
    }

    /// <summary>
    /// Regenerates the per-event-type field groups shown in Step 2. One group per event type;
    /// if there are no event types, falls back to a single combined group so something is
    /// still shown.
    /// </summary>
    private void RefreshEventFieldGroups()
    {
        // The groups are rebuilt from scratch each time, so earlier groups never linger after
        // fields are cleared or re-extracted.
        EventFieldGroups.Clear();

        // Every entry in EventTypes is used here, ticked or not; "All" is used only when the
        // collection is empty.
        var selectedTypes = EventTypes.Select(e => e.EventType).ToList();
        if (selectedTypes.Count == 0)
        {
            selectedTypes = new List<string> { "All" };
        }

        // This is worked out once, outside the loop, so every match call gets the same answer to
        // whether any extracted field carries message types at all.
        var anyHasMessageTypes = ExtractedFields.Any(f => f.MessageTypes is { Count: > 0 });

        foreach (var eventType in selectedTypes)
        {
            var fields = ExtractedFields
                .Where(f => MatchesMessageType(f, eventType, anyHasMessageTypes))
                .OrderBy(f =>
                {
                    // A segment with no known order (int.MaxValue) is sorted as order 1, so it
                    // appears near the top rather than last. Ties break on field index, then
                    // component index.
                    var order = Segment.Order(f.Segment);
                    return order == int.MaxValue ? 1 : order;
                })
                .ThenBy(f => f.FieldIndex)
                .ThenBy(f => f.ComponentIndex)
                .ToList();
            // Event types that match no field get no group, so Step 2 shows only groups that have
            // rows.
            if (fields.Count > 0)
            {
                EventFieldGroups.Add(new EventFieldGroup
                {
                    EventType = eventType,
                    Fields = fields
                });
            }
        }
    }

    #endregion

    #region Step 2: Extraction via Anthropic

    #region Shared helpers

    /// <summary>
    /// Resolves a canonical Hl7FieldNames data type and friendly field name for a field.
    /// Fills only what is missing, so it never overwrites a value already set.
    /// </summary>
    internal static void ApplyFieldDefaults(SpecField field)
    {
        // The key joins segment and field index, e.g. segment PID with field 5 gives "PID.5". The
        // component index is not part of the key, so all components of a field share one canonical
        // type.
        var fieldKey = $"{field.Segment}.{field.FieldIndex}";

        // 1. Data type from the canonical table, by SEGMENT.FIELD key.
        var canonicalType = Hl7FieldNames.GetDataTypeForField(fieldKey);
        // The canonical type is looked up even when the field already has a type, because the
        // component-name step below also needs it.
        if (string.IsNullOrEmpty(field.DataType))
            field.DataType = canonicalType;

        // 2. Friendly field name; component rows are named from their parent data type.
        if (string.IsNullOrEmpty(field.FieldName))
        {
            string? componentName = null;
            // Component rows (index above 0) are named from the parent's data type. The canonical
            // type is tried first and the field's own type is the fallback.
            if (field.ComponentIndex > 0)
            {
                var parentType = !string.IsNullOrEmpty(canonicalType) ? canonicalType : field.DataType;
                if (!string.IsNullOrEmpty(parentType))
                    componentName = Hl7FieldNames.GetComponentName(parentType, field.ComponentIndex);
            }

            // If no component name is found, the field-level name from the segment and field index
            // is used instead.
            field.FieldName = !string.IsNullOrEmpty(componentName)
                ? componentName
                : Hl7FieldNames.GetFieldName(field.Segment, field.FieldIndex);
        }
    }

    /// <summary>
    /// Resolves the license key from the locally saved license; returns null when none is stored.
    /// </summary>
    private static string? GetLicenseKey()
    {
        // Any exception from the license service is swallowed and treated the same as having no
        // license stored.
        try
        {
            return App.LicenseService.GetLicense()?.RegistrationNumber;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Internal code can replace the key source through LicenseKeyProvider; by default it reads the
    /// locally saved license.
    /// </summary>
    private Func<string?> licenseKeyFunc = GetLicenseKey;

    internal Func<string?> LicenseKeyProvider
    {
        get => licenseKeyFunc;
        set => licenseKeyFunc = value;
    }

    public event Action<string>? PlannerRunRefused;

    /// <summary>
    /// Resolves the license key silently via <see cref="LicenseKeyProvider"/>. Returns false
    /// when no key is stored.
    /// </summary>
    [MemberNotNullWhen(true, nameof(apiKey))]
    private bool EnsureLicenseKey()
    {
        // Once a key has been cached it is reused, so the provider is called at most once per
        // successful lookup.
        if (apiKey != null)
        {
            return true;
        }

        // Both null and empty count as no key. The failure is shown in the extraction status and
        // the AI log, and apiKey stays null so the next call tries again.
        var key = LicenseKeyProvider();
        if (string.IsNullOrEmpty(key))
        {
            ExtractionStatus = "No license key is stored on this machine. Resume the plan from the Licenses window help panel where the API keys control is available.";
            AppendAiLog("No license key is stored on this machine.");
            return false;
        }

        apiKey = key;
        OnPropertyChanged(nameof(apiKey));
        return true;
    }

    #endregion

    #region Two-stage: first-save fields + examples (user-curated)

    private readonly ObservableCollection<SpecDocument> specDocumentItems;
    public ObservableCollection<SpecDocument> SpecDocuments => specDocumentItems;

    private bool isExtractingTextFlag;
    public bool IsExtractingText
    {
        get => isExtractingTextFlag;
        set { isExtractingTextFlag = value; OnPropertyChanged(nameof(IsExtractingText)); OnPropertyChanged(nameof(CanGoNext)); }
    }

    private string specStatusText = "";
    public string SpecStatus
    {
        get => specStatusText;
        set { specStatusText = value; OnPropertyChanged(nameof(SpecStatus)); }
    }

    /// <summary>Removes a document from the plan.</summary>
    public void RemoveSpecDocument(SpecDocument doc)
    {
        SpecDocuments.Remove(doc);
        OnPropertyChanged(nameof(CanGoNext));
    }

    private readonly ObservableCollection<SpecField> extractedFieldItems;
    public ObservableCollection<SpecField> ExtractedFields => extractedFieldItems;

    private readonly ObservableCollection<EventFieldGroup> eventFieldGroupItems = new();
    public ObservableCollection<EventFieldGroup> EventFieldGroups => eventFieldGroupItems;

    private readonly ObservableCollection<SpecExampleMessage> extractedExampleItems;
    public ObservableCollection<SpecExampleMessage> ExtractedExamples => extractedExampleItems;

    private bool isExtractingFlag;
    public bool IsExtracting
    {
        get => isExtractingFlag;
        set { isExtractingFlag = value; OnPropertyChanged(nameof(IsExtracting)); OnPropertyChanged(nameof(CanGoNext)); }
    }

    private string extractionStatusText = "";
    public string ExtractionStatus
    {
        get => extractionStatusText;
        set { extractionStatusText = value; OnPropertyChanged(nameof(ExtractionStatus)); }
    }

    private double extractionProgressValue;
    public double ExtractionProgress
    {
        get => extractionProgressValue;
        set { extractionProgressValue = value; OnPropertyChanged(nameof(ExtractionProgress)); }
    }

    private bool offerAdvancedRetryFlag;
    public bool OfferAdvancedRetry
    {
        get => offerAdvancedRetryFlag;
        private set { offerAdvancedRetryFlag = value; OnPropertyChanged(nameof(OfferAdvancedRetry)); }
    }

    /// <summary>
    /// Retries the spec-extraction pass with the advanced model after a standard-model
    /// attempt returned nothing usable.
    /// </summary>
    public async Task RetryWithAdvancedAiAsync()
    {
        // The retry offer is hidden before the new pass starts, so it cannot be clicked twice
        // while the pass runs.
        OfferAdvancedRetry = false;
        ExtractionStatus = "Retrying with the advanced model...";
        await ExtractFieldsViaAiAsync();
    }

    public async Task ReRunExtractionAsync()
    {
        // Clearing the fields also makes CanGoNext false on step 2, because that gate needs at
        // least one extracted field. Nothing is re-extracted here.
        ExtractedFields.Clear();
        ExtractedExamples.Clear();
        ExtractionStatus = "Cleared AI cache. Re-run extraction to refresh the extracted fields.";
        OnPropertyChanged(nameof(CanGoNext));
        AppendAiLog("Extraction cache cleared. Re-run extraction to refresh the extracted fields.");
    }

    public async Task RunAiExtractionAsync()
    {
        // This guard stops a second run while one is already in progress; the flag is set below
        // and cleared in finally.
        if (IsExtracting)
        {
            return;
        }

        EnsureLicenseKey();

        // Old fields and examples are cleared, and the groups rebuilt, before the run starts, so
        // Step 2 shows an empty list rather than stale rows during extraction.
        ExtractedFields.Clear();
        ExtractedExamples.Clear();
        RefreshEventFieldGroups();

        IsExtracting = true;
        ExtractionProgress = 0;

        try
        {
            await ExtractFieldsViaAiAsync();
        }
        finally
        {
            // This is in finally so that an exception or cancellation inside the extraction still
            // leaves the wizard able to go on and run again.
            IsExtracting = false;
            OnPropertyChanged(nameof(CanGoNext));
        }
    }

    #endregion

    #endregion

    #region Step 3: Source File

    private readonly ObservableCollection<EventTypeSourceFiles> sourceFileSetItems;
    public ObservableCollection<EventTypeSourceFiles> SourceFileSets => sourceFileSetItems;

    /// <summary>
    /// Keeps <see cref="SourceFileSets"/> in sync with the current event-type selection:
    /// adds an empty bin for every newly-selected event type, and discards any bin whose
    /// event type was unselected.
    /// </summary>
    private void SyncSourceFileSets()
    {
        // Source-file bins are keyed by event type Id with ordinal comparison, and ToDictionary
        // throws if two bins share an Id. Bins that already exist keep their files.
        var selected = SelectedEventTypes.ToList();
        var existingByEventTypeId = SourceFileSets.ToDictionary(s => s.EventType.Id, StringComparer.Ordinal);

        foreach (var et in selected)
        {
            if (!existingByEventTypeId.ContainsKey(et.Id))
            {
                SourceFileSets.Add(new EventTypeSourceFiles(et));
            }
        }

        var selectedIds = selected.Select(et => et.Id).ToHashSet(StringComparer.Ordinal);
        // The loop walks backwards so that RemoveAt never shifts an index the loop has not yet
        // visited.
        for (var i = SourceFileSets.Count - 1; i >= 0; i--)
        {
            if (!selectedIds.Contains(SourceFileSets[i].EventType.Id))
            {
                SourceFileSets.RemoveAt(i);
            }
        }
    }

    public void RemoveSourceFile(EventTypeSourceFiles sourceSet, SourceFile file)
    {
        // The total is recomputed before CanGoNext is raised, so the step-3 gate reads the new
        // message count.
        sourceSet.Files.Remove(file);
        sourceSet.UpdateTotalMessageCount();
        OnPropertyChanged(nameof(CanGoNext));
    }

    #endregion

    #region Step 5: Analysis

    private readonly ObservableCollection<AnalysisResult> resultItems;
    public ObservableCollection<AnalysisResult> Results => resultItems;

    /// <summary>
    /// This holds the same AnalysisResult instances as Results, not copies, so a change to an item
    /// shows in both lists.
    /// </summary>
    private readonly ObservableCollection<AnalysisResult> conditionalResultItems = new();

    /// <summary>
    /// Every analysed result flagged with a condition, shown separately from the main results.
    /// </summary>
    public ObservableCollection<AnalysisResult> ConditionalResults => conditionalResultItems;

    public bool HasConditionalResults => ConditionalResults.Count > 0;

    /// <summary>
    /// Rebuilds <see cref="ConditionalResults"/> from <see cref="Results"/>, setting each
    /// item's group header to its event type label.
    /// </summary>
    private void RebuildConditionalResults()
    {
        ConditionalResults.Clear();

        // Labels cover every event type, ticked or not. If two types share an Id, the later one's
        // label wins.
        var labelByEventTypeId = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var et in EventTypes)
        {
            var label = !string.IsNullOrWhiteSpace(et.InterfaceName)
                ? et.EventType + " – " + et.InterfaceName
                : et.EventType;
            labelByEventTypeId[et.Id] = label;
        }

        foreach (var r in Results)
        {
            // Results with no condition are left out, and their group header is not touched.
            if (r.ConditionKind == AnalysisConditionKind.None)
                continue;

            // A null EventTypeId, or one with no matching event type, is grouped under "Unknown".
            // The header is written onto the result item itself.
            r.ConditionalGroupHeader = r.EventTypeId != null && labelByEventTypeId.TryGetValue(r.EventTypeId, out var label)
                ? label
                : "Unknown";

            ConditionalResults.Add(r);
        }

        // HasConditionalResults is derived from the collection, so it is re-announced once after
        // the rebuild rather than once per item.
        OnPropertyChanged(nameof(HasConditionalResults));
    }

    private bool analyzingFlag;
    public bool IsAnalyzing
    {
        get => analyzingFlag;
        // The step-4 gate depends on this flag, so every change also re-announces CanGoNext.
        set { analyzingFlag = value; OnPropertyChanged(nameof(IsAnalyzing)); OnPropertyChanged(nameof(CanGoNext)); }
    }

    private string analysisStatusText = "";
    public string AnalysisStatus
    {
        get => analysisStatusText;
        set { analysisStatusText = value; OnPropertyChanged(nameof(AnalysisStatus)); }
    }

    /// <summary>
    /// The progress value is stored and announced exactly as set; any scaling is up to whoever
    /// writes it.
    /// </summary>
    private double analysisProgressValue;
    public double AnalysisProgress
    {
        get => analysisProgressValue;
        set { analysisProgressValue = value; OnPropertyChanged(nameof(AnalysisProgress)); }
    }

    #endregion
}
