/*
 * Part of the stand-in for the QuestPDF package (see Fluent.cs). Hands the layout tree on to
 * PDFsharp-MigraDoc: each page template becomes a section (header, footer, body), a column becomes
 * consecutive paragraphs, a row or table a MigraDoc table, a bordered or shaded box a one-column
 * table, text a paragraph of formatted spans. MigraDoc then breaks pages and renders the PDF.
 * Known limits of the hand-over: a table header cell marked SkipOnce is left out (MigraDoc repeats
 * heading rows unchanged), semibold is drawn bold, and MigraDoc fonts have no strike-through line.
 */
using System.IO;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Fonts;
using QuestPDF.Infrastructure;
using MdDocument = MigraDoc.DocumentObjectModel.Document;

namespace QuestPDF.Fluent
{
    /// <summary>
    /// Turns the container tree that a document composes into a MigraDoc document and renders it to
    /// PDF bytes, doing the work that QuestPDF's own layout engine does. Render fills a
    /// DocumentContainer through Compose, adds one section per page template, and sizes each
    /// section's top and bottom margins by first laying out its header and footer on their own.
    /// Emit walks each node: Unwrap gathers the node's decorations into a Frame. Text then becomes
    /// paragraphs, boxes become one-column tables, and rows and tables become MigraDoc tables. The
    /// static constructor installs LocalFontResolver only if no font resolver has been set yet.
    /// </summary>
    internal static class MigraDocLayout
    {
        static MigraDocLayout()
        {
            GlobalFontSettings.FontResolver ??= new LocalFontResolver();
        }

        /// <summary>Where content goes and how it is set: width in points, indents, style.</summary>
        private sealed record Ctx(double Width, TextStyle Style)
        {
            public double IndentLeft { get; init; }
            public double IndentRight { get; init; }
            public ParagraphAlignment Align { get; init; } = ParagraphAlignment.Left;
            public bool TopLevel { get; init; }
            public double ContentWidth => Math.Max(1, Width - IndentLeft - IndentRight);
        }

        /// <summary>The decorations around one piece of content, read from outside in.</summary>
        private sealed class Frame
        {
            public double MarginLeft, MarginTop, MarginRight, MarginBottom;
            public double PadLeft, PadTop, PadRight, PadBottom;
            public double BorderLeft, BorderTop, BorderRight, BorderBottom;
            public string? BorderColor, Background;
            public int? Align;
            public bool Middle, Skip;
            public double Height;
            public readonly List<Func<TextStyle, TextStyle>> Styles = new();

            public bool HasBox => Background != null || BorderLeft + BorderTop + BorderRight + BorderBottom > 0;

            public Ctx Apply(Ctx ctx)
            {
                TextStyle style = ctx.Style;
                foreach (var change in Styles)
                {
                    style = change(TextStyle.Default).Over(style);
                }
                return ctx with
                {
                    Style = style,
                    Align = Align switch
                    {
                        1 => ParagraphAlignment.Center,
                        2 => ParagraphAlignment.Right,
                        0 => ParagraphAlignment.Left,
                        _ => ctx.Align,
                    },
                };
            }
        }

        /// <summary>
        /// Producer from the metadata is never copied into the PDF here, so the file keeps whatever
        /// producer PDFsharp writes. QuestPDF does write the metadata's Producer. Creator is copied
        /// only when it is not null.
        /// </summary>
        internal static byte[] Render(IDocument source)
        {
            var container = new DocumentContainer();
            source.Compose(container);
            DocumentMetadata metadata = source.GetMetadata();

            var document = new MdDocument();
            document.Info.Title = metadata.Title ?? "";
            document.Info.Author = metadata.Author ?? "";
            document.Info.Subject = metadata.Subject ?? "";
            foreach (PageDescriptor page in container.Pages)
            {
                AddSection(document, page);
            }

            var renderer = new PdfDocumentRenderer { Document = document };
            renderer.RenderDocument();
            var info = renderer.PdfDocument.Info;
            if (metadata.Creator != null)
            {
                info.Creator = metadata.Creator;
            }
            info.CreationDate = metadata.CreationDate.LocalDateTime;
            info.ModificationDate = metadata.ModifiedDate.LocalDateTime;
            using var stream = new MemoryStream();
            renderer.PdfDocument.Save(stream, false);
            return stream.ToArray();
        }

