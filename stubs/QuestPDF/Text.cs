// Stand-in for QuestPDF, written for this project: text blocks (spans with their own styles,
// page numbers, word wrapping, line clamping), laid out with the fonts SkiaSharp finds.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal enum TextSpanKind { Plain, PageNumber, TotalPages }

internal sealed class TextSpan(string text, TextSpanKind kind)
{
    public string Text { get; } = text;
    public TextSpanKind Kind { get; } = kind;
    public TextStyle Style { get; set; } = TextStyle.Empty;
}

/// <summary>A piece of one line in one style.</summary>
internal sealed record TextRun(TextSpan Span, string Text, SKFont Font, SKColor Color, float Spacing, float Width);

internal sealed class TextLine
{
    public List<TextRun> Runs { get; } = new();
    public float Width => Runs.Sum(r => r.Width);
    public float Height;
    public float Ascent;
    /// <summary>Where the line starts: span index and character index in that span.</summary>
    public (int Span, int Char) Start;
}

internal sealed class TextElement : Element
{
    public List<TextSpan> Spans { get; } = new();
    public int? MaxLines;
    public string Ellipsis = "\u2026";
    /// <summary>-1 start, 0 centre, 1 end; set by the alignment around the text.</summary>
    public int Alignment = -1;
    // Where the undrawn text starts, and how many lines are drawn: kept as a text position, not a
    // line number, so text that goes on at another width on the next page loses nothing.
    private (int Span, int Char) _from;
    private int _drawn;

    private static readonly Dictionary<(string?, int, bool, float), SKFont> Fonts = new();

    protected override void ResetSelf() => (_from, _drawn) = ((0, 0), 0);

