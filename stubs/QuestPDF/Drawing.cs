// Stand-in for QuestPDF, written for this project: the layout tree behind the fluent API.
// Each element measures itself in the space it is offered (fits whole, fits in part, or must
// go to the next page) and draws the part that fits, keeping where it stopped for the next page.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using Svg.Skia;

namespace QuestPDF.Drawing;

internal enum Fit { Wrap, Partial, Full }

internal readonly record struct Plan(Fit Fit, float Width, float Height)
{
    public static readonly Plan Wrap = new(Fit.Wrap, 0, 0);
    public static readonly Plan Empty = new(Fit.Full, 0, 0);
}

/// <summary>What every element sees while a page is laid out.</summary>
internal sealed class Ctx
{
    public SKCanvas Canvas = null!;
    public int PageNumber;
    public int TotalPages;
    public TextStyle Style = TextStyle.Empty;
    /// <summary>Set when nothing fits on an empty page: ShowEntire then lets its content split.</summary>
    public bool Lenient;
}

internal abstract class Element
{
    public abstract Plan Measure(Ctx ctx, float width, float height);
    public abstract void Draw(Ctx ctx, float x, float y, float width, float height);
    public virtual IEnumerable<Element> Children => [];
    protected virtual void ResetSelf() { }

    /// <summary>Forgets what was drawn, so a page header or table header draws again.</summary>
    public void Reset()
    {
        ResetSelf();
        foreach (var child in Children)
            child.Reset();
    }
}

/// <summary>A slot holding one child (or nothing); the base of the single-child elements.</summary>
internal class Box : Element, IContainer
{
    public Element? Child;

    public override IEnumerable<Element> Children => Child == null ? [] : [Child];

    public override Plan Measure(Ctx ctx, float width, float height) =>
        Child?.Measure(ctx, width, height) ?? Plan.Empty;

    public override void Draw(Ctx ctx, float x, float y, float width, float height) =>
        Child?.Draw(ctx, x, y, width, height);
}

/// <summary>An element drawn once, whole (lines, images, SVGs).</summary>
internal abstract class Leaf : Element
{
    private bool _drawn;

    protected abstract Plan MeasureLeaf(Ctx ctx, float width, float height);
    protected abstract void DrawLeaf(Ctx ctx, float x, float y, float width, float height);

    public override Plan Measure(Ctx ctx, float width, float height) =>
        _drawn ? Plan.Empty : MeasureLeaf(ctx, width, height);

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        if (_drawn)
            return;
        DrawLeaf(ctx, x, y, width, height);
        _drawn = true;
    }

    protected override void ResetSelf() => _drawn = false;
}

internal sealed class DocumentContainer : IDocumentContainer
{
    public List<PageDescriptor> Pages { get; } = new();
}

internal enum RowItemKind { Relative, Constant, Auto }

internal sealed class RowItem(RowItemKind kind, float size) : Box
{
    public RowItemKind Kind { get; } = kind;
    public float Size { get; } = size;
}

internal sealed class TableCell : Box, ITableCellContainer
{
    public int ColumnSpan = 1;
}

internal sealed class PaddingElement : Box
{
    public float Left, Top, Right, Bottom;

    public override Plan Measure(Ctx ctx, float width, float height)
    {
        float w = Math.Max(0, width - Left - Right), h = height - Top - Bottom;
        if (h < 0)
            return Plan.Wrap;
        var p = base.Measure(ctx, w, h);
        return p.Fit == Fit.Wrap ? p : new Plan(p.Fit, p.Width + Left + Right, p.Height + Top + Bottom);
    }

    public override void Draw(Ctx ctx, float x, float y, float width, float height) =>
        base.Draw(ctx, x + Left, y + Top, Math.Max(0, width - Left - Right), height - Top - Bottom);
}

internal sealed class BackgroundElement : Box
{
    public Color Color;

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        using var paint = new SKPaint { Color = Color.ToSK() };
        ctx.Canvas.DrawRect(x, y, width, height, paint);
        base.Draw(ctx, x, y, width, height);
    }
}

internal sealed class BorderElement : Box
{
    public float Left, Top, Right, Bottom;
    public Color Color = "#000000";

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        base.Draw(ctx, x, y, width, height);
        using var paint = new SKPaint { Color = Color.ToSK() };
        // Each side is drawn centred on the edge of the space given.
        if (Top > 0) ctx.Canvas.DrawRect(x - Left / 2, y - Top / 2, width + (Left + Right) / 2, Top, paint);
        if (Bottom > 0) ctx.Canvas.DrawRect(x - Left / 2, y + height - Bottom / 2, width + (Left + Right) / 2, Bottom, paint);
        if (Left > 0) ctx.Canvas.DrawRect(x - Left / 2, y - Top / 2, Left, height + (Top + Bottom) / 2, paint);
        if (Right > 0) ctx.Canvas.DrawRect(x + width - Right / 2, y - Top / 2, Right, height + (Top + Bottom) / 2, paint);
    }
}

