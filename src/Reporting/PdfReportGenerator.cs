using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;

namespace SpeedTest.Reporting;

/// <summary>
/// Generates a PDF report of speed test results using QuestPDF.
/// When darkMode is true, produces a dark-themed report designed for screen viewing.
/// </summary>
public static partial class PdfReportGenerator
{
    // ── Inline SVG icon paths for report chart header bar ──
    private const string IconLatencyPath = "<circle cx=\"12\" cy=\"12\" r=\"10\"/><polyline points=\"12 6 12 12 16 14\"/>";
    private const string IconLatencyIncreasePath = "<polyline points=\"23 6 13.5 15.5 8.5 10.5 1 18\"/><polyline points=\"17 6 23 6 23 12\"/>";
    private const string IconJitterPath = "<polyline points=\"2 12 5 7 8 15 11 9 14 16 17 8 20 13 22 10\"/>";
    private const string IconPacketLossPath = "<path d=\"M21 16V8a2 2 0 0 0-1-1.73l-7-4a2 2 0 0 0-2 0l-7 4A2 2 0 0 0 3 8v8a2 2 0 0 0 1 1.73l7 4a2 2 0 0 0 2 0l7-4A2 2 0 0 0 21 16z\"/><line x1=\"9\" y1=\"9\" x2=\"15\" y2=\"15\"/><line x1=\"15\" y1=\"9\" x2=\"9\" y2=\"15\"/>";
    private const string IconIntegrityPath = "<path d=\"M12 22s8-4 8-10V5l-8-3-8 3v7c0 6 8 10 8 10z\"/><polyline points=\"9 12 11 14 15 10\"/>";
    private const double StableThroughputScore = 80.0;

    private static ReportColors LightColors => new(
        "#FFFFFF", "#1A237E", "#1565C0",
        "#37474F", "#546E7A", "#78909C",
        "#90A4AE", "#B0BEC5", "#CFD8DC",
        "#F0F4F8", "#E8EAF6", "#F0F4F8",
        "#F5F7FA", "#1A237E",
        "#F8F9FA", "#E0E0E0", "#2E7D32",
        "#C62828", "#F57C00", "#1565C0");

    private static ReportColors DarkColors => new(
        "#1E1E2E", "#E0E0E0", "#00BCD4",
        "#E8E8E8", "#B0BEC5", "#78909C",
        "#607D8B", "#546E7A", "#37474F",
        "#2A2A3E", "#252538", "#2A2A3E",
        "#2A2A3E", "#00838F",
        "#252538", "#37474F", "#4CAF50",
        "#EF5350", "#FFB74D", "#00BCD4");

