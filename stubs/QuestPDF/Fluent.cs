/*
 * Stand-in for the QuestPDF package, which is not used here. Own code written from the callers in
 * src/ (the two PDF reports): the fluent members they call, each adding a node to a layout tree
 * that stubs/QuestPDF/MigraDocLayout.cs hands on to PDFsharp-MigraDoc.
 */
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    // ----- layout tree --------------------------------------------------------------------------

    internal abstract class Node
    {
        /// <summary>The slot this node fills.</summary>
        internal Slot? Holder;
    }

    /// <summary>A container slot; Owner is the decoration whose inside it is.</summary>
    internal class Slot : IContainer
    {
        internal Node? Content;
        internal Decor? Owner;

        internal T Fill<T>(T node) where T : Node
        {
            if (Content != null)
            {
                // A second child throws InvalidOperationException in this stub. QuestPDF also
                // refuses a second child in a single-child container, but it throws its own
                // DocumentComposeException.
                throw new InvalidOperationException("A container takes only one child.");
            }
            Content = node;
            node.Holder = this;
            return node;
        }
    }

    internal enum DecorKind { Padding, Border, Background, Align, AlignMiddle, Height, Style, SkipOnce }

    /// <summary>One decoration around the content of its Inner slot.</summary>
    internal sealed class Decor : Node
    {
        internal DecorKind Kind;
        internal float Left, Top, Right, Bottom;
        internal string? Color;
        internal int Align;
        internal Func<TextStyle, TextStyle>? Style;
        internal readonly Slot Inner = new();

        internal Decor(DecorKind kind)
        {
            Kind = kind;
            Inner.Owner = this;
        }
    }

    internal sealed class ColumnNode : Node
    {
        internal readonly List<Slot> Items = new();
    }

    internal sealed class RowNode : Node
    {
        /// <summary>Constant width in points, or relative share (Relative true).</summary>
        internal readonly List<(float Size, bool Relative, Slot Slot)> Items = new();
    }

    internal sealed class TableNode : Node
    {
        internal readonly List<(float Size, bool Relative)> Columns = new();
        internal readonly List<TableCell> HeaderCells = new();
        internal readonly List<TableCell> Cells = new();
    }

    internal sealed class LineNode : Node
    {
        internal float Thickness;
        internal string? Color;
    }

    internal sealed class PageBreakNode : Node
    {
    }

    internal enum SpanKind { Text, PageNumber, TotalPages }

    internal sealed class TextSpan
    {
        internal SpanKind Kind;
        internal string Text = "";
        internal TextStyle Style = TextStyle.Default;
    }

    internal sealed class TextNode : Node
    {
        internal TextStyle Style = TextStyle.Default;
        internal readonly List<TextSpan> Spans = new();
    }

    // ----- document and page --------------------------------------------------------------------

    public sealed class Document : IDocument
    {
        private readonly Action<DocumentContainer> _compose;
        private DocumentMetadata _metadata = new();

        private Document(Action<DocumentContainer> compose) => _compose = compose;

        public static Document Create(Action<DocumentContainer> handler) => new(handler);

        public Document WithMetadata(DocumentMetadata metadata)
        {
            _metadata = metadata;
            return this;
        }

        public void Compose(DocumentContainer container) => _compose(container);

        public DocumentMetadata GetMetadata() => _metadata;
    }

    public sealed class DocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginPoints;
        internal TextStyle Style = TextStyle.Default;
        internal readonly Slot HeaderSlot = new();
        internal readonly Slot ContentSlot = new();
        internal readonly Slot FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;

        /// <summary>
        /// This stub's Margin takes no unit argument, so the value is always in points. Points are
        /// also QuestPDF's default unit for Margin.
        /// </summary>
        public void Margin(float value) => MarginPoints = value;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(Style);

        public IContainer Header() => HeaderSlot;

        public IContainer Content() => ContentSlot;

        public IContainer Footer() => FooterSlot;
    }

    public static class GenerateExtensions
    {
        /// <summary>Lays the document out with MigraDoc and returns the PDF file's bytes.</summary>
        public static byte[] GeneratePdf(this IDocument document) => MigraDocLayout.Render(document);
    }

    // ----- column, row, table -------------------------------------------------------------------

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnNode Node = new();

        public IContainer Item()
        {
            var slot = new Slot();
            Node.Items.Add(slot);
            return slot;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowNode Node = new();

        public IContainer RelativeItem(float size = 1) => Add(size, true);

        public IContainer ConstantItem(float size) => Add(size, false);

        private IContainer Add(float size, bool relative)
        {
            var slot = new Slot();
            Node.Items.Add((size, relative, slot));
            return slot;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly TableNode Node;

        internal TableColumnsDefinitionDescriptor(TableNode node) => Node = node;

        public void ConstantColumn(float width) => Node.Columns.Add((width, false));

        public void RelativeColumn(float size = 1) => Node.Columns.Add((size, true));
    }

    public sealed class TableCell : IContainer
    {
        internal readonly Slot Slot = new();
        internal int Span = 1;

        public TableCell ColumnSpan(uint columns)
        {
            Span = (int)Math.Max(1, columns);
            return this;
        }
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> _cells;

        internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;

        public TableCell Cell()
        {
            var cell = new TableCell();
            _cells.Add(cell);
            return cell;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableNode Node = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
            => handler(new TableColumnsDefinitionDescriptor(Node));

        /// <summary>Header cells repeat on every page the table runs over.</summary>
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Node.HeaderCells));

        public TableCell Cell()
        {
            var cell = new TableCell();
            Node.Cells.Add(cell);
            return cell;
        }
    }

    public sealed class LineDescriptor
    {
        private readonly LineNode _node;

        internal LineDescriptor(LineNode node) => _node = node;

        public LineDescriptor LineColor(string color)
        {
            _node.Color = color;
            return this;
        }
    }

    // ----- text ---------------------------------------------------------------------------------

    /// <summary>Font settings; unset values come from the surrounding default style.</summary>
    public sealed record TextStyle
    {
        internal static readonly TextStyle Default = new();

        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }
        internal bool? IsStrikethrough { get; init; }

        /// <summary>
        /// Only size, colour and family can be set on a TextStyle in this stub. QuestPDF's
        /// TextStyle also takes weight, italics, decorations and more through its own methods.
        /// </summary>
        public TextStyle FontSize(float size) => this with { Size = size };

        public TextStyle FontColor(string color) => this with { Color = color };

        public TextStyle FontFamily(string family) => this with { Family = family };

        /// <summary>This style with the unset values taken from <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            Color = Color ?? parent.Color,
            Family = Family ?? parent.Family,
            IsBold = IsBold ?? parent.IsBold,
            IsItalic = IsItalic ?? parent.IsItalic,
            IsStrikethrough = IsStrikethrough ?? parent.IsStrikethrough,
        };
    }

    /// <summary>The style calls shared by a whole text block and a single span.</summary>
    public abstract class TextStyleDescriptor<T> where T : TextStyleDescriptor<T>
    {
        private protected abstract void Change(Func<TextStyle, TextStyle> change);

        private T Set(Func<TextStyle, TextStyle> change)
        {
            Change(change);
            return (T)this;
        }

        public T FontSize(float size) => Set(s => s with { Size = size });

        public T FontColor(string color) => Set(s => s with { Color = color });

        public T Bold() => Set(s => s with { IsBold = true });

        /// <summary>MigraDoc fonts have no semibold weight: drawn bold.</summary>
        public T SemiBold() => Set(s => s with { IsBold = true });

        public T Italic() => Set(s => s with { IsItalic = true });

        public T Strikethrough() => Set(s => s with { IsStrikethrough = true });
    }

    public sealed class TextSpanDescriptor : TextStyleDescriptor<TextSpanDescriptor>
    {
        private readonly TextSpan _span;

        internal TextSpanDescriptor(TextSpan span) => _span = span;

        private protected override void Change(Func<TextStyle, TextStyle> change) => _span.Style = change(_span.Style);
    }

    public sealed class TextBlockDescriptor : TextStyleDescriptor<TextBlockDescriptor>
    {
        private readonly TextNode _node;

        internal TextBlockDescriptor(TextNode node) => _node = node;

        private protected override void Change(Func<TextStyle, TextStyle> change) => _node.Style = change(_node.Style);
    }

    public sealed class TextDescriptor
    {
        internal readonly TextNode Node = new();

        public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Node.Style = style(Node.Style);

        public TextSpanDescriptor Span(string? text) => Add(SpanKind.Text, text ?? "");

        /// <summary>
        /// Page numbers get a plain span descriptor in this stub, so the Format call that QuestPDF
        /// offers for page-number spans cannot be used.
        /// </summary>
        public TextSpanDescriptor CurrentPageNumber() => Add(SpanKind.PageNumber, "");

        public TextSpanDescriptor TotalPages() => Add(SpanKind.TotalPages, "");

        private TextSpanDescriptor Add(SpanKind kind, string text)
        {
            var span = new TextSpan { Kind = kind, Text = text };
            Node.Spans.Add(span);
            return new TextSpanDescriptor(span);
        }
    }

    // ----- container calls ----------------------------------------------------------------------

    public static class ContainerExtensions
    {
        private static Slot Slot(IContainer container) => container is TableCell cell ? cell.Slot : (Slot)container;

        private static IContainer Wrap(IContainer container, Decor decor) => Slot(container).Fill(decor).Inner;

        private static IContainer Pad(IContainer container, float left, float top, float right, float bottom)
            => Wrap(container, new Decor(DecorKind.Padding) { Left = left, Top = top, Right = right, Bottom = bottom });

        private static IContainer Frame(IContainer container, float left, float top, float right, float bottom)
            => Wrap(container, new Decor(DecorKind.Border) { Left = left, Top = top, Right = right, Bottom = bottom });

        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);

        public static IContainer Padding(this IContainer container, float value) => Pad(container, value, value, value, value);

        public static IContainer PaddingTop(this IContainer container, float value) => Pad(container, 0, value, 0, 0);

        public static IContainer PaddingBottom(this IContainer container, float value) => Pad(container, 0, 0, 0, value);

        public static IContainer PaddingLeft(this IContainer container, float value) => Pad(container, value, 0, 0, 0);

        public static IContainer PaddingVertical(this IContainer container, float value) => Pad(container, 0, value, 0, value);

        public static IContainer PaddingHorizontal(this IContainer container, float value) => Pad(container, value, 0, value, 0);

        public static IContainer Border(this IContainer container, float value) => Frame(container, value, value, value, value);

        public static IContainer BorderBottom(this IContainer container, float value) => Frame(container, 0, 0, 0, value);

        /// <summary>Colours the nearest border around this container.</summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            for (Decor? decor = Slot(container).Owner; decor != null; decor = decor.Holder?.Owner)
            {
                if (decor.Kind == DecorKind.Border)
                {
                    decor.Color = color;
                    break;
                }
            }
            return container;
        }

        public static IContainer Background(this IContainer container, string color)
            => Wrap(container, new Decor(DecorKind.Background) { Color = color });

        public static IContainer AlignLeft(this IContainer container) => Wrap(container, new Decor(DecorKind.Align) { Align = 0 });

        public static IContainer AlignCenter(this IContainer container) => Wrap(container, new Decor(DecorKind.Align) { Align = 1 });

        public static IContainer AlignRight(this IContainer container) => Wrap(container, new Decor(DecorKind.Align) { Align = 2 });

        public static IContainer AlignMiddle(this IContainer container) => Wrap(container, new Decor(DecorKind.AlignMiddle));

        public static IContainer Height(this IContainer container, float value) => Wrap(container, new Decor(DecorKind.Height) { Top = value });

        public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> style)
            => Wrap(container, new Decor(DecorKind.Style) { Style = style });

        /// <summary>Content shown on every page but the first it falls on.</summary>
        public static IContainer SkipOnce(this IContainer container) => Wrap(container, new Decor(DecorKind.SkipOnce));

        public static void PageBreak(this IContainer container) => Slot(container).Fill(new PageBreakNode());

        public static LineDescriptor LineHorizontal(this IContainer container, float thickness)
            => new(Slot(container).Fill(new LineNode { Thickness = thickness }));

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var column = new ColumnDescriptor();
            Slot(container).Fill(column.Node);
            handler(column);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var row = new RowDescriptor();
            Slot(container).Fill(row.Node);
            handler(row);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var table = new TableDescriptor();
            Slot(container).Fill(table.Node);
            handler(table);
        }

        public static TextBlockDescriptor Text(this IContainer container, string? text)
        {
            var node = Slot(container).Fill(new TextNode());
            node.Spans.Add(new TextSpan { Text = text ?? "" });
            return new TextBlockDescriptor(node);
        }

        public static void Text(this IContainer container, Action<TextDescriptor> content)
        {
            var text = new TextDescriptor();
            Slot(container).Fill(text.Node);
            content(text);
        }
    }
}
