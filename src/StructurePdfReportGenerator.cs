/*
 * Lays out a feed definition, or the comparison of a feed with its definition, as PDF bytes with
 * QuestPDF: one portrait page template with a title header, the body and a page-number footer.
 * A definition shows its provenance, then per message type its grammar, segments and fields; a
 * comparison shows both sides, the totals, the findings and the low-confidence items.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WelviRo;

/// <summary>PDF reports of the definitions library (DefinitionsWindow, Hl7StructureWindow, DefinitionComparisonWindow).</summary>
public static class StructurePdfReportGenerator
{
    /// <summary>
    /// Grey for secondary text, a pale fill for table headers and cell rules, and red for the
    /// totals line of a comparison with failures.
    /// </summary>
    private const string Muted = "#666666";
    private const string HeaderFill = "#E8EDF3";
    private const string FailColor = "#B00020";

    /// <summary>The definition's message types with their segments and fields.</summary>
    public static byte[] GenerateDefinitionReport(FeedDefinition definition, string? reportTitle = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // A blank or whitespace title falls back to the definition's name.
        string title = string.IsNullOrWhiteSpace(reportTitle) ? "Structure definition: " + definition.Name : reportTitle;
        return Render(title, "Feed definition", body => body.Column(column =>
        {
            if (definition.Description.Length > 0)
                column.Item().Text(definition.Description);
            // A definition without provenance is shown with a fresh FeedProvenance, so the counts
            // and file list come from its defaults.
            var provenance = definition.Provenance ?? new FeedProvenance();
            column.Item().PaddingTop(4).Text("Captured " + Stamp(definition.CapturedUtc)
                + "   Messages " + provenance.TotalMessages.ToString("N0", CultureInfo.InvariantCulture)
                + "   Files " + provenance.FileCount.ToString("N0", CultureInfo.InvariantCulture)).FontColor(Muted);
            foreach (var file in provenance.SourceFiles)
                column.Item().Text(file.FileName + (file.MessageCount is { } n ? "  (" + n.ToString("N0", CultureInfo.InvariantCulture) + ")" : "")).FontSize(8).FontColor(Muted);

            foreach (var type in definition.MessageTypes)
            {
                // Each message type starts a new block with its name and message count.
                column.Item().PaddingTop(14).Text(type.MessageType + "  (" + type.MessageCount.ToString("N0", CultureInfo.InvariantCulture) + " messages)").FontSize(12).Bold();
                if (type.GrammarNotation.Length > 0)
                    column.Item().PaddingTop(2).Text(type.GrammarNotation).FontSize(8);
                // Segments are listed in their typical order, with the presence rate and the
                // minimum and maximum occurrences.
                column.Item().PaddingTop(6).Element(c => Table(c, ["Segment", "Expectation", "Present", "Min", "Max"],
                    type.Segments.OrderBy(s => s.TypicalOrder).Select(s => new[]
                    {
                        s.Name, s.Expectation.ToString(), PercentFormat.Rate(s.PercentPresent),
                        s.MinOccurrences.ToString(CultureInfo.InvariantCulture), s.MaxOccurrences.ToString(CultureInfo.InvariantCulture)
                    })));
                // Fields follow in the order the definition holds them.
                column.Item().PaddingTop(6).Element(c => Table(c, ["Field", "Name", "Type", "Present", "Expectation"],
                    type.Fields.Select(f => new[] { f.FieldPath, f.FieldName, f.DataType, PercentFormat.Rate(f.PercentPresent), f.Expectation.ToString() })));
            }
        }));
    }

    /// <summary>The findings of a feed compared with its definition.</summary>
    public static byte[] GenerateComparisonReport(ComparisonReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return Render("Definition comparison: " + report.BaselineName + " / " + report.CandidateName, "Feed definition comparison", body => body.Column(column =>
        {
            column.Item().Text("Baseline " + report.BaselineName + ", captured " + Stamp(report.BaselineCapturedUtc)
                + ", " + report.BaselineTotalMessages.ToString("N0", CultureInfo.InvariantCulture) + " messages");
            column.Item().Text("Candidate " + report.CandidateName + ", captured " + Stamp(report.CandidateCapturedUtc)
                + ", " + report.CandidateTotalMessages.ToString("N0", CultureInfo.InvariantCulture) + " messages");
            // The totals line turns red when the report has failures and stays grey otherwise.
            column.Item().PaddingTop(4).Text(report.Findings.Count + " findings, " + report.FailureCount + " failures, "
                + report.UnchangedCount + " unchanged, " + report.SuppressedByIgnoreCount + " ignored").Bold()
                .FontColor(report.HasFailures ? FailColor : Muted);

            column.Item().PaddingTop(10).Element(c => Table(c, ["Severity", "Finding", "Message type", "Item", "Summary"],
                report.Findings.Select(f => new[] { f.Severity.ToString(), f.Kind.ToString(), f.MessageType, f.ItemPath, f.Summary })));

            // The low-confidence section appears only when there are such items.
            if (report.LowConfidence.Count > 0)
            {
                column.Item().PaddingTop(12).Text("Too few messages to judge (" + report.LowConfidenceCount + ")").FontSize(11).Bold();
                // The baseline column carries its message count as n next to the rate. The last
                // column is the verdict the item would have had.
                column.Item().PaddingTop(4).Element(c => Table(c, ["Message type", "Item", "Baseline", "Candidate", "Would have been"],
                    report.LowConfidence.Select(i => new[]
                    {
                        i.MessageType, i.ItemPath, PercentFormat.Rate(i.BaselineRate) + " (n=" + i.BaselineCount.ToString("N0", CultureInfo.InvariantCulture) + ")",
                        PercentFormat.Rate(i.CandidateRate), i.WouldHaveBeen.ToString()
                    })));
            }
        }));
    }

    /// <summary>
    /// Every report uses the same single A4 page template: 32-point margins, 9-point text, and the
    /// title with a rule as a header repeated on each page. The footer reads "Page n of m".
    /// </summary>
    private static byte[] Render(string title, string subject, Action<IContainer> body)
        => PdfGeneration.GeneratePdfOneAtATime(Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(32);
                page.DefaultTextStyle(text => text.FontSize(9));
                page.Header().Column(column =>
                {
                    column.Item().Text(title).FontSize(15).Bold();
                    column.Item().PaddingTop(4).PaddingBottom(8).LineHorizontal(1).LineColor(Muted);
                });
                page.Content().Element(body);
                page.Footer().AlignRight().Text(text =>
                {
                    text.Span("Page ");
                    text.CurrentPageNumber();
                    text.Span(" of ");
                    text.TotalPages();
                });
            });
        }).WithMetadata(PdfDocumentMetadata.For(title, subject)));

    /// <summary>
    /// One equal-width column per header. The cells are placed in order, filling each row before
    /// moving to the next, and null cells print as blank.
    /// </summary>
    private static void Table(IContainer container, string[] headers, IEnumerable<string[]> rows)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                foreach (var _ in headers)
                    columns.RelativeColumn();
            });
            table.Header(header =>
            {
                foreach (var text in headers)
                    header.Cell().Background(HeaderFill).Padding(2).Text(text).Bold();
            });
            foreach (var row in rows)
                foreach (var cell in row)
                    table.Cell().BorderBottom(0.5f).BorderColor(HeaderFill).Padding(2).Text(cell ?? "");
        });
    }

    /// <summary>
    /// Formats the value as it stands, to the minute, with a literal UTC suffix and invariant
    /// digits.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
}