        private static void AddSection(MdDocument document, PageDescriptor page)
        {
            Section section = document.AddSection();
            double margin = page.MarginPoints;
            var ctx = new Ctx(page.PageSize.Width - 2 * margin, page.Style);
            PageSetup setup = NewPageSetup(document, page, margin);
            // MigraDoc does not move the body below a tall header, so both are measured first.
            setup.TopMargin = Unit.FromPoint(margin + Measure(document, page, margin, page.HeaderSlot, ctx));
            setup.BottomMargin = Unit.FromPoint(margin + Measure(document, page, margin, page.FooterSlot, ctx));
            section.PageSetup = setup;
            Emit(page.HeaderSlot.Content, section.Headers.Primary.Elements, ctx);
            Emit(page.FooterSlot.Content, section.Footers.Primary.Elements, ctx);
            Emit(page.ContentSlot.Content, section.Elements, ctx with { TopLevel = true });
        }

        private static PageSetup NewPageSetup(MdDocument document, PageDescriptor page, double margin)
        {
            PageSetup setup = document.DefaultPageSetup.Clone();
            setup.PageWidth = Unit.FromPoint(page.PageSize.Width);
            setup.PageHeight = Unit.FromPoint(page.PageSize.Height);
            setup.Orientation = Orientation.Portrait;
            setup.LeftMargin = Unit.FromPoint(margin);
            setup.RightMargin = Unit.FromPoint(margin);
            setup.HeaderDistance = Unit.FromPoint(margin);
            setup.FooterDistance = Unit.FromPoint(margin);
            return setup;
        }

        /// <summary>The height a header or footer takes, found by laying it out alone.</summary>
        private static double Measure(MdDocument owner, PageDescriptor page, double margin, Slot slot, Ctx ctx)
        {
            if (slot.Content == null)
            {
                return 0;
            }
            var probe = new MdDocument();
            Section section = probe.AddSection();
            section.PageSetup = NewPageSetup(probe, page, margin);
            section.PageSetup.TopMargin = 0;
            section.PageSetup.BottomMargin = 0;
            Emit(slot.Content, section.Elements, ctx);
            var renderer = new PdfDocumentRenderer { Document = probe };
            renderer.PrepareRenderPages();
            double bottom = 0;
            foreach (RenderInfo info in renderer.DocumentRenderer!.GetRenderInfoFromPage(1))
            {
                var area = info.LayoutInfo.ContentArea;
                double after = info.DocumentObject is Paragraph paragraph ? paragraph.Format.SpaceAfter.Point : 0;
                bottom = Math.Max(bottom, area.Y.Point + area.Height.Point + after);
            }
            return bottom;
        }

        // ----- the tree -------------------------------------------------------------------------

        /// <summary>Reads the decorations off a node; returns the content inside them.</summary>
        private static Node? Unwrap(Node? node, Frame frame)
        {
            while (node is Decor decor)
            {
                switch (decor.Kind)
                {
                    case DecorKind.Padding when frame.HasBox:
                        frame.PadLeft += decor.Left;
                        frame.PadTop += decor.Top;
                        frame.PadRight += decor.Right;
                        frame.PadBottom += decor.Bottom;
                        break;
                    case DecorKind.Padding:
                        frame.MarginLeft += decor.Left;
                        frame.MarginTop += decor.Top;
                        frame.MarginRight += decor.Right;
                        frame.MarginBottom += decor.Bottom;
                        break;
                    case DecorKind.Border or DecorKind.Background
                        when frame.PadLeft + frame.PadTop + frame.PadRight + frame.PadBottom > 0:
                        // A second box inside the padding of the first.
                        return decor;
                    case DecorKind.Border:
                        frame.BorderLeft = decor.Left;
                        frame.BorderTop = decor.Top;
                        frame.BorderRight = decor.Right;
                        frame.BorderBottom = decor.Bottom;
                        frame.BorderColor = decor.Color;
                        break;
                    case DecorKind.Background:
                        frame.Background = decor.Color;
                        break;
                    case DecorKind.Align:
                        frame.Align = decor.Align;
                        break;
                    case DecorKind.AlignMiddle:
                        // Middle is read only in EmitCell, so AlignMiddle outside a row or table
                        // cell has no effect here. QuestPDF centres content vertically within
                        // whatever space it is given.
                        frame.Middle = true;
                        break;
                    case DecorKind.Height:
                        frame.Height = decor.Top;
                        break;
                    case DecorKind.Style:
                        frame.Styles.Add(decor.Style!);
                        break;
                    case DecorKind.SkipOnce:
                        frame.Skip = true;
                        break;
                }
                node = decor.Inner.Content;
            }
            return node;
        }

