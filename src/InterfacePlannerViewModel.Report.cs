/*
 * The state the report build carries to the thread pool: the plan's snapshots, turned into the PDF
 * by PdfReportGenerator.
 */
namespace WelviRo;

public sealed partial class InterfacePlannerViewModel
{
    private sealed class ReportBuildClosure
    {
        public InterfacePlannerViewModel Owner;
        public List<SpecField> SpecFields;
        public List<PlanEventType> EventTypes;
        public List<AnalysisResult> AnalysisResults;
        public List<SourceUniqueValue> UniqueValues;

        public byte[] BuildReportBytes() =>
            PdfReportGenerator.GenerateReport(Owner.activePlan!, EventTypes, SpecFields, AnalysisResults, UniqueValues);
    }
}
