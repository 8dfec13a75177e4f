/*
 * Holds the outcome of one baseline-versus-candidate comparison as plain settable data. A
 * comparison fills in the provenance, capture times and totals, adds raw findings to Findings and
 * footnote items to LowConfidence, and then the severity policy sets each finding's Severity.
 * FailureCount and HasFailures recount Findings on every read, so they are meaningful only after
 * severities are assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelviRo;

/// <summary>One detected change between baseline and candidate. Findings are uniform; the
/// <see cref="ComparisonSeverityPolicy"/> assigns the severity when the comparison completes.</summary>
public sealed class ComparisonFinding
{
    /// <summary>
    /// Kind says what sort of change was found and ItemKind what sort of item it concerns; the
    /// low-confidence footnote reuses both types.
    /// </summary>
    public ComparisonFindingKind Kind { get; set; }
    public ComparisonItemKind ItemKind { get; set; }

    /// <summary>Assigned by the policy after the frequency comparison — not part of the raw finding.</summary>
    public ComparisonSeverity Severity { get; set; }

    /// <summary>The MSH-9 message type for field/segment findings; empty for auto-discovery
    /// findings, which are version-wide.</summary>
    public string MessageType { get; set; } = "";

    public string ItemPath { get; set; } = "";
    public string ItemName { get; set; } = "";

    /// <summary>The definition's expectation for this item. Carried so the policy can branch
    /// on it without knowing the IG.</summary>
    public DefinitionExpectation Expectation { get; set; }

    /// <summary>
    /// The rates and counts are nullable, so a side with no value stays null instead of reading as
    /// zero, and renderers must allow for null.
    /// </summary>
    public double? BaselineRate { get; set; }
    public long? BaselineCount { get; set; }
    public double? CandidateRate { get; set; }
    public long? CandidateCount { get; set; }

    public string Summary { get; set; } = "";
}

/// <summary>A changed item whose baseline frequency was below the low-confidence threshold —
/// listed in the report as a footnote, with the finding kind it would otherwise have carried.</summary>
public sealed class LowConfidenceItem
{
    public string MessageType { get; set; } = "";
    public ComparisonItemKind ItemKind { get; set; }
    public string ItemPath { get; set; } = "";
    /// <summary>
    /// Unlike on a finding, the baseline figures are not nullable here, because an item lands in
    /// this list only when it has a baseline frequency below the threshold.
    /// </summary>
    public long BaselineCount { get; set; }
    public double BaselineRate { get; set; }
    public double CandidateRate { get; set; }
    /// <summary>
    /// Keeps the kind the change would have been reported as, so the footnote can still say what
    /// changed.
    /// </summary>
    public ComparisonFindingKind WouldHaveBeen { get; set; }
}

/// <summary>The structured result of a candidate-versus-baseline comparison — everything a
/// renderer needs and no more.</summary>
public sealed class ComparisonReport
{
    public string BaselineName { get; set; } = "";
    public string CandidateName { get; set; } = "";

    /// <summary>When each side's feed data was captured (UTC) — what the data-age row shows.</summary>
    public DateTime BaselineCapturedUtc { get; set; }
    public DateTime CandidateCapturedUtc { get; set; }

    public long BaselineTotalMessages { get; set; }
    public long CandidateTotalMessages { get; set; }

    /// <summary>How each side came to be.</summary>
    public FeedProvenance BaselineProvenance { get; set; }
    public FeedProvenance CandidateProvenance { get; set; }

    /// <summary>The settings the comparison was run with.</summary>
    public ComparisonOptions Options { get; set; } = new();

    public DateTime ComparedUtc { get; set; }
    /// <summary>
    /// Both lists start empty, so a report with no changes gives FailureCount and
    /// LowConfidenceCount of zero; setting either list to null makes those properties throw.
    /// </summary>
    public List<ComparisonFinding> Findings { get; set; } = new();
    public List<LowConfidenceItem> LowConfidence { get; set; } = new();

    /// <summary>Changes that matched an ignore entry; the report's findings exclude them.</summary>
    public int SuppressedByIgnoreCount { get; set; }

    /// <summary>Items present on both sides with an unchanged value.</summary>
    public int UnchangedCount { get; set; }

    /// <summary>The number of findings that carry the fail severity.</summary>
    public int FailureCount => Findings.Count(c => c.Severity == ComparisonSeverity.Fail);

    /// <summary>The CI gate: true when any finding carries the fail severity.</summary>
    public bool HasFailures => FailureCount > 0;
    /// <summary>
    /// Only Findings feed HasFailures, so low-confidence items never trip the gate, however many
    /// there are.
    /// </summary>
    public int LowConfidenceCount => LowConfidence.Count;
}