        private static void Emit(Node? node, DocumentElements target, Ctx ctx)
        {
            var frame = new Frame();
            Node? content = Unwrap(node, frame);
            if (frame.Skip)
            {
                return;
            }
            ctx = frame.Apply(ctx) with
            {
                IndentLeft = ctx.IndentLeft + frame.MarginLeft,
                IndentRight = ctx.IndentRight + frame.MarginRight,
            };
            if (frame.HasBox)
            {
                Spacer(target, frame.MarginTop);
                EmitBox(content, frame, target, ctx);
                Spacer(target, frame.MarginBottom);
                return;
            }
            // A Height decoration counts here only when nothing is inside it. In that case it
            // becomes empty space, and around text, lines or other content it is ignored. QuestPDF
            // fixes the height of whatever content it wraps.
            double top = frame.MarginTop + (content == null ? frame.Height : 0);
            switch (content)
            {
                case null:
                    Spacer(target, top + frame.MarginBottom);
                    return;
                case TextNode text:
                    EmitText(text, target, ctx, top, frame.MarginBottom);
                    return;
                case LineNode line:
                    EmitLine(line, target, ctx, top, frame.MarginBottom);
                    return;
                case PageBreakNode:
                    // TopLevel is set only for the page body and carried through its columns,
                    // because EmitBox and EmitCell build fresh contexts without it. A page break
                    // inside a bordered or shaded box or a table cell is therefore dropped.
                    // QuestPDF breaks the page there too.
                    if (ctx.TopLevel)
                    {
                        target.AddPageBreak();
                    }
                    return;
            }
            Spacer(target, top);
            switch (content)
            {
                case ColumnNode column:
                    foreach (Slot item in column.Items)
                    {
                        Emit(item.Content, target, ctx);
                    }
                    break;
                case RowNode row:
                    EmitRow(row, target, ctx);
                    break;
                case TableNode table:
                    EmitTable(table, target, ctx);
                    break;
            }
            Spacer(target, frame.MarginBottom);
        }

        /// <summary>Empty vertical space of the given height.</summary>
        private static void Spacer(DocumentElements target, double height)
        {
            if (height <= 0)
            {
                return;
            }
            Paragraph spacer = target.AddParagraph();
            spacer.Format.Font.Size = Unit.FromPoint(Math.Min(height, 1));
            spacer.Format.LineSpacingRule = LineSpacingRule.Exactly;
            spacer.Format.LineSpacing = Unit.FromPoint(height);
            spacer.Format.SpaceBefore = 0;
            spacer.Format.SpaceAfter = 0;
        }

        private static Paragraph NewParagraph(DocumentElements target, Ctx ctx, double top, double bottom)
        {
            Paragraph paragraph = target.AddParagraph();
            paragraph.Format.LeftIndent = Unit.FromPoint(ctx.IndentLeft);
            paragraph.Format.RightIndent = Unit.FromPoint(ctx.IndentRight);
            paragraph.Format.SpaceBefore = Unit.FromPoint(top);
            paragraph.Format.SpaceAfter = Unit.FromPoint(bottom);
            paragraph.Format.Alignment = ctx.Align;
            return paragraph;
        }

        private static void EmitText(TextNode text, DocumentElements target, Ctx ctx, double top, double bottom)
        {
            Paragraph paragraph = NewParagraph(target, ctx, top, bottom);
            TextStyle blockStyle = text.Style.Over(ctx.Style);
            ApplyFont(paragraph.Format.Font, blockStyle);
            foreach (TextSpan span in text.Spans)
            {
                FormattedText formatted = paragraph.AddFormattedText();
                ApplyFont(formatted.Font, span.Style.Over(blockStyle));
                switch (span.Kind)
                {
                    case SpanKind.PageNumber:
                        formatted.AddPageField();
                        break;
                    case SpanKind.TotalPages:
                        formatted.AddNumPagesField();
                        break;
                    default:
                        AddText(formatted, span.Text);
                        break;
                }
            }
        }

        private static void AddText(FormattedText formatted, string text)
        {
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                if (index > 0)
                {
                    formatted.AddLineBreak();
                }
                // MigraDoc folds a run of blanks into one; callers line text up with spaces.
                string[] words = lines[index].Split(' ');
                for (int word = 0; word < words.Length; word++)
                {
                    if (word > 0)
                    {
                        formatted.AddSpace(1);
                    }
                    if (words[word].Length > 0)
                    {
                        formatted.AddText(words[word]);
                    }
                }
            }
        }