/// <summary>Places its child at its own size: -1 start, 0 centre, 1 end; null leaves that axis full.</summary>
internal sealed class AlignElement : Box
{
    public int? Horizontal, Vertical;

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        // Text lines take the alignment too, through the single-child elements in between.
        var inner = Child;
        while (inner is Box box && inner is not AlignElement)
            inner = box.Child;
        if (inner is TextElement text && Horizontal != null)
            text.Alignment = Horizontal.Value;
        var p = base.Measure(ctx, width, height);
        if (p.Fit == Fit.Wrap)
            return;
        float w = Horizontal == null ? width : Math.Min(p.Width, width);
        float h = Vertical == null ? height : Math.Min(p.Height, height);
        float dx = Horizontal switch { 0 => (width - w) / 2, 1 => width - w, _ => 0 };
        float dy = Vertical switch { 0 => (height - h) / 2, 1 => height - h, _ => 0 };
        base.Draw(ctx, x + dx, y + dy, w, h);
    }
}

internal sealed class SizeElement : Box
{
    public float? Width, Height;

    public override Plan Measure(Ctx ctx, float width, float height)
    {
        if ((Width > width + 0.01f || Height > height + 0.01f) && !ctx.Lenient)
            return Plan.Wrap;
        float w = Math.Min(Width ?? width, width), h = Math.Min(Height ?? height, height);
        var p = base.Measure(ctx, w, h);
        return p.Fit == Fit.Wrap ? p : new Plan(p.Fit, Width == null ? p.Width : w, Height == null ? p.Height : h);
    }

    public override void Draw(Ctx ctx, float x, float y, float width, float height) =>
        base.Draw(ctx, x, y, Math.Min(Width ?? width, width), Math.Min(Height ?? height, height));
}

internal sealed class ShowEntireElement : Box
{
    public override Plan Measure(Ctx ctx, float width, float height)
    {
        var p = base.Measure(ctx, width, height);
        // Under Lenient, content that cannot stay whole splits across pages. QuestPDF has no such
        // mode: it keeps ShowEntire content whole and raises a layout error when that content fits
        // on no page.
        return p.Fit == Fit.Partial && !ctx.Lenient ? Plan.Wrap : p;
    }
}

internal sealed class PageBreakElement : Element
{
    private bool _done;

    public override Plan Measure(Ctx ctx, float width, float height) =>
        _done ? Plan.Empty : new Plan(Fit.Partial, 0, 0);

    public override void Draw(Ctx ctx, float x, float y, float width, float height) => _done = true;
}

internal sealed class ColumnElement(ColumnDescriptor column) : Element
{
    private int _first;

    public override IEnumerable<Element> Children => column.Items;
    protected override void ResetSelf() => _first = 0;

    // Spacing goes between items, but not before a page break: it takes no room, and pushed to
    // the next page it would leave that page empty.
    private float Top(int i, float used, bool any) =>
        any && column.Items[i].Child is not PageBreakElement ? used + column.SpacingValue : used;

    public override Plan Measure(Ctx ctx, float width, float height)
    {
        float used = 0, maxWidth = 0;
        bool any = false;
        for (int i = _first; i < column.Items.Count; i++)
        {
            float top = Top(i, used, any);
            var p = height - top < 0 ? Plan.Wrap : column.Items[i].Measure(ctx, width, height - top);
            if (p.Fit == Fit.Wrap)
                return any ? new Plan(Fit.Partial, maxWidth, used) : Plan.Wrap;
            used = top + p.Height;
            maxWidth = Math.Max(maxWidth, p.Width);
            any = true;
            if (p.Fit == Fit.Partial)
                return new Plan(Fit.Partial, maxWidth, used);
        }
        return new Plan(Fit.Full, maxWidth, used);
    }

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        float used = 0;
        bool any = false;
        for (; _first < column.Items.Count; _first++)
        {
            float top = Top(_first, used, any);
            var item = column.Items[_first];
            var p = height - top < 0 ? Plan.Wrap : item.Measure(ctx, width, height - top);
            if (p.Fit == Fit.Wrap)
                return;
            item.Draw(ctx, x, y + top, width, p.Height);
            used = top + p.Height;
            any = true;
            if (p.Fit == Fit.Partial)
                return;
        }
    }
}

internal sealed class RowElement(RowDescriptor row) : Element
{
    public override IEnumerable<Element> Children => row.Items;

