/*
 * Turns a StructureCompareExportRequest into PDF bytes with QuestPDF. RenderReportPdf sets up one
 * landscape page template whose header, body and footer are composed by the helpers below, and
 * PdfGeneration renders the result. The body always runs in the same order: the side cards, then
 * either a note that nothing was found or the events block, the types table and one section per
 * type present on both sides, and the method notes last. A single row budget is carried through
 * the per-type loop, so the cap applies across all types together. Each type section says in words
 * how many of its rows did not fit. The text comes from StructureCompareWording and
 * StructureCompareExport; here it is only laid out and coloured.
 */
using System.Globalization;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WelviRo;

/// <summary>
/// PDF rendering of the structure comparison report. It covers the two sides and how each was
/// read, the events line, and a table of the HL7 types seen. After that comes one section per type
/// present on both sides, with its summary lines, its sequence strip and its rows. When the rows
/// run past the report's cap, the report says what was left out, in words, rather than truncating
/// silently.
/// </summary>
/// <remarks>
/// Layout: landscape A4 with a repeating header and footer. The body follows, and the
/// "How it was made" notes close the report.
/// </remarks>
public static class StructureComparePdfReport
{
    // QuestPDF wants '#' hex strings; kept local to the renderer.
    private const string InkBody             = "#37474F";
    private const string InkMuted            = "#9E9E9E";
    private const string InkDim              = "#616161";
    private const string RuleColor           = "#E0E0E0";
    private const string HeaderBackground    = "#ECEFF1";
    private const string CardBackground      = "#FAFAFA";
    private const string DiffersInk          = "#C62828";
    private const string OnlyCompareToInk    = "#2E7D32";
    private const string OnlySourceInk       = "#B45309";
    /// <summary>
    /// The two side prefixes serve as card labels, as header and column titles in both tables, and
    /// as row labels in the sequence strip. Changing one renames that side everywhere in the PDF.
    /// </summary>
    private const string SourceSidePrefix    = "Source";
    private const string CompareToSidePrefix = "Compare To";

    /// <summary>The most difference rows the PDF writes out, over all types together.</summary>
    internal const int MaxDifferenceRows = 10000;

