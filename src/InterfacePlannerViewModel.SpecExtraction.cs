/*
 * Runs spec extraction for the open plan and copies a stored spec document into it.
 * ExtractFromSpecAsync records the current event types by name and clears stored and on-screen
 * results. It then runs the extraction on a worker thread over the joined text of all spec
 * documents and fills EventTypes, ExtractedFields and ExtractedExamples while writing a progress
 * log. Last, it puts the user's per-event settings back from that record. ReuseSpecDocumentAsync
 * loads a document by id and appends a copy to SpecDocuments, so a later extraction includes its
 * text.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;
using Microsoft.Win32;
using UiStrings = Resources2.UiStrings;


namespace WelviRo;

public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// If apiKey is null, there are no spec documents, or the readiness check fails, the method
    /// returns before anything is cleared, so earlier results stay on screen.
    /// </summary>
    private async Task ExtractFromSpecAsync()
    {
        if (apiKey == null || SpecDocuments.Count == 0)
            return;
        if (!await CheckSpecDocumentsReadyAsync())
            return;

        // The record is taken before EventTypes is cleared below. Keys ignore case, so a
        // re-extracted "adt^a01" matches a saved "ADT^A01". Empty names are skipped, and with
        // duplicate names the last one in the list wins.
        var existingByEventType = new Dictionary<string, PlanEventType>(StringComparer.OrdinalIgnoreCase);
        foreach (var et in EventTypes)
        {
            if (!string.IsNullOrEmpty(et.EventType))
                existingByEventType[et.EventType] = et;
        }

        if (activePlan != null)
        {
            // Failures deleting stored spec fields or analysis results are caught and ignored, so
            // extraction goes on either way.
            try { await planRepository.DeleteSpecFieldsAsync(activePlan.Id, null, CancellationToken.None); } catch { }
            try { await planRepository.DeleteAnalysisResultsAsync(activePlan.Id, CancellationToken.None); } catch { }
        }

        Results.Clear();
        ConditionalResults.Clear();
        OnPropertyChanged(UiStrings.aqB());
        OfferAdvancedRetry = false;
        IsExtracting = true;
        ExtractedFields.Clear();
        EventFieldGroups.Clear();
        ExtractedExamples.Clear();
        EventTypes.Clear();
        aiLogBuilder.Clear();
        OnPropertyChanged(UiStrings.aQo());
        // Any run still in progress is cancelled before the source is replaced, so only the newest
        // run's token stays live.
        cancellationSource?.Cancel();
        cancellationSource = new CancellationTokenSource();
        try
        {
            var closure = new AdvancedExtractionClosure { Owner = this, CancelSignal = cancellationSource.Token };
            var log = aiLogBuilder;
            log.AppendLine(UiStrings.al());
            log.AppendLine(UiStrings.Bjd());
            log.AppendLine(UiStrings.BjE());
            log.AppendLine(UiStrings.Bje());
            log.AppendLine(UiStrings.BjF());
            log.AppendLine(UiStrings.Bjf());
            log.AppendLine(UiStrings.BjG());
            log.AppendLine(UiStrings.al());
            log.AppendLine(UiStrings.Bjg());
            log.AppendLine(UiStrings.BjH());
            log.AppendLine(UiStrings.Bjh());
            log.AppendLine(UiStrings.BjI());
            log.AppendLine(UiStrings.Bji());
            log.AppendLine(UiStrings.BjJ());
            log.AppendLine(UiStrings.al());
            OnPropertyChanged(UiStrings.aQo());
            AppendAiLog(UiStrings.Bjj());
            AppendAiLog(UiStrings.BjK());
            AppendAiLog(UiStrings.al());
            // Only documents with extracted text are joined, so a document whose text came out
            // empty adds no blank block to the input.
            closure.ExtractionText = string.Join(UiStrings.Bjk(), SpecDocuments.Where(d => !string.IsNullOrEmpty(d.ExtractedText)).Select(d => d.ExtractedText));
            // Progress is created on the calling thread, so OnExtractionProgress callbacks are
            // posted back to that context.
            closure.ProgressReporter = new Progress<SpecExtractionProgress>(OnExtractionProgress);
            // The token given to Task.Run only stops the work from starting. Once it has started,
            // stopping relies on the closure watching CancelSignal.
            SpecExtractionResult result = await Task.Run(() => closure.RunAdvancedExtraction(), closure.CancelSignal);

            AppendAiLog(UiStrings.al());
            AppendAiLog(UiStrings.BjL());
            AppendAiLog(UiStrings.al());
            // When no plan is open, items are tagged with UiStrings.al() instead of a plan id.
            string planId = activePlan?.Id ?? UiStrings.al();
            if (result.DiscoveredEventTypes.Count > 0)
            {
                AppendAiLog($"{UiStrings.Bjl()}{result.DiscoveredEventTypes.Count}{UiStrings.BjM()}{(result.DiscoveredEventTypes.Count == 1 ? UiStrings.iB() : UiStrings.Bjm())}{UiStrings.BjN()}");
                foreach (var et in result.DiscoveredEventTypes)
                {
                    // Both this check and the 150 ms delay below take the token. Cancelling
                    // partway through stops the listing and jumps to the cancellation handler,
                    // leaving a partial list in EventTypes.
                    closure.CancelSignal.ThrowIfCancellationRequested();
                    et.PlanId = planId;
                    // OnSourceChanged is subscribed so later edits to each event type reach this
                    // view model.
                    et.PropertyChanged += OnSourceChanged;
                    EventTypes.Add(et);
                    string triggers = et.TriggerEvents.Count > 0 ? string.Join(UiStrings.aK(), et.TriggerEvents) : UiStrings.Bjn();
                    AppendAiLog($"{UiStrings.BjO()}{et.EventType}{UiStrings.aFm()}{et.DisplayName ?? UiStrings.al()}{UiStrings.Bjo()}{triggers}{UiStrings.ai()}");
                    await Task.Delay(150, closure.CancelSignal);
                }
                AppendAiLog(UiStrings.BjP());
            }

            if (result.Fields.Count > 0)
            {
                // Fields are sorted by first message type, then by SegmentOrder, then by field and
                // component index. Fields with no message types sort under an empty key, which
                // puts them first. For example, PID-5.2 comes before PID-7.1 because 5 < 7, and
                // PID-5.1 comes before PID-5.2 by component.
                var ordered = result.Fields
                    .OrderBy(f => f.MessageTypes?.FirstOrDefault() ?? string.Empty).ThenBy(f => SegmentOrder(f.Segment)).ThenBy(f => f.FieldIndex).ThenBy(f => f.ComponentIndex).ToList();
                AppendAiLog($"{UiStrings.Bjp()}{ordered.Count}{UiStrings.FK()}{(ordered.Count == 1 ? UiStrings.Bjq() : UiStrings.BjQ())}{UiStrings.BjN()}");
                string? lastMsg = null;
                string? lastSeg = null;
                foreach (var f in ordered)
                {
                    closure.CancelSignal.ThrowIfCancellationRequested();
                    f.PlanId = planId;
                    // Defaults are applied before the field is added, so the collection never
                    // shows a field without them.
                    ApplyFieldDefaults(f);
                    ExtractedFields.Add(f);
                    // Group header when the message type changes…
                    string msgKey = f.MessageTypes is { Count: > 0 } ? string.Join(UiStrings.aI(), f.MessageTypes) : UiStrings.aQs();
                    // lastSeg is reset here so the first segment of a new message type always gets
                    // a header, even when it repeats the previous block's segment.
                    if (msgKey != lastMsg)
                    {
                        AppendAiLog(UiStrings.al());
                        AppendAiLog(UiStrings.BjR() + msgKey + UiStrings.Bjr());
                        lastMsg = msgKey;
                        lastSeg = null;
                    }

                    // …or when the segment changes within that message type, so a
                    // long combined list still reads as separated blocks per segment.
                    if (f.Segment != lastSeg)
                    {
                        AppendAiLog($"{UiStrings.BjS()}{f.Segment}{UiStrings.aJ()}{Hl7FieldNames.GetSegmentName(f.Segment)}{UiStrings.Bjs()}");
                        lastSeg = f.Segment;
                    }

                    // FieldPath is left-aligned in 12 columns so the field names line up in the
                    // log.
                    AppendAiLog($"{UiStrings.BjT()}{f.FieldPath,-12}{UiStrings.FK()}{f.FieldName ?? UiStrings.al()}");
                }
                AppendAiLog(UiStrings.BjP());
            }

            foreach (var ex in result.ExampleMessages)
            {
                ex.PlanId = planId;
                ExtractedExamples.Add(ex);
            }

            // Re-apply any per-event settings the user may have already saved
            // so a re-extract doesn't wipe them.
            foreach (var et in EventTypes)
            {
                // Event types are matched by name, ignoring case. The saved Id carries over, so
                // the new object takes the old one's identity along with its selection, direction,
                // connection names and interface name. New event types keep their extracted
                // values. This only runs after a run that finishes without error.
                if (!string.IsNullOrEmpty(et.EventType) && existingByEventType.TryGetValue(et.EventType, out var prev))
                {
                    et.Id = prev.Id; et.IsSelected = prev.IsSelected; et.Direction = prev.Direction;
                    et.InboundConnectionName = prev.InboundConnectionName; et.OutboundConnectionName = prev.OutboundConnectionName;
                    et.InterfaceName = prev.InterfaceName;
                }
            }

            AppendAiLog(UiStrings.al());
            AppendAiLog(UiStrings.Bjt() + Pluralizer.FormatWithCount(result.Fields.Count, UiStrings.aFR(), null) + UiStrings.aK() + Pluralizer.FormatWithCount(result.DiscoveredEventTypes.Count, UiStrings.BEg(), null));
            ExtractionStatus = $"{UiStrings.BjU()}{Pluralizer.FormatWithCount(result.Fields.Count, UiStrings.aFR(), null)}{UiStrings.aK()}{Pluralizer.FormatWithCount(result.DiscoveredEventTypes.Count, UiStrings.BEg(), null)}{UiStrings.aK()}{Pluralizer.FormatWithCount(result.ExampleMessages.Count, UiStrings.Bju(), null)}";
            ExtractionProgress = 1.0;
            // Groups are rebuilt once from the finished collections, because EventFieldGroups was
            // cleared at the start.
            RefreshEventFieldGroups();
            OnPropertyChanged(UiStrings.aml());
        }
        catch (OperationCanceledException)
        {
            // Cancellation from Task.Run, the per-item checks or Task.Delay ends up here. Whatever
            // was added so far stays in the collections.
            ExtractionStatus = UiStrings.BjV();
        }
        catch (Exception ex)
        {
            // Any other failure shows its message in both the status and the log.
            ExtractionStatus = UiStrings.Bjv() + ex.Message;
            AppendAiLog(UiStrings.BHo() + ex.Message);
        }
        finally
        {
            // The busy flag is cleared on success, failure and cancellation alike.
            IsExtracting = false;
        }
    }

    /// <summary>
    /// A new SpecDocument is built with the stored file and extracted text but with the active
    /// plan's id, and no id is taken from the source. The loaded document itself is left unchanged.
    /// </summary>
    private async Task ReuseSpecDocumentAsync(string specDocumentId, CancellationToken cancellationToken)
    {
        IsExtractingText = true;
        SpecStatus = UiStrings.BjW();
        try
        {
            var source = await planRepository.LoadSpecDocumentByIdAsync(specDocumentId, cancellationToken);
            if (source == null)
            {
                // An unknown id is reported in SpecStatus instead of being thrown.
                SpecStatus = UiStrings.Bjw();
                return;
            }

            var copy = new SpecDocument
            {
                PlanId = activePlan?.Id ?? UiStrings.al(),
                FileName = source.FileName,
                FileType = source.FileType,
                FileData = source.FileData,
                ExtractedText = source.ExtractedText
            };
            SpecDocuments.Add(copy);
            // The count is the extracted text's length in characters, or zero when there is no
            // text. For example, 12,000 characters of text gives a count of 12000.
            SpecStatus = $"{UiStrings.BjX()}{copy.FileName}{UiStrings.aJ()}{Pluralizer.FormatWithCount(copy.ExtractedText?.Length ?? 0, UiStrings.aow(), null)}{UiStrings.Bjx()}";
            OnPropertyChanged(UiStrings.aml());
        }
        catch (Exception ex)
        {
            SpecStatus = UiStrings.avF() + ex.Message;
        }
        finally
        {
            IsExtractingText = false;
        }
    }
}