    private float[] Widths(Ctx ctx, float width, float height)
    {
        var widths = new float[row.Items.Count];
        float fixedWidth = 0, relative = 0;
        for (int i = 0; i < widths.Length; i++)
        {
            var item = row.Items[i];
            widths[i] = item.Kind switch
            {
                RowItemKind.Constant => item.Size,
                RowItemKind.Auto => item.Measure(ctx, width, height).Width,
                _ => 0,
            };
            fixedWidth += widths[i];
            if (item.Kind == RowItemKind.Relative)
                relative += item.Size;
        }
        float rest = Math.Max(0, width - fixedWidth);
        for (int i = 0; i < widths.Length; i++)
            if (row.Items[i].Kind == RowItemKind.Relative && relative > 0)
                widths[i] = rest * row.Items[i].Size / relative;
        return widths;
    }

    public override Plan Measure(Ctx ctx, float width, float height)
    {
        var widths = Widths(ctx, width, height);
        float h = 0;
        bool partial = false;
        for (int i = 0; i < widths.Length; i++)
        {
            var p = row.Items[i].Measure(ctx, widths[i], height);
            if (p.Fit == Fit.Wrap)
                return Plan.Wrap;
            h = Math.Max(h, p.Height);
            partial |= p.Fit == Fit.Partial;
        }
        bool fills = row.Items.Any(i => i.Kind == RowItemKind.Relative);
        return new Plan(partial ? Fit.Partial : Fit.Full, fills ? width : widths.Sum(), h);
    }

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        var widths = Widths(ctx, width, height);
        for (int i = 0; i < widths.Length; i++)
        {
            row.Items[i].Draw(ctx, x, y, widths[i], height);
            x += widths[i];
        }
    }
}

internal sealed class TableElement : Element
{
    private readonly List<(bool Relative, float Size)> _columns;
    private readonly List<List<(TableCell Cell, int Column, int Span)>> _header, _rows;
    private int _first;

    public TableElement(TableDescriptor table)
    {
        _columns = table.Definition.Columns;
        _header = Place(table.HeaderCells.Cells);
        _rows = Place(table.BodyCells.Cells);
    }

    public override IEnumerable<Element> Children =>
        _header.Concat(_rows).SelectMany(r => r).Select(c => (Element)c.Cell);

    protected override void ResetSelf() => _first = 0;

    /// <summary>Puts the cells in order into rows, each cell taking the next free columns.</summary>
    private List<List<(TableCell, int, int)>> Place(List<TableCell> cells)
    {
        var rows = new List<List<(TableCell, int, int)>>();
        int n = Math.Max(1, _columns.Count), column = n;
        foreach (var cell in cells)
        {
            int span = Math.Clamp(cell.ColumnSpan, 1, n);
            if (column + span > n)
            {
                rows.Add(new());
                column = 0;
            }
            rows[^1].Add((cell, column, span));
            column += span;
        }
        return rows;
    }

    private float[] Offsets(float width)
    {
        float fixedWidth = _columns.Where(c => !c.Relative).Sum(c => c.Size);
        float relative = _columns.Where(c => c.Relative).Sum(c => c.Size);
        float rest = Math.Max(0, width - fixedWidth);
        var offsets = new float[_columns.Count + 1];
        for (int i = 0; i < _columns.Count; i++)
            offsets[i + 1] = offsets[i] + (_columns[i].Relative ? (relative > 0 ? rest * _columns[i].Size / relative : 0) : _columns[i].Size);
        return offsets;
    }

    private static Plan MeasureRow(Ctx ctx, List<(TableCell Cell, int Column, int Span)> row, float[] offsets, float height)
    {
        if (height < 0)
            return Plan.Wrap;
        float h = 0;
        bool partial = false;
        foreach (var (cell, column, span) in row)
        {
            var p = cell.Measure(ctx, offsets[column + span] - offsets[column], height);
            if (p.Fit == Fit.Wrap)
                return Plan.Wrap;
            h = Math.Max(h, p.Height);
            partial |= p.Fit == Fit.Partial;
        }
        return new Plan(partial ? Fit.Partial : Fit.Full, offsets[^1], h);
    }

    private static void DrawRow(Ctx ctx, List<(TableCell Cell, int Column, int Span)> row, float[] offsets, float x, float y, float height)
    {
        foreach (var (cell, column, span) in row)
            cell.Draw(ctx, x + offsets[column], y, offsets[column + span] - offsets[column], height);
    }

