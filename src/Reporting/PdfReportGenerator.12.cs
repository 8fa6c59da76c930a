using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace SpeedTest.Reporting
{
    public static partial class PdfReportGenerator
    {
        private sealed partial class ek
        {
            internal void azc(RowDescriptor idRow)
            {
                // Fixed 14pt slot; the colour string is swapped into the SVG markup, so the icon
                // tints only if DocIconSvg contains exactly "#78909C".
                idRow.ConstantItem(14f, Unit.Point).AlignMiddle().Width(14f, Unit.Point)
                    .Height(14f, Unit.Point)
                    .Svg(PdfReportGenerator.DocIconSvg.Replace("#78909C", ayp.c.TextLight));
                // Takes the remaining row width after the icon.
                idRow.RelativeItem(1f).PaddingLeft(5f, Unit.Point).AlignMiddle().Text(
                        "RPT-" + reportId)
                    .FontSize(8f)
                    .FontFamily("Consolas")
                    .FontColor(ayp.c.TextLight);
            }
        }
    }
}
