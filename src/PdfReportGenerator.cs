/*
 * Renders the plan's analysis results into a landscape A4 PDF and returns it as bytes.
 * GenerateReport keeps only the selected event types and defines one page template: a header, the
 * content and a page-numbered footer. The content starts with summary cards counted over every
 * result passed in, then gives each selected event type with results its own page of field rows
 * grouped by segment. ComposeFieldRow draws each result as a source box, a fixed 80-wide status
 * column and a spec box. The static palette fields and the license set in the static constructor
 * are shared by every composing method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace WelviRo
{
    /// <summary>
    /// Generates a professional PDF report from an interface plan and its analysis results.
    /// Uses QuestPDF for clean, well-structured document generation.
    /// </summary>
    public static class PdfReportGenerator
    {
        // =====================================================================
        // Color palette
        // =====================================================================
        private static readonly string ColorMatch = Resources2.UiStrings.ajN();
        /// <summary>
        /// Like ColorMatch above, these palette strings are read once when the class is first used
        /// and reused on every page, so a value shared by the cards, status text and legends stays
        /// consistent across the document.
        /// </summary>
        private static readonly string ColorTranslation = Resources2.UiStrings.ajn();
        private static readonly string ColorRequired = Resources2.UiStrings.ajO();
        private static readonly string ColorOptional = Resources2.UiStrings.ajo();
        private static readonly string ColorBorder = Resources2.UiStrings.ajP();
        private static readonly string ColorSelected = Resources2.UiStrings.ajp();
        private static readonly string ColorNavy = Resources2.UiStrings.ajQ();

        /// <summary>
        /// Static field initializers run before this body, and the body runs before any member of
        /// the class is first used. This means the QuestPDF license is always set before
        /// GenerateReport builds a document, which QuestPDF requires before it will generate
        /// output.
        /// </summary>
        static PdfReportGenerator()
        {
            // Set the QuestPDF license type
            QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Professional;
        }

        /// <summary>
        /// Generates a PDF report as a byte array.
        /// </summary>
        public static byte[] GenerateReport(
            InterfacePlan plan,
            List<PlanEventType> eventTypes,
            List<SpecField> specFields,
            List<AnalysisResult> analysisResults,
            List<SourceUniqueValue> sourceValues)
        {
            // Only selected (checked) event types should appear in the report
            eventTypes = (eventTypes ?? new List<PlanEventType>())
                .Where(et => et.IsSelected).ToList();

            // The page handler below is one template that QuestPDF flows across as many physical
            // pages as the content needs. The header and footer are repeated on each page, and the
            // content breaks wherever ComposeContent asks for a page break.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Landscape width is what leaves room for the source box, the 80-point status
                    // column and the spec box side by side in each field row.
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(30);
                    page.DefaultTextStyle(x => x.FontSize(9));

                    // Header
                    page.Header().Element(c => ComposeHeader(c, plan, eventTypes));

                    // Content
                    page.Content().Element(c => ComposeContent(c, plan, eventTypes, specFields, analysisResults, sourceValues));

                    // Footer
                    page.Footer().Element(ComposeFooter);
                });
            });

            // The title text is the trimmed plan name joined with a suffix string, or a fallback
            // string when the name is null or blank. For example, a name of "  Lab Feed " is
            // trimmed to "Lab Feed" before the suffix is added.
            return PdfGeneration.GeneratePdfOneAtATime(
                document.WithMetadata(PdfDocumentMetadata.For(
                    string.IsNullOrWhiteSpace(plan?.Name) ? Resources2.UiStrings.ajR() : plan.Name.Trim() + Resources2.UiStrings.ajq(),
                    Resources2.UiStrings.ajr())));
        }

        // =====================================================================
        // Header
        // =====================================================================
        private static void ComposeHeader(IContainer container, InterfacePlan plan, List<PlanEventType> eventTypes)
        {
            // The top row holds the report title and optional plan name on the left and a
            // 180-point right-aligned block on the right. A thin rule then separates the header
            // from the page content.
            container.Column(column =>
            {
                column.Item().Row(row =>
                {
                    row.RelativeItem().Column(innerCol =>
                    {
                        // The report title shown here comes from the same string that
                        // GenerateReport uses as the fallback document title.
                        innerCol.Item().Text(Resources2.UiStrings.ajR()).FontSize(16).Bold().FontColor(ColorSelected);
                        // Blank plan names are skipped, so the header never shows an empty second
                        // line.
                        if (!string.IsNullOrWhiteSpace(plan.Name))
                            innerCol.Item().Text(plan.Name).FontSize(11).SemiBold();
                    });
                    row.ConstantItem(180).AlignRight().Column(innerCol =>
                    {
                        // This timestamp uses DateTime.Now, which is local time at the moment of
                        // rendering, formatted with a resource format string.
                        innerCol.Item().Text(Resources2.UiStrings.atg() + DateTime.Now.ToString(Resources2.UiStrings.gd())).FontSize(8).FontColor(ColorBorder);
                        // The count shown here is taken after GenerateReport has filtered the list
                        // to selected event types, so unchecked types are never counted.
                        innerCol.Item().Text(Resources2.UiStrings.BFi() + eventTypes.Count).FontSize(8).FontColor(ColorBorder);
                    });
                });

                column.Item().PaddingTop(4).LineHorizontal(1).LineColor(ColorBorder);
            });
        }

        // =====================================================================
        // Content
        // =====================================================================
        private static void ComposeContent(
            IContainer container,
            InterfacePlan plan,
            List<PlanEventType> eventTypes,
            List<SpecField> specFields,
            List<AnalysisResult> analysisResults,
            List<SourceUniqueValue> sourceValues)
        {
            // The summary is always the first item. Each event type page is preceded by a page
            // break, so the summary sits alone before the per-type pages.
            container.Column(column =>
            {
                // --- Summary ---
                column.Item().PaddingTop(8).Element(c => ComposeSummaryPage(c, analysisResults));

                // --- Per Event Type ---
                foreach (var et in eventTypes)
                {
                    // Results are matched to an event type by EventTypeId. An event type with no
                    // matching results is skipped entirely, so no blank page is produced. Results
                    // whose EventTypeId matches no selected type still count in the summary but
                    // get no detail rows.
                    var etResults = analysisResults.Where(r => r.EventTypeId == et.Id).ToList();
                    if (etResults.Count == 0) continue;

                    // The break comes before the page rather than after it, so the document never
                    // ends with a trailing empty page.
                    column.Item().PageBreak();
                    column.Item().Element(c => ComposeEventTypePage(c, et, etResults));
                }

                // If no event types but we have results, list them all in a single table
                if (eventTypes.Count == 0 && analysisResults.Count > 0)
                {
                    // This fallback runs only when no event type is selected at all. If types are
                    // selected but none has results, the report contains just the summary.
                    column.Item().PaddingTop(12);
                    column.Item().Element(c => ComposeMappingDetailTable(c, analysisResults));
                }
            });
        }

        // =====================================================================
        // Per Event Type Page
        // =====================================================================
        private static void ComposeEventTypePage(
            IContainer container,
            PlanEventType et,
            List<AnalysisResult> results)
        {
            // Blank connection names fall back to resource default labels, and a blank interface
            // name falls back to the raw EventType. These resolved names are passed to every field
            // row on the page.
            var etInName = !string.IsNullOrWhiteSpace(et.InboundConnectionName) ? et.InboundConnectionName : Resources2.UiStrings.aEu();
            var etOutName = !string.IsNullOrWhiteSpace(et.OutboundConnectionName) ? et.OutboundConnectionName : Resources2.UiStrings.ajS();
            var etInterfaceName = !string.IsNullOrWhiteSpace(et.InterfaceName) ? et.InterfaceName : et.EventType;

            // Every row in this column follows a 4 : 80-point : 5 width layout, matching the
            // source box, status column and spec box in ComposeFieldRow. Changing one row's
            // proportions would misalign the columns.
            container.Column(column =>
            {
                // Event type header
                column.Item().Text(etInterfaceName).FontSize(14).Bold().FontColor(ColorSelected);
                // The pieces here are concatenated spans on one line: the event type, or a default
                // string when it is null; the trigger events joined with a separator and wrapped
                // in delimiter strings, but only when any exist; and the direction after a prefix.
                column.Item().Text(text =>
                {
                    text.Span(et.EventType ?? Resources2.UiStrings.al()).SemiBold();
                    if (et.TriggerEvents.Count > 0)
                        text.Span(Resources2.UiStrings.aJ() + string.Join(Resources2.UiStrings.aK(), et.TriggerEvents) + Resources2.UiStrings.ai());
                    text.Span($"{Resources2.UiStrings.BeQ()}{et.Direction}").FontColor(ColorBorder);
                });

                // Connection names
                column.Item().PaddingTop(12);
                // The empty 80-point constant item is a spacer over the status column, so the
                // inbound name sits above the source boxes and the outbound name above the spec
                // boxes.
                column.Item().Row(row =>
                {
                    row.RelativeItem(4).Text(etInName).FontSize(11).Bold().FontColor(ColorNavy);
                    row.ConstantItem(80);
                    row.RelativeItem(5).Text(etOutName).FontSize(11).Bold().FontColor(ColorNavy);
                });

                // Excluded results do not get field rows. They are gathered separately and listed
                // compactly at the end of the page.
                column.Item().PaddingTop(4);

                // Two-column layout: Source | Spec
                // Show all results that are not source-only (excluded)
                var acknowledged = results.Where(r => !r.IsExcluded).ToList();
                // Grouping uses the text before the first '-', so "PID-3.1" and "PID-5" both fall
                // under "PID". Because GroupBy keeps groups in order of first appearance, the
                // order produced by SortBySegmentOrder carries through to the segment headers.
                var sourceOnlyItems = results.Where(r => r.IsExcluded).ToList();

                // Group by segment for organized display
                var perSource = SourceAnalyzer.SortBySegmentOrder(acknowledged)
                    .GroupBy(r => r.FieldPath.Split('-')[0]);

                // Each segment gets a shaded header strip drawn on both sides with the same key,
                // separated by the 80-point spacer, followed by one ComposeFieldRow per result in
                // that segment.
                foreach (var sourceGroup in perSource)
                {
                    // Segment header
                    column.Item().PaddingTop(6).Row(row =>
                    {
                        row.RelativeItem(4).Background(Resources2.UiStrings.BeR()).Padding(3)
                            .Text(sourceGroup.Key).FontSize(8).Bold().FontColor(ColorNavy);
                        row.ConstantItem(80);
                        row.RelativeItem(5).Background(Resources2.UiStrings.BeR()).Padding(3)
                            .Text(sourceGroup.Key).FontSize(8).Bold().FontColor(ColorNavy);
                    });

                    // Fields
                    foreach (var r in sourceGroup)
                    {
                        // The lambda captures the loop variable r. C# foreach gives each iteration
                        // its own variable, so every deferred element renders its own result.
                        column.Item().Element(c => ComposeFieldRow(c, r, etInName, etOutName));
                    }
                }

                // Source-only items summary
                if (sourceOnlyItems.Count > 0)
                {
                    // This box appears only when at least one result is excluded. Its heading
                    // combines the excluded count with a noun through Pluralizer.FormatWithCount.
                    column.Item().PaddingTop(12).Background(Resources2.UiStrings.Bep()).Padding(6).Column(c =>
                    {
                        c.Item().Text(Resources2.UiStrings.Beq() + global::ApiPayloads.Pluralizer.FormatWithCount(sourceOnlyItems.Count, Resources2.UiStrings.aFR(), null) + Resources2.UiStrings.ai())
                            .FontSize(10).Bold().FontColor(ColorBorder);

                        // The excluded list is sorted the same way as the main rows. Each entry
                        // shows a struck-through path, a null path falling back to a default
                        // string, the field name, and user notes only when they are not empty.
                        foreach (var r in SourceAnalyzer.SortBySegmentOrder(sourceOnlyItems))
                        {
                            c.Item().PaddingTop(2).Text(text =>
                            {
                                text.Span(r.FieldPath ?? Resources2.UiStrings.al()).FontSize(8).SemiBold().FontColor(ColorBorder).Strikethrough();
                                text.Span(Resources2.UiStrings.aqH() + r.FieldName).FontSize(7).FontColor(ColorBorder);
                                if (!string.IsNullOrEmpty(r.UserNotes))
                                    text.Span(Resources2.UiStrings.Ber() + r.UserNotes).FontSize(7).FontColor(ColorBorder).Italic();
                            });
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Each result is drawn as one three-part row: the source box on the left, the status label
        /// in the 80-point centre, and the spec box on the right. Both boxes share a background
        /// chosen from the match status.
        /// </summary>
        private static void ComposeFieldRow(IContainer container, AnalysisResult r, string inName, string outName)
        {
            // Only TranslationNeeded, StaticMapping and MissingInSource get their own background.
            // Match, NoSpecValues and any other status fall through to the default.
            var rowBackground = r.MatchStatus switch
            {
                MatchStatus.TranslationNeeded => Resources2.UiStrings.ajs(),
                MatchStatus.StaticMapping => Resources2.UiStrings.ajT(),
                MatchStatus.MissingInSource => Resources2.UiStrings.ajt(),
                _ => Resources2.UiStrings.aGn()
            };

            container.Row(row =>
            {
                // Left side: Source Path, Optionality, Data Type
                row.RelativeItem(4).Border(0.5f).BorderColor(Resources2.UiStrings.aLN()).Background(rowBackground)
                    .Padding(4).Column(c =>
                    {
                        c.Item().Text(text =>
                        {
                            text.Span(r.FieldPath ?? Resources2.UiStrings.al()).FontSize(9).SemiBold();
                            // The optionality text is shown between resource delimiters and takes
                            // ColorRequired only when it equals one particular resource string;
                            // any other value is drawn in ColorBorder.
                            text.Span(Resources2.UiStrings.Bes() + r.Optionality + Resources2.UiStrings.fc())
                                .FontSize(7)
                                .FontColor(r.Optionality == Resources2.UiStrings.HG() ? ColorRequired : ColorBorder);
                            if (!string.IsNullOrEmpty(r.DataType))
                                text.Span(Resources2.UiStrings.aqH() + r.DataType).FontSize(7).FontColor(ColorBorder);
                            if (r.IsRepeating)
                                text.Span(Resources2.UiStrings.BeT()).FontSize(6).FontColor(ColorOptional).Italic();
                        });
                        if (!string.IsNullOrEmpty(r.FieldName))
                        {
                            c.Item().Text(r.FieldName).FontSize(7).FontColor(ColorBorder);
                        }

                        // Type badge / detail
                        if (r.CxXcnRole == CxXcnRole.Discriminator && r.IdTypeCodeMappings is { Count: > 0 })
                        {
                            c.Item().PaddingTop(2).Text(text =>
                            {
                                text.Span(Resources2.UiStrings.Bet()).FontSize(7).FontColor(ColorOptional).SemiBold();
                                bool firstMapping = true;
                                foreach (var m in r.IdTypeCodeMappings)
                                {
                                    if (!firstMapping) text.Span(Resources2.UiStrings.aqH()).FontSize(7);
                                    firstMapping = false;
                                    var statusText = m.IsMapped ? Resources2.UiStrings.Beu() : Resources2.UiStrings.BeU();
                                    var color = m.IsMapped ? ColorMatch : ColorOptional;
                                    text.Span(statusText + Resources2.UiStrings.FK() + m.Code).FontSize(7).FontColor(color);
                                }
                            });
                        }
                        else if (r.CxXcnRole == CxXcnRole.Repetition && r.RepetitionIdTypes is { Count: > 0 })
                        {
                            c.Item().PaddingTop(2).Text(text =>
                            {
                                text.Span(Resources2.UiStrings.BeV()).FontSize(7).FontColor(ColorOptional).SemiBold();
                                text.Span(string.Join(Resources2.UiStrings.aK(), r.RepetitionIdTypes)).FontSize(7).FontColor(ColorOptional);
                            });
                        }

                        // The alternative component note is shown whenever it is present,
                        // independent of which CxXcn branch above ran.
                        if (!string.IsNullOrEmpty(r.AlternativeComponentNote))
                        {
                            c.Item().PaddingTop(2).Text(r.AlternativeComponentNote)
                                .FontSize(6).FontColor(Resources2.UiStrings.aTS()).Italic();
                        }

                        // Value display
                        if (r.SourcePresent && r.SourceUniqueValues is { Count: > 0 })
                        {
                            // Values are shown only when the source field is present and has at
                            // least one value. A present field with no values shows no value line
                            // at all, while a missing field shows the missing-source text instead.
                            var valStr = FormatValueList(r.SourceUniqueValues, r.SourceComponentSeparators);
                            c.Item().PaddingTop(2).Text(valStr).FontSize(7).FontColor(ColorBorder);
                        }
                        else if (!r.SourcePresent)
                        {
                            c.Item().PaddingTop(2).Text(Resources2.UiStrings.BeS())
                                .FontSize(7).FontColor(ColorRequired).Italic();
                        }
                    });

                // Status column
                row.ConstantItem(80).AlignCenter().AlignMiddle().Column(c =>
                {
                    // The status label and its color are chosen separately. Any status not listed,
                    // such as NoSpecValues, reuses the Match label but is drawn in ColorNavy
                    // rather than ColorMatch, so the color is what tells the two apart.
                    var statusText = r.MatchStatus switch
                    {
                        MatchStatus.Match => Resources2.UiStrings.Bev(),
                        MatchStatus.TranslationNeeded => Resources2.UiStrings.BeW(),
                        MatchStatus.StaticMapping => Resources2.UiStrings.Bew(),
                        MatchStatus.MissingInSource => Resources2.UiStrings.BeX(),
                        _ => Resources2.UiStrings.Bev()
                    };
                    var color = r.MatchStatus switch
                    {
                        MatchStatus.Match => ColorMatch,
                        MatchStatus.TranslationNeeded => ColorTranslation,
                        MatchStatus.StaticMapping => Resources2.UiStrings.BeH(),
                        MatchStatus.MissingInSource => ColorRequired,
                        _ => ColorNavy
                    };

                    c.Item().Text(statusText).FontSize(9).FontColor(color);
                });

                // Right side: Spec Path, Optionality, acceptable values and notes
                row.RelativeItem(5).Border(0.5f).BorderColor(Resources2.UiStrings.aLN()).Background(rowBackground)
                    .Padding(4).Column(c =>
                    {
                        c.Item().Text(text =>
                        {
                            text.Span(r.FieldPath ?? Resources2.UiStrings.al()).FontSize(9).SemiBold();
                            text.Span(Resources2.UiStrings.Bes() + r.Optionality + Resources2.UiStrings.fc())
                                .FontSize(7)
                                .FontColor(r.Optionality == Resources2.UiStrings.HG() ? ColorRequired : ColorBorder);
                        });

                        if (!string.IsNullOrEmpty(r.FieldName))
                        {
                            c.Item().Text(r.FieldName).FontSize(7).FontColor(ColorBorder);
                        }

                        // Each acceptable spec value is marked exact, partial or absent against
                        // the source values. Exact uses a case-insensitive set, so a spec "Female"
                        // is exact for a source "FEMALE". Partial checks each source value against
                        // just this spec value using the prefix rules of FindMatchedSpecValue. For
                        // example, a source "F" makes spec "Female" partial.
                        if (r.SpecAcceptableValues is { Count: > 0 })
                        {
                            // A null source list becomes an empty set, so every spec value is then
                            // marked absent instead of throwing.
                            var sourceSet = r.SourceUniqueValues != null
                                ? new HashSet<string>(r.SourceUniqueValues, StringComparer.OrdinalIgnoreCase)
                                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                            c.Item().PaddingTop(2).Text(Resources2.UiStrings.Bex()).FontSize(7).FontColor(ColorBorder).SemiBold();

                            foreach (var specValue in r.SpecAcceptableValues)
                            {
                                bool exact = sourceSet.Contains(specValue);
                                bool partial = !exact && r.SourceUniqueValues != null
                                    && r.SourceUniqueValues.Any(v => FindMatchedSpecValue(v, new List<string> { specValue }) != null);

                                if (exact)
                                    c.Item().Text(Resources2.UiStrings.agA() + specValue).FontSize(7).FontColor(ColorMatch);
                                else if (partial)
                                    c.Item().Text(Resources2.UiStrings.BeY() + specValue + Resources2.UiStrings.Bey()).FontSize(7).FontColor(ColorTranslation);
                                else
                                    c.Item().Text(Resources2.UiStrings.aGZ() + specValue + Resources2.UiStrings.aGz()).FontSize(7).FontColor(ColorRequired);
                            }
                        }

                        // At most one callout is drawn, chosen in this priority: source-only hint,
                        // transaction callout, conditional callout, then one-to-one. A result
                        // flagged for several callouts shows only the first of these.
                        if (r.ShowSourceOnlyHint)
                        {
                            c.Item().PaddingTop(3).Text(r.SourceOnlyHint).FontSize(7).Italic().FontColor(ColorBorder);
                        }
                        else if (r.ShowTransactionCallout)
                        {
                            c.Item().PaddingTop(3).Background(Resources2.UiStrings.aGm()).Border(0.5f).BorderColor(Resources2.UiStrings.aTS())
                                .Padding(3).Column(callout =>
                                {
                                    callout.Item().Text(Resources2.UiStrings.BFa()).FontSize(7).Bold().FontColor(Resources2.UiStrings.aGL());
                                    callout.Item().Text(r.TransactionMappingDetail).FontSize(7).FontColor(Resources2.UiStrings.BFB());
                                });
                        }
                        else if (r.ShowConditionalCallout)
                        {
                            c.Item().PaddingTop(3).Background(Resources2.UiStrings.aGN()).Border(0.5f).BorderColor(Resources2.UiStrings.BeZ())
                                .Padding(3).Column(callout =>
                                {
                                    callout.Item().Text(Resources2.UiStrings.BFb()).FontSize(7).Bold().FontColor(Resources2.UiStrings.aGl());
                                    callout.Item().Text(r.MappingRuleDetail).FontSize(7).FontColor(Resources2.UiStrings.BFC());
                                });
                        }
                        else if (r.ShowOneToOneCallout)
                        {
                            c.Item().PaddingTop(3).Text(Resources2.UiStrings.Bez()).FontSize(7).SemiBold().FontColor(ColorMatch);
                        }

                        // Translation notes are split on '\n' with empty entries dropped, so blank
                        // lines in the notes do not produce empty rows.
                        if (!string.IsNullOrEmpty(r.TranslationNotes))
                        {
                            c.Item().PaddingTop(4).Background(Resources2.UiStrings.aGN()).Padding(3).Column(notes =>
                            {
                                foreach (var line in r.TranslationNotes.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                                {
                                    notes.Item().Text(line).FontSize(7).FontColor(Resources2.UiStrings.aOu());
                                }
                            });
                        }

                        // For translation-needed fields, up to the first 10 source values are
                        // classified. A value is shown as matching when FindMatchedSpecValue
                        // returns an equal spec value. It is shown with its mapped spec value when
                        // only a prefix matched, and as unmatched otherwise. For example, with
                        // spec values Male and Female, the source values "m", "FEMALE" and "X"
                        // give the mapped Male, a match, and unmatched.
                        if (r.MatchStatus == MatchStatus.TranslationNeeded && r.SourceUniqueValues != null && r.SpecAcceptableValues != null)
                        {
                            c.Item().PaddingTop(4).Background(Resources2.UiStrings.aGN()).Padding(3).Column(unmatched =>
                            {
                                unmatched.Item().Text(Resources2.UiStrings.BFc()).FontSize(8).Bold().FontColor(ColorTranslation);
                                foreach (var value in r.SourceUniqueValues.Take(10))
                                {
                                    var matched = FindMatchedSpecValue(value, r.SpecAcceptableValues);
                                    if (matched != null && matched.Equals(value, StringComparison.OrdinalIgnoreCase))
                                        unmatched.Item().Text(Resources2.UiStrings.aqH() + value + Resources2.UiStrings.BFD()).FontSize(7).FontColor(ColorMatch);
                                    else if (matched != null)
                                        unmatched.Item().Text(Resources2.UiStrings.aqH() + value + Resources2.UiStrings.BFd() + matched).FontSize(7);
                                    else
                                        unmatched.Item().Text(Resources2.UiStrings.aqH() + value + Resources2.UiStrings.BFE()).FontSize(7).FontColor(ColorRequired);
                                }
                            });
                        }

                        // The static-mapping legend uses the same background string as the
                        // StaticMapping row background and the same title color as the
                        // StaticMapping status label, so it blends into the row.
                        if (r.MatchStatus == MatchStatus.StaticMapping)
                        {
                            c.Item().PaddingTop(4).Background(Resources2.UiStrings.ajT()).Padding(3).Column(legend =>
                            {
                                legend.Item().Text(Resources2.UiStrings.Beg()).FontSize(8).Bold().FontColor(Resources2.UiStrings.BeH());
                                legend.Item().Text(Resources2.UiStrings.Beh()).FontSize(7).FontColor(ColorBorder);
                            });
                        }

                        if (r.MatchStatus == MatchStatus.MissingInSource)
                        {
                            c.Item().PaddingTop(3).Text(Resources2.UiStrings.BFA()).FontSize(7).Bold().FontColor(ColorRequired);
                        }

                        // User notes are drawn last in the spec box, after any callout,
                        // translation or status block.
                        if (!string.IsNullOrEmpty(r.UserNotes))
                        {
                            c.Item().PaddingTop(3).Background(Resources2.UiStrings.BeR()).Padding(3).Text(text =>
                            {
                                text.Span(Resources2.UiStrings.BFe()).FontSize(7).SemiBold().FontColor(ColorNavy);
                                text.Span(r.UserNotes).FontSize(7).FontColor(ColorSelected);
                            });
                        }
                    });
            });
        }

        // =====================================================================
        // Detailed mapping table
        // =====================================================================
        private static void ComposeMappingDetailTable(IContainer container, List<AnalysisResult> results)
        {
            // Rows are rendered in the order given, with no segment grouping or sorting. Excluded
            // results are not split out here, so they get full field rows. The connection labels
            // are the same defaults ComposeEventTypePage uses when names are blank.
            container.Column(c =>
            {
                c.Item().Text(Resources2.UiStrings.BFF()).FontSize(14).Bold();
                c.Item().PaddingTop(8);

                foreach (var r in results)
                {
                    c.Item().Element(cell => ComposeFieldRow(cell, r, Resources2.UiStrings.aEu(), Resources2.UiStrings.ajS()));
                }
            });
        }

        // =====================================================================
        // Component rendering helpers
        // =====================================================================

        /// <summary>
        /// Returns the spec value that matches the given value exactly, or by prefix for short values.
        /// </summary>
        private static string? FindMatchedSpecValue(string value, List<string> specValues)
        {
            // The first rule is a case-insensitive exact match, which always wins over any prefix
            // match in the later rules.
            var m = specValues.FirstOrDefault(s => s.Equals(value, StringComparison.OrdinalIgnoreCase));
            if (m != null) return m;

            // For a single-character value, any spec value starting with it matches, and the first
            // such value in list order wins. For example, "F" against [Female, Fixed] returns
            // Female.
            if (value.Length == 1)
            {
                var m2 = specValues.FirstOrDefault(s => s.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                if (m2 != null) return m2;
            }

            // For values up to three characters, the spec value must be strictly longer and start
            // with the value. For example, "AB" against [AB1, ABC] returns AB1. An empty value
            // matches the first non-empty spec value, and values of four or more characters only
            // ever match exactly.
            if (value.Length <= 3)
            {
                var m3 = specValues.FirstOrDefault(s => s.Length > value.Length && s.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                if (m3 != null) return m3;
            }

            return null;
        }

        /// <summary>
        /// The text comes from ListSummary.DescribeValues using the field's component separators.
        /// If that text is empty, a resource placeholder string is returned instead, so the value
        /// line is never blank.
        /// </summary>
        private static string FormatValueList(List<string> values, string? componentSeparators)
        {
            var display = global::App.Diagnostics.ListSummary.DescribeValues(values, componentSeparators);
            return display.Length > 0 ? display : Resources2.UiStrings.ajU();
        }

        /// <summary>
        /// A null or empty list returns the placeholder. Lists of up to maxDisplay values are
        /// joined in full. Longer lists show the first maxDisplay values followed by the remaining
        /// count. For example, 7 values with the default of 5 show five values and then 2 between
        /// resource strings.
        /// </summary>
        private static string FormatValueList(List<string> values, int maxDisplay = 5)
        {
            if (values == null || values.Count == 0) return Resources2.UiStrings.ajU();
            if (values.Count <= maxDisplay) return string.Join(Resources2.UiStrings.aK(), values);

            var display = string.Join(Resources2.UiStrings.aK(), values.Take(maxDisplay));
            return display + $"{Resources2.UiStrings.aju()}{values.Count - maxDisplay}{Resources2.UiStrings.ajV()}";
        }

        // =====================================================================
        // Summary Statistics
        // =====================================================================
        private static void ComposeSummaryPage(IContainer container, List<AnalysisResult> analysisResults)
        {
            // Counts cover every result passed in, across all event types. Excluded results are
            // kept out of total, so every card percentage is relative to included fields only.
            // StaticMapping has no card, so the cards need not add up to the included total.
            var included = analysisResults.Where(r => !r.IsExcluded).ToList();
            var sourceOnly = analysisResults.Count(r => r.IsExcluded);
            var total = included.Count;
            var match = included.Count(r => r.MatchStatus == MatchStatus.Match);
            var conditional = included.Count(r => r.MatchStatus == MatchStatus.TranslationNeeded);
            var missing = included.Count(r => r.MatchStatus == MatchStatus.MissingInSource);
            var noSpecValues = included.Count(r => r.MatchStatus == MatchStatus.NoSpecValues);

            // All cards are equal-width relative items in one row. The excluded card exists only
            // when the count is positive, so the row has five or six columns.
            container.Border(1).BorderColor(ColorBorder).Padding(12).Column(c =>
            {
                c.Item().Text(Resources2.UiStrings.BeL()).FontSize(13).Bold();
                c.Item().PaddingTop(8);

                c.Item().Row(row =>
                {
                    AddCard(Resources2.UiStrings.Bel(), match, ColorMatch);
                    AddCard(Resources2.UiStrings.BeM(), conditional, ColorTranslation);
                    AddCard(Resources2.UiStrings.Bem(), missing, ColorRequired);
                    AddCard(Resources2.UiStrings.BeN(), noSpecValues, ColorOptional);

                    if (sourceOnly > 0)
                    {
                        AddCard(Resources2.UiStrings.Ben(), sourceOnly, ColorBorder);
                    }

                    // Total fields card
                    row.RelativeItem().Column(col =>
                    {
                        // The total card adds the excluded count back in. For example, 8 included
                        // and 2 excluded results display 10, while the card percentages are still
                        // computed over 8.
                        col.Item().Text((total + sourceOnly).ToString()).FontSize(20).Bold().FontColor(ColorSelected);
                        col.Item().Text(Resources2.UiStrings.BeO()).FontSize(8).FontColor(ColorBorder);
                    });

                    // A local function may be called before its declaration. It captures row and
                    // total from the enclosing scope, which is why it is declared inside the row
                    // lambda.
                    void AddCard(string label, int count, string color)
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(count.ToString()).FontSize(20).Bold().FontColor(color);
                            col.Item().Text(label).FontSize(8).FontColor(ColorBorder);
                            // The percentage is skipped when no results are included, which avoids
                            // dividing by zero. Because the denominator excludes excluded results,
                            // the excluded card can exceed 100: for example, 2 excluded over 1
                            // included gives 200.
                            if (total > 0)
                            {
                                // The 100d literal forces floating-point division. For example, 3
                                // of 8 gives 37.5 rather than the integer 0 that 3 / 8 would give.
                                // The result is then formatted with a resource format string.
                                var rate = 100d * count / total;
                                col.Item().Text(rate.ToString(Resources2.UiStrings.Bc()) + Resources2.UiStrings.fv()).FontSize(8).FontColor(ColorBorder);
                            }
                        });
                    }
                });
            });
        }

        // =====================================================================
        // Footer
        // =====================================================================
        private static void ComposeFooter(IContainer container)
        {
            // The footer sets a smaller gray default style, then interleaves resource text spans
            // with QuestPDF's current page number and total page count, which are filled in per
            // page at render time.
            container.AlignCenter().Text(text =>
            {
                text.DefaultTextStyle(x => x.FontSize(8).FontColor(ColorBorder));
                text.Span(Resources2.UiStrings.BeI());
                text.CurrentPageNumber();
                text.Span(Resources2.UiStrings.FO());
                text.TotalPages();
            });
        }
    }
}
