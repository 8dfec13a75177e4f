/*
 * Imports message and spec files into the planner, claims the open plan before a save, and deletes
 * saved plans. A source file is rejected unless its content holds HL7. Its bytes are compressed
 * once, copied to a temp file and streamed to count the messages, and the file is added to its
 * event type. A spec document is capped in size and has its text extracted before it is kept.
 * FetchAiRunResultAsync caches the last claimed plan id and date in pendingText and pendingName,
 * so a repeat claim on the same day skips the store. When a claim is refused, GetRunResultIdAsync
 * turns the holder's plan id into a display label.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;

namespace WelviRo
{
    public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>Display label for a plan id: the template test plan, the default mode when no id
        /// is given, otherwise the plan's name from the loaded plans or, failing that, from the
        /// repository.</summary>
        private async Task<string> GetRunResultIdAsync(string? planId)
        {
            // The offline option's id with the template suffix is tested before the empty check,
            // so this id always gets the fixed label.
            if (planId == $"{AnthropicProviderOption.Offline.Id}{TemplateTestSupport.TemplateTestPlanIdSuffix}")
            {
                return "Template test";
            }
            if (string.IsNullOrEmpty(planId)) return TemplateTestSupport.DefaultModeName;

            // The lookup ignores case. A match whose Name is null also falls through to the
            // repository lookup below.
            var selected = ExistingPlans.FirstOrDefault(p => string.Equals(p.Id, planId, StringComparison.OrdinalIgnoreCase))?.Name;
            if (selected == null)
            {
                try
                {
                    // Every plan summary is loaded on the thread pool. A failure is only logged
                    // and leaves selected null, which ends in the default mode name.
                    var summaries = await Task.Run(() => planRepository.LoadAllPlansAsync(default));
                    selected = summaries.FirstOrDefault(p => string.Equals(p.Id, planId, StringComparison.OrdinalIgnoreCase))?.Name;
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"UpdateLoadedPlanDisplay: {AppLogger.Describe(ex)}");
                }
            }

            // A blank name also yields the default mode. Example: an id matching a plan named "ADT
            // feed" gives the localized plan label, a colon, then "ADT feed".
            return string.IsNullOrWhiteSpace(selected) ? TemplateTestSupport.DefaultModeName : $"{Loc.Str("LblPlanLabel")}: {selected}";
        }

        /// <summary>Adds a source file to the event type, compressing it once at import so it
        /// never needs recompressing at save.</summary>
        internal async Task AddSourceFileAsync(string filePath, EventTypeSourceFiles eventType, CancellationToken ct)
        {
            // Classify the file on its content, not the filename — an HL7 interface file has no
            // extension.
            if (!Hl7StreamReader.FileContainsHl7(filePath))
            {
                // The content check runs before any read, so the caller gets the exception and
                // nothing is added.
                throw new InvalidDataException(
                    "The file is not an HL7 message file (no MSH| messages found).");
            }

            // The file is read into memory once, and these same bytes are both compressed and
            // written to the temp copy.
            var bytes = await File.ReadAllBytesAsync(filePath, ct);
            var compressed = InterfacePlannerRepository.CompressBytes(bytes);

            var messageCount = 0;

            // Write the source file to a temp path FIRST (plain copy), then stream messages off that
            // temp path to count them.
            var tempPath = Path.Combine(Path.GetTempPath(), $"WelviRoImport_{Guid.NewGuid():N}.tmp");

            try
            {
                // Messages are streamed from this copy, not from filePath.
                await File.WriteAllBytesAsync(tempPath, bytes, ct);

                await foreach (var msg in Hl7StreamReader.ReadMessagesAsync(tempPath, ct))
                {
                    // Each message is parsed and then discarded, so only the count is kept.
                    _ = msg; // parse to validate; only the count is kept
                    messageCount++;
                }
            }
            finally
            {
                // This runs even when reading throws or is cancelled. A failed delete is ignored
                // and can leave the temp file behind.
                try { File.Delete(tempPath); } catch { /* best effort */ }
            }

            // If the stream yields no messages, the file is rejected here and the event type is
            // left unchanged.
            if (messageCount == 0)
            {
                throw new InvalidDataException("No HL7 messages found in the file.");
            }

            // With no open plan, PlanId falls back to the localized unknown text.
            var sourceEntity = new SourceFile
            {
                PlanId = activePlan?.Id ?? Loc.Str("MsgUnknown"),
                EventTypeId = eventType.EventType.Id,
                FileName = Path.GetFileName(filePath),
                FileDataCompressed = compressed,
                MessageCount = messageCount
            };

            eventType.Files.Add(sourceEntity);
            // The total is recomputed only after the add, so it includes the new file.
            eventType.UpdateTotalMessageCount();

            OnPropertyChanged(nameof(CanGoNext));
        }

        /// <summary>Loads a spec document and extracts its text. Both the file bytes and the
        /// extracted text are kept on the spec document.</summary>
        internal async Task AddSpecFileAsync(string filePath, CancellationToken ct)
        {
            // The flag is cleared in finally on every path, including the size-limit return and
            // failures.
            IsExtractingText = true;
            SpecStatus = $"Reading {Path.GetFileName(filePath)}...";
            try
            {
                // Spec documents are expected to be small (a PDF or XLSX of a message
                // specification); anything this size is wrong, not just slow. A missing or
                // privileged file throws; treat it as "file not usable" rather than crashing.
                var info = new FileInfo(filePath);
                // The limit is 8 × 1024 × 1024 = 8,388,608 bytes. For example, a 12,582,912-byte
                // file is reported as "12.0 MB".
                if (info.Length > 8L * 1024 * 1024)
                {
                    SpecStatus = $"Failed to read file: file too large ({info.Length / (1024.0 * 1024.0):F1} MB; spec documents are expected to be a few MB at most).";
                    return;
                }

                var bytes = await File.ReadAllBytesAsync(filePath, ct);
                var docType = SpecDocumentParser.GetDocumentType(filePath);

                SpecStatus = "Extracting text...";
                var extractedText = await SpecDocumentParser.ExtractTextAsync(bytes, docType, ct);

                var specDoc = new SpecDocument
                {
                    PlanId = activePlan?.Id ?? Loc.Str("MsgUnknown"),
                    FileName = Path.GetFileName(filePath),
                    FileType = docType,
                    FileData = bytes,
                    ExtractedText = extractedText
                };
                // The document is added only after extraction succeeds, so a failure leaves
                // SpecDocuments unchanged.
                SpecDocuments.Add(specDoc);

                SpecStatus = $"{specDoc.FileName}: {Pluralizer.FormatWithCount(extractedText.Length, "character", null)} ready.";

                OnPropertyChanged(Loc.Str("StatusSpecsUpdated"));
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, ends as a status message, and the
                // caller never sees it.
                SpecStatus = $"Failed to read file: {ex.Message}";
            }
            finally
            {
                IsExtractingText = false;
            }
        }

        /// <summary>
        /// Claims the current plan id before a write to the planner database. A plan id already
        /// claimed on the same date is reused without asking again; otherwise the claim is made
        /// against the store, and a refused claim yields a different run id.
        /// </summary>
        private async Task<AllowanceDecision> FetchAiRunResultAsync(CancellationToken cancellationToken)
        {
            if (activePlan == null)
            {
                // A plan is created as a side effect, so a claim always has an id.
                activePlan = new InterfacePlan();
            }

            var requestedPlanId = activePlan.Id;
            var sessionDate = aiService.LocalDate;
            // A new claim is needed when either the plan id or the local date differs from the
            // cached claim. For example, the same id claimed yesterday is claimed again today.
            var planChanged = requestedPlanId != pendingText || sessionDate != pendingName;

            if (!planChanged)
            {
                // The plan id is set on the service even when the cache is hit.
                aiService.PlannerPlanId = requestedPlanId;
                return new AllowanceDecision(true, null, null);
            }

            var claim = await aiService.ClaimPlannerRunAsync(
                apiKey ?? Loc.Str("MsgUnknown"),
                requestedPlanId,
                cancellationToken);

            switch (claim.Outcome)
            {
                case PlannerRunOutcome.Acquired:
                case PlannerRunOutcome.Reacquired:
                    // The cache is updated only on success, so a refused or failed id is claimed
                    // again on the next call.
                    pendingText = requestedPlanId;
                    pendingName = sessionDate;
                    aiService.PlannerPlanId = requestedPlanId;
                    return new AllowanceDecision(true, null, null);

                case PlannerRunOutcome.Refused:
                    // Some other client holds this planner id; saving would overwrite somebody else's.
                    AppLogger.Info("RefuseClaim: planner run requested result=Refused");
                    // The second value returned is a display label for the holder's plan, not an
                    // id.
                    var newPlanId = await GetRunResultIdAsync(claim.RunPlanId);

                    return new AllowanceDecision(false, newPlanId, null);

                // Any other outcome denies the save, using the claim's message or a default text.
                default:
                    // Better to report than to save blind into a database whose ownership we could
                    // not establish.
                    return new AllowanceDecision(false, null,
                        claim.Message ?? "The settings store is locked by another process.");
            }
        }

        /// <summary>Deletes a saved plan; when it is the open plan, a new plan is started.</summary>
        internal async Task DeletePlanAsync(InterfacePlan plan)
        {
            // The repository delete runs first. If it throws, the list and the open plan are left
            // as they were.
            await planRepository.DeletePlanAsync(plan.Id, default);
            ExistingPlans.Remove(plan);
            // The open plan's id is checked before NewPlan replaces it.
            if (activePlan?.Id == plan.Id)
            {
                NewPlan();
            }
        }
    }
}
