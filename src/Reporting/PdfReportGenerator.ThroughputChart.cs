/*
 * Renders one throughput chart for the PDF report as PNG bytes. Samples become an area series of
 * Mbps against elapsed seconds on a themed plot model with time and throughput axes. Annotations
 * then mark the omitted warmup band, the measurement average and any peak clipped by the Y
 * ceiling. The average comes from the raw samples past the omit window, while the plotted points
 * and the ceiling come from the output of GetChartSamples. All sizes are scaled by the same factor
 * before export through the SkiaSharp PngExporter.
 */
using System.IO;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;
using LineSeries = OxyPlot.Series.LineSeries;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator {
    /// <summary>
    /// The label becomes the series title, and the index picks a palette color only when the
    /// direction is neither Download nor Upload.
    /// </summary>
    private static byte[] RenderChartPng(List<BandwidthSample> samples, string label, int index, int width, int height, TestDirection direction = TestDirection.Upload, int omitSeconds = 0, bool darkMode = false) {
        // Render surface at 2× the logical canvas.
        // Page footprint is unchanged — QuestPDF uses the logical width/height.
        const int ss = 2;

        // Themed colors
        var bgFill   = darkMode ? OxyColor.FromRgb(30, 30, 46)    : OxyColors.Transparent;
        // In light mode the background stays transparent, so the PDF page shows through the chart.
        var axisLine = darkMode ? OxyColor.FromRgb(55, 71, 79)    : OxyColor.FromRgb(200, 200, 200);
        var axisText = darkMode ? OxyColor.FromRgb(232, 232, 232) : OxyColors.Black;
        var titleClr = darkMode ? OxyColor.FromRgb(176, 190, 197) : OxyColors.Black;
        var gridMaj  = darkMode ? OxyColor.FromRgb(55, 65, 82)    : OxyColor.FromRgb(230, 230, 230);
        var gridMin  = darkMode ? OxyColor.FromRgb(45, 50, 65)    : OxyColor.FromRgb(240, 240, 240);
        // The omitted band and its text reuse one base color at different alphas, so the fill
        // stays faint while the text remains readable.
        var omitFill = darkMode ? OxyColor.FromAColor(50,  OxyColors.LightGray) : OxyColor.FromAColor(40, OxyColors.Gray);
        var omitText = darkMode ? OxyColor.FromAColor(140, OxyColors.LightGray) : OxyColor.FromAColor(120, OxyColors.Gray);

        var plotModel = new PlotModel {
            Background = bgFill,
            Padding = new OxyThickness(8 * ss, 8 * ss, 16 * ss, 8 * ss),
            PlotAreaBorderThickness = new OxyThickness(ss),
            PlotAreaBorderColor = axisLine,
            DefaultFontSize = 10 * ss,
            TitleFontSize = 12 * ss,
            TextColor = axisText,
        };

        // Choose color based on test direction (or palette index for bidirectional)
        var color = direction switch {
            TestDirection.Download => DownloadColor,
            TestDirection.Upload => UploadColor,
            _ => ChartColors[index % ChartColors.Length],
        };

        // Area chart with fill under curve
        var areaSeries = new AreaSeries {
            Title = label,
            Color = color,
            Fill = OxyColor.FromAColor(50, color),
            StrokeThickness = 2.5 * ss,
            MarkerSize = 0,
        };

        // Only the reduced set from GetChartSamples is plotted, with bits per second converted to
        // Mbps: 250,000,000 becomes 250.
        var chartSamples = GetChartSamples(samples);
        foreach (var sample in chartSamples) {
            areaSeries.Points.Add(new DataPoint(sample.ElapsedSeconds, sample.BitsPerSecond / 1_000_000.0));
        }
        plotModel.Series.Add(areaSeries);

        // Compute stats over the measurement window only (omitted warmup excluded)
        var measurementSamples = samples.Where(s => s.ElapsedSeconds >= omitSeconds).ToList();
        // An empty measurement window gives an average of 0, and the average annotations below are
        // then skipped.
        var avgMbps = measurementSamples.Count > 0 ? measurementSamples.Average(s => s.BitsPerSecond) / 1_000_000.0 : 0;

        // Compute Y ceiling — narrowed view so brief spikes don't squash the steady state
        var chartWindow = chartSamples.Where(s => s.ElapsedSeconds >= omitSeconds).ToList();
        // If every plotted sample falls inside the omitted window, the ceiling falls back to all
        // plotted samples so it still rests on real data.
        if (chartWindow.Count == 0) {
            chartWindow = chartSamples;
        }
        var chartValues = chartWindow
            .Select(s => s.BitsPerSecond / 1_000_000.0)
            .ToList();
        // A fallback of 1 applies when nothing is plotted; this value feeds only the off-scale
        // check.
        var maxMbps = chartValues.Count > 0 ? chartValues.Max() : 1;
        var yCeiling = ComputeChartCeiling(chartValues, avgMbps);
        // Taken from the raw samples, this drives the time axis range and the right-edge x
        // position of both text labels.
        var maxElapsed = samples.Count > 0 ? samples.Max(s => s.ElapsedSeconds) : 1;

        // X axis (time)
        var xAxis = new LinearAxis {
            Position = AxisPosition.Bottom,
            TitleColor = titleClr,
            MinimumPadding = 0,
            MaximumPadding = 0.02,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = gridMaj,
            MinorGridlineStyle = LineStyle.None,
            TitleFontSize = 10 * ss,
            FontSize = 9 * ss,
            TextColor = axisText,
            TicklineColor = axisLine,
        };
        // The scaled pixel width is passed, so 600 logical units arrive as 1200.
        ConfigureTimeAxis(xAxis, maxElapsed, width * ss);
        plotModel.Axes.Add(xAxis);

        // Y axis
        var yAxis = new LinearAxis {
            Position = AxisPosition.Left,
            Title = "Throughput (Mbps)",
            TitleColor = titleClr,
            Minimum = 0,
            Maximum = yCeiling * 1.15,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = gridMaj,
            MinorGridlineStyle = LineStyle.Dot,
            MinorGridlineColor = gridMin,
            TitleFontSize = 10 * ss,
            FontSize = 9 * ss,
            TextColor = axisText,
            TicklineColor = axisLine,
        };
        // The axis top sits 15% above the computed ceiling, so a ceiling of 100 Mbps gives an axis
        // running from 0 to 115.
        plotModel.Axes.Add(yAxis);

        // Warmup-omitted region — shaded band on the left, with a label
        if (omitSeconds > 0) {
            // The band spans 0 to omitSeconds and is drawn below the series so the curve stays
            // visible over it. Its text is anchored at x = 0, at 96% of the axis top (110.4 for a
            // 100 Mbps ceiling).
            plotModel.Annotations.Add(new RectangleAnnotation {
                MinimumX = 0,
                MaximumX = omitSeconds,
                Fill = omitFill,
                Text = "  Omitted",
                TextColor = omitText,
                FontSize = 10 * ss,
                TextPosition = new OxyPlot.DataPoint(0, yCeiling * 1.15 * 0.96),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                Layer = AnnotationLayer.BelowSeries,
            });
        }

        // Average line + inline label
        if (measurementSamples.Count > 0) {
            // Values of 1000 Mbps and above switch units: 1500 gives "Avg: 1.50 Gbps", while
            // 940.25 gives "Avg: 940.3 Mbps".
            var avgLabel = avgMbps >= 1000 ? $"Avg: {avgMbps / 1000.0:F2} Gbps" : $"Avg: {avgMbps:F1} Mbps";

            plotModel.Annotations.Add(new LineAnnotation {
                Type = LineAnnotationType.Horizontal,
                Y = avgMbps,
                Color = OxyColor.FromAColor(180, IdleLatencyColor),
                StrokeThickness = 1.5 * ss,
                LineStyle = LineStyle.Dash,
            });
            // The label uses the same translucent color as the dashed line and sits at the line's
            // height, so the two read as one marker.
            plotModel.Annotations.Add(new TextAnnotation {
                Text = avgLabel,
                TextColor = OxyColor.FromAColor(180, IdleLatencyColor),
                FontSize = 9 * ss,
                // Right-edge, slightly above the line — avoids overlapping the
                // omitted-region label on the left
                TextPosition = new DataPoint(maxElapsed * 0.98, avgMbps),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Bottom,
                StrokeThickness = 0,
            });
        }

        // Off-scale callout: flag when actual peak was clipped by the narrowed Y ceiling
        if (maxMbps > yCeiling * 1.001) {
            // The 0.1% margin means a peak equal to the ceiling is not flagged. With a ceiling of
            // 100, a peak of 100.05 stays silent while 100.2 gets the callout, placed at 97% of
            // the axis top.
            plotModel.Annotations.Add(new TextAnnotation {
                TextPosition = new DataPoint(maxElapsed * 0.98, yCeiling * 1.15 * 0.97),
                Text = maxMbps >= 1000 ? $"Peak: {maxMbps / 1000.0:F2} Gbps (off-scale)" : $"Peak: {maxMbps:F1} Mbps (off-scale)",
                TextColor = omitText,
                FontSize = 9 * ss,
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                StrokeThickness = 0,
            });
        }

        using var stream = new MemoryStream();
        // The export size uses the same scale factor as the fonts, strokes and padding, so their
        // proportions match the logical layout.
        var exporter = new PngExporter { Width = width * ss, Height = height * ss };
        exporter.Export(plotModel, stream);
        // ToArray copies the encoded PNG out before the using declaration disposes the stream at
        // method exit.
        return stream.ToArray();
    }
}
