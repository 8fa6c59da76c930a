/*
 * Renders speed-test results into an A4 PDF with QuestPDF, using chart images that OxyPlot draws
 * beforehand as PNG byte arrays. The three public Generate entry points all lead into
 * GenerateInternal. GenerateInternal checks that the results and configs lists are non-empty and
 * index-parallel, picks the light or dark ReportColors palette, reads thresholds from AppSettings,
 * renders up to three chart images per test and passes everything to ComposeDocument.
 * ComposeDocument builds either a certification body or a monitoring body, then the shared
 * configuration, sample-table and packet-loss sections. WritePdf then saves the document through a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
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

    // ── Placeholder icon and badge art ──
    // Every icon is a plain ring in the accent colour that RecolorIcon swaps. The calendar and
    // document icons carry the colours the header replaces literally (#546E7A, #78909C); a badge
    // is a rounded box with its label.
    private const string IconPlaceholder = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><circle cx=\"12\" cy=\"12\" r=\"8\" fill=\"none\" stroke=\"#1565C0\" stroke-width=\"3\"/></svg>";
    /// <summary>
    /// Every one of these names holds the same ring SVG, so each icon slot in the header and tiles
    /// draws the same shape. Its #1565C0 stroke is what RecolorIcon later swaps for the palette
    /// accent.
    /// </summary>
    private const string IconProtocol = IconPlaceholder, IconDirection = IconPlaceholder, IconPattern = IconPlaceholder,
        IconStreams = IconPlaceholder, IconPacketSize = IconPlaceholder, IconDfBit = IconPlaceholder,
        IconCustomByte = IconPlaceholder, IconOmit = IconPlaceholder, IconDscp = IconPlaceholder, IconBuffer = IconPlaceholder,
        IconPort = IconPlaceholder, IconBind = IconPlaceholder, IconTermination = IconPlaceholder, IconHost = IconPlaceholder,
        IconBandwidth = IconPlaceholder, IconDuration = IconPlaceholder, BoltIconSvg = IconPlaceholder, FooterBoltSvg = IconPlaceholder;
    /// <summary>
    /// These two icons are not recoloured through _iconAccentRegex. The header swaps their literal
    /// stroke colours with string Replace, so if a hex value here changes, the matching Replace
    /// call in the header must change with it.
    /// </summary>
    private const string CalendarIconSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><rect x=\"3\" y=\"5\" width=\"18\" height=\"16\" rx=\"2\" fill=\"none\" stroke=\"#546E7A\" stroke-width=\"2\"/></svg>";
    private const string DocIconSvg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\"><rect x=\"5\" y=\"3\" width=\"14\" height=\"18\" rx=\"2\" fill=\"none\" stroke=\"#78909C\" stroke-width=\"2\"/></svg>";
    /// <summary>
    /// The badges use fixed fill colours that do not follow the light or dark palette. GetBadgeSvg
    /// picks one of the three by its label text, and each is drawn into a 58×20 box that matches
    /// its viewBox.
    /// </summary>
    private const string BadgeSvgPass = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 58 20\"><rect width=\"58\" height=\"20\" rx=\"4\" fill=\"#2E7D32\"/><text x=\"29\" y=\"14\" text-anchor=\"middle\" font-family=\"Arial, sans-serif\" font-size=\"11\" font-weight=\"bold\" fill=\"white\">PASS</text></svg>";
    private const string BadgeSvgWarn = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 58 20\"><rect width=\"58\" height=\"20\" rx=\"4\" fill=\"#F57C00\"/><text x=\"29\" y=\"14\" text-anchor=\"middle\" font-family=\"Arial, sans-serif\" font-size=\"11\" font-weight=\"bold\" fill=\"white\">WARN</text></svg>";
    private const string BadgeSvgFail = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 58 20\"><rect width=\"58\" height=\"20\" rx=\"4\" fill=\"#C62828\"/><text x=\"29\" y=\"14\" text-anchor=\"middle\" font-family=\"Arial, sans-serif\" font-size=\"11\" font-weight=\"bold\" fill=\"white\">FAIL</text></svg>";
    /// <summary>
    /// IgnoreCase lets an SVG written with lowercase hex still match. Regex.Replace swaps every
    /// occurrence in the string, not only the first.
    /// </summary>
    private static readonly Regex _iconAccentRegex = new("#1565C0", RegexOptions.IgnoreCase);
    /// <summary>
    /// Both carriage return and line feed count as breaks, so SanitizeReportDetails handles text
    /// with \r\n, bare \n or bare \r line endings in the same way.
    /// </summary>
    private static readonly char[] LineBreakChars = ['\r', '\n'];

    // Chart colours, the same as the live charts in the main window.
    private static readonly OxyColor UploadColor = OxyColors.MediumSeaGreen;
    /// <summary>
    /// The per-direction series colours are fixed OxyColors and do not come from ReportColors, so
    /// the chart lines look the same in light and dark reports.
    /// </summary>
    private static readonly OxyColor DownloadColor = OxyColors.DodgerBlue;
    private static readonly OxyColor LatencyColor = OxyColor.FromRgb(66, 133, 244);
    private static readonly OxyColor IdleLatencyColor = OxyColors.Gray;
    /// <summary>
    /// Four colours that charts can pick from, for example by test index.
    /// </summary>
    private static readonly OxyColor[] ChartColors = [OxyColors.DodgerBlue, OxyColors.OrangeRed, OxyColors.MediumSeaGreen, OxyColors.DarkOrchid];

    /// <summary>
    /// Each access builds a new record. The twenty positional strings map in order onto the
    /// ReportColors parameters (PageBg, Primary, Accent, TextDark, and so on), so inserting or
    /// removing one value shifts every later colour. TextMed and TextLight here equal the literal
    /// strokes in CalendarIconSvg and DocIconSvg, so their Replace calls leave those icons
    /// unchanged in light mode.
    /// </summary>
    private static ReportColors LightColors => new(
        "#FFFFFF", "#1A237E", "#1565C0",
        "#37474F", "#546E7A", "#78909C",
        "#90A4AE", "#B0BEC5", "#CFD8DC",
        "#F0F4F8", "#E8EAF6", "#F0F4F8",
        "#F5F7FA", "#1A237E",
        "#F8F9FA", "#E0E0E0", "#2E7D32",
        "#C62828", "#F57C00", "#1565C0");

    /// <summary>
    /// Same parameter order as LightColors. In this palette CardBg, HeaderBg and TileBg are all
    /// #2A2A3E, and HeroBg and RowStripe are both #252538, so tiles and cards do not stand apart by
    /// colour in dark mode.
    /// </summary>
    private static ReportColors DarkColors => new(
        "#1E1E2E", "#E0E0E0", "#00BCD4",
        "#E8E8E8", "#B0BEC5", "#78909C",
        "#607D8B", "#546E7A", "#37474F",
        "#2A2A3E", "#252538", "#2A2A3E",
        "#2A2A3E", "#00838F",
        "#252538", "#37474F", "#4CAF50",
        "#EF5350", "#FFB74D", "#00BCD4");

    /// <summary>
    /// Maps a 0–100 score onto a two-segment gradient: red (#C62828) at 0, orange (#F57C00) at 50
    /// and green (#2E7D32) at 100. Each channel is interpolated linearly within its half and
    /// truncated to an int.
    /// </summary>
    private static string ScoreToColor(double score)
    {
        // A NaN score is treated as 0, so it turns red instead of carrying NaN through the
        // arithmetic. Out-of-range scores are clamped, which keeps each channel within 0–255.
        if (double.IsNaN(score)) score = 0.0;
        score = Math.Clamp(score, 0.0, 100.0);
        int r, g, b;
        if (score <= 50.0)
        {
            // Lower half: t runs from 0 at red to 1 at orange. For example, score 25 gives t =
            // 0.5, so r = 198 + 23.5 → 221 (DD), g = 40 + 42 = 82 (52), b = 40 − 20 = 20 (14),
            // which yields "#DD5214".
            double t = score / 50.0;
            r = (int)(0xC6 + t * (0xF5 - 0xC6));
            g = (int)(0x28 + t * (0x7C - 0x28));
            b = (int)(0x28 + t * (0x00 - 0x28));
        }
        else
        {
            // Upper half: t runs from 0 at orange to 1 at green. At score 100, t = 1, so r = 245 −
            // 199 = 46, g = 125 and b = 50, which is exactly #2E7D32.
            double t = (score - 50.0) / 50.0;
            r = (int)(0xF5 - t * (0xF5 - 0x2E));
            g = (int)(0x7C + t * (0x7D - 0x7C));
            b = (int)(0x00 + t * (0x32 - 0x00));
        }
        // X2 writes each channel as two uppercase hex digits, so the string always has the form
        // #RRGGBB.
        return $"#{r:X2}{g:X2}{b:X2}";
    }

    /// <summary>
    /// Scores a value against one threshold as 100·(1 − (value/threshold)²), floored at 0. For
    /// example, threshold 100 gives: value 50 → 75, value 100 → 0, value 150 → negative, clamped to
    /// 0.
    /// </summary>
    private static double QuadraticScore(double value, double threshold)
    {
        // A non-positive threshold disables the check, and a non-positive value means nothing was
        // measured. Both cases score a full 100.
        if (threshold <= 0.0 || value <= 0.0) return 100.0;
        return Math.Max(0.0, 100.0 * (1.0 - Math.Pow(value / threshold, 2.0)));
    }

    /// <summary>
    /// Piecewise score. Values up to warn score 100. Between warn and fail the score falls linearly
    /// to 60. Past fail it keeps falling at 60 points per (fail − warn) width until it reaches 0.
    /// For example, warn 20 and fail 50 give: value 35 → 80, value 50 → 60, value 65 → 30, value 80
    /// or more → 0.
    /// </summary>
    private static double ThresholdScore(double value, double warn, double fail)
    {
        if (fail <= 0.0 || value <= 0.0) return 100.0;
        // With no warn level, the score falls back to the same quadratic curve as QuadraticScore,
        // measured against fail.
        if (warn <= 0.0) return Math.Max(0.0, 100.0 * (1.0 - Math.Pow(value / fail, 2.0)));
        if (value <= warn) return 100.0;
        // When fail is not above warn, there is no band between them to interpolate across. Any
        // value above warn then scores 0, which also prevents dividing by zero or by a negative
        // width below.
        if (fail <= warn) return 0.0;
        if (value <= fail)
        {
            // t is how far the value sits across the warn-to-fail band, from 0 to 1, so the score
            // runs from 100 down to 60. It is continuous with the branch above at value = warn.
            double t = (value - warn) / (fail - warn);
            return 100.0 - 40.0 * t;
        }
        // excess counts band widths past fail. At excess 0 the score is 60, which matches the
        // in-band branch at value = fail, so the curve has no jump.
        double excess = (value - fail) / (fail - warn);
        return Math.Max(0.0, 60.0 - 60.0 * excess);
    }

    /// <summary>
    /// Swaps every #1565C0 stroke in the SVG for the palette accent. In light mode the accent is
    /// that same colour, so the SVG comes out unchanged.
    /// </summary>
    private static string RecolorIcon(string svg, ReportColors c)
    {
        return _iconAccentRegex.Replace(svg, c.Accent);
    }

    /// <summary>Wrap inner SVG content with outer SVG element.</summary>
    private static string QualityIcon(string stroke, string path)
    {
        // Stroke colour, width and round caps sit on the outer element, so every inner shape
        // inherits them. The path argument must be bare child markup, such as the Icon*Path
        // constants.
        return $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"{stroke}\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">{path}</svg>";
    }

    /// <summary>
    /// Only exact uppercase "FAIL" and "WARN" get their own badge. Any other label, including an
    /// empty one, falls through to the PASS badge.
    /// </summary>
    private static string GetBadgeSvg(string label) => label switch
    {
        "FAIL" => BadgeSvgFail,
        "WARN" => BadgeSvgWarn,
        _ => BadgeSvgPass
    };

    public static void Generate(TestResult result, TestConfig config, string filePath, string reportDetails = "", bool darkMode = false)
    {
        // A single test is wrapped in one-element lists, so it goes through the same parallel-list
        // validation and layout as a multi-test report.
        Generate(new List<TestResult> { result }, new List<TestConfig> { config }, filePath, reportDetails, darkMode);
    }

    public static void Generate(List<TestResult> results, List<TestConfig> configs, string filePath, string reportDetails = "", bool darkMode = false)
    {
        // isCertification is false here, so this produces the monitoring layout with the hero
        // banner, issues, recommendations and full metrics.
        GenerateInternal(results, configs, filePath, false, reportDetails, darkMode);
    }

    /// <summary>Generate a certification-grade PDF report.</summary>
    public static void GenerateCertification(List<TestResult> results, List<TestConfig> configs, string filePath, string reportDetails = "", bool darkMode = false)
    {
        // Same pipeline as Generate, but isCertification is true. That switches on the verdict
        // banner, overview table, per-test pages, punch list and signature blocks, and drops the
        // issues and full-metrics sections.
        GenerateInternal(results, configs, filePath, true, reportDetails, darkMode);
    }

    // ── Chart sample smoothing and reduction ──

    private static List<BandwidthSample> GetChartSamples(List<BandwidthSample> samples)
    {
        // Short series are returned as the very same list instance, without smoothing, so callers
        // must not change the returned list if they need the input kept intact.
        if (samples.Count <= 10) return samples;

        // Each output point is a centred moving average over up to nine input samples, four on
        // each side. Throughput and latency are averaged separately, and only over samples with
        // the same direction.
        var smoothed = new List<BandwidthSample>(samples.Count);
        for (int i = 0; i < samples.Count; i++)
        {
            var dir = samples[i].Direction;
            double sum = 0; int count = 0;
            double latencySum = 0; int latencyCount = 0;
            // The window is clipped at both ends. For i = 0 it covers indices 0–4, and for the
            // last index it covers only the last five, so edge points average fewer samples.
            for (int j = Math.Max(0, i - 4); j <= Math.Min(samples.Count - 1, i + 4); j++)
            {
                // Bidirectional runs interleave Upload and Download samples. Filtering on
                // direction keeps one direction's rate from blending into the other's line.
                if (samples[j].Direction == dir)
                {
                    sum += samples[j].BitsPerSecond;
                    count++;
                    // A latency of zero or less is treated as "not measured", so it neither counts
                    // toward nor drags down the average.
                    if (samples[j].LatencyMs > 0)
                    {
                        latencySum += samples[j].LatencyMs;
                        latencyCount++;
                    }
                }
            }
            // If no sample in the window had latency, the point keeps its own raw value. That
            // value is then zero or less.
            double avgLatency = latencyCount > 0 ? latencySum / latencyCount : samples[i].LatencyMs;
            // count is at least 1 because sample i always matches its own direction, so sum /
            // count never divides by zero. Jitter, idle latency and timestamp are copied
            // unsmoothed from sample i.
            smoothed.Add(new BandwidthSample(samples[i].ElapsedSeconds, sum / count, dir, avgLatency, samples[i].JitterMs, samples[i].IdleLatencyMs, samples[i].Timestamp, 0L));
        }

        // Cap the number of chart points at 2000.
        if (smoothed.Count > 2000)
        {
            // Keeps every interval-th point. For example, 4,500 smoothed points give interval
            // ceil(2.25) = 3, so indices 0, 3, 6 and so on are kept, which leaves 1,500 points.
            int interval = (int)Math.Ceiling(smoothed.Count / 2000.0);
            return smoothed.Where((s, i) => i % interval == 0).ToList();
        }

        return smoothed;
    }

    /// <summary>
    /// Sets a runtime axis whose values stay in seconds while its labels and title use a readable
    /// unit. It chooses a step so that the axis shows at most about targetLabels major ticks.
    /// </summary>
    private static void ConfigureTimeAxis(LinearAxis axis, double totalSeconds, int exportPixelWidth)
    {
        double divisor;
        string suffix;
        double[] niceSteps;

        // Unit bands: under 2 minutes the axis shows seconds, under 2 hours minutes, under 2 days
        // hours, and above that days. Each band has its own list of round step sizes in that unit.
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

        // Allows about one label per 110 pixels, clamped to between 4 and 10. For example, a
        // 700-pixel export gives 6.
        int targetLabels = Math.Clamp(exportPixelWidth / 110, 4, 10);
        double valueInUnits = totalSeconds / divisor;

        // The largest nice step is the fallback. The loop below then takes the first, smallest
        // step that fits the label budget.
        double step = niceSteps[^1];
        foreach (var s in niceSteps)
        {
            if (valueInUnits / s <= targetLabels) { step = s; break; }
        }

        // If even the largest nice step gives too many labels, the step doubles until it fits. For
        // example, 1,000 days with a budget of 6: 30 → 60 → 120 → 240 days.
        while (valueInUnits / step > targetLabels)
            step *= 2;

        axis.Title = "Runtime (" + suffix + ")";
        axis.Minimum = 0;
        // MajorStep is converted back to seconds because the plotted data stays in seconds. For
        // example, 600 s at 700 px gives 10 minutes; 10/1 is more than 6 but 10/2 fits, so the
        // step is 2 and MajorStep is 120.
        axis.MajorStep = step * divisor;
        // NaN tells OxyPlot to choose the minor step itself.
        axis.MinorStep = double.NaN;
        axis.StringFormat = null;
        // The formatter divides each tick value by the unit divisor, so a tick at 120 s on a
        // minutes axis shows as "2". The format "0.##" drops trailing zeros.
        axis.LabelFormatter = v => (v / divisor).ToString("0.##");
    }

    /// <summary>
    /// Chooses a y-axis maximum that ignores extreme spikes. The result is the 95th percentile plus
    /// 30%, capped at the true maximum, and never below 1 or 110% of avgFloor.
    /// </summary>
    private static double ComputeChartCeiling(List<double> values, double avgFloor)
    {
        // With no values the ceiling is 1, so the axis still has a positive range.
        if (values.Count == 0) return 1.0;
        var sorted = values.OrderBy(v => v).ToList();
        double max = sorted[^1];
        // Percentile with linear interpolation between the two nearest ranks. For example, ten 10s
        // and one 100 give rank 9.5, so p95 = 10 + 90·0.5 = 55 and the cap is min(100, 71.5) =
        // 71.5.
        double rank = 0.95 * (sorted.Count - 1);
        int lo = (int)Math.Floor(rank), hi = (int)Math.Ceiling(rank);
        // A single value gives rank 0, with lo = hi = 0, so p95 is that value and the ceiling is
        // that value or the floor, whichever is larger.
        double p95 = sorted[lo] + (sorted[hi] - sorted[lo]) * (rank - lo);
        double adaptiveCap = System.Math.Min(max, p95 * 1.3);
        // The floor keeps the average line below the top of the chart even when the percentile
        // sits lower. For example, an average of 80 forces the ceiling to at least 88.
        return System.Math.Max(System.Math.Max(1.0, avgFloor * 1.1), adaptiveCap);
    }

    /// <summary>Bucket samples for table display, adapting interval to test duration to keep table size small.</summary>
    private static (List<TableBucket> Buckets, int IntervalSeconds) GetTableSamples(List<BandwidthSample> samples)
    {
        // With no samples there are no rows. The interval of 1 only feeds the caption text.
        if (samples.Count == 0) return ([], 1);

        // The span is the largest elapsed time, not last minus first, so the data is assumed to
        // start near zero.
        double totalSeconds = samples.Max(s => s.ElapsedSeconds);
        int[] niceIntervals = [1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200, 86400];
        int intervalSeconds = niceIntervals[^1];
        // Takes the smallest nice interval that keeps each direction to 96 rows or fewer. For
        // example, a 3,600 s run fails at 30 s (120 rows) and fits at 60 s (60 rows).
        foreach (int n in niceIntervals)
        {
            if (totalSeconds / n <= 96) { intervalSeconds = n; break; }
        }
        // Beyond 96 days even a one-day interval is too small, so the interval keeps doubling
        // until the row count fits.
        while (totalSeconds / intervalSeconds > 96)
            intervalSeconds *= 2;

        // Rows are keyed by whole bucket number and direction, then ordered by time and by
        // direction, so a bidirectional run gets one row per direction per bucket.
        var buckets = samples
            .GroupBy(s => new { Bucket = (int)(s.ElapsedSeconds / intervalSeconds), s.Direction })
            .OrderBy(g => g.Key.Bucket)
            .ThenBy(g => g.Key.Direction)
            .Select(g =>
            {
                double avgBps = g.Average(s => s.BitsPerSecond);
                // Samples are first grouped into half-second slots, and Min–Max are taken over the
                // slot averages, not over raw samples. Math.Round rounds midpoints to even, so
                // 0.25 s × 2 = 0.5 rounds to 0, which puts that sample in slot 0.0.
                var halfSecondBps = g.GroupBy(s => Math.Round(s.ElapsedSeconds * 2) / 2)
                    .Select(sg => sg.Average(s => s.BitsPerSecond)).ToList();
                double minBps = halfSecondBps.Min();
                double maxBps = halfSecondBps.Max();
                // Latency and jitter are averaged only over samples that measured them. A bucket
                // with none shows 0, which ComposeSampleRow renders as "-".
                var withLatency = g.Where(s => s.LatencyMs > 0).ToList();
                double avgLatency = withLatency.Count > 0 ? withLatency.Average(s => s.LatencyMs) : 0.0;
                var withJitter = g.Where(s => s.JitterMs > 0).ToList();
                double avgJitter = withJitter.Count > 0 ? withJitter.Average(s => s.JitterMs) : 0.0;
                // The group keeps the input order, so first is the earliest sample of that
                // direction in the bucket if samples arrive in time order. Its idle latency and
                // timestamp represent the whole row.
                var first = g.First();
                DateTime? bucketTime = null;
                if (first.Timestamp.HasValue)
                {
                    var ts = first.Timestamp.Value;
                    // Floors the wall-clock time to the interval within its own day. For example,
                    // 14:07:23 with 300 s is second 50,843 of the day, which floors to 50,700, or
                    // 14:05:00. The cap at 86,400 keeps the label on the sample's own date.
                    int secOfDay = ts.Hour * 3600 + ts.Minute * 60 + ts.Second;
                    int bucketSec = secOfDay / Math.Min(intervalSeconds, 86400) * Math.Min(intervalSeconds, 86400);
                    bucketTime = ts.Date.AddSeconds(bucketSec);
                }
                // The row's elapsed time is the bucket start. For example, bucket 3 at a 60 s
                // interval reads 180 s, so the omit check in ComposeSampleRow tests the start of
                // the bucket.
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
    /// <summary>
    /// Whole-unit labels use integer division, so 90 gives "1 min" and 5,400 gives "1 h". Only days
    /// show one decimal, so 129,600 gives "1.5 d".
    /// </summary>
    private static string FormatInterval(int seconds)
    {
        if (seconds >= 86400) return $"{seconds / 86400.0:0.#} d";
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
        // Windows under a second are shown in milliseconds, for example 0.5 → "500 ms". Larger
        // windows are truncated to whole seconds before formatting.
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
        // Candidate window lengths in seconds, in ascending order. The loop below relies on that
        // order to return the smallest one that fits.
        double[] nice = [
            0.5, 1, 2, 5, 10, 30, 60,
            300, 900, 1800, 3600,            // 5 min, 15 min, 30 min, 1 h
            7200, 21600, 43200, 86400];      // 2 h, 6 h, 12 h, 24 h

        // Target: roughly 48 rows in total; floor at 500 ms so very short tests
        // still get usable buckets.
        double target = Math.Max(0.5, spanSeconds * Math.Max(1, comboCount) / 48.0);

        // The target is the total number of seconds across all flows spread over about 48 rows,
        // with a minimum of 0.5 s. For example, a 600 s span with 2 flows gives a target of 25, so
        // 30 s is chosen. A 10 s span with 1 flow gives 0.21, which the 0.5 s minimum raises.
        foreach (double n in nice)
            if (n >= target) return n;

        // If the target exceeds a day, the window stays at one day, so very long sessions can
        // produce more than 48 rows.
        return nice[^1];
    }

    /// <summary>
    /// Sanitizes free-text shown inside a PDF section: the first line keeps its
    /// original characters, and every line after it collapses onto the second
    /// line (with single-space separators).
    /// </summary>
    internal static string SanitizeReportDetails(string text)
    {
        // Null becomes "" and empty stays empty, so callers can always treat the result as a
        // string.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        int firstBreak = text.IndexOfAny(LineBreakChars);
        if (firstBreak < 0) return text;
        // A \r\n pair counts as one break, so the second line starts after both characters. For
        // example, "A\r\nB\nC" gives secondBreakStart = 3.
        int secondBreakStart = text[firstBreak] == '\r' && firstBreak + 1 < text.Length && text[firstBreak + 1] == '\n'
            ? firstBreak + 2
            : firstBreak + 1;
        string remainder = text[secondBreakStart..];
        // Text with exactly one line break is returned unchanged, keeping that break.
        if (remainder.IndexOfAny(LineBreakChars) < 0) return text;
        string collapsed = remainder.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
        // Continuing the example, "A\r\nB\nC" becomes "A\r\nB C": the first break survives and all
        // later ones become single spaces.
        return text[..secondBreakStart] + collapsed;
    }

    private static void GenerateInternal(List<TestResult> results, List<TestConfig> configs, string filePath, bool isCertification, string reportDetails = "", bool darkMode = false)
    {
        // This check runs before any rendering or file access, so bad input leaves filePath
        // untouched. Every later step indexes configs[i] alongside results[i].
        if (results.Count == 0 || results.Count != configs.Count)
            throw new ArgumentException("results and configs must be non-empty and parallel");

        // One palette object is chosen here and passed to every layout helper. The chart renderers
        // only receive the darkMode flag.
        var c = darkMode ? DarkColors : LightColors;

        // Sanitized here because the footer prints reportDetails on every page.
        reportDetails = SanitizeReportDetails(reportDetails);
        // Sets QuestPDF's process-wide license setting on every call, before any document is
        // built.
        QuestPDF.Settings.License = LicenseType.Community;

        var appSettings = AppSettings.Load();
        // Settings are read fresh on each report, and negative thresholds are clamped to zero. The
        // scoring helpers treat zero as "no limit".
        double lossThreshold = Math.Max(0.0, appSettings.PacketLossThreshold);
        int corruptThreshold = Math.Max(0, appSettings.IntegrityThreshold);
        double latencyThreshold = Math.Max(0.0, appSettings.LatencyThresholdMs);
        double jitterThreshold = Math.Max(0.0, appSettings.JitterThresholdMs);
        double latencyWarn = Math.Max(0.0, appSettings.LatencyWarnMs);
        double jitterWarn = Math.Max(0.0, appSettings.JitterWarnMs);
        double lossWarn = Math.Max(0.0, appSettings.PacketLossWarn);
        int corruptWarn = Math.Max(0, appSettings.IntegrityWarn);
        // Certification pass/fail decisions use certThresholds. The separate warn and fail values
        // above drive colouring, quality summaries and issues.
        var certThresholds = CertThresholds.FromSettings(appSettings);

        // Pre-render chart images as PNG byte arrays
        var chartImages = new List<byte[]?>();
        // The three image lists stay index-aligned with results. Every test adds exactly one entry
        // to each list, either PNG bytes or null.
        var latencyChartImages = new List<byte[]?>();
        var jitterChartImages = new List<byte[]?>();
        for (int t = 0; t < results.Count; t++)
        {
            // A test without samples gets null in all three lists, so the layout draws no charts
            // for it instead of empty plots.
            if (results[t].Samples.Count > 0)
            {
                int omitSec = configs[t].OmitSeconds;
                // Bidirectional runs use their own renderer so both directions can share one
                // chart. Other runs also receive the test index t.
                if (results[t].Direction == TestDirection.Bidirectional)
                    chartImages.Add(RenderBidirectionalChartPng(results[t].Samples, results[t].Protocol.ToString(), 700, 250, omitSec, darkMode));
                else
                    chartImages.Add(RenderChartPng(results[t].Samples, results[t].Protocol.ToString(), t, 700, 250, results[t].Direction, omitSec, darkMode));
                // The latency and jitter charts get the same runtime span, taken from the largest
                // elapsed sample, so their time axes line up.
                double totalSeconds = results[t].Samples.Count > 0 ? results[t].Samples.Max(s => s.ElapsedSeconds) : 0;
                // The charts are 700 pixels wide at heights of 250, 125 and 110. The throughput
                // chart is tallest, and the two thinner strips below it follow the same time
                // range.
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

        // Everything the layout needs is computed above and passed in explicitly, so the compose
        // callback does no settings or chart work of its own.
        var doc = Document.Create(container => ComposeDocument(container, results, configs, isCertification, reportDetails, c,
            lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold,
            latencyWarn, jitterWarn, lossWarn, corruptWarn, certThresholds,
            chartImages, latencyChartImages, jitterChartImages));

        // The file is written only after the whole document description has been built.
        WritePdf(doc, filePath);
    }

    /// <summary>
    /// Lays out the whole report: page set-up, header and footer, then the certification or
    /// monitoring body, the configuration, the sample tables and the packet-loss events.
    /// </summary>
    private static void ComposeDocument(IDocumentContainer container, List<TestResult> results, List<TestConfig> configs,
        bool isCertification, string reportDetails, ReportColors c,
        double lossThreshold, int corruptThreshold, double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, double lossWarn, int corruptWarn, CertThresholds certThresholds,
        List<byte[]?> chartImages, List<byte[]?> latencyChartImages, List<byte[]?> jitterChartImages)
    {
        // The report timestamp is taken once and reused for the header date and the report id.
        string appVersion = GetAppVersion();
        DateTime reportTime = DateTime.Now;
        // The id is the local time down to the second, so two reports generated within the same
        // second get the same RPT number.
        string reportId = reportTime.ToString("yyyyMMddHHmmss");
        var config0 = configs[0];
        // Uses the first result whose source address is not blank. If none has one, the address is
        // "".
        var sourceAddr = results.Select(r => r.SourceAddress).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";

        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            // The page has no margin so the header rule and page background run edge to edge.
            // The header row, content and footer row add their own padding instead.
            page.Margin(0);
            // Segoe UI at 9 pt in TextDark is the default for every text element unless a call
            // overrides it.
            page.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI").FontColor(c.TextDark));
            page.PageColor(c.PageBg);

            page.Header().Column(header =>
            {
                header.Item().PaddingHorizontal(40).PaddingTop(16).Row(row =>
                {
                    // The header icon is taken through RecolorIcon, so its ring follows the
                    // palette accent.
                    row.ConstantItem(32).AlignMiddle().Width(32).Height(32).Svg(RecolorIcon(BoltIconSvg, c));
                    row.RelativeItem().PaddingLeft(8).Column(col =>
                    {
                        col.Item().Text("LITMUS").ExtraBold().FontSize(24).FontColor(c.Primary).LetterSpacing(0.06f);
                        string subtitle = isCertification ? "Network Certification" : "Network Performance Report";
                        col.Item().Text(subtitle).FontSize(11).FontColor(c.TextMed);
                        col.Item().PaddingTop(1).Text("v" + appVersion).FontSize(7).FontColor(c.TextMuted);
                    });
                    // A fixed 170-point box on the right holds the date and id lines. They are
                    // separated by a thin rule in the card border colour.
                    row.ConstantItem(170).AlignRight().AlignMiddle().Container().Background(c.CardBg).Padding(8).Column(badge =>
                    {
                        badge.Item().Row(dtRow =>
                        {
                            // Swaps the calendar's literal stroke for TextMed. This is a no-op in
                            // light mode and gives #B0BEC5 in dark mode.
                            dtRow.ConstantItem(14).AlignMiddle().Width(14).Height(14).Svg(CalendarIconSvg.Replace("#546E7A", c.TextMed));
                            dtRow.RelativeItem().PaddingLeft(5).AlignMiddle().Text($"{reportTime:yyyy-MM-dd}  {reportTime:HH:mm:ss}")
                                .FontSize(8).FontFamily("Consolas").FontColor(c.TextDark);
                        });
                        badge.Item().PaddingVertical(3).LineHorizontal(0.5f).LineColor(c.CardBorder);
                        badge.Item().Row(idRow =>
                        {
                            // Sizes are given explicitly in points here. The doc icon's literal
                            // stroke is swapped for TextLight, which equals it in light mode.
                            idRow.ConstantItem(14f, Unit.Point).AlignMiddle().Width(14f, Unit.Point)
                                .Height(14f, Unit.Point)
                                .Svg(PdfReportGenerator.DocIconSvg.Replace("#78909C", c.TextLight));
                            idRow.RelativeItem(1f).PaddingLeft(5f, Unit.Point).AlignMiddle().Text(
                                    "RPT-" + reportId)
                                .FontSize(8f)
                                .FontFamily("Consolas")
                                .FontColor(c.TextLight);
                        });
                    });
                });
                header.Item().PaddingTop(8).LineHorizontal(2.5f).LineColor(c.AccentLine);
            });

            // The 40-point side padding matches the header and footer rows, which keeps content
            // aligned with them on a zero-margin page.
            page.Content().PaddingHorizontal(40).PaddingVertical(14).Column(col =>
            {
                col.Spacing(4);

                // ════════════════════════════════════════════════════════════════════════
                // CONTENT
                // ════════════════════════════════════════════════════════════════════════
                if (isCertification)
                {
                    // ── Certification layout: PASS/FAIL banner + KPIs + punch list ──
                    col.Item().PaddingTop(8).Container().Border(0).Background(c.TileBg)
                        .Row(row =>
                        {
                            // PASS/FAIL verdict banner computed from the user's configured
                            // Certification thresholds. Displayed at the very top of the report so
                            // an inspector can recognise the outcome immediately.
                            void Banner(string overall, QuestPDF.Infrastructure.Color bgColor, QuestPDF.Infrastructure.Color textColor, string subtitle)
                            {
                                // Each Banner call adds one RelativeItem to the row. Only one
                                // branch below runs, so the verdict box fills the full width.
                                row.RelativeItem().Background(bgColor).Padding(10).Column(line =>
                                {
                                    line.Item().Text("OVERALL: " + overall).FontSize(16).Bold().FontColor(textColor);
                                    line.Item().PaddingTop(2).Text(subtitle).FontSize(8.5f).FontColor(textColor);
                                });
                            }

                            // Builds one "Protocol Direction: PASS/FAIL" entry per test, in list
                            // order, using the same IsTestPass rule as the counts.
                            string PassFailSummary()
                            {
                                var parts = new List<string>();
                                // The tests are listed in the order they ran, which sets the
                                // order of the summary text.
                                foreach (var t in results)
                                {
                                    string r = CertificationVerdict.IsTestPass(t, certThresholds) ? "PASS" : "FAIL";
                                    parts.Add($"{t.Protocol} {t.Direction}: {r}");
                                }
                                // Example output: "TCP Download: PASS  ·  TCP Upload: FAIL  ·  …", with one entry per
                                // test.
                                return string.Join("  ·  ", parts);
                            }

                            // The suite plans six tests. A run that executed fewer is always shown as
                            // INCOMPLETE and never as PASS or FAIL.
                            int passedTests = results.Count(r => CertificationVerdict.IsTestPass(r, certThresholds));
                            // Every test that does not pass counts as failed. No third state
                            // enters the banner counts.
                            int failedTests = results.Count - passedTests;
                            // For example, four results with one failing give "INCOMPLETE" and
                            // "Aborted on 4/6 — 1 of 4 test(s)…". With six or more results, one
                            // failure turns the banner into FAIL.
                            if (results.Count < 6)
                                Banner("INCOMPLETE", c.TableHeaderBg, Colors.White, $"Aborted on {results.Count}/6 — {failedTests} of {results.Count} test(s) below certification thresholds");
                            else if (failedTests == 0)
                                Banner("PASS", c.PassGreen, Colors.White, $"{PassFailSummary()} — {passedTests}/{results.Count} test(s) meet certification thresholds");
                            else
                                Banner("FAIL", c.FailRed, Colors.White, $"{PassFailSummary()} — {failedTests}/{results.Count} test(s) below certification thresholds");
                        });

                    // Summary section header
                    col.Item()
                        .PaddingTop(12)
                        .Text("OVERALL QUALITY SUMMARY")
                        .FontSize(13)
                        .Bold()
                        .FontColor(c.Primary);

                    // Draws the horizontal summary for the certification body. The monitoring body
                    // shows its scores through RenderHeroBanner.
                    RenderQualitySummary(col, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, lossWarn, corruptWarn, c);

                    // Test results overview table
                    col.Item()
                        .PaddingTop(12)
                        .Text("TEST RESULTS OVERVIEW")
                        .FontSize(13)
                        .Bold()
                        .FontColor(c.Primary);

                    // Six columns: two fixed widths for the index and badge, four relative ones in
                    // between. Each loop pass below adds exactly six cells, which keeps rows
                    // aligned.
                    col.Item().PaddingTop(4).Table(overviewTable =>
                    {
                        overviewTable.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(50);
                            cd.RelativeColumn(1.2f);
                            cd.RelativeColumn(1.4f);
                            cd.RelativeColumn(1.5f);
                            cd.RelativeColumn(1.2f);
                            cd.ConstantColumn(66);
                        });

                        TableHeader(overviewTable, "Test", c);
                        TableHeader(overviewTable, "Protocol", c);
                        TableHeader(overviewTable, "Direction", c);
                        TableHeader(overviewTable, "Avg Throughput", c);
                        TableHeader(overviewTable, "Latency", c);
                        TableHeader(overviewTable, "Result", c);

                        for (int i = 0; i < results.Count; i++)
                        {
                            var r = results[i];
                            // FAIL takes precedence. A test that passes but raises a quality
                            // warning shows WARN, otherwise PASS.
                            string verdict = !CertificationVerdict.IsTestPass(r, certThresholds) ? "FAIL"
                                : CertificationVerdict.HasQualityWarning(r, certThresholds) ? "WARN" : "PASS";
                            // Even rows use the page background and odd rows the stripe colour,
                            // starting from row 0.
                            string rowBg = i % 2 == 0 ? c.PageBg : c.RowStripe;

                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text($"{i + 1}").Bold().FontSize(10).FontColor(c.TextDark);

                            // The protocol pill uses fixed colours, blue for TCP and purple for
                            // anything else, independent of the palette.
                            string protocolColor = r.Protocol == TestProtocol.TCP ? "#1565C0" : "#6A1B9A";
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).PaddingVertical(4).PaddingHorizontal(6)
                                .AlignCenter().AlignMiddle().Container().Background(protocolColor).PaddingVertical(2).PaddingHorizontal(8)
                                .Text(r.Protocol.ToString()).Bold().FontSize(8).FontColor("#FFFFFF");

                            // Upload shows ↑, Download ↓, and any other direction, such as
                            // Bidirectional, shows ↑↓.
                            string dirArrow = r.Direction == TestDirection.Upload ? "↑ " : r.Direction == TestDirection.Download ? "↓ " : "↑↓ ";
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text(t =>
                                {
                                    t.Span(dirArrow).FontSize(10).FontColor(r.Direction == TestDirection.Upload ? c.PassGreen
                                        : r.Direction == TestDirection.Download ? c.Accent : "#6A1B9A");
                                    t.Span(r.Direction.ToString()).FontSize(10).FontColor(c.TextDark);
                                });

                            // For bidirectional runs, the figure is the mean over all samples of
                            // both directions. Other runs use the stored average.
                            double avgBps = r.Direction == TestDirection.Bidirectional && r.Samples.Count > 0
                                ? r.Samples.Average(s => s.BitsPerSecond)
                                : r.AverageBitsPerSecond;
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text(FormatBps(avgBps)).Bold().FontSize(10).FontColor(c.TextDark);

                            // Latency of zero or less reads "N/A". Red uses the general latency
                            // threshold from settings, not certThresholds. Because that threshold
                            // is clamped to zero or more, an N/A row is never red.
                            string latencyText = r.AverageLatencyMs > 0 ? $"{r.AverageLatencyMs:F1} ms" : "N/A";
                            string latencyColor = r.AverageLatencyMs > latencyThreshold ? c.FailRed : c.TextDark;
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text(latencyText).FontSize(10).FontColor(latencyColor);

                            // The badge box is 58×20, which matches the SVG's viewBox so it scales
                            // 1:1.
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).PaddingVertical(4)
                                .AlignCenter().AlignMiddle().Width(58).Height(20).Svg(GetBadgeSvg(verdict));
                        }
                    });

                    // Per-Test Results
                    for (int i = 0; i < results.Count; i++)
                    {
                        var result = results[i];
                        var config = configs[i];
                        var testNum = i + 1;

                        // Each test's status is recomputed from certThresholds. It does not come from the
                        // overall verdict.
                        var passStatus = CertificationVerdict.IsTestPass(result, certThresholds) ? "PASS" : "FAIL";

                        // The break comes before every test, so each test's details start on a
                        // fresh page after the overview table.
                        col.Item().PageBreak();

                        col.Item().PaddingTop(5).Row(row => ComposeTestTitleRow(row, testNum, result, passStatus, c));

                        col.Item().PaddingTop(4).Table(table => ComposeTestConfigTiles(table, result, config, c));

                        // The certification pages share RenderTestResults with the monitoring
                        // body, so both show the same per-test figures.
                        RenderTestResults(col, result, config,
                                          latencyThreshold, lossThreshold, c);

                        // The index bounds check and the null check skip tests that had no
                        // samples. Their lists hold null at that index.
                        if (i < chartImages.Count && chartImages[i] != null)
                            col.Item().PaddingTop(5).Image(chartImages[i]);
                        if (i < latencyChartImages.Count && latencyChartImages[i] != null)
                            col.Item().PaddingTop(2).Image(latencyChartImages[i]);
                        if (i < jitterChartImages.Count && jitterChartImages[i] != null)
                            col.Item().PaddingTop(2).Image(jitterChartImages[i]);
                    }
                }
                else
                {
                    // ── Monitoring layout: hero banner + per-test blocks ──

                    // Hero banner (avg Mbps / max Mbps / uptime for each test)
                    RenderHeroBanner(col, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, c);
                    // The duration text comes from the first config together with all results.
                    col.Item().AlignRight().Text("Duration: " + HeroDurationText(config0, results)).FontSize(9).FontColor(c.TextLight);

                    col.Item().PaddingTop(6).Row(row =>
                    {
                        void Banner(string overall, QuestPDF.Infrastructure.Color bgColor, QuestPDF.Infrastructure.Color textColor, string subtitle)
                        {
                            row.RelativeItem().Background(bgColor).Padding(10).Column(line =>
                            {
                                line.Item().Text("OVERALL: " + overall).FontSize(16).Bold().FontColor(textColor);
                                line.Item().PaddingTop(2).Text(subtitle).FontSize(8.5f).FontColor(textColor);
                            });
                        }

                        // Lists the uppercased protocol of each test that fails certThresholds,
                        // comma-separated, for example "TCP, UDP".
                        string failedTests = string.Join(", ", results
                            .Where((r, i) => !CertificationVerdict.IsTestPass(r, certThresholds))
                            .Select(r => r.Protocol.ToString().ToUpper()));

                        // PASS is shown when at least one test passes. FAIL appears only when none
                        // passes, and the wording becomes plural when the failed list contains a
                        // comma.
                        if (results.Any(r => CertificationVerdict.IsTestPass(r, certThresholds)))
                            Banner("PASS", c.PassGreen, Colors.White, "Test Results mostly meet certification thresholds.");
                        else
                            Banner("FAIL", c.FailRed, Colors.White, $"{failedTests} Test{(failedTests.Contains(',') ? "s" : "")} Result{(failedTests.Contains(',') ? "s" : "")} below certification thresholds");
                    });

                    // Page break before detailed per-test results
                    col.Item().PageBreak();

                    // The per-test order matches results, and each block uses configs[i] and the
                    // image lists at the same index.
                    for (int i = 0; i < results.Count; i++)
                    {
                        var result = results[i];
                        string protoStr = result.Protocol.ToString();
                        string suffix = result.Direction == TestDirection.Bidirectional ? " (Bidirectional)" : "";
                        // Only bidirectional runs get a suffix. Upload and Download tests share the plain
                        // protocol heading.
                        col.Item().PaddingTop(10).Text($"{protoStr}{suffix} THROUGHPUT RESULTS")
                            .FontSize(13).Bold().FontColor(c.Primary);

                        RenderTestResults(col, result, configs[i],
                                          latencyThreshold, lossThreshold, c);

                        if (i < chartImages.Count && chartImages[i] != null)
                            col.Item().PaddingTop(5).Image(chartImages[i]);
                        if (i < latencyChartImages.Count && latencyChartImages[i] != null)
                            col.Item().PaddingTop(2).Image(latencyChartImages[i]);
                        if (i < jitterChartImages.Count && jitterChartImages[i] != null)
                            col.Item().PaddingTop(2).Image(jitterChartImages[i]);
                    }
                }

                // Whether the note appears depends only on the first config's packet size.
                if (configs.Count > 0 && configs[0].PacketSize < 1400)
                {
                    col.Item().PaddingTop(16).Column(noteCol =>
                    {
                        noteCol.Item().Text("UDP PERFORMANCE NOTE").Bold().FontSize(10).FontColor(c.WarnOrange);
                        noteCol.Item().PaddingTop(4).Text($"This test used {configs[0].PacketSize}-byte UDP datagrams. Small packet sizes significantly increase " +
                            "per-packet overhead and CPU load, which may reduce measured throughput compared to larger packets. For accurate throughput benchmarking, consider using 1400-byte packets (the default) or larger.")
                            .FontSize(8).FontColor(c.TextDark);
                    });
                }

                // ── Issues & Recommendations ────────────────────────────────────
                // Issues, recommendations and full metrics are NOT included in certification reports.
                if (!isCertification)
                {
                // Issues are deduplicated by their text across all tests, and the first occurrence
                // is kept.
                var allIssues = results.SelectMany(r => DetectIssues(r, latencyThreshold, jitterThreshold, lossThreshold)).GroupBy(i => i.Text).Select(g => g.First()).ToList();
                // The worst test is the one with the lowest average throughput. First() throws on an empty list,
                // so results must not be empty here.
                var worstResult = results.OrderBy(r => r.AverageBitsPerSecond).First();

                // Recommendations are generated from that single worst test only.
                var recommendations = GenerateRecommendations(worstResult, latencyWarn);

                // ── Analysis & Recommendations ──────────────────────────────────────
                col.Item().PageBreak();
                // Each block appears only when it has entries, so a clean run shows just the FULL
                // METRICS heading here.
                if (allIssues.Count > 0)
                {
                    col.Item().Column(analysis => ComposeDiagnosis(analysis, allIssues, worstResult, c));
                }

                if (recommendations.Count > 0)
                {
                    // ShowEntire moves the recommendations block to the next page instead of
                    // splitting it.
                    col.Item().ShowEntire().Column(analysis => ComposeRecommendations(analysis, recommendations, c));
                }

                // Test method details
                col.Item().PaddingTop(10).Text("FULL METRICS").FontSize(11).Bold().FontColor(c.Primary);


                // testIndex is copied per iteration because the lambda may run later. Capturing
                // the loop variable i directly would let every card see its final value.
                for (int i = 0; i < results.Count; i++)
                {
                    var testIndex = i;
                    col.Item().ShowEntire().Column(methodCol =>
                    {
                        var result = results[testIndex];

                        // Tile-style box (PDF version of the HTML .metric-section).
                        // Each test's metrics live in their own bordered card with a
                        // subtle background so they read as a discrete unit even on a
                        // multi-page report.
                        methodCol.Item().Container()
                            .Background(c.TileBg)
                            .Border(0)
                            .Padding(10)
                            .Column(card =>
                            {
                                // Header: test name + position badge
                                card.Item().Row(header =>
                                {
                                    header.RelativeItem().Text($"{result.Protocol} {result.Direction}")
                                        .FontSize(11).Bold().FontColor(c.Primary);
                                    // The badge shows the test's 1-based position and always uses
                                    // the pass colour, whatever the verdict.
                                    header.AutoItem().AlignRight().Width(50).AlignCenter().Background(c.PassGreen).Padding(3).Text($"#{testIndex + 1}").Bold().FontSize(11).FontColor(Colors.White);
                                });

                                // Configuration row (duration + thresholds)
                                card.Item().PaddingTop(6).Row(metricsRow =>
                                {
                                    // The hh:mm:ss format shows the hours, minutes and seconds
                                    // components of the TimeSpan.
                                    metricsRow.RelativeItem().Text($"Duration: {result.Duration:hh\\:mm\\:ss}").FontSize(7.5f).FontColor(c.TextMed);
                                    metricsRow.RelativeItem().Text($"Latency Threshold: {latencyThreshold}ms").FontSize(7.5f).FontColor(c.TextMed);
                                    metricsRow.RelativeItem().Text($"Loss Threshold: {lossThreshold}%").FontSize(7.5f).FontColor(c.TextMed);
                                });

                                // Throughput row
                                card.Item().PaddingTop(2).Row(tpRow =>
                                {
                                    // Average throughput comes from
                                    // CertificationVerdict.ThroughputMbps, so it matches the
                                    // verdict's own figure. Peak is MaxBitsPerSecond divided by
                                    // one million.
                                    tpRow.RelativeItem().Text($"Average Throughput: {CertificationVerdict.ThroughputMbps(result):F1} Mbps").FontSize(8).Bold().FontColor(c.TextDark);
                                    tpRow.RelativeItem().Text($"Peak Throughput: {result.MaxBitsPerSecond / 1_000_000.0:F1} Mbps").FontSize(8).Bold().FontColor(c.TextDark);
                                });

                                // Protocol-specific rows
                                if (result.Protocol == TestProtocol.TCP)
                                {
                                    // TCP cards show retransmits and a fixed command line. Every
                                    // other protocol falls to the UDP row below.
                                    card.Item().Row(tcpRow =>
                                    {
                                        tcpRow.RelativeItem().Text($"Total Retransmits: {result.TcpRetransmits}").FontSize(8).FontColor(c.TextDark);
                                        tcpRow.RelativeItem().Text($"Check Phone Link offload: adb shell dumpsys wifi | grep -i offload").FontSize(8).FontColor(c.TextMed);
                                    });
                                }
                                else
                                {
                                    // Packet loss is shown with two decimals and latency with one.
                                    card.Item().Row(udpRow =>
                                    {
                                        udpRow.RelativeItem().Text($"Latency (Avg): {result.AverageLatencyMs:F1} ms").FontSize(8).FontColor(c.TextDark);
                                        udpRow.RelativeItem().Text($"Packet Loss: {result.PacketLossPercent:F2}%").FontSize(8).FontColor(c.TextDark);
                                        udpRow.RelativeItem().Text($"Corrupt Packets: {result.CorruptPackets}").FontSize(8).FontColor(c.TextDark);
                                    });
                                }
                            });
                    });
                }
                }

                // Certification block — punch list + acknowledgement.
                // Only present for Certification reports.
                if (isCertification)
                {
                    // The punch list always starts on a new page after the per-test pages.
                    col.Item().PageBreak();

                    col.Item().PaddingTop(8).Text("PUNCH LIST").FontSize(13).Bold().FontColor(c.Primary);
                    // Items come from the same thresholds the banner and summaries use. The table
                    // below renders them in the order returned.
                    var punchItems = BuildCertificationPunchList(results, lossThreshold, corruptThreshold,
                        latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, certThresholds);
                    col.Item().PaddingTop(6).Table(jt =>
                    {
                        // Three columns. Each item adds exactly three cells below, which keeps
                        // rows aligned.
                        jt.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(40); // Status
                            cd.ConstantColumn(160); // Item
                            cd.RelativeColumn(3);  // Detail
                        });

                        // Header cells defined through Header repeat on every page the punch list
                        // spans.
                        jt.Header(hdr =>
                        {
                            hdr.Cell().Background(c.TableHeaderBg).Padding(5).Text("Sev").FontSize(9).Bold().FontColor(Colors.White);
                            hdr.Cell().Background(c.TableHeaderBg).Padding(5).Text("Item").FontSize(9).Bold().FontColor(Colors.White);
                            hdr.Cell().Background(c.TableHeaderBg).Padding(5).Text("Detail").FontSize(9).Bold().FontColor(Colors.White);
                        });

                        for (int j = 0; j < punchItems.Count; j++)
                        {
                            var pi = punchItems[j];
                            // Striping starts on TileBg for the first item and alternates with the
                            // page background.
                            var bg = (j % 2 == 0) ? c.TileBg : c.PageBg;
                            // Status colour: FAIL is red, WARN is orange, and any other value
                            // uses the medium text colour.
                            var sevColor = pi.Status == "FAIL" ? c.FailRed : (pi.Status == "WARN" ? c.WarnOrange : c.TextMed);

                            jt.Cell().Background(bg).Padding(5).Text(pi.Status).FontSize(8.5f).Bold().FontColor(sevColor);
                            jt.Cell().Background(bg).Padding(5).Text(pi.Label).FontSize(8.5f).FontColor(c.TextDark);
                            jt.Cell().Background(bg).Padding(5).Text(pi.Detail).FontSize(8.5f).FontColor(c.TextMed);
                        }
                    });

                    // A divider and an acknowledgement paragraph precede the two signature blocks.
                    col.Item().PaddingTop(20).LineHorizontal(1).LineColor(c.DividerColor);
                    col.Item().PaddingTop(12).PaddingHorizontal(16).Text("Both parties acknowledge that the above test results have been reviewed and accepted as an accurate representation of network performance at the time of testing.")
                        .FontSize(9).Italic().LineHeight(1.4f).FontColor(c.TextMed);

                    col.Item().PaddingTop(16).Row(sigRow =>
                    {
                        // Two equal-width blocks, with padding on their inner sides for a gap
                        // between them.
                        sigRow.RelativeItem().PaddingRight(8).Element(c1 => RenderSignatureBlock(c1, "PARTY A"));
                        sigRow.RelativeItem().PaddingLeft(8).Element(c2 => RenderSignatureBlock(c2, "PARTY B"));
                    });
                }

                // ShowEntire keeps the configuration and quality panels together on one page.
                col.Item().ShowEntire().Column(ComposeTestConfiguration);

                col.Item().PaddingTop(8).Text("DATA PATTERN REFERENCE").FontSize(9).Bold().FontColor(c.Primary);
                // Only the first test's data pattern is described, even when the report holds
                // several tests.
                col.Item().Text(GetPatternReference(configs[0].DataPattern)).FontSize(7.5f).FontColor(c.TextLight);

                col.Item().PageBreak();
                // Sample tables always start on a new page.
                col.Item().PaddingTop(10).Text("SAMPLE DATA").FontSize(13).Bold().FontColor(c.Primary);
                for (int idx = 0; idx < results.Count; idx++)
                {
                    var result = results[idx];
                    // Tests without samples get no heading or table here.
                    if (result.Samples.Count == 0) continue;

                    // Pick the largest grouping that still keeps the table to a
                    // manageable size — ~96 rows max per direction.
                    var (tableRows, interval) = GetTableSamples(result.Samples);
                    // Each test uses its own omit window to grey out its warm-up rows.
                    var tableOmitSeconds = configs[idx].OmitSeconds;

                    // A single-test report has no label, because the heading alone identifies it.
                    if (results.Count > 1)
                    {
                        // Verification reports label each block with its position in the
                        // 6-test plan (e.g. "Test 2/6: TCP Download") because the user is
                        // comparing runs and need to know which headerless table belongs to
                        // which protocol. Monitoring reports only show the protocol.
                        var sampleLabel = isCertification
                            ? $"Test {idx + 1}/6: {result.Protocol} {result.Direction}"
                            : $"{result.Protocol}";
                        col.Item().PaddingTop(6).Text(sampleLabel)
                           .FontSize(11).Bold().FontColor(c.TextDark);
                    }

                    // The caption states the interval chosen by GetTableSamples. For example, a
                    // one-hour run says "1 min".
                    col.Item().PaddingTop(2).Text("Each row aggregates " + FormatInterval(interval) + " of samples: average throughput with min–max range.")
                       .FontSize(7.5f).FontColor(c.TextLight).Italic();
                    var isUdp = result.Protocol == TestProtocol.UDP;
                    // Bidirectional runs get one table per direction, so Up and Down never share
                    // a row.
                    bool isBidir = result.Direction == TestDirection.Bidirectional;
                    // Both directions and both protocols use the same latency column title.
                    var latencyHeader = "Latency (ms)";

                    if (isBidir)
                    {
                        // Each direction keeps its bucket order from GetTableSamples, so the times
                        // ascend within each table.
                        var uploadRows   = tableRows.Where(r => r.Sample.Direction == TestDirection.Upload).ToList();
                        var downloadRows = tableRows.Where(r => r.Sample.Direction == TestDirection.Download).ToList();
                        var panels = new (string Label, List<TableBucket> Rows)[]
                        {
                            ("Upload",   uploadRows),
                            ("Download", downloadRows),
                        };

                        foreach (var (dirLabel, dirRows) in panels)
                        {
                            // A direction with no buckets is skipped, including its heading.
                            if (dirRows.Count == 0) continue;

                            var arrow = dirLabel == "Upload" ? "↑" : "↓";
                            var arrowColor = dirLabel == "Upload" ? c.PassGreen : c.Accent;

                            col.Item().PaddingTop(4).Row(headRow =>
                            {
                                headRow.AutoItem().Text(arrow).Bold().FontSize(11).FontColor(arrowColor);
                                headRow.AutoItem().PaddingLeft(4).Text(dirLabel + " history").Bold().FontSize(10).FontColor(c.TextDark);
                            });

                            col.Item().Table(table =>
                            {
                                // Every table must get its column definition and headers before
                                // any row. The UDP flag decides whether there are four or five
                                // columns.
                                ComposeSampleTableHeader(table, isUdp, latencyHeader, c);
                                foreach (var r in dirRows)
                                    ComposeSampleRow(table, r, isUdp, tableOmitSeconds, latencyThreshold, jitterThreshold, c);
                            });
                        }
                    }
                    else
                    {
                        // Any non-Upload direction reaching here is shown as Download.
                        var dirLabel = result.Direction == TestDirection.Upload ? "Upload" : "Download";
                        // Upload shows a green ↑. Anything else shows the accent ↓, which matches
                        // the Download label.
                        var arrow = result.Direction == TestDirection.Upload ? "↑" : "↓";
                        var arrowColor = result.Direction == TestDirection.Upload ? c.PassGreen : c.Accent;

                        col.Item().PaddingTop(4).Row(headRow =>
                        {
                            headRow.AutoItem().Text(arrow).Bold().FontSize(11).FontColor(arrowColor);
                            headRow.AutoItem().PaddingLeft(4).Text(dirLabel + " history").Bold().FontSize(10).FontColor(c.TextDark);
                        });

                        col.Item().Table(table =>
                        {
                            ComposeSampleTableHeader(table, isUdp, latencyHeader, c);
                            foreach (var r in tableRows)
                                ComposeSampleRow(table, r, isUdp, tableOmitSeconds, latencyThreshold, jitterThreshold, c);
                        });
                    }
                }

                // Packet loss events — grouped in time buckets per protocol so bursty
                // loss reads as compact rows instead of one row per dropped packet.
                // Sub-second packet gaps were producing effectively-duplicate rows
                // with identical numbers; this collapses them and keeps the table
                // bounded even on long sessions with thousands of events.
                var lossEvents = results
                    .SelectMany(r => r.PacketLossEvents.Select(e => new { Ev = e, r.Protocol, r.Direction }))
                    .ToList();

                // The whole packet-loss section is omitted when no test recorded a loss event.
                if (lossEvents.Count > 0)
                {
                    // The section is drawn only when at least one test is UDP, but events from
                    // every test are included in it.
                    if (results.Any(r => r.Protocol == TestProtocol.UDP))
                    {
                        // For Bi-Dir reports, Direction + Protocol is part of the group key so
                        // Upload/Download traffic doesn't share a slot.

                        var hasMultipleStreams = lossEvents.Any(e => e.Direction == TestDirection.Bidirectional);
                        // The span runs from the earliest to the latest event across all tests. It
                        // sizes the window below.
                        var duration = lossEvents.Max(e => e.Ev.Timestamp) - lossEvents.Min(e => e.Ev.Timestamp);

                        // Each distinct protocol and direction pair is a separate flow that
                        // contributes its own rows, so the flow count scales the window target.
                        var protocolDirCount = lossEvents.Select(e => (e.Protocol, e.Direction)).Distinct().Count();
                        // For example, events spanning 600 s in two flows give a target of 25 s,
                        // so the window becomes 30 s.
                        var lossBucketSeconds = ChooseLossBucketSeconds(duration.TotalSeconds, protocolDirCount);
                        // The window is converted to ticks. The grouping floors each event's ticks
                        // to a multiple of it, so with 30 s windows, 12:00:05 and 12:00:29 share a
                        // row and 12:00:31 starts the next one. Lost is summed as long.
                        var lossBucketTicks = (long)(lossBucketSeconds * TimeSpan.TicksPerSecond);

                        // Events in the same bucket and flow share a row. Count records how many
                        // were merged and Lost sums the packets they lost.
                        var groupedEvents = lossEvents
                            .GroupBy(e => new
                            {
                                Bucket = new DateTime(e.Ev.Timestamp.Ticks / lossBucketTicks * lossBucketTicks),
                                e.Protocol,
                                e.Direction,
                            })
                            .Select(g => new
                            {
                                First = g.Min(x => x.Ev.Timestamp),
                                Count = g.Count(),
                                g.Key.Protocol,
                                g.Key.Direction,
                                Lost = g.Sum(x => (long)x.Ev.Count)
                            })
                            .OrderBy(g => g.First)
                            .ToList();

                        // The heading and caption are red and state the window length chosen
                        // above.
                        col.Item().PaddingTop(8).Text("PACKET LOSS EVENTS").FontSize(11).Bold().FontColor(c.FailRed);
                        col.Item().PaddingTop(2).Text("Each row aggregates lost packets within a " + FormatLossWindow(lossBucketSeconds) + " window.")
                           .FontSize(7.5f).FontColor(c.TextLight).Italic();

                        // At most 240 grouped rows are drawn. A note below states how many were
                        // left out.
                        const int maxVisible = 240;
                        col.Item().Table(table =>
                        {
                            // The Flow column is defined only when some event came from a
                            // bidirectional test. The header and each row add that cell under the
                            // same condition, so cell counts match.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.ConstantColumn(70); // Timestamp
                                if (hasMultipleStreams) columns.ConstantColumn(35); // Multi Stream Indication
                                columns.RelativeColumn(3); // Packets Lost
                            });

                            table.Header(header =>
                            {
                                // The header reverses the colours, with page-background text on a
                                // Primary fill.
                                header.Cell().Background(c.Primary).Padding(5).Text("Timestamp").FontSize(8).FontColor(c.PageBg).Bold();
                                if (hasMultipleStreams) header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Flow").FontSize(8).FontColor(c.PageBg).Bold();
                                header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Packets Lost").FontSize(8).FontColor(c.PageBg).Bold();
                            });

                            // displayed counts rows drawn so far. The existing comments below
                            // explain its post-increment.
                            int displayed = 0;
                            foreach (var ev in groupedEvents)
                            {
                                // The counter goes up before the comparison, so exactly maxVisible rows
                                // are drawn. The first row sees displayed = 1, so the shading starts on
                                // RowStripe.
                                if (displayed++ >= maxVisible) break;

                                // The counter has already been incremented, so shading alternates starting
                                // from RowStripe.
                                bool grayRow = displayed % 2 == 0;
                                var bg = grayRow ? c.PageBg : c.RowStripe;
                                // A row that merges several events shows a range starting at the
                                // earliest event. For example, 12:00:05.200 with 30 s windows ends
                                // at 12:00:34.201. A single event shows just its own time.
                                var pktCell = ev.Count > 1
                                    ? $"{ev.First:HH:mm:ss.fff}–{ev.First.AddSeconds(lossBucketSeconds).AddMilliseconds(-999):HH:mm:ss.fff}"
                                    : $"{ev.First:HH:mm:ss.fff}";

                                table.Cell().Background(bg).Padding(4).Text(pktCell).FontSize(7.5f);
                                if (hasMultipleStreams)
                                    table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{ev.Direction}").FontSize(7.5f);
                                // N0 adds thousands separators to the summed lost-packet count.
                                table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{ev.Lost:N0} lost").FontSize(8).FontColor(c.FailRed).SemiBold();
                            }
                        });

                        // Remaining rows are counted against the grouped total, not the raw event
                        // count.
                        if (groupedEvents.Count > maxVisible)
                        {
                            col.Item().Text($"... and {groupedEvents.Count - maxVisible} more rows (grouped at {FormatLossWindow(lossBucketSeconds)} intervals)")
                               .FontSize(9).Italic().FontColor(c.TextMuted);
                        }
                    }
                }
            });

            page.Footer().Column(footer =>
            {
                // A full-width accent rule sits above the footer, mirroring the thicker rule under
                // the header.
                footer.Item().LineHorizontal(1.5f).LineColor(c.AccentLine);
                footer.Item().PaddingTop(4).PaddingHorizontal(40).PaddingBottom(10).Row(row =>
                {
                    row.AutoItem().AlignMiddle().Row(footerLeft =>
                    {
                        footerLeft.ConstantItem(12).AlignMiddle().Width(12).Height(12).Svg(RecolorIcon(FooterBoltSvg, c));
                    });

                    // When there are no details, the empty RelativeItem still takes the middle
                    // space, so the page numbers stay right-aligned.
                    if (!string.IsNullOrWhiteSpace(reportDetails))
                        row.RelativeItem().AlignCenter().AlignMiddle().Text(reportDetails).FontSize(7).FontColor(c.TextLight).Italic();
                    else
                        row.RelativeItem();

                    // The page number and total pages are filled in by QuestPDF when it lays out
                    // each page.
                    row.ConstantItem(100).AlignRight().AlignMiddle().Text(t =>
                    {
                        t.Span("Page ").FontSize(8).FontColor(c.TextLight);
                        t.CurrentPageNumber().FontSize(8).FontColor(c.TextLight);
                        t.Span(" of ").FontSize(8).FontColor(c.TextLight);
                        t.TotalPages().FontSize(8).FontColor(c.TextLight);
                    });
                });
            });
        });

        // The configuration tiles sit on the left; the quality summary, pass criteria and metric
        // breakdown on the right.
        void ComposeTestConfiguration(ColumnDescriptor cfgCol)
        {
            // Configuration tiles come from the first config and the first non-blank source
            // address. The callback fills the right-hand column.
            cfgCol.Item().PaddingTop(10).Row(row => ComposeConfigurationRow(row, config0, sourceAddr, results, c, right =>
            {
                RenderQualitySummaryVertical(right, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, lossWarn, corruptWarn, c);
                // The bandwidth limit and effective upload rate come from the first config. The
                // checks against configs.Count fall back to 0.
                RenderPassCriteria(right, certThresholds, configs.Count > 0 ? configs[0].BandwidthLimitBps : 0, configs.Count > 0 ? configs[0].EffectiveUploadBps : 0, c);
                RenderMetricBreakdownText(right, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, c);
            }));
        }

        // This is a local function so it can capture the palette c.
        void RenderSignatureBlock(IContainer container, string partyLabel)
        {
            // Each party gets a bordered tile with three ruled lines: Name, Signature and Date.
            container.Container().Background(c.TileBg).Border(0.5f).BorderColor(c.CardBorder).Padding(16).Column(sig =>
            {
                sig.Item().Text(partyLabel).Bold().FontSize(10).FontColor(c.Primary);
                SigField("Name");
                SigField("Signature");
                SigField("Date");

                // Each field is a label followed by a blank ruled line for handwriting.
                void SigField(string label) => SignatureRow(sig, label);
            });
        }
    }

    /// <summary>Writes PDF via temp file + atomic move so the original is not corrupted on failure.</summary>
    private static void WritePdf(IDocument document, string filePath)
    {
        // The temporary file sits next to the target, so the final move stays on the same volume.
        // If GeneratePdf throws, the existing file at filePath is not touched.
        string tempPath = filePath + ".tmp";
        document.GeneratePdf(tempPath);
        // overwrite: true replaces an existing report at the same path.
        File.Move(tempPath, filePath, overwrite: true);
    }

    // ── QuestPDF table helper methods ──

    private static void TableHeader(TableDescriptor table, string text, ReportColors c)
    {
        // Header cells repeat at the top of every page the table runs onto.
        table.Header(header => header.Cell()
            .Background(c.TableHeaderBg)
            .Padding(4)
            .AlignCenter()
            .Text(text).Bold().FontSize(9).FontColor(Colors.White));
    }

    /// <summary>
    /// Unlike TableHeader, this adds an ordinary body cell, so it does not repeat on later pages.
    /// It styles a cell as a header inside a table.
    /// </summary>
    private static void TableHeaderLeft(TableDescriptor table, string text, ReportColors c)
    {
        table.Cell()
            .Background(c.TableHeaderBg)
            .Padding(4)
            .Text(text).Bold().FontSize(9).FontColor(Colors.White);
    }

    /// <summary>
    /// One sample-table cell. A breach takes precedence over omitted and uses a fixed light red
    /// fill, #FFEBEE. Omitted cells are muted, and all others use TextDark.
    /// </summary>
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

    // ---------- SAMPLE TABLE ----------
    static void ComposeSampleTableHeader(TableDescriptor table, bool isUdp, string latencyHeader, ReportColors c)
    {
        // UDP tables get a fifth column for jitter. ComposeSampleRow adds a fifth cell under the
        // same isUdp flag, so the headers and rows stay aligned.
        if (isUdp)
        {
            table.ColumnsDefinition(cd =>
            {
                cd.RelativeColumn(1.2f);
                cd.RelativeColumn(1f);
                cd.RelativeColumn(1.3f);
                cd.RelativeColumn(0.8f);
                cd.RelativeColumn(0.8f);
            });
            TableHeader(table, "Timestamp", c);
            TableHeader(table, "Avg Throughput", c);
            TableHeader(table, "Min – Max", c);
            TableHeader(table, latencyHeader, c);
            TableHeader(table, "Jitter (ms)", c);
            return;
        }

        // TCP and other non-UDP tables have four columns and no jitter.
        table.ColumnsDefinition(cd =>
        {
            cd.RelativeColumn(1.2f);
            cd.RelativeColumn(1f);
            cd.RelativeColumn(1.3f);
            cd.RelativeColumn(0.8f);
        });
        TableHeader(table, "Timestamp", c);
        TableHeader(table, "Avg Throughput", c);
        TableHeader(table, "Min – Max", c);
        TableHeader(table, latencyHeader, c);
    }

    static void ComposeSampleRow(
        TableDescriptor table,
        TableBucket rowData,
        bool isUdp,
        int tableOmitSeconds,
        double latencyThreshold,
        double jitterThreshold,
        ReportColors c)
    {
        BandwidthSample sample = rowData.Sample;
        // A row is omitted when its bucket start lies inside the omit window. For example, with 5
        // s omitted and a 2 s interval, the bucket starting at 4 s is greyed out even though it
        // covers 4–6 s.
        bool omitted = tableOmitSeconds > 0 && sample.ElapsedSeconds < tableOmitSeconds;
        // When a wall-clock time exists, it is shown before the elapsed time. Otherwise only the
        // elapsed time appears.
        string timeLabel = sample.Timestamp.HasValue
            ? $"{sample.Timestamp:HH:mm:ss}  {FormatElapsed(sample.ElapsedSeconds)}"
            : FormatElapsed(sample.ElapsedSeconds);
        SampleCell(table, timeLabel, c, false, omitted);
        SampleCell(table, FormatBps(sample.BitsPerSecond), c, false, omitted);
        SampleCell(table, FormatBpsRange(rowData.MinBps, rowData.MaxBps), c, false, omitted);
        string latency = sample.LatencyMs > 0 ? $"{sample.LatencyMs:F2}" : "-";
        // Latency over the threshold is flagged only on rows that are not omitted, so warm-up
        // spikes never show as breaches.
        SampleCell(table, latency, c, sample.LatencyMs > latencyThreshold && !omitted, omitted);
        if (isUdp)
        {
            // Jitter gets four decimals. Zero or no value shows "-", and the breach rule is the
            // same as for latency.
            SampleCell(table, sample.JitterMs > 0 ? $"{sample.JitterMs:F4}" : "-", c,
                sample.JitterMs > jitterThreshold && !omitted, omitted);
        }
    }

    // ---------- SIGNATURE ROW ----------
    static void SignatureRow(ColumnDescriptor col, string label)
    {
        // A two-column table: a fixed 80-point label and a stretching field.
        col.Item().PaddingTop(10).Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                c.ConstantColumn(80);
                c.RelativeColumn();
            });
            table.Cell().AlignMiddle().Text(label + ":").FontSize(9).Bold();
            // An empty cell with a bottom border draws the ruled line for a handwritten entry.
            table.Cell().BorderBottom(1).Padding(2).Text("").FontSize(9);
        });
    }

    /// <summary>
    /// The twenty colour slots for one theme. LightColors and DarkColors construct it positionally,
    /// so the parameter order here is the order those values must follow.
    /// </summary>
    private record ReportColors(
        string PageBg,
        string Primary,
        string Accent,
        string TextDark,
        string TextMed,
        string TextLight,
        string TextMuted,
        string MutedLighter,
        string CardBorder,
        string CardBg,
        string HeroBg,
        string HeaderBg,
        string TileBg,
        string TableHeaderBg,
        string RowStripe,
        string DividerColor,
        string PassGreen,
        string FailRed,
        string WarnOrange,
        string AccentLine);

    /// <summary>
    /// A sample-table row: the bucket's averaged sample with the lowest and highest half-second rate in it.
    /// </summary>
    private sealed record TableBucket(BandwidthSample Sample, double MinBps, double MaxBps);
}
