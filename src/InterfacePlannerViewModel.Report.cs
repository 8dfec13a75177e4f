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
        public List<PlanEventType> PlanList;
        public List<AnalysisResult> Results2;
        public List<SourceUniqueValue> UniqueValues;

        public byte[] BuildReportBytes() =>
            PdfReportGenerator.GenerateReport(Owner.activePlan!, PlanList, SpecFields, Results2, UniqueValues);
    }
}
