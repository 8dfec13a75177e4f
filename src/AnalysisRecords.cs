/*
 * Immutable positional records that carry progress reports, extraction and comparison results,
 * translation suggestions and run-claim outcomes between the analysis steps.
 */
using System.Collections.Generic;

namespace WelviRo
{
    /// <summary>
    /// Detail defaults to null, so callers may report a stage without extra text.
    /// </summary>
    public sealed record SpecExtractionProgress(string Stage, double PercentComplete, string? Detail = null);

    public sealed record SourceAnalysisProgress(
        int FilesProcessed,
        int TotalFiles,
        long MessagesProcessed,
        long TotalMessages,
        string CurrentField,
        string Stage);

    /// <summary>
    /// Record equality compares these List references, not their contents, and the lists themselves
    /// stay mutable.
    /// </summary>
    public sealed record SpecExtractionResult(
        List<SpecField> Fields,
        List<SpecExampleMessage> ExampleMessages,
        List<PlanEventType> DiscoveredEventTypes,
        string RawResponse);

    public sealed record FieldValueComparison(
        string FieldPath,
        string FieldName,
        List<string> SpecValues,
        List<string> SourceValues)
    {
        public FieldValueComparison() : this("", "", null, null) { }
    }

    public sealed record TranslationSuggestion(
        string FieldPath,
        string SpecValue,
        string SourceValue,
        string Explanation);

    public sealed record PlannerRunClaim(PlannerRunOutcome Outcome, string RunPlanId, string Message);
}
