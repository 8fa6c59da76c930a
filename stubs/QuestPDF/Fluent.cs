// Stand-in for QuestPDF, written for this project: the fluent API that src/Reporting calls.
// Each call adds an element to a layout tree (QuestPDF.Drawing), which GeneratePdf lays out
// into pages and draws through SkiaSharp's PDF backend.
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    internal Action<IDocumentContainer> Compose { get; }

    private Document(Action<IDocumentContainer> compose) => Compose = compose;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);
}

public static class DocumentExtensions
{
    public static void GeneratePdf(this IDocument document, string filePath) =>
        PdfWriter.Write((Document)document, filePath);

    public static IDocumentContainer Page(this IDocumentContainer container, Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        ((DocumentContainer)container).Pages.Add(page);
        return container;
    }
}

public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginValue { get; private set; }
    internal Color? Background { get; private set; }
    internal TextStyle Style { get; private set; } = TextStyle.Empty;
    internal Box HeaderSlot { get; } = new();
    internal Box ContentSlot { get; } = new();
    internal Box FooterSlot { get; } = new();

    public void Size(PageSize size) => PageSize = size;
    /// <summary>
    /// The unit argument is ignored and the value is always taken as points, whereas QuestPDF
    /// converts it to points first.
    /// </summary>
    public void Margin(float value, Unit unit = Unit.Point) => MarginValue = value;
    public void PageColor(Color color) => Background = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Style = handler(TextStyle.Empty);
    public IContainer Header() => HeaderSlot;
    public IContainer Content() => ContentSlot;
    public IContainer Footer() => FooterSlot;
}

public sealed class ColumnDescriptor
{
    internal List<Box> Items { get; } = new();
    internal float SpacingValue { get; private set; }

    public void Spacing(float value) => SpacingValue = value;

    public IContainer Item()
    {
        var item = new Box();
        Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal List<RowItem> Items { get; } = new();

    private IContainer Add(RowItemKind kind, float size)
    {
        var item = new RowItem(kind, size);
        Items.Add(item);
        return item;
    }

    public IContainer RelativeItem(float size = 1) => Add(RowItemKind.Relative, size);
    /// <summary>
    /// The unit is ignored here too, so the size is always points, unlike QuestPDF, which converts
    /// it.
    /// </summary>
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(RowItemKind.Constant, size);
    public IContainer AutoItem() => Add(RowItemKind.Auto, 0);
}

public interface ITableCellContainer : IContainer { }

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<(bool Relative, float Size)> Columns { get; } = new();

    public void RelativeColumn(float width = 1) => Columns.Add((true, width));
    public void ConstantColumn(float width) => Columns.Add((false, width));
}

public sealed class TableCellDescriptor
{
    internal List<TableCell> Cells { get; } = new();

    public ITableCellContainer Cell()
    {
        var cell = new TableCell();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Definition { get; } = new();
    internal TableCellDescriptor HeaderCells { get; } = new();
    internal TableCellDescriptor BodyCells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Definition);
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);
    public ITableCellContainer Cell() => BodyCells.Cell();
}

public sealed class LineDescriptor
{
    internal LineElement Line { get; }

    internal LineDescriptor(LineElement line) => Line = line;

    public LineDescriptor LineColor(Color color)
    {
        Line.Color = color;
        return this;
    }
}

public class TextSpanDescriptor
{
    internal TextSpan Span { get; }

    internal TextSpanDescriptor(TextSpan span) => Span = span;
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal TextElement Block { get; }

    internal TextBlockDescriptor(TextElement block, TextSpan span) : base(span) => Block = block;

    public TextBlockDescriptor ClampLines(int maxLines, string ellipsis = "\u2026")
    {
        Block.MaxLines = maxLines;
        Block.Ellipsis = ellipsis;
        return this;
    }
}

public sealed class TextPageNumberDescriptor : TextSpanDescriptor
{
    internal TextPageNumberDescriptor(TextSpan span) : base(span) { }
}

public sealed class TextDescriptor
{
    internal TextElement Block { get; } = new();

    private TextSpan Add(string? text, TextSpanKind kind)
    {
        var span = new TextSpan(text ?? "", kind);
        Block.Spans.Add(span);
        return span;
    }

    public TextSpanDescriptor Span(string? text) => new(Add(text, TextSpanKind.Plain));
    public TextPageNumberDescriptor CurrentPageNumber() => new(Add(null, TextSpanKind.PageNumber));
    public TextPageNumberDescriptor TotalPages() => new(Add(null, TextSpanKind.TotalPages));
}

