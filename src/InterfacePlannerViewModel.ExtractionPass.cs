/*
 * Runs one specification extraction pass for the planner and streams its progress into a log and
 * status properties. The text of every processed document is joined and handed first to a rule
 * engine; a good enough yield is kept and enriched per event type, while a poor one is handed
 * whole to the extraction service. Either path yields one result whose event types, fields and
 * examples are then copied into the bound collections one at a time with short delays, stamped
 * with the active plan id. A single cancellation source is shared between runs, so starting a new
 * pass cancels the one before it. IsExtracting is raised for the whole pass and always cleared at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ApiPayloads;
using UiStrings = Resources2.UiStrings;

namespace WelviRo;

public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
{
        /// <summary>
        /// Extracts structured specifications from the selected documents: first runs the
        /// rule-based extractor; when it finds at least 5 fields in at least one section, the
        /// fields of each documented event type are enriched with acceptable values, value
        /// tables and notes. Otherwise it falls back to AI extraction.
        /// The result populates <see cref="ExtractedFields"/>,
        /// <see cref="EventTypes"/>, and <see cref="ExtractedExamples"/>.
        /// </summary>
        public async Task ExtractFromDocumentAsync()
        {
            // Both checks return before anything is cleared, so the results of an earlier pass
            // stay visible when there are no documents or no valid licence key.
            if (SpecDocuments.Count == 0 || !EnsureLicenseKey()) return;
            if (!await CheckSpecDocumentsReadyAsync()) return;

            // Everything the view shows from a previous pass is cleared here, before any work
            // starts, so a failed or cancelled pass leaves empty collections rather than mixed old
            // and new data.
            IsExtracting = true;
            OfferAdvancedRetry = false;
            ExtractedFields.Clear();
            EventFieldGroups.Clear();
            ExtractedExamples.Clear();
            EventTypes.Clear();
            aiLogBuilder.Clear();
            // Cancelling the old source lets a pass that is still running stop at its next
            // cancellation check, while this pass keeps its own fresh token in ct.
            cancellationSource?.Cancel();
            cancellationSource = new CancellationTokenSource();
            var ct = cancellationSource.Token;
            var passSource = cancellationSource;
            extractionPassSource = passSource;

            try
            {
                // The log builder is written directly here and the change is announced once
                // afterwards, rather than going through AppendAiLog for each of these lines.
                aiLogBuilder.AppendLine(UiStrings.EmptyText());

                // ── Show what we're sending to Claude ──
                aiLogBuilder.AppendLine(UiStrings.EqualsRule());
                aiLogBuilder.AppendLine(UiStrings.OutboundPayl());
                aiLogBuilder.AppendLine(UiStrings.EqualsRuleEnd());
                aiLogBuilder.AppendLine(UiStrings.SystemPromptR());
                aiLogBuilder.AppendLine(UiStrings.Ahl7SpecificAn());
                aiLogBuilder.AppendLine(UiStrings.Youareanhl7inte());
                aiLogBuilder.AppendLine(UiStrings.EmptyText());
                aiLogBuilder.AppendLine(UiStrings.ExtractTheFolloE());
                aiLogBuilder.AppendLine(UiStrings.Foreachfieldint());
                aiLogBuilder.AppendLine(UiStrings.UserMessageEx());
                aiLogBuilder.AppendLine(UiStrings.HereSTheFulld());
                aiLogBuilder.AppendLine(UiStrings.ParseThisFulld());
                aiLogBuilder.AppendLine(UiStrings.DocumentContent());
                aiLogBuilder.AppendLine(UiStrings.EmptyText());
                OnPropertyChanged(UiStrings.AiLogPropertyName());
                AppendAiLog(UiStrings.DocumentsHeader());

                // Only documents whose IsProcessed flag is set take part; their order in
                // SpecDocuments is the order in which their text is joined.
                var selectedDocsForAi = SpecDocuments.Where(d => d.IsProcessed).ToList();
                AppendAiLog($"{UiStrings.UsingSelectedPrefix()}{selectedDocsForAi.Count}{UiStrings.Space()}{(selectedDocsForAi.Count == 1 ? UiStrings.DocumentSingular() : UiStrings.DocumentPlural())}{UiStrings.UsingSelectedSuffix()}");
                foreach (var doc in selectedDocsForAi)
                    AppendAiLog(UiStrings.DocumentBullet() + doc.FileName + UiStrings.Separator() + Pluralizer.FormatWithCount(doc.ExtractedText.Length, UiStrings.CharacterNoun(), null));

                // If every chosen document has empty or whitespace text, the pass stops with an
                // error status; the return still runs the finally block, so IsExtracting is reset.
                var combinedText = string.Join(UiStrings.PagSep(), selectedDocsForAi.Select(d => d.ExtractedText));
                if (string.IsNullOrWhiteSpace(combinedText))
                {
                    ExtractionStatus = UiStrings.ErrNoExtractedText();
                    AppendAiLog(UiStrings.ErrorNoSelectedDocumentText());
                    return;
                }

                AppendAiLog(UiStrings.TotalCharactersPrefix() + Pluralizer.FormatWithCount(combinedText.Length, UiStrings.CharacterNoun(), null) + UiStrings.LineSuffix());
                AppendAiLog(UiStrings.RulebasedExtractio());
                AppendAiLog(UiStrings.DocumentContentP());

                // The progress reporter is used only by the fallback path; Progress<T> posts
                // reports to the synchronization context it was created on.
                var innerProgress = new Progress<SpecExtractionProgress>(HandleExtractionProgress);

                // Stage A — rule-based extraction (handles the common OBR/MSH table-style spec
                // documents fast, deterministically, and without any API spend).
                var ruleOutcome = RuleBasedSpecExtractor.Extract(combinedText);
                AppendAiLog($"{UiStrings.RuleEngineFoundPrefix()}{ruleOutcome.Fields.Count}{UiStrings.Space()}{(ruleOutcome.Fields.Count == 1 ? UiStrings.FieldNoun() : UiStrings.FieldsNoun())}{UiStrings.RuleEngineFoundMiddle()}{ruleOutcome.EventTypes.Count}{UiStrings.Space()}{(ruleOutcome.EventTypes.Count == 1 ? UiStrings.EventTypeNoun() : UiStrings.EventTypePlural())}{UiStrings.LineSuffix()}");

                SpecExtractionResult result;
                // The rule result is kept only when it has at least five fields and at least one
                // section; for example 4 fields in 3 sections, or 12 fields with no sections, go
                // to the fallback.
                if (ruleOutcome.Fields.Count >= 5 && ruleOutcome.Sections.Count >= 1)
                {
                    AppendAiLog(UiStrings.RulebasedPathRul());

                    // Group the documented field rows by event type.
                    var fieldsByEvent = ruleOutcome.Fields
                        .Where(f => !string.IsNullOrWhiteSpace(f.EventType))
                        .GroupBy(f => f.EventType!, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                    // Stage B — enrich rule-based fields, but only for event types where the
                    // rule engine found documented field rows.
                    for (int i = 0; i < ruleOutcome.Sections.Count; i++)
                    {
                        // Checked once per section, so a cancel requested during an enrichment
                        // call takes effect when the next section starts.
                        ct.ThrowIfCancellationRequested();
                        var section = ruleOutcome.Sections[i];
                        // Sections are matched to field groups by event type without regard to
                        // case; a section whose event type has no documented fields is skipped and
                        // its fields are never enriched.
                        if (!fieldsByEvent.TryGetValue(section.EventType, out var evtFields) || evtFields.Count == 0) continue;

                        AppendAiLog($"{UiStrings.EnrichingPrefix()}{section.EventType}{UiStrings.InfoSeparator()}{Pluralizer.FormatWithCount(evtFields.Count, UiStrings.FieldNoun(), null)}{UiStrings.ListSeparator()}{Pluralizer.FormatWithCount(section.Text.Length, UiStrings.SectionCharNoun(), null)}{UiStrings.EnrichingSuffix()}");
                        try
                        {
                            // The token is given only to Task.Run, not to the enrichment call, so
                            // once a call has started it runs to the end.
                            var enriched = await Task.Run(
                                () => aiService.EnrichFieldsAsync(section.Text, section.EventType, evtFields, apiKey, ct, null),
                                ct);
                            // ToDictionary throws on two enriched entries with the same path in
                            // any casing; that exception lands in the catch below, and the whole
                            // section keeps its rule-based values.
                            var byPath = enriched.ToDictionary(e => e.FieldPath, StringComparer.OrdinalIgnoreCase);
                            // The rule-based field objects are updated in place, so the changes
                            // also reach ruleOutcome.Fields, which becomes the result. Enriched
                            // entries whose path matches no existing field are ignored.
                            foreach (var existing in evtFields)
                            {
                                if (byPath.TryGetValue(existing.FieldPath, out var e))
                                {
                                    // Each value is copied only when the enriched entry actually
                                    // has one, so enrichment can add or replace data but never
                                    // blank out what the rule engine found.
                                    if (e.AcceptableValues is { Count: > 0 })
                                        existing.AcceptableValues = e.AcceptableValues;
                                    if (!string.IsNullOrWhiteSpace(e.ValueTable))
                                        existing.ValueTable = e.ValueTable;
                                    if (!string.IsNullOrWhiteSpace(e.Notes))
                                        existing.Notes = e.Notes;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure, including a cancellation raised by Task.Run before the
                            // call starts, is only logged here; a cancellation then surfaces at
                            // the check at the top of the next section.
                            AppendAiLog(UiStrings.EnrichmentFailedPrefix() + section.EventType + UiStrings.EnrichmentFailedSeparator() + ex.Message);
                            // Continue with rule-based fields and advance to next section
                        }
                    }

                    // The rule path never produces example messages, so the examples block further
                    // down only has anything to show after the fallback path.
                    result = new SpecExtractionResult(
                        ruleOutcome.Fields,
                        new List<SpecExampleMessage>(),
                        ruleOutcome.EventTypes,
                        UiStrings.RulebasedHl7V25());
                }
                else
                {
                    // Stage C — fall back to AI extraction when the rule engine found too little
                    AppendAiLog(UiStrings.FallbackPrefix() + Pluralizer.FormatWithCount(ruleOutcome.Fields.Count, UiStrings.FieldNoun(), null) + UiStrings.FallbackSuffix());
                    // The whole joined text goes to the extraction service along with the progress
                    // reporter and the token; its exceptions are not caught locally and end the
                    // pass in the outer handlers.
                    result = await Task.Run(() => aiService.ExtractSpecFieldsAsync(
                        combinedText, apiKey, innerProgress, ct), ct);
                }

                AppendAiLog(UiStrings.EmptyText());
                AppendAiLog(UiStrings.ResponseReceived());
                AppendAiLog(UiStrings.EmptyText());

                // When no plan is active, every added item is stamped with the empty-text value
                // instead of a plan id.
                var planId = activePlan?.Id ?? UiStrings.EmptyText();
                // ExtractionProgress is set in fixed steps: 0.85 for event types, 0.88 to 0.96
                // across fields, and 1.0 at the end.
                if (result.DiscoveredEventTypes.Count > 0)
                {
                    AppendAiLog($"{UiStrings.DiscoveredPrefix()}{result.DiscoveredEventTypes.Count}{UiStrings.DiscoveredMiddle()}{(result.DiscoveredEventTypes.Count == 1 ? UiStrings.EventTypeLabel() : UiStrings.EventTypesLabel())}{UiStrings.CountLineSuffix()}");
                    ExtractionStatus = UiStrings.DiscoveringEventTypesStatus();
                    ExtractionProgress = 0.85;

                    foreach (var evt in result.DiscoveredEventTypes)
                    {
                        ct.ThrowIfCancellationRequested();
                        evt.PlanId = planId;
                        // Each added event type is subscribed to HandleSourceChanged, so later
                        // edits to it raise that handler.
                        evt.PropertyChanged += HandleSourceChanged;
                        EventTypes.Add(evt);
                        var triggers = evt.TriggerEvents.Count > 0 ? string.Join(UiStrings.ListSeparator(), evt.TriggerEvents) : UiStrings.Unknown();
                        AppendAiLog(UiStrings.Bullet() + evt.EventType + UiStrings.NameSeparator() + evt.DisplayName);
                        AppendAiLog(UiStrings.BulletTrigger() + triggers);
                        ExtractionStatus = UiStrings.EventStatusPrefix() + evt.EventType + UiStrings.NameSeparator() + evt.DisplayName;
                        // The delay spaces out additions in the log; because it honours the token,
                        // a cancel during the wait throws OperationCanceledException, which the
                        // outer catch turns into the cancelled status.
                        await Task.Delay(150, ct);
                    }
                    AppendAiLog(UiStrings.SectionDone());
                    AppendAiLog(UiStrings.EmptyText());
                }

                if (result.Fields.Count > 0)
                {
                    AppendAiLog($"{UiStrings.ExtractingFieldsPrefix()}{result.Fields.Count}{UiStrings.Space()}{(result.Fields.Count == 1 ? UiStrings.FieldSingular() : UiStrings.FieldPlural())}{UiStrings.CountLineSuffix()}");
                    ExtractionStatus = UiStrings.ExtractingFieldsStatus();
                    ExtractionProgress = 0.88;

                    string? currentGroup = null;
                    int fieldNum = 0;

                    foreach (var f in result.Fields)
                    {
                        ct.ThrowIfCancellationRequested();

                        f.PlanId = planId;

                        // Defaults are applied before the field is added and logged, so the log
                        // lines and the later counts show the values after defaulting.
                        ApplyFieldDefaults(f);

                        ExtractedFields.Add(f);
                        fieldNum++;

                        // Group by segment header with its readable name
                        if (f.Segment != currentGroup)
                        {
                            if (currentGroup != null)
                                AppendAiLog(UiStrings.EmptyText());
                            var segDisplay = Hl7FieldNames.GetSegmentName(f.Segment);
                            AppendAiLog($"{UiStrings.SegmentHeaderPrefix()}{f.Segment}{UiStrings.InfoSeparator()}{segDisplay}{UiStrings.SegmentHeaderSuffix()}");
                            currentGroup = f.Segment;
                        }

                        // Any optionality other than the three named values is shown as optional.
                        var optText = f.Optionality switch
                        {
                            FieldOptionality.Required => UiStrings.Required(),
                            FieldOptionality.Conditional => UiStrings.OptConditional(),
                            FieldOptionality.RequiredButEmpty => UiStrings.OptRequiredbutempty(),
                            _ => UiStrings.Optional()
                        };

                        // Show field path, field name and optionality
                        var line = $"{UiStrings.FieldLinePrefix()}{f.FieldPath,-12}{UiStrings.Space()}{(f.FieldName ?? UiStrings.EmptyText()),-30}{UiStrings.OptionalityOpen()}{optText}{UiStrings.OptionalityClose()}";

                        if (!string.IsNullOrEmpty(f.DataType))
                            line += UiStrings.DataTypeLine() + f.DataType;

                        AppendAiLog(line);

                        // Show what acceptable values were found
                        if (f.AcceptableValues is { Count: > 0 })
                        {
                            // For example, 8 values are shown as the first five followed by a note
                            // that 3 more exist; five or fewer are all listed.
                            var avPreview = f.AcceptableValues.Count > 5
                                ? string.Join(UiStrings.ListSeparator(), f.AcceptableValues.Take(5)) + $"{UiStrings.MoreValuesPrefix()}{f.AcceptableValues.Count - 5}{UiStrings.MoreValuesSuffix()}"
                                : string.Join(UiStrings.ListSeparator(), f.AcceptableValues);
                            AppendAiLog(UiStrings.BulletVALUES() + avPreview);
                        }

                        if (!string.IsNullOrEmpty(f.Notes))
                            AppendAiLog(UiStrings.BulletNotes() + f.Notes);

                        ExtractionStatus = $"{UiStrings.FieldStatusPrefix()}{fieldNum}{UiStrings.CountSeparator()}{result.Fields.Count}{UiStrings.Separator()}{f.FieldPath}{UiStrings.NameSeparator()}{f.FieldName}";
                        // The multiplication comes first and is done in double, so no integer
                        // division occurs: with 10 fields, field 5 gives 0.88 + 0.04 = 0.92, and
                        // the last field gives 0.96.
                        ExtractionProgress = 0.88 + 0.08 * fieldNum / result.Fields.Count;

                        // The pause happens only on every third field, which keeps long field
                        // lists from taking too long while the display still advances.
                        if (fieldNum % 3 == 0)
                            await Task.Delay(30, ct);
                    }
                    AppendAiLog(UiStrings.FieldsDone());
                    AppendAiLog(UiStrings.SectionDone());
                    AppendAiLog(UiStrings.EmptyText());
                }

                if (result.ExampleMessages.Count > 0)
                {
                    AppendAiLog($"{UiStrings.ExamplesPrefix()}{result.ExampleMessages.Count}{UiStrings.Space()}{(result.ExampleMessages.Count == 1 ? UiStrings.ExampleMessageSingular() : UiStrings.ExampleMessagePlural())}{UiStrings.CountLineSuffix()}");
                    ExtractionStatus = UiStrings.ExtractingExamplesStatus();

                    foreach (var ex in result.ExampleMessages)
                    {
                        ct.ThrowIfCancellationRequested();
                        ex.PlanId = planId;
                        ExtractedExamples.Add(ex);
                        AppendAiLog(UiStrings.Bullet() + (ex.Description ?? UiStrings.SampleMessageCaps()));
                        // A raw message longer than 80 characters is cut to its first 80 with an
                        // ellipsis added; the full message is still kept in ExtractedExamples.
                        var truncated = ex.RawMessage.Length > 80
                            ? ex.RawMessage.Substring(0, 80) + UiStrings.Ellipsis()
                            : ex.RawMessage;
                        AppendAiLog(UiStrings.BulletMessage() + truncated);
                        await Task.Delay(100, ct);
                    }
                    AppendAiLog(UiStrings.SectionDone());
                    AppendAiLog(UiStrings.EmptyText());
                }

                AppendAiLog(UiStrings.SummaryRule());
                AppendAiLog(UiStrings.ExtractionComple());
                AppendAiLog($"{UiStrings.SummaryFieldsPrefix()}{result.Fields.Count}");
                AppendAiLog($"{UiStrings.SummaryEventsPrefix()}{result.DiscoveredEventTypes.Count}");
                AppendAiLog($"{UiStrings.SummaryExamplesPrefix()}{result.ExampleMessages.Count}");
                // Both counts read the result's field objects after defaults were applied, so a
                // default that sets optionality or values affects these totals.
                var requiredCount = result.Fields.Count(f => f.Optionality == FieldOptionality.Required);
                var valuedCount = result.Fields.Count(f => f.AcceptableValues is { Count: > 0 });
                AppendAiLog($"{UiStrings.SummaryRequiredPrefix()}{requiredCount}");
                AppendAiLog($"{UiStrings.SummaryValuesPrefix()}{valuedCount}{UiStrings.SummaryValuesSuffix()}");
                AppendAiLog(UiStrings.SummaryRule());
                AppendAiLog(UiStrings.EmptyText());
                AppendAiLog(UiStrings.Extractioncomplet());
                ExtractionStatus = $"{UiStrings.ExtractedStatusPrefix()}{Pluralizer.FormatWithCount(result.Fields.Count, UiStrings.FieldNoun(), null)}{UiStrings.ListSeparator()}{Pluralizer.FormatWithCount(result.DiscoveredEventTypes.Count, UiStrings.EventTypeNoun(), null)}{UiStrings.ListSeparator()}{Pluralizer.FormatWithCount(result.ExampleMessages.Count, UiStrings.ExampleNoun(), null)}";
                ExtractionProgress = 1.0;

                // The event field groups cleared at the start are rebuilt from the newly filled
                // collections, and then one change notice is raised for the results as a whole.
                RefreshEventFieldGroups();
                OnPropertyChanged(UiStrings.ExtractionResultsPropertyName());

                // Flag a low field yield from a large document.
                if (result.Fields.Count < 5 && combinedText.Length > 5000)
                {
                    AppendAiLog(UiStrings.EmptyText());
                    AppendAiLog(UiStrings.LowFieldExtractio());
                    AppendAiLog($"{UiStrings.LowYieldPrefix()}{Pluralizer.FormatWithCount(result.Fields.Count, UiStrings.FieldNoun(), null)}{UiStrings.LowYieldMiddle()}{Pluralizer.FormatWithCount(combinedText.Length, UiStrings.CharacterNoun(), null)}{UiStrings.LineSuffix()}");
                    AppendAiLog(UiStrings.EitherTheDocument());
                    AppendAiLog(UiStrings.TryUploadingTheSp());
                    // The backing field is set and the notice raised by hand; the flag was cleared
                    // through the property at the start of the pass.
                    offerAdvancedRetryFlag = true;
                    OnPropertyChanged(UiStrings.OfferAdvancedRetryPropertyName());
                }
                else
                {
                    AppendAiLog(UiStrings.EmptyText());
                    AppendAiLog(UiStrings.ExtractionHadSomeT());
                }
            }
            catch (OperationCanceledException)
            {
                // This also catches TaskCanceledException from the delays and from Task.Run, since
                // it derives from OperationCanceledException; the cleared collections may keep
                // whatever was added before the cancel.
                if (ReferenceEquals(extractionPassSource, passSource))
                {
                    ExtractionStatus = UiStrings.Cancelled();
                    AppendAiLog(UiStrings.ExtractionCancelle());
                }
            }
            catch (Exception ex)
            {
                // Any other failure, whether from the rule engine, the fallback service or
                // defaulting, ends the pass with the exception message in both the status and the
                // log.
                ExtractionStatus = UiStrings.CouldNotExtractPrefix() + ex.Message;
                AppendAiLog(UiStrings.ExtractionFailedPrefix() + ex.Message);
            }
            finally
            {
                // The finally block runs on every exit from the try, including the early return
                // for empty text, so the busy flag is never left set.
                if (ReferenceEquals(extractionPassSource, passSource))
                    IsExtracting = false;
            }
        }
}
