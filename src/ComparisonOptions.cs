/*
 * Holds the thresholds FeedDefinitionComparer reads: how large a presence-rate change must be, how
 * many baseline observations an item needs, and whether increases are reported.
 */
namespace WelviRo;

/// <summary>
/// Compare builds a fresh instance with these defaults when it receives no options, and the
/// comparer only reads these values.
/// </summary>
public sealed class ComparisonOptions
{
    /// <summary>
    /// The smallest baseline presence-rate drop, in percentage points, that is reported. A field that
    /// went from 99% to 2% is a real change; one that wobbles between 96% and 94% is sampling noise. Drops smaller
    /// than this are reported as <b>no change</b> rather than as findings.
    /// </summary>
    public double DropTolerancePoints { get; set; } = 10;

    /// <summary>
    /// The minimum number of baseline messages a type, segment, or field must have been observed in before
    /// any finding can be emitted for it at all. With a thin sample the presence rate is noise, so anything
    /// below this floor lands in <see cref="ComparisonReport.LowConfidence"/> instead of alarming on a finding
    /// the data cannot support.
    /// </summary>
    public long MinimumObservedCount { get; set; } = 20;

    /// <summary>
    /// When true, presence-rate increases are reported as informational findings.
    /// </summary>
    public bool ReportIncreases { get; set; } = true;
}