    private static SKFont Font(string? family, int weight, bool italic, float size)
    {
        lock (Fonts)
        {
            if (!Fonts.TryGetValue((family, weight, italic, size), out var font))
            {
                var style = new SKFontStyle(weight, (int)SKFontStyleWidth.Normal, italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                // A family the machine lacks (e.g. Segoe UI off Windows) falls back to its default.
                var typeface = (family == null ? null : SKFontManager.Default.MatchFamily(family, style))
                    ?? SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
                // Unhinted metrics, as the PDF keeps the font's own glyph widths.
                font = new SKFont(typeface, size) { Hinting = SKFontHinting.None, Subpixel = true, LinearMetrics = true };
                Fonts[(family, weight, italic, size)] = font;
            }
            return font;
        }
    }

    private static float Measure(string text, SKFont font, float spacing) =>
        font.MeasureText(text) + (spacing == 0 ? 0 : spacing * font.GetGlyphs(text).Length);

    /// <summary>Breaks the undrawn text into lines no wider than <paramref name="width"/>.</summary>
    private List<TextLine> Lines(Ctx ctx, float width)
    {
        var lines = new List<TextLine>();
        var line = new TextLine();
        float x = 0;
        bool hasWord = false;

        void Finish()
        {
            while (line.Runs.Count > 0 && string.IsNullOrWhiteSpace(line.Runs[^1].Text))
                line.Runs.RemoveAt(line.Runs.Count - 1);
            // The space a line broke at is no part of its width, so centred and right-aligned lines line up.
            if (line.Runs.Count > 0 && line.Runs[^1] is var last && last.Text.TrimEnd() is var kept && kept != last.Text)
                line.Runs[^1] = last with { Text = kept, Width = Measure(kept, last.Font, last.Spacing) };
            lines.Add(line);
            line = new TextLine();
            x = 0;
            hasWord = false;
        }

        for (int si = _from.Span; si < Spans.Count; si++)
        {
            var span = Spans[si];
            var style = ctx.Style.With(span.Style);
            float size = style.Size ?? 12;
            var font = Font(style.Family, style.Weight ?? 400, style.IsItalic ?? false, size);
            float spacing = (style.Spacing ?? 0) * size;
            var color = (style.Color ?? "#000000").ToSK();
            font.GetFontMetrics(out var metrics);
            float lineHeight = font.Spacing * (style.Height ?? 1);
            float ascent = -metrics.Ascent + (lineHeight - font.Spacing) / 2;

            string text = span.Kind switch
            {
                TextSpanKind.PageNumber => ctx.PageNumber.ToString(),
                TextSpanKind.TotalPages => ctx.TotalPages.ToString(),
                _ => span.Text.Replace("\r\n", "\n"),
            };

            void Add(string piece, float w, int at)
            {
                if (line.Runs.Count == 0)
                    line.Start = (si, at);
                // Pieces of one span next to each other on a line are merged into one run.
                if (line.Runs.Count > 0 && line.Runs[^1].Span == span)
                    line.Runs[^1] = line.Runs[^1] with { Text = line.Runs[^1].Text + piece, Width = line.Runs[^1].Width + w };
                else
                    line.Runs.Add(new TextRun(span, piece, font, color, spacing, w));
                line.Height = Math.Max(line.Height, lineHeight);
                line.Ascent = Math.Max(line.Ascent, ascent);
                x += w;
            }

            int i = si == _from.Span ? _from.Char : 0;
            while (i < text.Length)
            {
                if (text[i] == '\n')
                {
                    if (line.Height == 0)
                    {
                        line.Height = lineHeight;
                        line.Ascent = ascent;
                        line.Start = (si, i);
                    }
                    Finish();
                    i++;
                    continue;
                }
                int start = i;
                bool space = char.IsWhiteSpace(text[i]);
                while (i < text.Length && text[i] != '\n' && char.IsWhiteSpace(text[i]) == space)
                    i++;
                var piece = text[start..i];
                float w = Measure(piece, font, spacing);
                if (space)
                {
                    if (hasWord)
                        Add(piece, w, start);
                    continue;
                }
                if (x + w > width + 0.01f && hasWord)
                    Finish();
                // A word wider than the whole line is broken where it reaches the edge.
                int at = start;
                while (w > width - x + 0.01f && piece.Length > 1)
                {
                    int n = piece.Length - 1;
                    while (n > 1 && Measure(piece[..n], font, spacing) > width - x + 0.01f)
                        n--;
                    Add(piece[..n], Measure(piece[..n], font, spacing), at);
                    Finish();
                    piece = piece[n..];
                    at += n;
                    w = Measure(piece, font, spacing);
                }
                Add(piece, w, at);
                hasWord = true;
            }
        }
        if (line.Runs.Count > 0 || lines.Count == 0 && line.Height > 0)
            Finish();

        if (MaxLines is int max && lines.Count > max - _drawn)
        {
            lines.RemoveRange(max - _drawn, lines.Count - max + _drawn);
            var last = lines[^1];
            if (last.Runs.Count > 0)
            {
                var run = last.Runs[^1];
                float ellipsisWidth = Measure(Ellipsis, run.Font, run.Spacing);
                string t = run.Text;
                float other = last.Width - run.Width;
                while (t.Length > 0 && other + Measure(t, run.Font, run.Spacing) + ellipsisWidth > width)
                    t = t[..^1];
                t = t.TrimEnd() + Ellipsis;
                last.Runs[^1] = run with { Text = t, Width = Measure(t, run.Font, run.Spacing) };
            }
        }
        return lines;
    }

    /// <summary>How many of the undrawn lines fit in <paramref name="height"/>.</summary>
    private static int Fitting(List<TextLine> lines, float height, out float used)
    {
        used = 0;
        int n = 0;
        while (n < lines.Count && used + lines[n].Height <= height + 0.01f)
            used += lines[n++].Height;
        return n;
    }

    public override Plan Measure(Ctx ctx, float width, float height)
    {
        // A zero-width column (kept only to keep a table's cell count) shows no text.
        if (width <= 0)
            return Plan.Empty;
        var lines = Lines(ctx, width);
        if (lines.Count == 0)
            return Plan.Empty;
        int n = Fitting(lines, height, out float used);
        if (n == 0)
            return Plan.Wrap;
        float w = lines.Take(n).Max(l => l.Width);
        return new Plan(n < lines.Count ? Fit.Partial : Fit.Full, w, used);
    }

    public override void Draw(Ctx ctx, float x, float y, float width, float height)
    {
        if (width <= 0)
            return;
        var lines = Lines(ctx, width);
        int n = Fitting(lines, height, out _);
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var line in lines.Take(n))
        {
            float lx = x + Alignment switch { 0 => (width - line.Width) / 2, 1 => width - line.Width, _ => 0 };
            float baseline = y + line.Ascent;
            foreach (var run in line.Runs)
            {
                paint.Color = run.Color;
                if (run.Spacing == 0)
                    ctx.Canvas.DrawText(run.Text, lx, baseline, SKTextAlign.Left, run.Font, paint);
                else
                {
                    // Letter spacing: the glyphs are placed one by one, in one piece of text.
                    var glyphs = run.Font.GetGlyphs(run.Text);
                    var widths = run.Font.GetGlyphWidths(glyphs);
                    var positions = new SKPoint[glyphs.Length];
                    float cx = 0;
                    for (int g = 0; g < glyphs.Length; g++)
                    {
                        positions[g] = new SKPoint(cx, 0);
                        cx += widths[g] + run.Spacing;
                    }
                    using var builder = new SKTextBlobBuilder();
                    var buffer = builder.AllocatePositionedRun(run.Font, glyphs.Length);
                    buffer.SetGlyphs(glyphs);
                    buffer.SetPositions(positions);
                    using var blob = builder.Build();
                    if (blob != null)
                        ctx.Canvas.DrawText(blob, lx, baseline, paint);
                }
                lx += run.Width;
            }
            y += line.Height;
        }
        _drawn += n;
        _from = n < lines.Count ? lines[n].Start : (Spans.Count, 0);
    }
}