    /// <summary>
    /// A static constructor runs before the first member of the class is used, so the QuestPDF
    /// license type is always set before any document is composed.
    /// </summary>
    static StructureComparePdfReport()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;
    }

    /// <summary>
    /// Render the comparison to a PDF that shows at most <see cref="MaxDifferenceRows"/>
    /// difference rows.
    /// </summary>
    public static byte[] Generate(StructureCompareExportRequest request)
        => RenderReportPdf(request, MaxDifferenceRows);

    /// <summary>
    /// Render the comparison to a PDF whose rows total at most <paramref name="maxEntries"/>.
    /// Overflow is named in words after each capped table rather than truncated silently.
    /// </summary>
    internal static byte[] RenderReportPdf(StructureCompareExportRequest request, int maxEntries)
    {
        // The null check runs before anything else, because the timestamp, header, body and
        // metadata all read from the request.
        ArgumentNullException.ThrowIfNull(request);
        // The timestamp is formatted once, so the header line and the document title show the same
        // text.
        string comparedAt = StructureCompareExport.FormatTimestamp(request.ComparedAt);
        return PdfGeneration.GeneratePdfOneAtATime(Document.Create(document =>
        {
            document.Page(page =>
            {
                // One page template covers the whole report. QuestPDF repeats its Header and
                // Footer on every page, and the Content flows across as many pages as it needs.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(28);
                page.DefaultTextStyle(text => text.FontSize(9).FontColor(InkBody));

                page.Header().Element(container => RenderHeader(container, request, comparedAt));
                // maxEntries is passed to the body unchanged. The body turns it into a running
                // budget that is shared by all type sections.
                page.Content().Element(container => RenderBody(container, request, maxEntries));
                page.Footer().Element(RenderFooter);
            });
        })
        .WithMetadata(PdfDocumentMetadata.For("HL7 Message Diff comparison - " + comparedAt,
            "Structure Compare report")));
    }

    // ----- repeating header and footer ------------------------------------------------------

    private static void RenderHeader(
        IContainer container, StructureCompareExportRequest request, string comparedAt)
    {
        container.Column(column =>
        {
            column.Item().Row(row =>
            {
                row.RelativeItem().Column(title =>
                {
                    title.Item().Text("Structure Compare Report").FontSize(15).Bold();
                    title.Item().Text(
                        $"{SourceSidePrefix}: {StructureCompareWording.SideChoice(request.Source)}"
                        + $"   -   {CompareToSidePrefix}: {StructureCompareWording.SideChoice(request.CompareTo)}")
                        .FontSize(10).SemiBold();
                });
                // The fixed 150-point column keeps the timestamp right-aligned. The relative item
                // to its left takes the rest of the width for the title and side line.
                row.ConstantItem(150).AlignRight().Text("Generated " + comparedAt)
                    .FontSize(8).FontColor(InkMuted);
            });
            column.Item().PaddingTop(4).PaddingBottom(10).LineHorizontal(1)
                .LineColor(InkMuted);
        });
    }

    private static void RenderFooter(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().PaddingBottom(3).LineHorizontal(0.5f).LineColor(RuleColor);
            column.Item().Row(row =>
            {
                // An empty version string falls back to "Version unknown", so the footer never
                // shows a bare "Version".
                string version = FeedDefinitionCapture.GetAppVersion();
                row.RelativeItem().Text(version.Length > 0
                        ? "Version " + version
                        : "Version unknown")
                    .FontSize(7).FontColor(InkMuted);
                row.RelativeItem().AlignRight().Text(text =>
                {
                    text.DefaultTextStyle(style => style.FontSize(7)
                        .FontColor(InkMuted));
                    text.Span("Page ");
                    // CurrentPageNumber and TotalPages are filled in by QuestPDF at render time,
                    // which gives "Page n of m" on every page.
                    text.CurrentPageNumber();
                    text.Span(" of ");
                    text.TotalPages();
                });
            });
        });
    }

    // ----- body ------------------------------------------------------------------------------

    private static void RenderBody(IContainer container, StructureCompareExportRequest request,
        int maxEntries)
    {
        StructureCompareReport report = request.Report;
        container.Column(column =>
        {
            column.Item().Element(item => RenderSideCards(item, request));
            column.Item().PaddingTop(6).Text(
                "Each side is walked on its own; the sections below set the two walks side by side.")
                .FontSize(8).FontColor(InkDim);

            // With no types at all, the events block, types table and type sections are skipped.
            // The side cards and method notes still appear.
            if (report.Types.Count == 0)
            {
                column.Item().PaddingTop(12).Text(
                    "Neither message contributes a message element.")
                    .FontSize(10).SemiBold();
            }
            else
            {
                column.Item().PaddingTop(12).Element(item =>
                    RenderEvents(item, report));
                column.Item().PaddingTop(12).Element(item =>
                    RenderTypesTable(item, report));
                bool first = true;
                int remainingCapacity = maxEntries;
                // Only types seen on both sides get their own section. One-sided types appear only
                // as rows in the types table above.
                foreach (TypeComparison type in report.Types
                    .Where(type => type.Sides == TypeSides.Both))
                {
                    // The first section sits under the types table after a 16-point spacer. Every
                    // later section starts on a fresh page.
                    if (first)
                    {
                        column.Item().Height(16);
                    }
                    else
                    {
                        column.Item().PageBreak();
                    }
                    // The cap counts the rows left after the DifferencesOnly filter, not the
                    // type's full row list.
                    IReadOnlyList<StructureDiffRow> typeRows =
                        StructureCompareExport.SelectDifferenceRows(type, request.DifferencesOnly);
                    // The budget is spent in report order. Example with maxEntries 10000: a type
                    // with 8000 rows shows all 8000 and leaves 2000, the next type with 5000 rows
                    // shows 2000 and leaves 0, and a third type with 300 rows shows 0 and gets the
                    // "None shown here" note.
                    int rendered = Math.Min(typeRows.Count, remainingCapacity);
                    remainingCapacity -= rendered;
                    column.Item().Element(item =>
                        RenderType(item, type, request.DifferencesOnly,
                            typeRows, rendered, maxEntries));
                    first = false;
                }
            }

            column.Item().PaddingTop(16).Element(RenderMethodology);
        });
    }

    // ----- sides, events and method ------------------------------------------------------------

    private static void RenderSideCards(IContainer container, StructureCompareExportRequest request)
    {
        container.Row(row =>
        {
            // SideFactsLine takes false for the Source card and true for the Compare To card. The
            // label between the cards has a fixed 24-point width.
            row.RelativeItem().Element(item =>
                RenderMethodSide(item, SourceSidePrefix, request.Source,
                    StructureCompareWording.SideFactsLine(request.Report, false)));
            row.ConstantItem(24).AlignCenter().AlignMiddle()
                .Text("compared with").FontSize(8).FontColor(InkMuted);
            row.RelativeItem().Element(item =>
                RenderMethodSide(item, CompareToSidePrefix, request.CompareTo,
                    StructureCompareWording.SideFactsLine(request.Report, true)));
        });
    }

    private static void RenderMethodSide(IContainer container, string prefix,
        StructureExportSide side, string line)
    {
        container.Border(0.5f).BorderColor(RuleColor).Background(CardBackground).Padding(8)
            .Column(column =>
            {
                column.Item().Text(prefix.ToUpperInvariant()).FontSize(7)
                    .FontColor(InkMuted).SemiBold();
                column.Item().Text(StructureCompareExport.CapitalizeFirst(
                        StructureCompareWording.SideChoice(side)))
                    .FontSize(10).SemiBold();
                column.Item().PaddingTop(1).Text(line).FontSize(8);
            });
    }

    private static void RenderEvents(IContainer container, StructureCompareReport report)
    {
        container.Column(column =>
        {
            column.Item().Element(item =>
                RenderSubHeading(item, "Events"));
            // The warning appears only when no event is named on both sides. The events line below
            // it is always written.
            if (report.NoEventInCommon)
            {
                column.Item().PaddingTop(4)
                    .Text("No single event is named on both sides - no single verdict")
                    .FontSize(10).SemiBold().FontColor(DiffersInk);
            }
            column.Item().PaddingTop(4).Text(StructureCompareWording.EventsLine(report))
                .FontSize(9);
        });
    }

    private static void RenderMethodology(IContainer container)
    {
        container.Column(column =>
        {
            column.Item().Element(item => RenderSubHeading(item, "How it was made"));
            // Every line from HowItWasMade becomes its own small, dim paragraph. This block always
            // closes the body, whatever the report holds.
            foreach (string line in StructureCompareWording.HowItWasMade())
            {
                column.Item().PaddingTop(4).Text(line).FontSize(8)
                    .FontColor(InkDim);
            }
        });
    }

    // ----- types table -------------------------------------------------------------------------

    private static void RenderTypesTable(IContainer container, StructureCompareReport report)
    {
        container.Column(column =>
        {
            column.Item().Element(item => RenderSubHeading(item, "Message types"));
            column.Item().PaddingTop(4).Table(table =>
            {
                table.ColumnsDefinition(columns =>
                {
                    // Two fixed 70-point count columns sit between a relative name column and a
                    // wider relative summary column, in a 2 to 5 ratio.
                    columns.RelativeColumn(2);
                    columns.ConstantColumn(70);
                    columns.ConstantColumn(70);
                    columns.RelativeColumn(5);
                });

                table.Header(header =>
                {
                    header.Cell().Element(TableHeadBase).Text("Message type").SemiBold();
                    header.Cell().Element(TableHeadBase).AlignRight().Text(SourceSidePrefix)
                        .SemiBold();
                    header.Cell().Element(TableHeadBase).AlignRight().Text(CompareToSidePrefix)
                        .SemiBold();
                    header.Cell().Element(TableHeadBase).Text("What is there").SemiBold();
                });

                // All types are listed here, including one-sided ones. The types table is not
                // capped by maxEntries.
                foreach (TypeComparison type in report.Types)
                {
                    table.Cell().Element(TableMessageBase)
                        .Text(StructureCompareWording.TypeHeading(type)).FontSize(8).SemiBold();
                    // A side where the type is absent shows "-" instead of a count. This keeps a
                    // missing type apart from a real count of zero.
                    table.Cell().Element(TableMessageBase).AlignRight()
                        .Text(type.Sides == TypeSides.CompareToOnly
                            ? "-"
                            : CountText(type.SourceMessages))
                        .FontSize(8);
                    table.Cell().Element(TableMessageBase).AlignRight()
                        .Text(type.Sides == TypeSides.SourceOnly
                            ? "-"
                            : CountText(type.CompareToMessages))
                        .FontSize(8);
                    // The summary text takes the same colour as the type's section summary, so the
                    // table and the sections read alike.
                    table.Cell().Element(TableMessageBase)
                        .Text(StructureCompareWording.Summary(type)).FontSize(8)
                        .FontColor(SummaryColor(type));
                }
            });
        });
    }

    // ----- one HL7 type ----------------------------------------------------------------------

    private static void RenderType(IContainer container, TypeComparison comparison,
        bool differencesOnly, IReadOnlyList<StructureDiffRow> rows, int shown, int maxEntries)
    {
        container.Column(column =>
        {
            column.Item().Text(text =>
            {
                text.Span(StructureCompareWording.TypeHeading(comparison))
                    .FontSize(13).Bold();
                text.Span("   -   " + CountText(comparison.SourceMessages) + " in "
                    + SourceSidePrefix + ", " + CountText(comparison.CompareToMessages) + " in "
                    + CompareToSidePrefix)
                    .FontSize(9).FontColor(InkMuted);
            });

            // The summary colour comes from SummaryColor, so it matches the types table.
            column.Item().PaddingTop(3).Text(StructureCompareWording.Summary(comparison))
                .FontSize(11).SemiBold().FontColor(SummaryColor(comparison));

            foreach (string line in StructureCompareExport.TypeSummaryLines(comparison))
            {
                column.Item().PaddingTop(1).Text(line).FontSize(8)
                    .FontColor(InkDim);
            }

            // The sequence strip is drawn only when there is at least one slot, so RenderSequence
            // never gets an empty sequence.
            if (comparison.Sequence.Count > 0)
            {
                column.Item().PaddingTop(10).Element(item =>
                    RenderSequence(item, comparison));
            }

            // RowsLine receives the filtered count and the type's full row count, so it can tell
            // both apart when DifferencesOnly is set.
            column.Item().PaddingTop(10).Text(
                StructureCompareWording.RowsLine(rows.Count, comparison.Rows.Count,
                    differencesOnly))
                .FontSize(8).FontColor(InkDim);
            // When the filter leaves no rows, the coverage note replaces the table and the method
            // returns early. No overflow note can follow, and no budget was spent.
            if (rows.Count == 0)
            {
                column.Item().PaddingTop(4).Text(
                    StructureCompareExport.CoverageNote(comparison)).FontSize(9);
                return;
            }
            // A type reached after the budget is used up has shown equal to 0, so it skips the
            // table and the legend and gets only the overflow note.
            if (shown > 0)
            {
                column.Item().Height(4);
                column.Item().Element(item =>
                    RenderRows(item, comparison,
                        shown != rows.Count ? rows.Take(shown).ToList() : rows));
                column.Item().PaddingTop(3).Text(StructureCompareExport.DifferencesHeading)
                    .FontSize(7).FontColor(InkMuted);
            }
            // Both notes can appear together: a partly shown table is followed by a "more entries"
            // note with the count left out.
            if (shown < rows.Count)
            {
                column.Item().PaddingTop(6).Text(FormatShownRowsNote(rows.Count - shown, shown,
                    maxEntries)).FontSize(9).SemiBold();
            }
        });
    }

    /// <summary>
    /// The type's own summary colour: red where differences were found, green where both sides
    /// agree, and the body ink for a one-sided type or one too thin to compare.
    /// </summary>
    private static string SummaryColor(TypeComparison type)
    {
        if (type.Sides == TypeSides.Both)
        {
            // A type on both sides counts as agreeing only when it has no counted differences and
            // the envelope is Same. A type that agrees but is marked TooFewToCompare falls back to
            // the body ink, and the agreement case reuses the green that also marks
            // compare-to-only entries.
            if (type.Counts.Total <= 0 && type.Envelope == EnvelopeState.Same)
            {
                return type.TooFewToCompare ? InkBody : OnlyCompareToInk;
            }
            return DiffersInk;
        }
        return InkBody;
    }

    /// <summary>
    /// Example: left 3, shown 7 and maxEntries 10000 give "3 more entries not written out - the PDF
    /// variant of this report shows at most 10,000 entries." under a culture that groups with
    /// commas. With shown 0 the text starts with "None shown here:" instead. A left value of 1
    /// switches the noun to "entry".
    /// </summary>
    internal static string FormatShownRowsNote(int left, int shown, int maxEntries)
    {
        string choice = left == 1 ? "entry" : "entries";
        // The limit is formatted with the current culture, the same way as the counts from
        // CountText.
        string limit = maxEntries.ToString("N0", CultureInfo.CurrentCulture);
        return shown != 0
            ? CountText(left) + " more " + choice + " not written out - the PDF variant of this report shows at most "
                + limit + " entries."
            : "None shown here: " + CountText(left) + " " + choice
                + " not written out - the PDF variant of this report shows at most " + limit + " entries.";
    }

    // ----- sequence strip ----------------------------------------------------------------------

    private static void RenderSequence(IContainer container, TypeComparison comparison)
    {
        // Each tuple keeps one slot's text for both sides, a shared column width and the flags for
        // being on one side only. The outer list starts with one empty line so the first slot
        // always has somewhere to go.
        var lines = new List<List<(string Source, string CompareToText, int Width, bool SourceOnly, bool CompareToOnly)>>
        {
            new List<(string Source, string CompareToText, int Width, bool SourceOnly, bool CompareToOnly)>(),
        };
        int lineWidth = 0;
        foreach (SequenceSlot slot in comparison.Sequence)
        {
            string source = StructureCompareWording.SlotText(slot, true);
            string compareTo = StructureCompareWording.SlotText(slot, false);
            // Both sides use the wider of the two texts, so the Source row and the Compare To row
            // line up slot by slot.
            int width = Math.Max(source.Length, compareTo.Length);
            // A line wraps when adding one separator space and the next slot would go past 150
            // characters. Example: at width 145, a slot of width 6 needs 152, so it starts a new
            // line. The lineWidth > 0 test keeps a slot wider than 150 on a line of its own
            // instead of leaving an empty line before it.
            if (lineWidth > 0 && lineWidth + 1 + width > 150)
            {
                lines.Add(new List<(string Source, string CompareToText, int Width, bool SourceOnly, bool CompareToOnly)>());
                lineWidth = 0;
            }
            // A slot is coloured only on the side that has it. Slots present on both sides, or on
            // neither, keep the default ink.
            lines[lines.Count - 1].Add((source, compareTo, width,
                slot.InSource && !slot.InCompareTo, slot.InCompareTo && !slot.InSource));
            // The added 1 counts the space that ComposeLineEntries puts before every cell except
            // the first, so the measured width matches the printed one.
            lineWidth += (lineWidth > 0 ? 1 : 0) + width;
        }

        container.Column(column =>
        {
            column.Item().Text("Sequence").FontSize(9).SemiBold();
            foreach (var line in lines)
            {
                // Each wrapped line becomes a pair of rows, Source above Compare To, built from
                // the same widths so their columns stay aligned.
                ComposeLineEntries(column, SourceSidePrefix, line
                    .Select(slot => (slot.Source, slot.Width, slot.SourceOnly ? OnlySourceInk : null))
                    .ToList());
                ComposeLineEntries(column, CompareToSidePrefix, line
                    .Select(slot => (slot.CompareToText, slot.Width, slot.CompareToOnly ? OnlyCompareToInk : null))
                    .ToList());
            }
            column.Item().PaddingTop(2).Row(row =>
            {
                // The empty 64-point item matches the label column in ComposeLineEntries, so the
                // legend lines up under the entries.
                row.ConstantItem(64);
                row.RelativeItem().Text("Coloured entries appear on one side only.")
                    .FontSize(7).FontColor(InkMuted);
            });
        });
    }

    internal static void ComposeLineEntries(ColumnDescriptor column, string label,
        List<(string Text, int Width, string Color)> cells)
    {
        column.Item().Row(row =>
        {
            row.ConstantItem(64).Text(label).FontSize(8).FontColor(InkDim);
            row.RelativeItem().Text(text =>
            {
                // A monospaced family is needed because alignment here depends on PadRight
                // character counts, not on measured widths.
                text.DefaultTextStyle(style => style.FontFamily("Consolas").FontSize(8));
                for (int index = 0; index < cells.Count; index++)
                {
                    (string cellText, int width, string color) = cells[index];
                    // Each cell is padded to its shared width. The leading space for every cell
                    // but the first is the separator counted in RenderSequence.
                    TextSpanDescriptor span = text.Span((index > 0 ? " " : "") + cellText.PadRight(width));
                    // A null colour leaves the span in the default style set above.
                    if (color != null)
                    {
                        span.FontColor(color);
                    }
                }
            });
        });
    }

    // ----- row table ---------------------------------------------------------------------------

    /// <summary>
    /// The type's rows as a QuestPDF table. The column header row repeats on each page the table
    /// continues on, with a "(continued)" line from the second page on. Each row carries its
    /// marker, position, name, type, the state on each side and the difference text with its
    /// notes below.
    /// </summary>
    private static void RenderRows(IContainer container, TypeComparison comparison,
        IReadOnlyList<StructureDiffRow> rows)
    {
        container.Table(table =>
        {
            table.ColumnsDefinition(columns =>
            {
                // The marker column is a fixed 16 points. The two side-state columns are fixed at
                // 124 points each, and name and difference share the rest in a 2 to 4 ratio.
                columns.ConstantColumn(16);
                columns.ConstantColumn(104);
                columns.RelativeColumn(2);
                columns.ConstantColumn(46);
                columns.ConstantColumn(124);
                columns.ConstantColumn(124);
                columns.RelativeColumn(4);
            });

            table.Header(header =>
            {
                // SkipOnce hides this header cell on the table's first page, so the "(continued)"
                // line appears only on later pages. ColumnSpan(7) stretches it across all seven
                // columns above the repeated column titles.
                header.Cell().ColumnSpan(7).SkipOnce().PaddingBottom(4)
                    .Text(StructureCompareWording.TypeHeading(comparison) + " (continued)")
                    .FontSize(9).SemiBold();
                header.Cell().Element(TableHeadBase).Text("");
                header.Cell().Element(TableHeadBase).Text("Position").SemiBold();
                header.Cell().Element(TableHeadBase).Text("Name").SemiBold();
                header.Cell().Element(TableHeadBase).Text("Type").SemiBold();
                header.Cell().Element(TableHeadBase).Text(SourceSidePrefix).SemiBold();
                header.Cell().Element(TableHeadBase).Text(CompareToSidePrefix).SemiBold();
                header.Cell().Element(TableHeadBase).Text("Difference").SemiBold();
            });

            foreach (StructureDiffRow row in rows)
            {
                // The row's classification drives both the marker symbol and its colour, so the
                // two always match.
                StructureMarkerKind kind = StructureRowView.ClassifyRow(row);
                bool bold = row.Level is RowLevel.Type or RowLevel.UnrecognisedLines;
                table.Cell().Element(TableMarkerBase).AlignCenter()
                    .Text(StructureRowView.MarkerText(kind)).FontSize(9).Bold()
                    .FontColor(MarkerColor(kind));
                // Indentation grows by 7 points per depth level. A row at depth 2, for example,
                // starts 14 points in.
                TextBlockDescriptor location = table.Cell().Element(TableMessageBase)
                    .PaddingLeft(row.Depth * 7)
                    .Text(StructureCompareWording.Location(row)).FontSize(8);
                if (bold)
                {
                    location.SemiBold();
                }
                // The name is built with the read-as choice that RelevantReadAs picks for this
                // comparison and row.
                table.Cell().Element(TableMessageBase)
                    .Text(StructureCompareWording.Name(row,
                        StructureCompareExport.RelevantReadAs(comparison, row)))
                    .FontSize(8);
                table.Cell().Element(TableMessageBase)
                    .Text(StructureCompareWording.TypeText(row)).FontSize(8);
                table.Cell().Element(TableMessageBase)
                    .Text(StructureCompareWording.CountedStateText(row, row.Source))
                    .FontSize(8);
                table.Cell().Element(TableMessageBase)
                    .Text(StructureCompareWording.CountedStateText(row, row.CompareTo))
                    .FontSize(8);
                // The difference cell is a column, so the main text and any number of note lines
                // stack inside one cell. An empty difference string skips the main line but still
                // writes the notes.
                table.Cell().Element(TableMessageBase).Column(message =>
                {
                    string difference = StructureCompareWording.DifferenceText(row, comparison);
                    if (difference.Length > 0)
                    {
                        message.Item().Text(difference).FontSize(8);
                    }
                    foreach (string note in StructureCompareExport.DifferenceMessageLines(comparison, row))
                    {
                        message.Item().Text(note).FontSize(7)
                            .FontColor(InkDim);
                    }
                });
            }
        });
    }

    private static IContainer TableHeadBase(IContainer cell) => cell
        .Background(HeaderBackground).BorderBottom(0.5f).BorderColor(RuleColor)
        .PaddingVertical(3).PaddingHorizontal(4).DefaultTextStyle(style => style.FontSize(8));

    private static IContainer TableMessageBase(IContainer cell) => cell
        .BorderBottom(0.5f).BorderColor(RuleColor)
        .PaddingVertical(2).PaddingHorizontal(4);

    /// <summary>
    /// The marker cell uses 1-point side padding instead of 4, which leaves room for the symbol in
    /// its 16-point column.
    /// </summary>
    private static IContainer TableMarkerBase(IContainer cell) => cell
        .BorderBottom(0.5f).BorderColor(RuleColor)
        .PaddingVertical(2).PaddingHorizontal(1);

    private static string MarkerColor(StructureMarkerKind kind)
    {
        // Any marker kind not listed falls back to the muted ink.
        string hex = kind switch
        {
            StructureMarkerKind.OnlyInSource => OnlySourceInk,
            StructureMarkerKind.OnlyInCompareTo => OnlyCompareToInk,
            StructureMarkerKind.Differs => DiffersInk,
            _ => InkMuted,
        };
        return hex;
    }

    /// <summary>
    /// Counts use group separators from the current culture. For example, 1234 prints as "1,234"
    /// under a culture that groups with commas.
    /// </summary>
    private static string CountText(int count)
        => count.ToString("N0", CultureInfo.CurrentCulture);

    // ----- small render helpers ---------------------------------------------------------------

    /// <summary>A section heading line.</summary>
    private static void RenderSubHeading(IContainer container, string text)
    {
        container.Text(text).FontSize(11).Bold();
    }
}
