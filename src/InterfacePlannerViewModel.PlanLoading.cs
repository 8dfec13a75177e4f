/*
 * Fills the planner screen from storage and rebuilds it from a fresh extraction. OpenPlanAsync
 * loads the plan, hooks change handlers on each event type and each result, builds source file
 * sets for selected event types only, and fills gaps in each analysis result from the extracted
 * field with the same path. It then picks the starting step from how far the plan has progressed.
 * RefreshPlanAsync captures the stored event type settings by name, deletes old fields and
 * results, runs extraction, copies the settings back onto matching event types and saves the plan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace WelviRo;

/// <summary>
/// ViewModel for the Interface Planner tool. Manages interface plans, event types
/// and source file uploads. Handles multi-step workflow with analysis and result tracking.
/// </summary>
public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Loads the stored plan and fills event types, spec documents, extracted fields,
    /// example messages, source file sets and analysis results.
    /// </summary>
    internal async Task OpenPlanAsync(InterfacePlan plan)
    {
        // If the plan cannot be loaded, the method returns before clearing anything, so the screen
        // keeps its previous contents.
        activePlan = await planRepository.LoadPlanAsync(plan.Id);
        if (activePlan == null) return;

        InterfacePlanName = activePlan.Name;
        Description = activePlan.Description;

        EventTypes.Clear();
        foreach (var et in activePlan.EventTypes)
        {
            et.PropertyChanged += OnPlanDataChanged;
            EventTypes.Add(et);
        }

        SpecDocuments.Clear();
        foreach (var document in await planRepository.LoadSpecDocumentsAsync(activePlan.Id))
            SpecDocuments.Add(document);

        ExtractedFields.Clear();
        foreach (var field in await planRepository.LoadSpecFieldsAsync(activePlan.Id, null))
            ExtractedFields.Add(field);

        ExtractedExamples.Clear();
        foreach (var example in await planRepository.LoadExampleMessagesAsync(activePlan.Id))
            ExtractedExamples.Add(example);

        SourceFileSets.Clear();
        // Only selected event types get a file set; each set loads its files by plan and event
        // type id.
        foreach (var et in EventTypes.Where(e => e.IsSelected))
        {
            var set = new EventTypeSourceFiles(et);
            // Load source files for this event type
            foreach (var file in await planRepository.LoadSourceFilesAsync(activePlan.Id, et.Id))
                set.Files.Add(file);
            // Runs after all files are added, so the total covers the whole set.
            set.UpdateTotalMessageCount();
            SourceFileSets.Add(set);
        }

        Results.Clear();
        var results = await planRepository.LoadAnalysisResultsAsync(activePlan.Id, null);

        // Matching ignores case, and the first field wins on duplicates: if both "PID-3" and
        // "pid-3" exist, only the earlier one is kept.
        var fieldsByPath = new Dictionary<string, SpecField>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in ExtractedFields)
        {
            if (!fieldsByPath.ContainsKey(field.FieldPath))
                fieldsByPath[field.FieldPath] = field;
        }

        // A result starts a new group header only when its segment differs from the previous one.
        // This relies on the sorted order keeping each segment's results together.
        string? lastSegment = null;
        foreach (var result in SourceAnalyzer.SortBySegmentOrder(results))
        {
            // The segment is the text before the first '-', so "PID-3" gives "PID".
            var segment = result.FieldPath.Split('-')[0];
            if (segment != lastSegment)
            {
                result.SegmentGroupHeader = segment + Resources2.UiStrings.aFm() + (result.SegmentName ?? Hl7FieldNames.GetSegmentName(segment));
                lastSegment = segment;
            }

            if (fieldsByPath.TryGetValue(result.FieldPath, out var specField))
            {
                // These assignments only fill missing values and never overwrite what the analysis
                // stored.
                result.SegmentName ??= Hl7FieldNames.GetSegmentName(specField.Segment);
                result.DataType ??= specField.DataType;

                // Optionality is replaced only while it still equals the fallback text and the
                // spec says something other than Optional.
                if (result.Optionality == Resources2.UiStrings.Hg() && specField.Optionality != FieldOptionality.Optional)
                {
                    result.Optionality = specField.Optionality switch
                    {
                        FieldOptionality.Required => Resources2.UiStrings.HG(),
                        FieldOptionality.Conditional => Resources2.UiStrings.HH(),
                        FieldOptionality.RequiredButEmpty => Resources2.UiStrings.Hh(),
                        _ => Resources2.UiStrings.Hg()
                    };
                }

                // The spec can only set the repeating flag, never clear it.
                if (specField.IsRepeating)
                    result.IsRepeating = true;
            }

            result.PropertyChanged += OnRefreshPropertyChanged;
            Results.Add(result);
        }

        AnalysisResult.SiblingProvider = EnumerateRelatedResults;
        RebuildConditionalResults();
        RefreshEventFieldGroups();

        // Example: a plan with extracted fields but no staged files and no results opens at step
        // 2.
        highestStepValue = 1;
        CurrentStep = Results.Count > 0 ? 5
            : SourceFileSets.Any(set => set.Files.Count > 0) ? 4
            : ExtractedFields.Count > 0 ? 2
            : 1;

        NotifyCountsChanged();
        OnPropertyChanged(Resources2.UiStrings.aQh());
    }

    /// <summary>
    /// Clears stored spec fields and analysis results, re-runs the AI extraction and
    /// restores the saved settings of each event type before saving the plan.
    /// </summary>
    internal async Task RefreshPlanAsync()
    {
        // Both checks run before anything is deleted, so a failed check leaves stored data intact.
        if (!EnsureLicenseKey()) return;
        if (!await CheckSpecDocumentsReadyAsync()) return;

        var eventTypesByName = new Dictionary<string, PlanEventType>(StringComparer.OrdinalIgnoreCase);
        if (activePlan != null)
        {
            // If loading fails, the map stays empty and extraction still runs, but no settings are
            // restored afterwards.
            try
            {
                foreach (var evt in await planRepository.LoadEventTypesAsync(activePlan.Id))
                {
                    if (!string.IsNullOrEmpty(evt.EventType))
                        eventTypesByName[evt.EventType] = evt;
                }
            }
            catch
            {
            }

            // The saved settings are read before the deletes, so they are captured first.
            try
            {
                await planRepository.DeleteSpecFieldsAsync(activePlan.Id, null);
            }
            catch
            {
            }

            try
            {
                await planRepository.DeleteAnalysisResultsAsync(activePlan.Id);
            }
            catch
            {
            }
        }

        // The on-screen results are cleared even when there is no active plan.
        Results.Clear();
        ConditionalResults.Clear();
        OnPropertyChanged(Resources2.UiStrings.aqB());

        await RunAiExtractionAsync();

        // Extraction refills EventTypes, and each one is matched to saved settings by name,
        // ignoring case. Types with no saved match keep the values extraction gave them.
        foreach (var evt in EventTypes)
        {
            if (!string.IsNullOrEmpty(evt.EventType) && eventTypesByName.TryGetValue(evt.EventType, out var saved))
            {
                evt.Id = saved.Id;
                evt.IsSelected = saved.IsSelected;
                evt.Direction = saved.Direction;
                evt.InboundConnectionName = saved.InboundConnectionName;
                evt.OutboundConnectionName = saved.OutboundConnectionName;
                evt.InterfaceName = saved.InterfaceName;
            }
        }

        // Saving comes last so that the restored settings are stored with the new extraction.
        await SavePlanAsync();
    }
}
