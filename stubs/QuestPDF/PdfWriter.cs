// Stand-in for QuestPDF, written for this project: lays the document's pages out and writes
// them through SkiaSharp's PDF backend.
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Drawing;

internal static class PdfWriter
{
    public static void Write(Document document, string filePath)
    {
        // A first pass without output counts the pages, for "Page X of Y".
        int total = Run(document, null, 0);
        using var stream = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(stream);
        Run(document, pdf, total);
        pdf.Close();
    }

    /// <summary>Lays out (and, with a PDF, draws) every page; returns the page count.</summary>
    private static int Run(Document document, SKDocument? pdf, int totalPages)
    {
        var container = new DocumentContainer();
        document.Compose(container);
        int pageNumber = 0;
        foreach (var page in container.Pages)
        {
            float width = page.PageSize.Width, height = page.PageSize.Height, margin = page.MarginValue;
            float innerWidth = width - 2 * margin, innerHeight = height - 2 * margin;
            var ctx = new Ctx { TotalPages = totalPages, Style = page.Style };
            while (true)
            {
                ctx.PageNumber = ++pageNumber;
                if (pageNumber > 10000)
                    throw new InvalidOperationException("The layout makes no progress: more than 10000 pages.");
                using var noDraw = pdf == null ? new SKNoDrawCanvas((int)width, (int)height) : null;
                ctx.Canvas = pdf?.BeginPage(width, height) ?? noDraw!;
                if (page.Background is Color background)
                    ctx.Canvas.Clear(background.ToSK());

                var header = page.HeaderSlot.Measure(ctx, innerWidth, innerHeight);
                var footer = page.FooterSlot.Measure(ctx, innerWidth, innerHeight - header.Height);
                float contentHeight = innerHeight - header.Height - footer.Height;
                var content = page.ContentSlot.Measure(ctx, innerWidth, contentHeight);
                if (content.Fit == Fit.Wrap)
                {
                    // Nothing fits on an empty page: let ShowEntire blocks split rather than fail.
                    ctx.Lenient = true;
                    content = page.ContentSlot.Measure(ctx, innerWidth, contentHeight);
                    if (content.Fit == Fit.Wrap)
                        throw new InvalidOperationException($"Page {pageNumber}: the content does not fit on an empty page.");
                }

                page.HeaderSlot.Draw(ctx, margin, margin, innerWidth, header.Height);
                page.HeaderSlot.Reset();
                page.ContentSlot.Draw(ctx, margin, margin + header.Height, innerWidth, contentHeight);
                page.FooterSlot.Draw(ctx, margin, height - margin - footer.Height, innerWidth, footer.Height);
                page.FooterSlot.Reset();
                ctx.Lenient = false;
                pdf?.EndPage();

                if (content.Fit == Fit.Full)
                    break;
            }
        }
        return pageNumber;
    }
}
