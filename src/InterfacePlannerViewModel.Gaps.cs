/*
 * The parts of the planner view model its other pieces call and none holds: the change event's
 * raiser, the connectivity check, saving the plan with its event types, specs, fields and source files
 * (and dropping those taken off it),
 * the spec text readiness checks, the segment order used for sorting, the related results of one
 * analysis result, the advanced extraction's state and the result-count predicates of the
 * delegate cache.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace WelviRo;

public sealed partial class InterfacePlannerViewModel
{
    // OnPropertyChanged raises the event through this name.
    private PropertyChangedEventHandler? propertyChangedHandler => PropertyChanged;

    // RunAnalysisAsync tells the PlannerRunRefused subscribers through this name.
    private Action<string>? plannerRunRefusedHandler => PlannerRunRefused;

    /// <summary>The holder's label as the refusal message hands it on.</summary>
    private static string WrapPlainText(string text) => text;

    /// <summary>Whether the HOME screen has saved plans to list.</summary>
    public bool HasSavedPlans => ExistingPlans.Count > 0;

    private static int SegmentOrder(string segment) => Segment.Order(segment);

    /// <summary>Asks the AI service whether it can be reached and shows the answer.</summary>
    private async Task TestConnectivityAsync()
    {
        IsTestingConnectivity = true;
        try
        {
            var (reachable, failureReason) = await aiService.TestAiServiceConnectivityAsync();
            InternetConnected = reachable;
            ApiConnected = reachable;
            ConnectivityError = failureReason;
            ConnectivityStatus = reachable ? "AI service reachable." : failureReason ?? "";
        }
        finally
        {
            IsTestingConnectivity = false;
        }
    }

    /// <summary>Extracts the text of every spec document that has none yet.</summary>
    private async Task ExtractAllSpecTextsAsync()
    {
        foreach (var document in SpecDocuments.Where(d => string.IsNullOrEmpty(d.ExtractedText) && d.FileData.Length > 0).ToList())
            document.ExtractedText = await SpecDocumentParser.ExtractTextAsync(document.FileData, document.FileType);
    }

    /// <summary>True when there are spec documents and each has its text; missing text is extracted first.</summary>
    private async Task<bool> CheckSpecDocumentsReadyAsync()
    {
        try
        {
            await ExtractAllSpecTextsAsync();
        }
        catch (Exception ex)
        {
            SpecStatus = "Failed to read file: " + ex.Message;
            return false;
        }
        return SpecDocuments.Count > 0 && SpecDocuments.All(d => !string.IsNullOrEmpty(d.ExtractedText));
    }

    /// <summary>Stamps the ticked event types with the plan and saves them with the plan.</summary>
    private void EnsureAllSelectedEventTypesSaved()
    {
        _ = SavePlanAsync();
    }

    /// <summary>
    /// Creates the plan when none is open, then stores it with its ticked event types, spec
    /// documents, extracted fields, example messages and source files, and drops the stored event
    /// types, spec documents and source files that are no longer on it.
    /// </summary>
    private async Task SavePlanAsync()
    {
        activePlan ??= new InterfacePlan();
        activePlan.Name = InterfacePlanName;
        activePlan.Description = Description;
        activePlan.UpdatedAt = DateTime.UtcNow;
        activePlan.EventTypes = SelectedEventTypes.ToList();

        await planRepository.InitializeAsync();
        await planRepository.SavePlanAsync(activePlan);
        foreach (var et in activePlan.EventTypes)
        {
            et.PlanId = activePlan.Id;
            await planRepository.SaveEventTypeAsync(et);
        }
        foreach (var document in SpecDocuments)
        {
            document.PlanId = activePlan.Id;
            await planRepository.SaveSpecDocumentAsync(document);
        }
        foreach (var field in ExtractedFields)
            field.PlanId = activePlan.Id;
        await planRepository.SaveSpecFieldsAsync(ExtractedFields.ToList());
        foreach (var example in ExtractedExamples)
            example.PlanId = activePlan.Id;
        await planRepository.SaveExampleMessagesAsync(ExtractedExamples.ToList());
        foreach (var file in SourceFileSets.SelectMany(s => s.Files))
        {
            file.PlanId = activePlan.Id;
            await planRepository.SaveSourceFileAsync(file);
        }

        var eventTypeIds = activePlan.EventTypes.Select(et => et.Id).ToHashSet();
        foreach (var stored in await planRepository.LoadEventTypesAsync(activePlan.Id))
            if (!eventTypeIds.Contains(stored.Id)) await planRepository.DeleteEventTypeAsync(stored.Id);
        var documentIds = SpecDocuments.Select(d => d.Id).ToHashSet();
        foreach (var stored in await planRepository.LoadSpecDocumentsAsync(activePlan.Id))
            if (!documentIds.Contains(stored.Id)) await planRepository.DeleteSpecDocumentAsync(stored.Id);
        var fileIds = SourceFileSets.SelectMany(s => s.Files).Select(f => f.Id).ToHashSet();
        foreach (var stored in await planRepository.LoadSourceFilesAsync(activePlan.Id))
            if (!fileIds.Contains(stored.Id)) await planRepository.DeleteSourceFileAsync(stored.Id);
    }

    /// <summary>The results of the same field path and event type as the given one, itself included.</summary>
    private IEnumerable<AnalysisResult> EnumerateRelatedResults(AnalysisResult result) =>
        Results.Where(r => r.EventTypeId == result.EventTypeId && string.Equals(r.FieldPath, result.FieldPath, StringComparison.OrdinalIgnoreCase));

    /// <summary>The extraction pass the wizard runs for the spec documents.</summary>
    private Task ExtractFieldsViaAiAsync() => ExtractFromDocumentAsync();

    /// <summary>The state the advanced extraction carries to the thread pool.</summary>
    private sealed class AdvancedExtractionClosure
    {
        public InterfacePlannerViewModel Owner;
        public CancellationToken CancelSignal;
        public string ExtractionText;
        public IProgress<SpecExtractionProgress> ProgressReporter;

        public Task<SpecExtractionResult> RunAdvancedExtraction() =>
            Owner.aiService.ExtractSpecFieldsAdvancedAsync(ExtractionText, Owner.apiKey, ProgressReporter, CancelSignal);
    }

    private sealed partial class CachedDelegates
    {
        internal bool IsIncludedMatch(AnalysisResult r) => !r.IsExcluded && r.MatchStatus == MatchStatus.Match;

        internal bool IsIncludedTranslation(AnalysisResult r) => !r.IsExcluded && r.MatchStatus == MatchStatus.TranslationNeeded;

        internal bool IsIncludedStaticMapping(AnalysisResult r) => !r.IsExcluded && r.MatchStatus == MatchStatus.StaticMapping;

        internal bool IsIncludedMissing(AnalysisResult r) => !r.IsExcluded && r.MatchStatus is MatchStatus.MissingInSource or MatchStatus.MissingRequired or MatchStatus.MissingOptional;

        internal bool IsIncludedNoSpecValues(AnalysisResult r) => !r.IsExcluded && r.MatchStatus == MatchStatus.NoSpecValues;

        internal bool IsExcluded(AnalysisResult r) => r.IsExcluded;
    }
}
