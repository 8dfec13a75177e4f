/*
 * Runs the planner's analysis over every event type that has sample files. For each event type it
 * parses the files off the UI thread, stores the unique values it found, compares them with the
 * spec fields for that type and writes a detailed log. It can add AI translation suggestions, then
 * saves the sorted results and adds them to the bound Results list with segment headers. The AI
 * eligibility check runs at most once per run and is shared by all event types. Cancellation and
 * errors end the whole run, and IsAnalyzing is always reset at the end.
 */
using ApiPayloads;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace WelviRo;

public sealed partial class InterfacePlannerViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Processes event sets one after another, and each set saves its own unique values and results
    /// before the next one starts. A cancel or an exception part way through leaves the sets that
    /// already finished in the database and in Results.
    /// </summary>
    public async Task RunAnalysisAsync()
    {
        // Returns before IsAnalyzing is set or Results is cleared, so any earlier results stay on
        // screen.
        if (ExtractedFields.Count == 0)
        {
            AnalysisStatus = App.s("no_spec_fields");
            return;
        }

        IsAnalyzing = true;
        Results.Clear();
        // Cancels the token of any earlier run before replacing it, so a new run stops an older
        // run that is still going.
        cancellationSource?.Cancel();
        cancellationSource = new CancellationTokenSource();
        var ct = cancellationSource.Token;

        try
        {
            // Ensure plan is saved to DB before FK-dependent operations
            await SavePlanAsync();
            // If no plan is active the id falls back to an empty string, and that is passed to
            // every repository call below.
            var planId = activePlan?.Id ?? "";

            // Sets with no files are skipped here and in the loop, so progress counts only the
            // sets that will actually run.
            var totalSets = SourceFileSets.Count(s => s.Files.Count > 0);
            var completedSets = 0;
            AllowanceDecision? eligibility = null;

            foreach (var eventSet in SourceFileSets.Where(s => s.Files.Count > 0))
            {
                ct.ThrowIfCancellationRequested();
                var eventType = eventSet.EventType;
                // Keeps only the first '^' component and upper-cases it. For example, "adt^A08"
                // becomes "ADT".
                var eventCode = eventType.EventType.Split('^')[0].ToUpperInvariant();

                // A field with no EventTypeId applies to every event type, and the others apply
                // only to their own type.
                var routeFields = ExtractedFields.Where(f => string.IsNullOrEmpty(f.EventTypeId) || f.EventTypeId == eventType.Id).ToList();
                // Only when the spec includes MSH-9 at all are the message code (9.1) and trigger
                // (9.2) checks forced to match this event set. Entries are cloned before their
                // values are changed, so ExtractedFields, which every set shares, stays as it was.
                if (routeFields.Any(f => f.Segment == "MSH" && f.FieldIndex == 9))
                {
                    // A RepetitionIndex of 0 or 1 counts as the first repetition.
                    var messageCodeField = routeFields.FirstOrDefault(f => f.Segment == "MSH" && f.FieldIndex == 9 && f.ComponentIndex == 1 && f.RepetitionIndex <= 1);
                    if (messageCodeField != null)
                    {
                        var clone = messageCodeField.Clone();
                        clone.AcceptableValues = new List<string> { eventCode };
                        routeFields[routeFields.IndexOf(messageCodeField)] = clone;
                    }
                    else
                    {
                        // When the spec has MSH-9 but no 9.1 component, a synthetic field is added
                        // for this event type so the message code is still checked.
                        routeFields.Add(new SpecField
                        {
                            PlanId = planId,
                            EventTypeId = eventType.Id,
                            Segment = "MSH",
                            FieldIndex = 9,
                            ComponentIndex = 1,
                            FieldPath = "MSH-9.1",
                            FieldName = App.s("assertion_field_name"),
                            DataType = "ID",
                            AcceptableValues = new List<string> { eventCode }
                        });
                    }

                    var triggerEventField = routeFields.FirstOrDefault(f => f.Segment == "MSH" && f.FieldIndex == 9 && f.ComponentIndex == 2 && f.RepetitionIndex <= 1);
                    if (triggerEventField != null)
                    {
                        var clone = triggerEventField.Clone();
                        // With no trigger events the acceptable values become null instead of an
                        // empty list.
                        clone.AcceptableValues = eventType.TriggerEvents?.Count > 0
                            ? new List<string>(eventType.TriggerEvents!)
                            : null;
                        routeFields[routeFields.IndexOf(triggerEventField)] = clone;
                    }
                    else
                    {
                        routeFields.Add(new SpecField
                        {
                            PlanId = planId,
                            EventTypeId = eventType.Id,
                            Segment = "MSH",
                            FieldIndex = 9,
                            ComponentIndex = 2,
                            FieldPath = "MSH-9.2",
                            FieldName = App.s("assertion_trigger_name"),
                            DataType = "ID",
                            AcceptableValues = eventType.TriggerEvents?.Count > 0
                                ? new List<string>(eventType.TriggerEvents!)
                                : null
                        });
                    }
                }

                // The interface name is shown when there is one, and otherwise the event code.
                AnalysisStatus = string.Format(App.s("analyzing_events"), eventType.InterfaceName ?? eventCode);
                AppendAiLog(App.s("ai_log_header"));
                AppendAiLog($"{App.s("ai_log_event_prefix")}{eventType.InterfaceName ?? eventCode}{App.s("ai_log_code_suffix")}{eventCode})");
                AppendAiLog($"{App.s("ai_log_specfields_prefix")}{eventCode}{App.s("ai_log_using_colon")}{routeFields.Count}");
                AppendAiLog($"{App.s("ai_log_sourcefiles_prefix")}{eventSet.Files.Count}");

                // Shows the fraction of sets done before this one starts. For example, with 4 sets
                // and 2 done this sets 0.5.
                AnalysisProgress = totalSets > 0 ? (double)completedSets / totalSets : 0;

                // Parse source files
                var allUniqueValues = new List<SourceUniqueValue>();
                long totalMessages = 0;
                long totalBytes = 0;

                foreach (var file in eventSet.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    AnalysisStatus = string.Format(App.s("parsing_file"), file.FileName, Pluralizer.FormatWithCount(file.MessageCount, App.s("message_word"), null));
                    AppendAiLog(string.Format(App.s("ai_log_parsing_file"), file.FileName, Pluralizer.FormatWithCount(file.MessageCount, App.s("message_word"), null)));

                    // Progress<T> captures the current synchronization context when it is built,
                    // so OnAnalysisProgress runs back on the UI thread even though parsing runs in
                    // Task.Run.
                    var progress = new Progress<SourceAnalysisProgress>(OnAnalysisProgress);

                    // The token goes to both the parser and Task.Run, so a cancel can stop the
                    // work before it starts or while it runs.
                    var (uniqueValues, msgCount, _) = await Task.Run(
                        () => SourceAnalyzer.ScanUniqueValuesAsync(
                            file.FileDataCompressed, eventCode, routeFields,
                            planId, eventType.Id, progress, ct), ct);
                    long bytes = InterfacePlannerRepository.DecompressBytes(file.FileDataCompressed).LongLength;

                    // Message and byte totals add up across every file in the set, and unique
                    // values from all files go into one list.
                    totalMessages += msgCount;
                    totalBytes += bytes;
                    allUniqueValues.AddRange(uniqueValues);

                    // The per-file count counts distinct field paths and leaves out the TIMING
                    // pseudo-segment entries.
                    AppendAiLog(string.Format(
                        App.s("ai_log_parsed_results"),
                        Pluralizer.FormatWithCount(msgCount, App.s("message_word"), null),
                        bytes.ToString("N0"),
                        eventCode,
                        Pluralizer.FormatWithCount(uniqueValues.Where(v => v.SegmentId != "TIMING").Select(v => v.FieldPath).Distinct().Count(), App.s("configuration_word"), null)
                    ));
                }

                AppendAiLog(string.Format(
                    App.s("ai_log_parsed_totals"),
                    Pluralizer.FormatWithCount(totalMessages, App.s("message_word"), null),
                    totalBytes.ToString("N0"),
                    eventCode));

                // Store unique values in DB
                await planRepository.ReplaceUniqueValuesAsync(planId, eventType.Id, allUniqueValues, ct);

                // At this point the unique values for this event type are already stored, before
                // any comparison runs.
                AnalysisStatus = string.Format(App.s("comparing_fields"), eventCode);
                AppendAiLog(App.s("ai_log_comparing_prefix") + Pluralizer.FormatWithCount(routeFields.Count, App.s("spec_field_word"), null) + App.s("ai_log_ellipsis"));
                AppendAiLog(App.s("ai_log_header"));

                var results = SourceAnalyzer.CompareSpecVsSource(
                    routeFields, allUniqueValues,
                    planId, eventType.Id, eventCode,
                    0,
                    eventType.TriggerEvents);

                // Log each field result in detail
                var currentSegment = "";
                // Writes a segment header each time the segment prefix of FieldPath changes. For
                // example, "PID-3.1" gives "PID".
                foreach (var r in results)
                {
                    var seg = r.FieldPath.Split('-')[0];
                    if (seg != currentSegment)
                    {
                        AppendAiLog($"{App.s("ai_log_segment_prefix")}{seg}{App.s("ai_log_segment_colon")}{r.SegmentName ?? App.s("na")}{App.s("ai_log_segment_suffix")}");
                        currentSegment = seg;
                    }
                    // Any status not listed here is shown as "?".
                    var icon = r.MatchStatus switch
                    {
                        MatchStatus.Match => App.s("ai_icon_match"),
                        MatchStatus.TranslationNeeded => App.s("ai_icon_translation_needed"),
                        MatchStatus.StaticMapping => "  ⏭",
                        MatchStatus.MissingInSource => App.s("ai_icon_missing_in_source"),
                        _ => "  ?"
                    };
                    var rep   = r.IsRepeating    ? App.s("ai_field_indicator_repeating") : "";

                    AppendAiLog($"{App.s("ai_log_field_prefix")}{icon} {r.FieldPath,-12} {r.Optionality} {rep} {r.FieldName ?? ""}");

                    // Repetition ID type names
                    if (r.RepetitionIdTypes is { Count: > 0 })
                    {
                        AppendAiLog($"{App.s("ai_log_rep_id_types_prefix")}{string.Join(App.s("ai_log_list_suffix"), r.RepetitionIdTypes)}");
                    }

                    // Alternative accepted component path (informational only)
                    if (!string.IsNullOrEmpty(r.AlternativeComponentNote))
                    {
                        AppendAiLog($"{App.s("ai_log_alt_component_prefix")}{r.AlternativeComponentNote}");
                    }
                    // Each acceptable spec value is checked against the source values without
                    // regard to case. For example, spec "M" counts as matched when the source only
                    // has "m".
                    if (r.SpecAcceptableValues is { Count: > 0 })
                    {
                        // A result with no source values gives an empty set, so every spec value
                        // is logged as unmatched.
                        var sourceSet = r.SourceUniqueValues != null
                            ? new HashSet<string>(r.SourceUniqueValues, StringComparer.OrdinalIgnoreCase)
                            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var v in r.SpecAcceptableValues)
                        {
                            var vIcon = sourceSet.Contains(v) ? App.s("ai_icon_match") : App.s("ai_icon_translation_needed");
                            AppendAiLog($"{App.s("ai_log_value_prefix")}{vIcon} {v}{(sourceSet.Contains(v) ? App.s("ai_log_value_matched_suffix") : App.s("ai_log_value_unmatched_suffix"))}");
                        }
                    }
                    if (r.MatchStatus == MatchStatus.TranslationNeeded && r.TranslationNotes != null)
                    {
                        // Notes are logged one line per line break, and empty lines are skipped.
                        foreach (var line in r.TranslationNotes.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                        {
                            AppendAiLog($"{App.s("ai_log_alt_component_prefix")}{line}");
                        }
                    }
                    // A required field missing from the source is logged here but removed from the
                    // results further down.
                    if (r.MatchStatus == MatchStatus.MissingInSource)
                    {
                        AppendAiLog(App.s("ai_log_missing_expected"));
                    }
                }
                AppendAiLog(App.s("ai_log_header"));

                // The counts are taken before the filter below, so the summary score still
                // includes required fields that are missing.
                var matches = results.Count(r => r.MatchStatus == MatchStatus.Match);
                var needsTranslation = results.Count(r => r.MatchStatus == MatchStatus.TranslationNeeded);
                var staticMappings = results.Count(r => r.MatchStatus == MatchStatus.StaticMapping);
                var missing = results.Count(r => r.MatchStatus == MatchStatus.MissingInSource);
                AppendAiLog(string.Format(
                    App.s("ai_log_summary_score"),
                    matches, needsTranslation, staticMappings, missing));
                AppendAiLog(App.s("ai_log_header"));

                var totalResults = results.Count;
                // Removes only results that are both MissingInSource and marked "R" (in any case).
                // For example, a missing optional field is kept and a missing required field is
                // dropped.
                results = results
                    .Where(r => r.MatchStatus != MatchStatus.MissingInSource
                                || !string.Equals(r.Optionality, "R", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Logs the result count before and after the filter.
                AppendAiLog(string.Format(App.s("ai_log_filtered_results"), totalResults, results.Count));

                // AI suggestions are only requested when an API key is set.
                if (apiKey != null)
                {
                    // Only fields that need translation and have at least one observed source
                    // value are sent.
                    var pendingComparisons = results
                        .Where(r => r.MatchStatus == MatchStatus.TranslationNeeded
                                    && r.SourceUniqueValues is { Count: > 0 })
                        .Select(r => new FieldValueComparison
                        {
                            FieldPath = r.FieldPath,
                            FieldName = r.FieldName,
                            SpecValues = r.SpecAcceptableValues,
                            SourceValues = r.SourceUniqueValues
                        })
                        .ToList();

                    // Eligibility is fetched once, at the first set that has pending comparisons,
                    // and every later set reuses that answer.
                    if (pendingComparisons.Count > 0 && !eligibility.HasValue)
                        eligibility = await FetchAiRunResultAsync(ct);

                    // When the run is refused, this set and every later set skip the AI call. The
                    // log names the holder when there is one, and otherwise the failure.
                    if (pendingComparisons.Count > 0 && eligibility.HasValue && !eligibility.Value.Allowed)
                    {
                        var holder = eligibility.Value.Holder;
                        AppendAiLog(holder != null
                            ? string.Format(App.s("ai_log_substitution_blocked_conflict"), holder)
                            : string.Format(App.s("ai_log_substitution_blocked_error"), eligibility.Value.Failure));
                    }
                    else if (pendingComparisons.Count > 0)
                    {
                        AnalysisStatus = string.Format(App.s("ai_status_translating"), Pluralizer.FormatWithCount(pendingComparisons.Count, App.s("configuration_word"), null));
                        AppendAiLog(App.s("ai_log_translating_prefix") + Pluralizer.FormatWithCount(pendingComparisons.Count, App.s("configuration_word"), null) + App.s("ai_log_ellipsis"));

                        try
                        {
                            // Results remain saved even if no suggestions come back.
                            var suggestions = await aiService.AnalyzeTranslationsAsync(pendingComparisons, apiKey, ct);
                            AppendAiLog(App.s("ai_log_suggestions_prefix") + Pluralizer.FormatWithCount(suggestions.Count, App.s("suggestion_word"), null));

                            foreach (var suggestion in suggestions)
                            {
                                // Each suggestion attaches to the first result with the same
                                // FieldPath. Suggestions with no matching path are dropped, and
                                // several suggestions for one field are all appended to its notes.
                                var target = results.FirstOrDefault(r => r.FieldPath == suggestion.FieldPath);
                                if (target != null)
                                {
                                    // Appending to null notes starts a new string, because C#
                                    // string concatenation treats null as empty.
                                    target.TranslationNotes += $"{App.s("ai_suggestion_prefix")}{suggestion.SourceValue}{App.s("ai_suggestion_arrow")}{suggestion.SpecValue}{App.s("ai_suggestion_separator")}{suggestion.Explanation}{App.s("ai_suggestion_suffix")}";
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // Sort results in spec order (MSH → EVN → PID → ... → TIMING)
                results = SourceAnalyzer.SortBySegmentOrder(results);

                // The sorted results replace this plan's and event type's stored results.
                await planRepository.ReplaceAnalysisResultsAsync(planId, eventType.Id, results, ct);

                // Add to grouped results collection
                var currentGroupSeg = "";
                // Only the first result of each run of one segment gets SegmentGroupHeader, which
                // marks where a group starts in the list.
                foreach (var r in results)
                {
                    var seg = r.FieldPath.Split('-')[0];
                    if (seg != currentGroupSeg)
                    {
                        // If the result has no segment name, the name from Hl7FieldNames is used.
                        r.SegmentGroupHeader = $"{seg}{App.s("dash_separator")}{r.SegmentName ?? Hl7FieldNames.GetSegmentName(seg)}";
                        currentGroupSeg = seg;
                    }

                    // Each result is subscribed before it is added to Results, so selection
                    // changes are tracked from the start.
                    r.PropertyChanged += OnSelectionPropertyChanged;
                    Results.Add(r);
                }

                completedSets++;
            }

            // Wire up sibling provider
            AnalysisResult.SiblingProvider = EnumerateRelatedResults;
            // Runs once after every set has finished, over the combined Results.
            RebuildConditionalResults();

            // Uses the singular word only when there is exactly one result.
            var summary = $"{Results.Count} {(Results.Count == 1 ? App.s("configuration_word") : App.s("configurations_word"))}{App.s("done_total_suffix")}";
            // The final status shows that the AI run was refused, whether that was because of a
            // holder or a failure.
            AnalysisStatus = eligibility.HasValue && !eligibility.Value.Allowed
                ? App.s("done_total") + summary + App.s("done_blocked_suffix")
                : App.s("done_total") + summary + App.s("done_suffix");
            AnalysisProgress = 1.0;

            // Results was filled by adding items to the existing collection, so a property change
            // is raised here along with the counts.
            OnPropertyChanged(nameof(Results));
            NotifyCountsChanged();

            // Mark plan as complete and advance to Step 5
            if (activePlan != null && Results.Count > 0)
            {
                // The plan is marked analysed and moved to step 5 only when there is an active
                // plan and at least one result.
                activePlan.Status = PlanStatus.Analyzed;
                activePlan.UpdatedAt = DateTime.UtcNow;
                await planRepository.SavePlanAsync(activePlan);
                CurrentStep = 5;
            }

            // Notify the refusal handler when another holder blocked the AI run.
            if (eligibility.HasValue && !eligibility.Value.Allowed)
            {
                // The refusal handler is only called when a holder is known. A refusal that only
                // has a failure is reported only in the log and the status.
                var holder = eligibility.Value.Holder;
                if (holder != null)
                    plannerRunRefusedHandler?.Invoke(WrapPlainText(holder));
            }
        }
        catch (OperationCanceledException)
        {
            // Results and stored data from sets that finished before the cancel are kept.
            AnalysisStatus = App.s("analysis_cancelled");
        }
        catch (Exception ex)
        {
            // The message goes to the status, and both the message and the stack trace go to the
            // AI log.
            AnalysisStatus = string.Format(App.s("error_prefix"), ex.Message);
            AppendAiLog(string.Format(App.s("ai_log_error_prefix"), ex.Message));
            AppendAiLog(ex.StackTrace ?? "");
        }
        finally
        {
            // Runs on success, on cancel and on error, so the UI is never left in the analysing
            // state.
            IsAnalyzing = false;
        }
    }
}
