/*
 * Texts of the structure window and the interface planner. Str and Instant.Fmt look a key up
 * (an unknown key comes back as itself); Fmt fills the found text with the caller's arguments.
 */
using System.Globalization;

namespace WelviRo;

public sealed class Loc
{
    /// <summary>
    /// The shared instance through which callers reach Fmt and the fixed texts below; Str is static
    /// and needs no instance.
    /// </summary>
    public static Loc Instant { get; } = new();

    /// <summary>
    /// Keys are matched case-sensitively by the default comparer. Entries with numbered
    /// placeholders are meant for Fmt, which fills {0} and {1} from its arguments.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["LblPlanLabel"] = "Plan",
        ["MsgUnknown"] = "Unknown",
        ["StatusSourcesUpdated"] = "Sources updated",
        ["StatusSpecsUpdated"] = "Specifications updated",
        ["Hl7DefinitionSaved"] = "Definition '{0}' saved.",
        ["Hl7FailedToSaveDefinitionAt"] = "Failed to save the definition: {0}\n\nFolder: {1}",
    };

    /// <summary>
    /// A missing key returns the key itself, so Str("Nope") gives "Nope" rather than throwing; a
    /// null key still throws.
    /// </summary>
    public static string Str(string key) => Texts.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// Fmt("Hl7DefinitionSaved", "ADT") gives "Definition 'ADT' saved." A text needing {1} with
    /// only one argument throws FormatException, and an unknown key is used as the format string
    /// itself.
    /// </summary>
    public string Fmt(string key, params object?[] args) => string.Format(CultureInfo.CurrentCulture, Str(key), args);

    /// <summary>
    /// These fixed texts do not come from the dictionary. Those ending in ": " are prefixes to
    /// which callers append the detail.
    /// </summary>
    public string Hl7StructureTitle => "HL7 Structure";
    public string Hl7AnalyzingStructure => "Analyzing structure...";
    public string Hl7CancellingAnalysis => "Cancelling analysis...";
    public string Hl7StructureAnalysisFailed => "Structure analysis failed: ";
    public string Hl7StructureNoMessageType => "No message type to analyze.";
    public string Hl7NoGrammarToCopy => "There is no grammar to copy.";
    public string Hl7GrammarCopied => "Grammar copied to clipboard.";
    public string Hl7FailedToCopyPrefix => "Failed to copy: ";
    public string Hl7FailedToCapturePrefix => "Failed to capture: ";
    public string Hl7CapturingFeedSummary => "Capturing feed summary...";
    public string Hl7PdfReady => "PDF ready";
    public string Hl7PdfReportFailed => "PDF report failed";
    public string Hl7FailedToGeneratePdfPrefix => "Failed to generate PDF: ";
    public string Hl7DefinitionSaving => "Saving definition...";
    public string Hl7DefinitionSaveFailed => "Definition save failed";
    public string Hl7CompareProfileSelectSource => "Select a definition to compare with";
    public string Hl7DefinitionComparing => "Comparing definitions...";
    public string Hl7FailedToCompareDefinitionsPrefix => "Failed to compare definitions: ";
    public string Hl7CurrentFeed => "Current feed";
    public string Hl7ExploreMessagesTitle => "Explore messages";
    public string Hl7SelectFieldToExplore => "Select a field to explore.";
    public string Hl7SelectSegmentToExplore => "Select a segment to explore.";
}