    private static string ScoreToColor(double score)
    {
        // NaN would get through Math.Clamp unchanged and produce invalid colour bytes. It is
        // mapped to the worst score instead.
        if (double.IsNaN(score)) score = 0.0;
        score = Math.Clamp(score, 0.0, 100.0);
        int r, g, b;
        if (score <= 50.0)
        {
            // Below 50 the colour is interpolated from red C62828 to orange F57C00; above 50 it
            // runs from orange to green 2E7D32. A score of 25 therefore gives t = 0.5, which is
            // DD5214.
            double t = score / 50.0;
            r = (int)(0xC6 + t * (0xF5 - 0xC6));
            g = (int)(0x28 + t * (0x7C - 0x28));
            b = (int)(0x28 + t * (0x00 - 0x28));
        }
        else
        {
            double t = (score - 50.0) / 50.0;
            r = (int)(0xF5 - t * (0xF5 - 0x2E));
            g = (int)(0x7C + t * (0x7D - 0x7C));
            b = (int)(0x00 + t * (0x32 - 0x00));
        }
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    private static double QuadraticScore(double value, double threshold)
    {
        // The score is 100 at zero and 0 at the threshold or above. For example, a value at half
        // the threshold scores 75.
        if (threshold <= 0.0 || value <= 0.0) return 100.0;
        return Math.Max(0.0, 100.0 * (1.0 - Math.Pow(value / threshold, 2.0)));
    }

    private static double ThresholdScore(double value, double warn, double fail)
    {
        // A non-positive fail threshold means no limit is configured. A non-positive value means
        // there was no measurement. Both score a full 100.
        if (fail <= 0.0 || value <= 0.0) return 100.0;
        // With no warn level set, this falls back to the same quadratic curve as QuadraticScore,
        // measured against the fail threshold.
        if (warn <= 0.0) return Math.Max(0.0, 100.0 * (1.0 - Math.Pow(value / fail, 2.0)));
        if (value <= warn) return 100.0;
        // A fail threshold at or below the warn threshold leaves no band to interpolate across,
        // and would divide by zero or a negative number below. Any value above warn therefore
        // scores 0.
        if (fail <= warn) return 0.0;
        if (value <= fail)
        {
            // Between warn and fail the score falls linearly from 100 to 60. With warn 20 and fail
            // 50, a value of 35 gives t = 0.5 and a score of 80.
            double t = (value - warn) / (fail - warn);
            return 100.0 - 40.0 * t;
        }
        // Beyond the fail threshold the score keeps falling at the same slope per warn-to-fail
        // width, from 60 down to 0. With warn 20 and fail 50, a value of 65 gives excess 0.5 and a
        // score of 30, and any value of 80 or more scores 0.
        double excess = (value - fail) / (fail - warn);
        return Math.Max(0.0, 60.0 - 60.0 * excess);
    }

    private static string RecolorIcon(string svg, ReportColors c)
    {
        return _iconAccentRegex.Replace(svg, c.Accent);
    }

    /// <summary>Wrap inner SVG content with outer SVG element.</summary>
    private static string QualityIcon(string stroke, string path)
    {
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"{stroke}\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">{path}</svg>";
    }

    private static string GetBadgeSvg(string label) => label switch
    {
        "FAIL" => BadgeSvgFail,
        "WARN" => BadgeSvgWarn,
        _ => BadgeSvgPass
    };

    public static void Generate(TestResult result, TestConfig config, string filePath, string reportDetails = "", bool darkMode = false)
    {
        Generate(new List<TestResult> { result }, new List<TestConfig> { config }, filePath, reportDetails, darkMode);
    }

    public static void Generate(List<TestResult> results, List<TestConfig> configs, string filePath, string reportDetails = "", bool darkMode = false)
    {
        GenerateInternal(results, configs, filePath, false, reportDetails, darkMode);
    }

    /// <summary>Generate a certification-grade PDF report.</summary>
    public static void GenerateCertification(List<TestResult> results, List<TestConfig> configs, string filePath, string reportDetails = "", bool darkMode = false)
    {
        GenerateInternal(results, configs, filePath, true, reportDetails, darkMode);
    }

    // ── Chart sample smoothing and reduction ──

    private static List<BandwidthSample> GetChartSamples(List<BandwidthSample> samples)
    {
        // With 10 or fewer samples, smoothing would flatten the chart too much, so the original
        // list is returned as is.
        if (samples.Count <= 10) return samples;

        var smoothed = new List<BandwidthSample>(samples.Count);
        for (int i = 0; i < samples.Count; i++)
        {
            var dir = samples[i].Direction;
            double sum = 0; int count = 0;
            double latencySum = 0; int latencyCount = 0;
            // The window covers up to 4 samples on each side of the current one, but only
            // same-direction samples are averaged. This keeps upload and download streams in a
            // bidirectional run from blending together. The window always contains sample i
            // itself, so count is never zero.
            for (int j = Math.Max(0, i - 4); j <= Math.Min(samples.Count - 1, i + 4); j++)
            {
                if (samples[j].Direction == dir)
                {
                    sum += samples[j].BitsPerSecond;
                    count++;
                    // Samples with zero latency count as unmeasured and are left out. If none in
                    // the window were measured, the sample's own value is kept.
                    if (samples[j].LatencyMs > 0)
                    {
                        latencySum += samples[j].LatencyMs;
                        latencyCount++;
                    }
                }
            }
            double avgLatency = latencyCount > 0 ? latencySum / latencyCount : samples[i].LatencyMs;
            smoothed.Add(new BandwidthSample(samples[i].ElapsedSeconds, sum / count, dir, avgLatency, samples[i].JitterMs, samples[i].IdleLatencyMs, samples[i].Timestamp, 0L));
        }

        // Cap the number of chart points at 2000.
        if (smoothed.Count > 2000)
        {
            // For example, 4500 points give an interval of 3, which keeps every third point, 1500
            // in all. The result therefore always stays at or below 2000.
            int interval = (int)Math.Ceiling(smoothed.Count / 2000.0);
            return smoothed.Where((s, i) => i % interval == 0).ToList();
        }

        return smoothed;
    }

    private static void ConfigureTimeAxis(LinearAxis axis, double totalSeconds, int exportPixelWidth)
    {
        double divisor;
        string suffix;
        double[] niceSteps;

        if (totalSeconds < 120)
        {
            divisor = 1.0;
            suffix = "seconds";
            niceSteps = [1, 2, 5, 10, 15, 30, 60];
        }
        else if (totalSeconds < 7200)
        {
            divisor = 60.0;
            suffix = "minutes";
            niceSteps = [1, 2, 5, 10, 15, 30, 60];
        }
        else if (totalSeconds < 172800)
        {
            divisor = 3600.0;
            suffix = "hours";
            niceSteps = [0.5, 1, 1.5, 2, 3, 6, 12, 24];
        }
        else
        {
            divisor = 86400.0;
            suffix = "days";
            niceSteps = [0.5, 1, 1.5, 2, 3, 7, 14, 30];
        }

        // Allows about one label per 110 px of width, kept between 4 and 10. At 700 px this gives
        // 6.
        int targetLabels = Math.Clamp(exportPixelWidth / 110, 4, 10);
        double valueInUnits = totalSeconds / divisor;

        double step = niceSteps[^1];
        foreach (var s in niceSteps)
        {
            // Takes the smallest nice step that fits the label budget. The doubling loop below
            // covers spans beyond the largest nice step, e.g. very long multi-day runs.
            if (valueInUnits / s <= targetLabels) { step = s; break; }
        }

        while (valueInUnits / step > targetLabels)
            step *= 2;

        axis.Title = "Runtime (" + suffix + ")";
        axis.Minimum = 0;
        axis.MajorStep = step * divisor;
        axis.MinorStep = double.NaN;
        axis.StringFormat = null;
        // Tick values stay in seconds so that the data does not have to be rescaled. Only the
        // label text is divided into the display unit.
        axis.LabelFormatter = v => (v / divisor).ToString("0.##");
    }

    private static double ComputeChartCeiling(List<double> values, double avgFloor)
    {
        if (values.Count == 0) return 1.0;
        var sorted = values.OrderBy(v => v).ToList();
        double max = sorted[^1];
        // This is a linearly interpolated 95th percentile. With 21 values the rank is 19, so the
        // 20th smallest value is used.
        double rank = 0.95 * (sorted.Count - 1);
        int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
        double p95 = sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
        // The ceiling is capped at 1.3 times the 95th percentile so that rare spikes don't squash
        // the chart. It is never set below 1.0, nor below 110 % of avgFloor, so the average line
        // stays visible.
        double adaptiveCap = System.Math.Min(max, p95 * 1.3);
        return System.Math.Max(System.Math.Max(1.0, avgFloor * 1.1), adaptiveCap);
    }

    /// <summary>Bucket samples for table display, adapting interval to test duration to keep table size small.</summary>
    private static (List<TableBucket> Buckets, int IntervalSeconds) GetTableSamples(List<BandwidthSample> samples)
    {
        if (samples.Count == 0) return ([], 1);

        double totalSeconds = samples.Max(s => s.ElapsedSeconds);
        int[] niceIntervals = [1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200, 86400];
        int intervalSeconds = niceIntervals[^1];
        foreach (int n in niceIntervals)
        {
            // Chooses the smallest interval that keeps the table at 96 buckets or fewer per
            // direction. For example, a 600 s run gets 10 s buckets, which gives 60 rows.
            if (totalSeconds / n <= 96) { intervalSeconds = n; break; }
        }
        while (totalSeconds / intervalSeconds > 96)
            intervalSeconds *= 2;

        var buckets = samples
            .GroupBy(s => new { Bucket = (int)(s.ElapsedSeconds / intervalSeconds), s.Direction })
            .OrderBy(g => g.Key.Bucket)
            .ThenBy(g => g.Key.Direction)
            .Select(g =>
            {
                double avgBps = g.Average(s => s.BitsPerSecond);
                // Min and max are taken over half-second sub-averages rather than raw samples, so
                // a single outlier sample is damped. Elapsed times are rounded to the nearest 0.5
                // s, e.g. 3.2 goes to 3.0 and 3.3 to 3.5.
                var halfSecondBps = g.GroupBy(s => Math.Round(s.ElapsedSeconds * 2) / 2)
                    .Select(sg => sg.Average(s => s.BitsPerSecond)).ToList();
                double minBps = halfSecondBps.Min();
                double maxBps = halfSecondBps.Max();
                var withLatency = g.Where(s => s.LatencyMs > 0).ToList();
                double avgLatency = withLatency.Count > 0 ? withLatency.Average(s => s.LatencyMs) : 0.0;
                var withJitter = g.Where(s => s.JitterMs > 0).ToList();
                double avgJitter = withJitter.Count > 0 ? withJitter.Average(s => s.JitterMs) : 0.0;
                var first = g.First();
                DateTime? bucketTime = null;
                if (first.Timestamp.HasValue)
                {
                    var ts = first.Timestamp.Value;
                    int secOfDay = ts.Hour * 3600 + ts.Minute * 60 + ts.Second;
                    // Floors the timestamp's time of day to a multiple of the bucket interval,
                    // e.g. 14:37:12 with a 300 s interval gives 14:35:00. The interval is capped
                    // at 86400 so that day-sized buckets land on midnight of the sample's own
                    // date.
                    int bucketSec = secOfDay / Math.Min(intervalSeconds, 86400) * Math.Min(intervalSeconds, 86400);
                    bucketTime = ts.Date.AddSeconds(bucketSec);
                }
                return new TableBucket(
                    new BandwidthSample(
                        g.Key.Bucket * intervalSeconds,
                        avgBps,
                        g.Key.Direction,
                        avgLatency,
                        avgJitter,
                        first.IdleLatencyMs,
                        bucketTime,
                        0L),
                    minBps, maxBps);
            })
            .ToList();

        return (buckets, intervalSeconds);
    }
    private static string FormatInterval(int seconds)
    {
        if (seconds >= 86400) return $"{seconds / 86400.0:0.#} d";
        // Integer division truncates here, so 5400 s shows as "1 h". The nice intervals used
        // elsewhere are all whole hours or minutes.
        if (seconds >= 3600) return $"{seconds / 3600} h";
        if (seconds >= 60) return $"{seconds / 60} min";
        return $"{seconds} s";
    }

    /// <summary>
    /// Formats a packet-loss aggregation window for table display.
    /// Sub-second windows are shown in milliseconds (e.g. 500 ms)
    /// instead of rounding to 0 s; whole-second-plus windows reuse the
    /// existing s/min/h/d formatter.
    /// </summary>
    private static string FormatLossWindow(double seconds)
    {
        if (seconds < 1.0) return $"{seconds * 1000.0:0} ms";
        return FormatInterval((int)seconds);
    }

    /// <summary>
    /// Picks an adaptive aggregation window for the packet-loss table.
    ///
    /// Picks the smallest nice value that keeps the table at roughly
    /// 48 rows across all combos.
    /// </summary>
    private static double ChooseLossBucketSeconds(double spanSeconds, int comboCount)
    {
        double[] nice = [
            0.5, 1, 2, 5, 10, 30, 60,
            300, 900, 1800, 3600,            // 5 min, 15 min, 30 min, 1 h
            7200, 21600, 43200, 86400];      // 2 h, 6 h, 12 h, 24 h

        // Target: roughly 48 rows in total; floor at 500 ms so very short tests
        // still get usable buckets.
        double target = Math.Max(0.5, spanSeconds * Math.Max(1, comboCount) / 48.0);

        foreach (double n in nice)
            if (n >= target) return n;

        return nice[^1];
    }

    /// <summary>
    /// Sanitizes free-text shown inside a PDF section: the first line keeps its
    /// original characters, and every line after it collapses onto the second
    /// line (with single-space separators).
    /// </summary>
    internal static string SanitizeReportDetails(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        int firstBreak = text.IndexOfAny(LineBreakChars);
        if (firstBreak < 0) return text;
        // A CRLF pair counts as one break, so the first line's terminator is kept whole.
        int secondBreakStart = text[firstBreak] == '\r' && firstBreak + 1 < text.Length && text[firstBreak + 1] == '\n'
            ? firstBreak + 2
            : firstBreak + 1;
        string remainder = text[secondBreakStart..];
        // With at most two lines, the text is returned unchanged.
        if (remainder.IndexOfAny(LineBreakChars) < 0) return text;
        string collapsed = remainder.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        return text[..secondBreakStart] + collapsed;
    }

    private static void GenerateInternal(List<TestResult> results, List<TestConfig> configs, string filePath, bool isCertification, string reportDetails = "", bool darkMode = false)
    {
        // Results and configs are matched by index everywhere below, including the chart lists, so
        // their lengths must be equal.
        if (results.Count == 0 || results.Count != configs.Count)
            throw new ArgumentException("results and configs must be non-empty and parallel");

        var c = darkMode ? DarkColors : LightColors;

        reportDetails = SanitizeReportDetails(reportDetails);
        // The license has to be set before QuestPDF generates any document.
        QuestPDF.Settings.License = LicenseType.Community;

        var appSettings = AppSettings.Load();
        // Negative settings are raised to zero. The scoring functions then treat zero as "no
        // threshold".
        double lossThreshold = Math.Max(0.0, appSettings.PacketLossThreshold);
        int corruptThreshold = Math.Max(0, appSettings.IntegrityThreshold);
        double latencyThreshold = Math.Max(0.0, appSettings.LatencyThresholdMs);
        double jitterThreshold = Math.Max(0.0, appSettings.JitterThresholdMs);
        double latencyWarn = Math.Max(0.0, appSettings.LatencyWarnMs);
        double jitterWarn = Math.Max(0.0, appSettings.JitterWarnMs);
        double lossWarn = Math.Max(0.0, appSettings.PacketLossWarn);
        int corruptWarn = Math.Max(0, appSettings.IntegrityWarn);
        var certThresholds = CertThresholds.FromSettings(appSettings);

        // Pre-render chart images as PNG byte arrays
        var chartImages = new List<byte[]?>();
        var latencyChartImages = new List<byte[]?>();
        var jitterChartImages = new List<byte[]?>();
        for (int t = 0; t < results.Count; t++)
        {
            // A null image is added for results with no samples, so the three chart lists stay
            // index-aligned with results.
            if (results[t].Samples.Count > 0)
            {
                int omitSec = configs[t].OmitSeconds;
                if (results[t].Direction == TestDirection.Bidirectional)
                    chartImages.Add(RenderBidirectionalChartPng(results[t].Samples, results[t].Protocol.ToString(), 700, 250, omitSec, darkMode));
                else
                    chartImages.Add(RenderChartPng(results[t].Samples, results[t].Protocol.ToString(), t, 700, 250, results[t].Direction, omitSec, darkMode));
                double totalSeconds = results[t].Samples.Count > 0 ? results[t].Samples.Max(s => s.ElapsedSeconds) : 0;
                latencyChartImages.Add(RenderLatencyChartPng(results[t].Samples, 700, 125, omitSec, totalSeconds, darkMode));
                jitterChartImages.Add(RenderJitterChartPng(results[t].Samples, 700, 110, omitSec, totalSeconds, darkMode));
            }
            else
            {
                chartImages.Add(null);
                latencyChartImages.Add(null);
                jitterChartImages.Add(null);
            }
        }

        var doc = Document.Create(container => ComposeDocument(container, results, configs, isCertification, reportDetails, c,
            lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold,
            latencyWarn, jitterWarn, lossWarn, corruptWarn, certThresholds,
            chartImages, latencyChartImages, jitterChartImages));

        WritePdf(doc, filePath);
    }

    /// <summary>Writes PDF via temp file + atomic move so the original is not corrupted on failure.</summary>
    private static void WritePdf(IDocument document, string filePath)
    {
        // A leftover .tmp file from an earlier failed run is overwritten by the next generation.
        string tempPath = filePath + ".tmp";
        document.GeneratePdf(tempPath);
        File.Move(tempPath, filePath, overwrite: true);
    }

    // ── QuestPDF table helper methods ──

    private static void TableHeader(TableDescriptor table, string text, ReportColors c)
    {
        table.Cell()
            .Background(c.TableHeaderBg)
            .Padding(4)
            .AlignCenter()
            .Text(text).Bold().FontSize(9).FontColor(Colors.White);
    }

    private static void TableHeaderLeft(TableDescriptor table, string text, ReportColors c)
    {
        table.Cell()
            .Background(c.TableHeaderBg)
            .Padding(4)
            .Text(text).Bold().FontSize(9).FontColor(Colors.White);
    }

    private static void SampleCell(TableDescriptor table, string text, ReportColors c, bool breach = false, bool omitted = false)
    {
        var container = table.Cell()
            .BorderBottom(0.5f).BorderColor(c.DividerColor)
            .Padding(2)
            .AlignCenter();
        if (breach)
        {
            container
                .Background("#FFEBEE")
                .Text(text).FontSize(9).FontColor(c.FailRed);
        }
        else if (omitted)
        {
            container
                .Text(text).FontSize(9).FontColor(c.TextMuted);
        }
        else
        {
            container
                .Text(text).FontSize(9).FontColor(c.TextDark);
        }
    }

    private static void TableLabel(TableDescriptor table, string text, ReportColors c)
    {
        table.Cell()
            .BorderBottom(0.5f).BorderColor(c.DividerColor)
            .Padding(3)
            .Text(text).Bold().FontSize(9).FontColor(c.TextDark);
    }

    private static void TableValue(TableDescriptor table, string text, ReportColors c)
    {
        table.Cell()
            .BorderBottom(0.5f).BorderColor(c.DividerColor)
            .Padding(3)
            .Text(text).FontSize(9).FontColor(c.TextDark);
    }

    private static void TableValueColor(TableDescriptor table, string text, string color, ReportColors c)
    {
        table.Cell()
            .BorderBottom(0.5f).BorderColor(c.DividerColor)
            .Padding(3)
            .Text(text).FontSize(9).FontColor(color);
    }
}
