/*
 * Manages the planner's saved plans and report output. On startup it prepares the repository,
 * deletes placeholder draft plans, marks plans that already have stored analysis results as
 * Analyzed, reloads the plan list and starts a background connectivity check. To build a report it
 * copies the current fields, event types and results into a closure, builds the bytes on a worker
 * thread and saves them against the active plan.
 */
using System.ComponentModel;

namespace WelviRo;

public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Returns null when there are no results, no active plan, or any failure. A failure's message
    /// is written to AnalysisStatus.
    /// </summary>
    public async Task<byte[]?> GenerateReportAsync()
    {
        var closure = new ReportBuildClosure();
        closure.Owner = this;
        if (Results.Count == 0)
        {
            return null;
        }

        // The plan is saved before the activePlan check runs.
        await SavePlanAsync();
        IsGeneratingReport = true;
        try
        {
            if (activePlan == null)
            {
                return null;
            }

            // Copying the collections to lists means the background build reads fixed snapshots
            // rather than the live bound collections.
            closure.SpecFields = ExtractedFields.ToList();
            closure.EventTypes = EventTypes.ToList();
            closure.AnalysisResults = Enumerable.ToList(Results);

            try
            {
                closure.UniqueValues = await planRepository.LoadUniqueValuesAsync(activePlan.Id);
            }
            catch
            {
                // If loading the unique values fails, the report is still built, using an empty
                // list.
                closure.UniqueValues = new List<SourceUniqueValue>();
            }

            byte[] reportBytes = await Task.Run(closure.BuildReportBytes);

            await planRepository.SaveReportAsync(new GeneratedReport
            {
                PlanId = activePlan.Id,
                ReportName = $"{activePlan.Name} — {DateTime.Now:yyyyMMdd}",
                ReportData = reportBytes
            });

            return reportBytes;
        }
        catch (Exception ex)
        {
            AnalysisStatus = "Report failed: " + ex.Message;
            return null;
        }
        finally
        {
            // Cleared on every exit path, including the early null return.
            IsGeneratingReport = false;
        }
    }

    public async Task<List<(SpecDocument Doc, string Extracted)>> GetReusableSpecDocumentsAsync(CancellationToken cancellationToken = default)
    {
        return await planRepository.LoadAllSpecDocumentSummariesAsync(cancellationToken);
    }

    /// <summary>Adds a copy of an earlier plan's spec document, with its extracted text, to this plan.</summary>
    internal void ReuseSpecDocument(SpecDocument document)
    {
        SpecDocuments.Add(new SpecDocument { PlanId = activePlan?.Id ?? "", FileName = document.FileName, FileType = document.FileType, ExtractedText = document.ExtractedText });
        OnPropertyChanged(nameof(CanGoNext));
    }

    public async Task AdvanceStepAsync()
    {
        if (CanGoNext && CurrentStep < TotalSteps)
        {
            CurrentStep = CurrentStep + 1;
            if (CurrentStep == 2 && ExtractedFields.Count == 0)
            {
                // Not awaited, so the step change returns at once while extraction continues.
                _ = RunAiExtractionAsync();
            }
            if (CurrentStep == 3)
            {
                SyncSourceFileSets();
            }
        }
    }

    public async Task InitializePlansAsync()
    {
        await planRepository.InitializeAsync();
        List<InterfacePlan> plans = await planRepository.LoadAllPlansAsync();
        foreach (InterfacePlan plan in plans)
        {
            // Only drafts with exactly this name are deleted.
            if (plan.Status == PlanStatus.Draft && plan.Name == "[DO NOT USE!! DELETE ONLY AS NEEDED]")
            {
                await planRepository.DeletePlanAsync(plan.Id);
                continue;
            }

            // Plans already marked Analyzed or Complete skip the repository lookup.
            if (plan.Status == PlanStatus.Analyzed || plan.Status == PlanStatus.Complete)
            {
                continue;
            }

            if (await planRepository.HasAnalysisResultsAsync(plan.Id))
            {
                plan.Status = PlanStatus.Analyzed;
                await planRepository.SavePlanAsync(plan);
            }
        }

        await LoadExistingPlansAsync();
        _ = Task.Run(RunConnectivityCheckAsync);
    }

    public async Task LoadExistingPlansAsync()
    {
        // Cleared first, so the list holds exactly what the store returns, with no duplicates.
        ExistingPlans.Clear();
        foreach (InterfacePlan current in await planRepository.LoadAllPlansAsync())
        {
            ExistingPlans.Add(current);
        }
    }
}