public static class TextSpanStyleExtensions
{
    private static T Style<T>(T d, TextStyle style) where T : TextSpanDescriptor
    {
        d.Span.Style = d.Span.Style.With(style);
        return d;
    }

    public static T FontSize<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, new TextStyle { Size = value });
    public static T FontColor<T>(this T d, Color value) where T : TextSpanDescriptor => Style(d, new TextStyle { Color = value });
    public static T FontFamily<T>(this T d, string value) where T : TextSpanDescriptor => Style(d, new TextStyle { Family = value });
    public static T LetterSpacing<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, new TextStyle { Spacing = value });
    public static T LineHeight<T>(this T d, float value) where T : TextSpanDescriptor => Style(d, new TextStyle { Height = value });
    public static T Italic<T>(this T d) where T : TextSpanDescriptor => Style(d, new TextStyle { IsItalic = true });
    public static T SemiBold<T>(this T d) where T : TextSpanDescriptor => Style(d, new TextStyle { Weight = 600 });
    public static T Bold<T>(this T d) where T : TextSpanDescriptor => Style(d, new TextStyle { Weight = 700 });
    public static T ExtraBold<T>(this T d) where T : TextSpanDescriptor => Style(d, new TextStyle { Weight = 800 });
}

public static class ContainerExtensions
{
    /// <summary>Puts <paramref name="child"/> into the slot and returns it (as the next slot).</summary>
    private static T Set<T>(IContainer container, T child) where T : Element
    {
        ((Box)container).Child = child;
        return child;
    }

    public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint value)
    {
        ((TableCell)cell).ColumnSpan = (int)value;
        return cell;
    }

    public static IContainer Container(this IContainer container) => Set(container, new Box());
    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer Background(this IContainer container, Color color) =>
        Set(container, new BackgroundElement { Color = color });

    /// <summary>
    /// In this and each Padding call below, the unit argument is ignored and the value is used as
    /// points, where QuestPDF would convert it.
    /// </summary>
    public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new PaddingElement { Left = value, Top = value, Right = value, Bottom = value });
    public static IContainer PaddingHorizontal(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new PaddingElement { Left = value, Right = value });
    public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new PaddingElement { Top = value, Bottom = value });
    public static IContainer PaddingLeft(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new PaddingElement { Left = value });
    public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new PaddingElement { Top = value });
    public static IContainer PaddingRight(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new PaddingElement { Right = value });
    public static IContainer PaddingBottom(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new PaddingElement { Bottom = value });

    public static IContainer Border(this IContainer container, float value) =>
        Set(container, new BorderElement { Left = value, Top = value, Right = value, Bottom = value });
    public static IContainer BorderBottom(this IContainer container, float value) =>
        Set(container, new BorderElement { Bottom = value });

    /// <summary>Colours the border set by the Border call just before it.</summary>
    public static IContainer BorderColor(this IContainer container, Color color)
    {
        if (container is BorderElement border)
            border.Color = color;
        return container;
    }

    public static IContainer AlignCenter(this IContainer container) => Set(container, new AlignElement { Horizontal = 0 });
    public static IContainer AlignRight(this IContainer container) => Set(container, new AlignElement { Horizontal = 1 });
    public static IContainer AlignMiddle(this IContainer container) => Set(container, new AlignElement { Vertical = 0 });

    /// <summary>
    /// Width and Height also ignore the unit and treat the value as points, unlike QuestPDF, which
    /// converts it.
    /// </summary>
    public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new SizeElement { Width = value });
    public static IContainer Height(this IContainer container, float value, Unit unit = Unit.Point) =>
        Set(container, new SizeElement { Height = value });

    public static IContainer ShowEntire(this IContainer container) => Set(container, new ShowEntireElement());
    public static void PageBreak(this IContainer container) => Set(container, new PageBreakElement());

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        Set(container, new ColumnElement(column));
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        Set(container, new RowElement(row));
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        Set(container, new TableElement(table));
    }

    public static TextBlockDescriptor Text(this IContainer container, string? text)
    {
        var block = Set(container, new TextElement());
        var span = new TextSpan(text ?? "", TextSpanKind.Plain);
        block.Spans.Add(span);
        return new TextBlockDescriptor(block, span);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var text = new TextDescriptor();
        handler(text);
        Set(container, text.Block);
    }

    public static void Svg(this IContainer container, string svg) => Set(container, new SvgElement(svg));

    public static void Image(this IContainer container, byte[]? imageData) =>
        Set<Element>(container, imageData == null ? new Box() : new ImageElement(imageData));

    public static LineDescriptor LineHorizontal(this IContainer container, float size) =>
        new(Set(container, new LineElement { Thickness = size }));
}
