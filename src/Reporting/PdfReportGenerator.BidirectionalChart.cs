/*
 * Draws a report chart of upload and download throughput over time and returns it as PNG bytes,
 * and supplies the fixed descriptive text the report shows for each data pattern. The chart method
 * splits the samples by direction. It plots a reduced set from GetChartSamples but takes averages
 * from the raw samples inside the evaluation window. It sets the y-axis ceiling from
 * ComputeChartCeiling and then layers annotations on top: a shaded warmup band, dashed average
 * lines with labels, and an off-scale peak note. Every size is doubled so the PNG is rendered at
 * twice the requested dimensions.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Runtime.InteropServices;
using SpeedTest.Models;
using PdfColor = QuestPDF.Infrastructure.Color;
using SkiaSharp;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using OxyPlot.SkiaSharp;


namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    /// <summary>
    /// Returns fixed text for each pattern; Alt55 and AltAA share one string, and any value not
    /// matched by name falls through to the custom-pattern text.
    /// </summary>
    private static string GetPatternReference(DataPattern pattern) => pattern switch
    {
        DataPattern.Random => "Random payload per RFC 2544 Section 9 and ITU-T O.150. Pseudo-random bit sequences (PRBS) prevent payload compression on the wire and provide realistic traffic simulation. This is the recommended pattern for general throughput benchmarking.",
        DataPattern.Alt55 or DataPattern.AltAA => "Alternating bit patterns (0x55/0xAA) are defined in ITU-T O.150 for bit error rate testing (BERT). These patterns stress clock recovery circuits and are referenced in MIL-STD-188-125 for electromagnetic pulse (EMP) hardness testing of communication systems.",
        DataPattern.MicrowaveStress => "High bit-transition density pattern designed to stress wireless links susceptible to 2.4 GHz co-channel interference (IEEE 802.11 / microwave oven emissions). Pattern alternates between complementary nibble pairs (0xCC/0x33, 0xF0/0x0F) to maximize spectral energy at transition frequencies. Referenced in MIL-STD-188-164A for EMI susceptibility assessment.",
        DataPattern.HighBitToggle => "Maximum bit-transition pattern (alternating 0xFF/0x00 bytes) creates the highest possible transition density at byte boundaries. Used for signal integrity testing and worst-case electromagnetic interference (EMI) analysis per CISPR 22 / FCC Part 15.",
        DataPattern.Incrementing => "Sequential incrementing byte pattern (0x00 through 0xFF) for data integrity verification. Enables detection of byte-level corruption, reordering, or duplication in the transport path.",
        DataPattern.Zeros => "All-zeros payload (0x00). Note: this pattern may be subject to hardware-level compression on some network interfaces, potentially inflating measured throughput. Use Random for accurate results.",
        DataPattern.Ones => "All-ones payload (0xFF). Maximum signal amplitude pattern. Like all-zeros, this constant pattern may trigger compression on some links.",
        _ => "Custom user-defined test pattern.",
    };

    /// <summary>
    /// The samples may mix both directions and are split here. Width and height are the requested
    /// size before supersampling. The first omitSeconds seconds are drawn but excluded from the
    /// averages and, where possible, from the scale bound. The result is PNG bytes of width*scale
    /// by height*scale pixels.
    /// </summary>
    private static byte[] RenderBidirectionalChartPng(List<BandwidthSample> samples, string protocol, int width, int height, int omitSeconds = 0, bool darkMode = false)
    {
        // Padding, strokes and fonts are all multiplied by this factor so proportions hold at the
        // larger export size; for example, a 600x300 request yields a 1200x600 PNG.
        var scale = 2; // Supersampling factor

        // In light mode the background is transparent, so the chart takes on whatever is behind it
        // in the document.
        var bgColor = darkMode ? OxyColor.FromRgb(0x1e, 0x1e, 0x2e) : OxyColors.Transparent;
        var borderColor = darkMode ? OxyColor.FromRgb(0x37, 0x47, 0x4f) : OxyColor.FromRgb(0xc8, 0xc8, 0xc8);
        var textColor = darkMode ? OxyColor.FromRgb(0xe8, 0xe8, 0xe8) : OxyColors.Black;
        var axisTitleColor = darkMode ? OxyColor.FromRgb(0xb0, 0xbe, 0xc5) : OxyColors.Black;
        var gridMajor = darkMode ? OxyColor.FromRgb(0x37, 0x41, 0x52) : OxyColor.FromRgb(0xE6, 0xE6, 0xE6);
        var gridMinor = darkMode ? OxyColor.FromRgb(0x2d, 0x32, 0x41) : OxyColor.FromRgb(0xF0, 0xF0, 0xF0);
        var omitBand = darkMode ? OxyColor.FromAColor(50, OxyColors.LightGray) : OxyColor.FromAColor(40, OxyColors.Gray);
        // The low-alpha text colour is reused for the off-scale peak label.
        var omitText = darkMode ? OxyColor.FromAColor(140, OxyColors.LightGray) : OxyColor.FromAColor(120, OxyColors.Gray);

        var model = new PlotModel
        {
            Background = bgColor,
            Padding = new OxyThickness(8 * scale, 8 * scale, 16 * scale, 8 * scale),
            PlotAreaBorderThickness = new OxyThickness(1 * scale),
            PlotAreaBorderColor = borderColor,
            DefaultFontSize = 10 * scale,
            TitleFontSize = 12 * scale,
            TextColor = textColor
        };

        // Each series gets only its own direction; a sample with any other Direction value appears
        // in neither series nor in the averages.
        var uploadSamples = samples.Where(s => s.Direction == TestDirection.Upload).ToList();
        var downloadSamples = samples.Where(s => s.Direction == TestDirection.Download).ToList();

        // The reduced sets feed only the plotted points and the scale bound; the averages below
        // use the unreduced lists.
        var uploadChartSamples = GetChartSamples(uploadSamples);
        var downloadChartSamples = GetChartSamples(downloadSamples);

        var uploadArea = new AreaSeries
        {
            Title = "Upload",
            Color = UploadColor,
            Fill = OxyColor.FromAColor(40, UploadColor),
            StrokeThickness = 2.5 * scale,
            MarkerSize = 0
        };

        foreach (var s in uploadChartSamples)
        {
            // X is elapsed seconds and Y is Mbps, so 250,000,000 bps plots as 250.0.
            uploadArea.Points.Add(new DataPoint(s.ElapsedSeconds, s.BitsPerSecond / 1_000_000.0));
        }
        model.Series.Add(uploadArea);

        var downloadArea = new AreaSeries
        {
            Title = "Download",
            Color = DownloadColor,
            Fill = OxyColor.FromAColor(40, DownloadColor),
            StrokeThickness = 2.5 * scale,
            MarkerSize = 0
        };

        foreach (var s in downloadChartSamples)
        {
            downloadArea.Points.Add(new DataPoint(s.ElapsedSeconds, s.BitsPerSecond / 1_000_000.0));
        }
        model.Series.Add(downloadArea);

        // Calculate averages (raw data) and scale limit (evaluation window)
        var uploadEval = uploadSamples.Where(s => s.ElapsedSeconds >= omitSeconds).ToList();
        var downloadEval = downloadSamples.Where(s => s.ElapsedSeconds >= omitSeconds).ToList();

        // -1 is a sentinel for an empty window, which the later "> 0" checks skip. Example: with
        // omitSeconds 2 and samples at 0,1,2,3 s of 100,200,300,500 Mbps, only the last two count,
        // giving 400.
        var uploadAvgRaw = uploadEval.Count > 0 ? uploadEval.Average(s => s.BitsPerSecond) / 1_000_000.0 : -1;
        var downloadAvgRaw = downloadEval.Count > 0 ? downloadEval.Average(s => s.BitsPerSecond) / 1_000_000.0 : -1;
        // The larger average is clamped at 0, so a -1 sentinel never reaches the ceiling
        // calculation.
        var bidirAvgRaw = Math.Max(Math.Max(uploadAvgRaw, downloadAvgRaw), 0);

        // Same evaluation window for the scale bound: excludes warmup noise that
        // isn't reported in averages anyway.
        var scaleSamples = uploadChartSamples.Concat(downloadChartSamples)
                                             .Where(s => s.ElapsedSeconds >= omitSeconds)
                                             .ToList();
        // If the omit window removes every chart sample, for example when omitSeconds exceeds the
        // test length, the full set is used so the scale still reflects the data.
        if (scaleSamples.Count == 0)
        {
            scaleSamples = uploadChartSamples.Concat(downloadChartSamples).ToList();
        }

        var allMbps = scaleSamples.Select(s => s.BitsPerSecond / 1_000_000.0).ToList();
        // Falls back to 1.0 with no samples; this value is compared against the ceiling for the
        // off-scale peak note.
        var rawMaxMbps = allMbps.Count > 0 ? allMbps.Max() : 1.0;

        // Excursions past the chart ceiling are surfaced by a peak annotation
        // lower in this method.
        var ySoftMax = ComputeChartCeiling(allMbps, bidirAvgRaw);

        // Taken across both directions, so the right-aligned labels, placed at 98% of this value,
        // share one x position.
        var maxElapsed = samples.Count > 0 ? samples.Max(s => s.ElapsedSeconds) : 1.0;

        var xAxis = new LinearAxis
        {
            Position = AxisPosition.Bottom,
            TitleColor = axisTitleColor,
            MinimumPadding = 0,
            MaximumPadding = 0.02,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = gridMajor,
            MinorGridlineStyle = LineStyle.None,
            TitleFontSize = 10 * scale,
            FontSize = 9 * scale,
            TextColor = textColor,
            TicklineColor = borderColor
        };
        // Receives the scaled pixel width, the same width the exporter uses.
        ConfigureTimeAxis(xAxis, maxElapsed, width * scale);
        model.Axes.Add(xAxis);

        // The axis always starts at 0; for example, a ceiling of 400 gives an axis top of 460.
        model.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Throughput (Mbps)",
            TitleColor = axisTitleColor,
            Minimum = 0,
            // Ceiling: computed chart ceiling with 15% headroom.
            Maximum = ySoftMax * 1.15,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = gridMajor,
            MinorGridlineStyle = LineStyle.Dot,
            MinorGridlineColor = gridMinor,
            TitleFontSize = 10 * scale,
            FontSize = 9 * scale,
            TextColor = textColor,
            TicklineColor = borderColor
        });

        // Shade the omitted-warmup region so viewers see these samples are
        // plotted but excluded from the averages and peak calculations.
        if (omitSeconds > 0)
        {
            // The band spans x from 0 to omitSeconds. The label is anchored at 96% of the axis top
            // (441.6 for a top of 460). The band is drawn below the series, so the curves stay
            // visible over the shading.
            model.Annotations.Add(new RectangleAnnotation
            {
                MinimumX = 0,
                MaximumX = omitSeconds,
                Fill = omitBand,
                Text = "  Omitted",
                TextColor = omitText,
                FontSize = 10 * scale,
                // Anchor near the top of the chart (just under the y-axis
                // ceiling) so the label doesn't overlap the bottom time-axis
                // tick labels.
                TextPosition = new DataPoint(0, ySoftMax * 1.15 * 0.96),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Left,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                Layer = AnnotationLayer.BelowSeries,
            });
        }

        // Put the label of the higher average above its line and the other one
        // below, so the two labels don't overlap.
        var uploadIsTop = uploadAvgRaw >= downloadAvgRaw;

        // Also skips a zero average, so no line is drawn at the x-axis.
        if (uploadAvgRaw > 0)
        {
            // At 1000 Mbps and above the label switches to Gbps: 1234.5 becomes "1.23 Gbps", while
            // 987.65 stays as "987.7 Mbps".
            var uploadLabel = uploadAvgRaw >= 1000.0 ? $"Avg ↑: {uploadAvgRaw / 1000.0:F2} Gbps" : $"Avg ↑: {uploadAvgRaw:F1} Mbps";
            model.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = uploadAvgRaw,
                Color = OxyColor.FromAColor(180, UploadColor),
                StrokeThickness = 1.5 * scale,
                LineStyle = LineStyle.Dash
            });
            // Bottom alignment anchors the text's bottom edge on the line, placing the label above
            // it; Top places it below.
            model.Annotations.Add(new TextAnnotation
            {
                Text = uploadLabel,
                TextColor = OxyColor.FromAColor(180, UploadColor),
                FontSize = 9 * scale,
                TextPosition = new DataPoint(maxElapsed * 0.98, uploadAvgRaw),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = uploadIsTop ? OxyPlot.VerticalAlignment.Bottom : OxyPlot.VerticalAlignment.Top,
                StrokeThickness = 0
            });
        }

        // Mirrors the upload block with the download colour and arrow.
        if (downloadAvgRaw > 0)
        {
            var downloadLabel = downloadAvgRaw >= 1000.0 ? $"Avg ↓: {downloadAvgRaw / 1000.0:F2} Gbps" : $"Avg ↓: {downloadAvgRaw:F1} Mbps";
            model.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = downloadAvgRaw,
                Color = OxyColor.FromAColor(180, DownloadColor),
                StrokeThickness = 1.5 * scale,
                LineStyle = LineStyle.Dash
            });
            model.Annotations.Add(new TextAnnotation
            {
                Text = downloadLabel,
                TextColor = OxyColor.FromAColor(180, DownloadColor),
                FontSize = 9 * scale,
                TextPosition = new DataPoint(maxElapsed * 0.98, downloadAvgRaw),
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = uploadIsTop ? OxyPlot.VerticalAlignment.Top : OxyPlot.VerticalAlignment.Bottom,
                StrokeThickness = 0
            });
        }

        // Surface the true peak with an off-scale indicator when it exceeds the
        // chart ceiling, so no data point is silently clipped from the viewer.
        if (rawMaxMbps > ySoftMax * 1.001)
        {
            // The 0.1% tolerance keeps a peak that only just matches the ceiling from triggering.
            // With a ceiling of 400, a 400.3 peak shows nothing, while 520 shows "Peak: 520.0 Mbps
            // (off-scale)" near the top right, away from the left-anchored omit label.
            model.Annotations.Add(new TextAnnotation
            {
                TextPosition = new DataPoint(maxElapsed * 0.98, ySoftMax * 1.15 * 0.97),
                Text = rawMaxMbps >= 1000.0 ? $"Peak: {rawMaxMbps / 1000.0:F2} Gbps (off-scale)" : $"Peak: {rawMaxMbps:F1} Mbps (off-scale)",
                TextColor = omitText,
                FontSize = 9 * scale,
                TextHorizontalAlignment = OxyPlot.HorizontalAlignment.Right,
                TextVerticalAlignment = OxyPlot.VerticalAlignment.Top,
                StrokeThickness = 0
            });
        }

        // The stream is disposed when the method returns; ToArray copies the bytes out first.
        using var stream = new MemoryStream();
        // The export size is scaled to match the doubled fonts and strokes.
        var exporter = new PngExporter { Width = width * scale, Height = height * scale };
        exporter.Export(model, stream);
        return stream.ToArray();
    }
}
