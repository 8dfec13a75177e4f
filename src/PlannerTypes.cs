/*
 * The planner's own small types: stored reports, ID type code mappings, the HL7 segment order and
 * the enums the plan, spec, analysis and run-claim records use.
 */
namespace WelviRo;

public enum PlanStatus { Draft, Analyzed, Complete }

public enum InterfaceDirection { Unknown, Inbound, Outbound }

public enum MatchStatus { Match, TranslationNeeded, StaticMapping, MissingInSource, MissingRequired, MissingOptional, NoSpecValues }

public enum SpecDocumentType { Pdf, Docx, Xlsx, Other }

public enum SourceFileType { RawHl7Example }

/// <summary>What an example message in a spec shows; the planner keeps them all as Other.</summary>
public enum MessageCategory { Other }

/// <summary>
/// The proxy's answer to a planner-run claim. Acquired and Reacquired are the view model's names
/// for a first claim of the day (Proceed) and a repeated one (AlreadyCalled).
/// </summary>
public enum PlannerRunOutcome { Proceed, AlreadyCalled, Refused, Failed, Acquired = Proceed, Reacquired = AlreadyCalled }

/// <summary>Condition kinds an analysed field can carry; None means unconditional.</summary>
public static class AnalysisConditionKind
{
    public const string? None = null;
}

public static class AppIdentity
{
    public const string PlannerDbFileName = "planner.db";
}

/// <summary>One ID type code seen in a CX/XCN field, and whether the user mapped it.</summary>
public sealed class IdTypeCodeMapping
{
    public string Code { get; set; } = "";
    public string? SourceCode { get; set; }
    public bool IsMapped { get; set; }
}

/// <summary>A report generated for a plan and kept in the planner database.</summary>
public sealed class GeneratedReport
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string PlanId { get; set; } = "";
    public string ReportType { get; set; } = "";
    public string Engine { get; set; } = "";
    public string Outcome { get; set; } = "";
    public string ReportText { get; set; } = "";
    public string? Prompt { get; set; }
    public string? Model { get; set; }
    public string? Duration { get; set; }
    public string? FilePath { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string ReportName { get; set; } = "";
    public byte[]? ReportData { get; set; }
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>The usual order of HL7 segments in a message, for sorting fields.</summary>
public static class Segment
{
    private static readonly string[] Ordered =
    {
        "MSH", "SFT", "EVN", "PID", "PD1", "NK1", "PV1", "PV2", "ORC", "OBR", "OBX", "NTE", "AL1", "DG1", "PR1", "GT1", "IN1", "IN2", "IN3",
    };

    /// <summary>The segment's position, or int.MaxValue when it has no known place.</summary>
    public static int Order(string? segment)
    {
        var i = Array.IndexOf(Ordered, segment?.ToUpperInvariant());
        return i < 0 ? int.MaxValue : i;
    }
}