    /// <summary>Lays out the header and the rows that fit; calls draw for each (row, top, height).</summary>
    private Plan Layout(Ctx ctx, float width, float height, Action<List<(TableCell, int, int)>, float, float>? draw)
    {
        if (_first >= _rows.Count && _rows.Count > 0)
            return Plan.Empty;
        var offsets = Offsets(width);
        float used = 0;
        foreach (var row in _header)
        {
            var p = MeasureRow(ctx, row, offsets, height - used);
            if (p.Fit != Fit.Full)
                return Plan.Wrap;
            draw?.Invoke(row, used, p.Height);
            used += p.Height;
        }
        int placed = 0;
        for (int r = _first; r < _rows.Count; r++)
        {
            var p = MeasureRow(ctx, _rows[r], offsets, height - used);
            if (p.Fit == Fit.Full || (p.Fit == Fit.Partial && placed == 0))
            {
                draw?.Invoke(_rows[r], used, p.Height);
                used += p.Height;
                placed++;
            }
            if (p.Fit != Fit.Full)
                return placed == 0 ? Plan.Wrap : new Plan(Fit.Partial, offsets[^1], used);
            if (draw != null)
                _first = r + 1;
        }
        return new Plan(Fit.Full, offsets[^1], used);
    }

    public override Plan Measure(Ctx ctx, float width, float height) => Layout(ctx, width, height, null);

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        var offsets = Offsets(width);
        Layout(ctx, width, height, (row, top, h) => DrawRow(ctx, row, offsets, x, y + top, h));
        foreach (var row in _header)
            foreach (var cell in row)
                cell.Cell.Reset();
    }
}

internal sealed class LineElement : Leaf
{
    public float Thickness;
    public Color Color = "#000000";

    protected override Plan MeasureLeaf(Ctx ctx, float width, float height) =>
        height < Thickness ? Plan.Wrap : new Plan(Fit.Full, width, Thickness);

    protected override void DrawLeaf(Ctx ctx, float x, float y, float width, float height)
    {
        using var paint = new SKPaint { Color = Color.ToSK() };
        ctx.Canvas.DrawRect(x, y, width, Thickness, paint);
    }
}

/// <summary>A PNG (or other encoded image) scaled to the width it is given.</summary>
internal sealed class ImageElement(byte[] data) : Leaf
{
    /// <summary>
    /// Data that Skia cannot decode leaves _image null, and the element then takes no room and
    /// draws nothing. QuestPDF instead rejects such data with an exception.
    /// </summary>
    private readonly SKImage? _image = SKImage.FromEncodedData(data);

    private (float W, float H) Size(Ctx ctx, float width, float height)
    {
        float h = width * _image!.Height / _image.Width;
        return h <= height || !ctx.Lenient ? (width, h) : (height * _image.Width / _image.Height, height);
    }

    protected override Plan MeasureLeaf(Ctx ctx, float width, float height)
    {
        if (_image == null)
            return Plan.Empty;
        var (w, h) = Size(ctx, width, height);
        return h > height ? Plan.Wrap : new Plan(Fit.Full, w, h);
    }

    protected override void DrawLeaf(Ctx ctx, float x, float y, float width, float height)
    {
        if (_image == null)
            return;
        var (w, h) = Size(ctx, width, height);
        ctx.Canvas.DrawImage(_image, SKRect.Create(x, y, w, h), new SKSamplingOptions(SKFilterMode.Linear));
    }
}

/// <summary>SVG markup, drawn as vectors and scaled to fit the space it is given.</summary>
internal sealed class SvgElement : Leaf
{
    private readonly SKSvg _svg = new();
    private readonly SKPicture? _picture;

    public SvgElement(string markup) => _picture = _svg.FromSvg(markup);

    private float Scale(float width, float height)
    {
        var r = _picture!.CullRect;
        return r.Width <= 0 || r.Height <= 0 ? 0 : Math.Min(width / r.Width, height / r.Height);
    }

    protected override Plan MeasureLeaf(Ctx ctx, float width, float height)
    {
        if (_picture == null)
            return Plan.Empty;
        float s = Scale(width, height);
        return new Plan(Fit.Full, _picture.CullRect.Width * s, _picture.CullRect.Height * s);
    }

    protected override void DrawLeaf(Ctx ctx, float x, float y, float width, float height)
    {
        if (_picture == null)
            return;
        float s = Scale(width, height);
        ctx.Canvas.Save();
        ctx.Canvas.Translate(x, y);
        ctx.Canvas.Scale(s);
        ctx.Canvas.Translate(-_picture.CullRect.Left, -_picture.CullRect.Top);
        ctx.Canvas.DrawPicture(_picture);
        ctx.Canvas.Restore();
    }
}

internal static class SkiaColor
{
    public static SKColor ToSK(this Color color) => new(color.Argb);
}
