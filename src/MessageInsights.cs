/*
 * Records holding per-segment statistics and a feed summary, with display text derived from stored
 * counts on each read.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using ApiPayloads;

namespace WelviRo;

public sealed record SegmentStatRow(
    string Segment,
    long Messages,
    double Share,
    string PercentText,
    long TotalOccurrences,
    double AverageRepeats,
    long MaxRepeats)
{
    /// <summary>
    /// Left out of JSON output, unlike the other derived properties.
    /// </summary>
    [JsonIgnore]
    public string MessagesText => Pluralizer.FormatWithCount(Messages, "message", null);

    public bool Repeats => MaxRepeats > 1;

    /// <summary>
    /// Empty unless a message repeated the segment; e.g. average 1.5, max 3 gives "avg 1.50 | max
    /// 3" in English cultures.
    /// </summary>
    public string RepeatText => Repeats
        ? $"avg {AverageRepeats.ToString("F2", CultureInfo.CurrentCulture)} | max {MaxRepeats:N0}"
        : string.Empty;
}

public sealed record FeedSummary(
    long TotalMessages,
    string FirstTimestamp,
    string LastTimestamp,
    long FileCount);