        private static void EmitLine(LineNode line, DocumentElements target, Ctx ctx, double top, double bottom)
        {
            Paragraph paragraph = NewParagraph(target, ctx, top, bottom);
            paragraph.Format.Font.Size = 1;
            paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
            paragraph.Format.LineSpacing = Unit.FromPoint(0.1);
            paragraph.Format.Borders.Bottom.Width = Unit.FromPoint(line.Thickness);
            paragraph.Format.Borders.DistanceFromBottom = 0;
            if (ParseColor(line.Color) is { } color)
            {
                paragraph.Format.Borders.Bottom.Color = color;
            }
        }

        private static void ApplyFont(Font font, TextStyle style)
        {
            if (style.Size is { } size)
            {
                font.Size = Unit.FromPoint(size);
            }
            if (ParseColor(style.Color) is { } color)
            {
                font.Color = color;
            }
            if (style.IsBold is { } bold)
            {
                font.Bold = bold;
            }
            if (style.IsItalic is { } italic)
            {
                font.Italic = italic;
            }
            if (style.Family != null)
            {
                font.Name = style.Family;
            }
        }

        /// <summary>"#RRGGBB" or "#AARRGGBB"; anything else leaves the colour as it was.</summary>
        private static Color? ParseColor(string? text)
        {
            string hex = (text ?? "").TrimStart('#');
            if ((hex.Length == 6 || hex.Length == 8)
                && uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out uint value))
            {
                return new Color(hex.Length == 6 ? 0xFF000000 | value : value);
            }
            return null;
        }

        // ----- boxes, rows and tables -------------------------------------------------------------

        /// <summary>
        /// A table with the given column widths. MigraDoc does not indent a table inside a cell,
        /// so a left indent becomes an empty first column; Offset is the first real column.
        /// </summary>
        private static (Table Table, int Offset) NewTable(DocumentElements target, Ctx ctx, IEnumerable<double> widths)
        {
            Table table = target.AddTable();
            table.LeftPadding = 0;
            table.RightPadding = 0;
            table.TopPadding = 0;
            table.BottomPadding = 0;
            int offset = ctx.IndentLeft > 0 ? 1 : 0;
            if (offset > 0)
            {
                table.AddColumn(Unit.FromPoint(ctx.IndentLeft));
            }
            foreach (double width in widths)
            {
                table.AddColumn(Unit.FromPoint(width));
            }
            return (table, offset);
        }

        /// <summary>Constant widths as given; relative ones share what is left.</summary>
        private static List<double> Widths(IEnumerable<(float Size, bool Relative)> items, double total)
        {
            var list = items.ToList();
            double fixedWidth = list.Where(i => !i.Relative).Sum(i => (double)i.Size);
            double shares = list.Where(i => i.Relative).Sum(i => (double)i.Size);
            double rest = Math.Max(0, total - fixedWidth);
            return list.Select(i => Math.Max(1, i.Relative ? (shares > 0 ? rest * i.Size / shares : 0) : i.Size)).ToList();
        }

        /// <summary>
        /// A bordered or shaded box: a one-column table, one row per column item so that the box
        /// can run over a page break between its items.
        /// </summary>
        private static void EmitBox(Node? content, Frame frame, DocumentElements target, Ctx ctx)
        {
            var (table, offset) = NewTable(target, ctx, new[] { ctx.ContentWidth });
            List<Node?> items = content is ColumnNode column
                ? column.Items.Select(item => item.Content).ToList()
                : new List<Node?> { content };
            if (items.Count == 0)
            {
                items.Add(null);
            }
            var inner = new Ctx(ctx.ContentWidth, ctx.Style)
            {
                IndentLeft = frame.PadLeft + frame.BorderLeft,
                IndentRight = frame.PadRight + frame.BorderRight,
                Align = ctx.Align,
            };
            for (int index = 0; index < items.Count; index++)
            {
                Row row = table.AddRow();
                bool first = index == 0, last = index == items.Count - 1;
                row.TopPadding = Unit.FromPoint(first ? frame.PadTop : 0);
                row.BottomPadding = Unit.FromPoint(last ? frame.PadBottom : 0);
                Decorate(row.Cells[offset], frame, first, last);
                Emit(items[index], row.Cells[offset].Elements, inner);
            }
        }

        private static void Decorate(Cell cell, Frame frame, bool top, bool bottom)
        {
            if (ParseColor(frame.Background) is { } shade)
            {
                cell.Shading.Color = shade;
            }
            Color? color = ParseColor(frame.BorderColor);
            SetBorder(cell.Borders.Left, frame.BorderLeft, color);
            SetBorder(cell.Borders.Right, frame.BorderRight, color);
            SetBorder(cell.Borders.Top, top ? frame.BorderTop : 0, color);
            SetBorder(cell.Borders.Bottom, bottom ? frame.BorderBottom : 0, color);
        }

        private static void SetBorder(Border border, double width, Color? color)
        {
            if (width <= 0)
            {
                return;
            }
            border.Width = Unit.FromPoint(width);
            border.Color = color ?? Colors.Black;
        }

        private static void EmitRow(RowNode row, DocumentElements target, Ctx ctx)
        {
            List<double> widths = Widths(row.Items.Select(item => (item.Size, item.Relative)), ctx.ContentWidth);
            var (table, offset) = NewTable(target, ctx, widths);
            Row mdRow = table.AddRow();
            for (int index = 0; index < widths.Count; index++)
            {
                EmitCell(mdRow.Cells[index + offset], row.Items[index].Slot.Content, widths[index], mdRow, ctx);
            }
        }

        private static void EmitTable(TableNode node, DocumentElements target, Ctx ctx)
        {
            List<double> widths = Widths(node.Columns, ctx.ContentWidth);
            var (table, offset) = NewTable(target, ctx, widths);
            AddCells(table, offset, node.HeaderCells, widths, ctx, true);
            AddCells(table, offset, node.Cells, widths, ctx, false);
        }

        /// <summary>Places cells left to right, starting a new row where the next one does not fit.</summary>
        private static void AddCells(Table table, int offset, List<TableCell> cells, List<double> widths, Ctx ctx, bool heading)
        {
            int count = widths.Count;
            var rows = new List<List<(TableCell Cell, int Column, int Span)>>();
            int next = count;
            foreach (TableCell cell in cells)
            {
                int span = Math.Min(cell.Span, count);
                if (next + span > count)
                {
                    rows.Add(new());
                    next = 0;
                }
                rows[^1].Add((cell, next, span));
                next += span;
            }
            foreach (var cellsInRow in rows)
            {
                // MigraDoc repeats heading rows unchanged, so a row shown only from the second
                // page on cannot be had: it is left out.
                if (cellsInRow.All(entry => IsSkipped(entry.Cell.Slot)))
                {
                    continue;
                }
                Row row = table.AddRow();
                row.HeadingFormat = heading;
                foreach (var (cell, column, span) in cellsInRow)
                {
                    Cell mdCell = row.Cells[column + offset];
                    if (span > 1)
                    {
                        mdCell.MergeRight = span - 1;
                    }
                    EmitCell(mdCell, cell.Slot.Content, widths.Skip(column).Take(span).Sum(), row, ctx);
                }
            }
        }

        private static bool IsSkipped(Slot slot)
        {
            var frame = new Frame();
            Unwrap(slot.Content, frame);
            return frame.Skip;
        }

        /// <summary>A row or table cell: its box goes on the cell, padding on the row and indents.</summary>
        private static void EmitCell(Cell cell, Node? content, double width, Row row, Ctx outer)
        {
            var frame = new Frame();
            Node? inner = Unwrap(content, frame);
            if (frame.Skip)
            {
                return;
            }
            Decorate(cell, frame, true, true);
            if (frame.Middle)
            {
                cell.VerticalAlignment = VerticalAlignment.Center;
            }
            // Cell padding and margins are raised into the whole row's top and bottom padding,
            // because MigraDoc pads rows, not single cells. So one cell's vertical padding also
            // moves every other cell in that row. QuestPDF pads each cell on its own.
            double top = frame.MarginTop + frame.PadTop, bottom = frame.MarginBottom + frame.PadBottom;
            if (top > row.TopPadding.Point)
            {
                row.TopPadding = Unit.FromPoint(top);
            }
            if (bottom > row.BottomPadding.Point)
            {
                row.BottomPadding = Unit.FromPoint(bottom);
            }
            if (inner == null && frame.Height > 0)
            {
                row.HeightRule = RowHeightRule.AtLeast;
                row.Height = Unit.FromPoint(Math.Max(frame.Height, row.Height.Point));
            }
            var ctx = frame.Apply(new Ctx(width, outer.Style)) with
            {
                IndentLeft = frame.MarginLeft + frame.PadLeft + frame.BorderLeft,
                IndentRight = frame.MarginRight + frame.PadRight + frame.BorderRight,
            };
            Emit(inner, cell.Elements, ctx);
        }
    }
}
