/*
 * Renders a jitter-over-time line chart to PNG bytes with OxyPlot, and supplies the text helpers a
 * PDF report uses: threshold-based issue detection, recommendation lists, and formatters for loss
 * percentages, bit rates, byte counts and elapsed time. The chart method removes duplicate
 * timestamps, multiplies every pixel size by a fixed scale factor, and takes its y-axis ceiling
 * and average from samples after the omitted warm-up window. It then overlays a shaded omitted
 * band and a dashed average line. The issue and recommendation methods read the same TestResult
 * fields separately, so some conditions appear in both with different thresholds.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Annotations;
using OxyPlot.Series;
using SpeedTest.Models;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    /// <summary>
    /// Returns null rather than an image when no sample has positive jitter, so callers must check
    /// the result; the exported PNG is chartScale times the requested width and height.
    /// </summary>
    private static byte[] RenderJitterChartPng(List<BandwidthSample> samples, int width, int height, int omitSeconds = 0, double maxElapsedSeconds = 0, bool darkMode = false)
    {
        // Keeps the first sample seen for each ElapsedSeconds value and sorts by time; two samples
        // both at 3.0 s leave only the earlier one in input order.
        var deduped = samples
            .GroupBy(s => s.ElapsedSeconds)
            .Select(g => g.First())
            .OrderBy(s => s.ElapsedSeconds)
            .ToList();
        var jitterSamples = deduped.Where(s => s.JitterMs > 0).ToList();
        // Returning here also covers an empty input list, which keeps the Max call below from
        // running on an empty sequence.
        if (jitterSamples.Count == 0) return null!;
        var chartSamples = GetChartSamples(deduped);
        var maxElapsed = deduped.Max(s => s.ElapsedSeconds);
        // Doubling the resolution; a 400×200 request yields an 800×400 PNG, and fonts, padding and
        // strokes are scaled by the same factor so proportions stay fixed.
        const int chartScale = 2;

        var bgColor = darkMode ? OxyColor.FromRgb(30, 30, 46) : OxyColors.Transparent;
        var axisTextColor = darkMode ? OxyColor.FromRgb(176, 190, 197) : OxyColors.Black;
        var gridColor = darkMode ? OxyColor.FromRgb(55, 65, 82) : OxyColor.FromRgb(230, 230, 230);
        var borderColor = darkMode ? OxyColor.FromRgb(55, 71, 79) : OxyColor.FromRgb(200, 200, 200);
        var omittedFill = darkMode ? OxyColor.FromAColor(50, OxyColors.LightGray) : OxyColor.FromAColor(40, OxyColors.Gray);
        var omittedText = darkMode ? OxyColor.FromAColor(140, OxyColors.LightGray) : OxyColor.FromAColor(120, OxyColors.Gray);
        var jitterColor = OxyColor.FromRgb(156, 39, 176);
        var tickColor = darkMode ? OxyColor.FromRgb(232, 232, 232) : OxyColors.Black;
        var minorGridColor = darkMode ? OxyColor.FromRgb(45, 50, 65) : OxyColor.FromRgb(240, 240, 240);

        var plotModel = new PlotModel
        {
            Background = bgColor,
            Padding = new OxyThickness(8 * chartScale, 4 * chartScale, 16 * chartScale, 8 * chartScale),
            PlotAreaBorderThickness = new OxyThickness(1 * chartScale),
            PlotAreaBorderColor = borderColor,
            DefaultFontSize = 10 * chartScale,
            TextColor = tickColor
        };

        var jitterSeries = new LineSeries
        {
            Title = "Jitter",
            Color = jitterColor,
            StrokeThickness = 2 * chartScale,
            MarkerSize = 0
        };
        // Zero-jitter points are skipped, so the line joins the neighbouring positive readings
        // instead of dropping to zero.
        foreach (var s in chartSamples.Where(s => s.JitterMs > 0))
        {
            jitterSeries.Points.Add(new DataPoint(s.ElapsedSeconds, s.JitterMs));
        }
        plotModel.Series.Add(jitterSeries);

        // The average and ceiling ignore warm-up samples before omitSeconds; if every jitter
        // sample falls inside that window (say omitSeconds 5 with data only at 1–4 s), all of them
        // are used instead.
        var activeSamples = jitterSamples.Where(s => s.ElapsedSeconds >= omitSeconds).ToList();
        if (activeSamples.Count == 0) activeSamples = jitterSamples;
        var avg = activeSamples.Average(s => s.JitterMs);
        // Adds 20% headroom above the computed ceiling; the fallback to 1 keeps the y-axis range
        // positive.
        var chartMax = ComputeChartCeiling(activeSamples.Select(s => s.JitterMs).ToList(), avg) * 1.2;
        if (chartMax <= 0) chartMax = 1;
        // A caller-supplied maxElapsedSeconds lets this chart share a time span with others; 0
        // means use the data's own last timestamp.
        var timeMax = maxElapsedSeconds > 0 ? maxElapsedSeconds : maxElapsed;

        var timeAxis = new LinearAxis
        {
            Position = AxisPosition.Bottom,
            TitleColor = axisTextColor,
            Maximum = timeMax,
            MinimumPadding = 0,
            MaximumPadding = 0.02,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = gridColor,
            MinorGridlineStyle = LineStyle.None,
            TitleFontSize = 10 * chartScale,
            FontSize = 9 * chartScale,
            TextColor = tickColor,
            TicklineColor = borderColor
        };
        // Receives the data's last timestamp and the scaled pixel width, not timeMax.
        ConfigureTimeAxis(timeAxis, maxElapsed, width * chartScale);
        plotModel.Axes.Add(timeAxis);
        plotModel.Axes.Add(new LinearAxis
        {
            Position = AxisPosition.Left,
            Title = "Jitter (ms)",
            TitleColor = axisTextColor,
            Minimum = 0,
            Maximum = chartMax,
            MajorGridlineStyle = LineStyle.Solid,
            MajorGridlineColor = gridColor,
            MinorGridlineStyle = LineStyle.Dot,
            MinorGridlineColor = minorGridColor,
            TitleFontSize = 10 * chartScale,
            FontSize = 9 * chartScale,
            TextColor = tickColor,
            TicklineColor = borderColor
        });

        // Shades 0 to omitSeconds beneath the series, with the label near the top at 96% of
        // chartMax.
        if (omitSeconds > 0)
        {
            plotModel.Annotations.Add(new RectangleAnnotation
            {
                MinimumX = 0,
                MaximumX = omitSeconds,
                Fill = omittedFill,
                Text = "  Omitted",
                TextColor = omittedText,
                FontSize = 10 * chartScale,
                TextPosition = new DataPoint(0, chartMax * 0.96),
                TextHorizontalAlignment = HorizontalAlignment.Left,
                TextVerticalAlignment = VerticalAlignment.Top,
                Layer = AnnotationLayer.BelowSeries,
            });
        }

        if (avg > 0)
        {
            plotModel.Annotations.Add(new LineAnnotation
            {
                Type = LineAnnotationType.Horizontal,
                Y = avg,
                Color = OxyColor.FromAColor(180, jitterColor),
                StrokeThickness = 1.5 * chartScale,
                LineStyle = LineStyle.Dash
            });
            // Right-aligned at 98% of timeMax and bottom-aligned on avg, so the label ends just
            // inside the right edge and sits on the dashed line.
            plotModel.Annotations.Add(new TextAnnotation
            {
                Text = $"Avg: {avg:F2} ms",
                TextColor = OxyColor.FromAColor(180, jitterColor),
                FontSize = 9 * chartScale,
                TextPosition = new DataPoint(timeMax * 0.98, avg),
                TextHorizontalAlignment = HorizontalAlignment.Right,
                TextVerticalAlignment = VerticalAlignment.Bottom,
                StrokeThickness = 0
            });
        }

        using var ms = new MemoryStream();
        var exporter = new OxyPlot.SkiaSharp.PngExporter
        {
            Width = width * chartScale,
            Height = height * chartScale
        };
        exporter.Export(plotModel, ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Exact zero prints "0%", while any value below 0.01 prints "&lt;0.01%" instead of rounding to
    /// "0.00%"; 0.004 gives "&lt;0.01%" and 1.234 gives "1.23%".
    /// </summary>
    private static string FormatLoss(double pct)
    {
        if (pct == 0) return "0%";
        if (pct < 0.01) return "<0.01%";
        return $"{pct:F2}%";
    }

    /// <summary>
    /// Event counts are widened to long before summing so large totals do not overflow int.
    /// </summary>
    private static long PacketsLost(TestResult r) =>
        r.PacketLossEvents.Sum(e => (long)e.Count);



    /// <summary>
    /// "▲" marks a measured breach and "!" marks a warning copied from the result; each metric must
    /// both exceed its threshold and be positive, so a zero reading is never flagged even with a
    /// threshold of 0 or below.
    /// </summary>
    private static List<(string Mark, string Text)> DetectIssues(
        TestResult result, double latencyThreshold, double jitterThreshold, double lossThreshold)
    {
        var issues = new List<(string Mark, string Text)>();

        if (result.AverageLatencyMs > latencyThreshold && result.AverageLatencyMs > 0)
            issues.Add(("▲", $"High latency ({result.AverageLatencyMs:F1}ms vs {latencyThreshold:F1}ms threshold)"));

        if (result.JitterMs > jitterThreshold && result.JitterMs > 0)
            issues.Add(("▲", $"Elevated jitter ({result.JitterMs:F2}ms vs {jitterThreshold:F2}ms threshold)"));

        if (result.CorruptPackets > 0)
            issues.Add(("▲", $"Data corruption ({result.CorruptPackets:N0} packets)"));

        // Retransmits use a fixed limit of 10 instead of a parameter; exactly 10 is not flagged.
        if (result.TcpRetransmits > 10)
            issues.Add(("▲", $"TCP retransmissions ({result.TcpRetransmits:N0})"));

        if (result.PacketLossPercent > lossThreshold && result.PacketLossPercent > 0)
            issues.Add(("▲", $"Packet loss ({FormatLoss(result.PacketLossPercent)} vs {FormatLoss(lossThreshold)} threshold)"));

        // Flags loaded latency above three times idle; with idle 10 ms, 31 ms is flagged and 30 ms
        // is not.
        if (result.AverageLatencyMs > 0 && result.IdleLatencyMs > 0
            && result.AverageLatencyMs > result.IdleLatencyMs * 3)
            issues.Add(("▲", $"Buffer bloat suspected (idle: {result.IdleLatencyMs:F1}ms, loaded: {result.AverageLatencyMs:F1}ms)"));

        // Repeated warning strings appear once, in order of first occurrence, after all measured
        // issues.
        foreach (var w in result.Warnings.Distinct())
            issues.Add(("!", w));

        return issues;
    }

    /// <summary>
    /// Unlike DetectIssues, jitter uses a fixed 2.0 ms limit, any positive loss qualifies, and a
    /// latencyWarn of 0 or less turns the latency advice off.
    /// </summary>
    private static List<string> GenerateRecommendations(
        TestResult result, double latencyWarn)
    {
        var recs = new List<string>();

        if (latencyWarn > 0 && result.AverageLatencyMs > latencyWarn)
            recs.Add("High latency suggests a congested path or routing inefficiency. Check intermediate hops with traceroute.");

        if (result.TcpRetransmits > 10)
            recs.Add($"TCP retransmissions ({result.TcpRetransmits:N0}) indicate packet drops. Verify cable/port quality and switch buffers.");

        if (result.CorruptPackets > 0)
            recs.Add($"Data corruption detected ({result.CorruptPackets:N0} packets) — potential hardware fault (NIC/cable/switch). Replace suspect components.");

        if (result.JitterMs > 2.0)
            recs.Add($"Elevated jitter ({result.JitterMs:F2} ms) may indicate buffer bloat or QoS misconfiguration. Check queue disciplines.");

        if (result.PacketLossPercent > 0)
            recs.Add($"Packet loss ({FormatLoss(result.PacketLossPercent)}) detected. Check for congestion, capacity limits, or faulty links.");

        if (result.AverageLatencyMs > 0 && result.IdleLatencyMs > 0
            && result.AverageLatencyMs > result.IdleLatencyMs * 3)
            recs.Add("Latency under load is significantly higher than idle, suggesting buffer bloat. Consider enabling AQM (fq_codel/CAKE).");

        // A quality score below 50 adds general advice.
        if (result.NetworkQualityScore < 50)
            recs.Add("Overall network quality is poor. Consider reducing parallel streams to decrease buffer pressure.");

        return recs;
    }

    /// <summary>
    /// Uses decimal (SI) steps of 1000; 1,500,000 gives "1.50 Mbps", and values under 1000 print
    /// with no decimals.
    /// </summary>
    private static string FormatBps(double bps)
    {
        if (bps >= 1_000_000_000) return $"{bps / 1_000_000_000:F2} Gbps";
        if (bps >= 1_000_000) return $"{bps / 1_000_000:F2} Mbps";
        if (bps >= 1_000) return $"{bps / 1_000:F2} Kbps";
        return $"{bps:F0} bps";
    }

    private static string FormatElapsed(double totalSeconds)
    {
        // Rounds to whole seconds before splitting, so 59.6 s becomes "1m00s" and 3725.6 s becomes
        // "1h02m06s".
        var ts = System.TimeSpan.FromSeconds(System.Math.Round(totalSeconds));
        // TotalHours is used for the hour part, so durations over a day show e.g. "25h00m00s"
        // rather than wrapping.
        if (ts.TotalHours >= 1)
            return $"{(int)ts.TotalHours}h{ts.Minutes:D2}m{ts.Seconds:D2}s";
        if (ts.TotalMinutes >= 1)
            return $"{ts.Minutes}m{ts.Seconds:D2}s";
        return $"{ts.Seconds}s";
    }

    /// <summary>
    /// The unit is chosen from max alone so both ends share one label; min 800,000 and max
    /// 1,200,000 give "0.80 - 1.20 Mbps".
    /// </summary>
    private static string FormatBpsRange(double min, double max)
    {
        (double unit, string label) = max >= 1_000_000_000 ? (1_000_000_000, "Gbps")
            : max >= 1_000_000 ? (1_000_000, "Mbps")
            : max >= 1_000 ? (1_000, "Kbps")
            : (1, "bps");
        return $"{min / unit:F2} - {max / unit:F2} {label}";
    }

    /// <summary>
    /// Uses binary steps of 1024, unlike the decimal steps in FormatBps; 1,048,576 bytes gives
    /// "1.00 MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F2} GB";
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F2} MB";
        if (bytes >= 1_024) return $"{bytes / 1024.0:F2} KB";
        return $"{bytes} B";
    }

    private static string GetAppVersion()
    {
        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
        var version = assembly.GetName().Version;
        return version?.ToString() ?? "1.0.0.0";
    }
}
