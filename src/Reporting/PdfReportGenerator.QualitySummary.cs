/*
 * Lays out the network-quality parts of a PDF report with QuestPDF, appending to a caller-supplied
 * column. The metric list from ComputeQualityMetrics is drawn either as a five-across table or as
 * stacked rows. In both layouts each value is tinted by ScoreToColor and tagged PASS, WARN or
 * FAIL. Other parts list the configured thresholds, with throughput floors reduced to the link
 * cap, and draw a banner with the worst grade and the first result's throughput. Every part takes
 * its colours from the shared ReportColors palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    /// <summary>
    /// Horizontal variant: each metric becomes one table cell stacking the label, the value and the
    /// status. The thresholds go straight to ComputeQualityMetrics, which decides the score, pass
    /// and warn of each metric.
    /// </summary>
    private static void RenderQualitySummary(ColumnDescriptor col, List<TestResult> results,
        double lossThreshold, int corruptThreshold, double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, double lossWarn, int corruptWarn, ReportColors c) {
        var metrics = ComputeQualityMetrics(results, lossThreshold, corruptThreshold,
            latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, lossWarn, corruptWarn);

        // Section divider line
        col.Item().PaddingTop(4).LineHorizontal(0.5f).LineColor(c.TextMuted);

        col.Item().PaddingTop(6).Table(table => {
            // Builds nine columns: five equal metric columns with a 1-point separator column
            // before every metric but the first.
            table.ColumnsDefinition(cd => {
                for (int i = 0; i < 5; i++)
                {
                    if (i > 0) cd.ConstantColumn(1);
                    cd.RelativeColumn(1);
                }
            });

            // Cells fill the table in order, so metric i lands in column 2i and the separator cell
            // before it fills column 2i-1; this layout fits five metrics in one row.
            for (int i = 0; i < metrics.Count; i++)
            {
                var metric = metrics[i];
                // Separator column between metrics
                if (i > 0) {
                    table.Cell().Background(c.DividerColor);
                }

                var valueColor = ScoreToColor(metric.score);
                // Pass takes precedence over warn; a metric that is neither is shown as FAIL, for
                // example pass=false and warn=true gives WARN in the orange colour.
                var statusLabel = metric.pass ? "PASS" : (metric.warn ? "WARN" : "FAIL");
                var statusColor = metric.pass ? c.PassGreen : (metric.warn ? c.WarnOrange : c.FailRed);

                table.Cell().Padding(6).Column(cc => {
                    // ALL-CAPS small grey label
                    cc.Item().AlignCenter().Text(metric.label.ToUpperInvariant())
                        .FontSize(7).FontColor(c.TextMuted).LetterSpacing(0.04f);
                    // Large colored value
                    cc.Item().PaddingTop(4).AlignCenter()
                        .Text(metric.value).FontSize(12).Bold().FontColor(valueColor);
                    // PASS/WARN/FAIL chip
                    cc.Item().PaddingTop(3).AlignCenter()
                        .Text(statusLabel).FontSize(8).Bold().FontColor(statusColor);
                });
            }
        });
    }

    /// <summary>
    /// Vertical variant of the same metrics for narrow layouts: one bordered row per metric, with
    /// the label on the left and the value and status right-aligned.
    /// </summary>
    private static void RenderQualitySummaryVertical(ColumnDescriptor col, List<TestResult> results,
        double lossThreshold, int corruptThreshold, double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, double lossWarn, int corruptWarn, ReportColors c) {
        col.Item().Text("QUALITY SUMMARY").FontSize(11).Bold().FontColor(c.Primary);
        col.Item().PaddingTop(4).LineHorizontal(0.5f).LineColor(c.TextMuted);

        var metrics = ComputeQualityMetrics(results, lossThreshold, corruptThreshold,
            latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, lossWarn, corruptWarn);

        // Pairs each metric with its index so that only the first row gets the 6-point gap below
        // the divider.
        foreach (var (i, metric) in metrics.Select((m, i) => (i, m)))
        {
            var valueColor = ScoreToColor(metric.score);
            var statusLabel = metric.pass ? "PASS" : (metric.warn ? "WARN" : "FAIL");
            var statusColor = metric.pass ? c.PassGreen : (metric.warn ? c.WarnOrange : c.FailRed);

            col.Item().PaddingTop(i == 0 ? 6 : 0)
                .BorderBottom(0.5f).BorderColor(c.DividerColor)
                .PaddingVertical(5).Row(row =>
            {
                row.RelativeItem(3).Text(metric.label.ToUpperInvariant())
                    .FontSize(7).FontColor(c.TextMuted).LetterSpacing(0.04f);
                row.RelativeItem(2).AlignMiddle().AlignRight()
                    .Text(metric.value).FontSize(12).Bold().FontColor(valueColor);
                row.ConstantItem(50).AlignMiddle().AlignRight()
                    .Text(statusLabel).FontSize(9).Bold().FontColor(statusColor);
            });
        }
    }

    /// <summary>Renders the pass/fail threshold table.</summary>
    private static void RenderPassCriteria(ColumnDescriptor col, CertThresholds t, long downCapBps, long upCapBps, ReportColors c) {
        // The floor arrives in Mbps and is scaled to bits per second for FormatBps. The suffix
        // marks a floor that the link cap lowered, so 50 effective against 100 configured prints
        // FormatBps(50_000_000) plus " (capped)".
        string FloorText(double eff, double configured) =>
            FormatBps(eff * 1_000_000) +
            (eff < configured ? " (capped)" : "");

        col.Item().PaddingTop(10).Text("PASS CRITERIA").FontSize(9).Bold().FontColor(c.Primary);
        col.Item().PaddingTop(2).LineHorizontal(0.5f).LineColor(c.TextMuted);

        // These three rows are always present; the rows for throughput, bufferbloat and
        // retransmits depend on their thresholds.
        var criteria = new List<(string Label, string Value)>
        {
            ("LATENCY THRESHOLD", $"{t.LatencyFailMs}ms"),
            ("JITTER THRESHOLD", $"{t.JitterFailMs}ms"),
            ("LOSS THRESHOLD", $"{t.LossFailPercent}%"),
        };

        // Throughput floor rows — consolidate to a single row when both directions match
        // and both directions have the same cap.
        // Use the effective (capped) floor.
        double effDown = CertificationVerdict.EffectiveThroughputFloorMbps(downCapBps, t.ThroughputFailMbps);
        // The upload floor uses EffectiveThroughputUpFailMbps and upCapBps, so it can differ from
        // the download floor even when the configured values look alike.
        double effUp   = CertificationVerdict.EffectiveThroughputFloorMbps(upCapBps, t.EffectiveThroughputUpFailMbps);
        // Rows merge only when both floors are enabled, their effective values agree within 0.05
        // Mbps, and the caps are identical. For example, 100 and 100 Mbps with equal caps gives a
        // single "MIN THROUGHPUT" row.
        bool floorMatch = t.ThroughputFailMbps > 0 && t.EffectiveThroughputUpFailMbps > 0 &&
                          Math.Abs(effDown - effUp) < 0.05 &&
                          downCapBps == upCapBps;
        if (floorMatch)
            criteria.Add(("MIN THROUGHPUT", FloorText(effDown, t.ThroughputFailMbps)));
        else
        {
            // A floor of zero or less means the check is off, so its row is left out.
            if (t.ThroughputFailMbps > 0)
                criteria.Add(("MIN THROUGHPUT ↓", FloorText(effDown, t.ThroughputFailMbps)));
            if (t.EffectiveThroughputUpFailMbps > 0)
                criteria.Add(("MIN THROUGHPUT ↑", FloorText(effUp, t.EffectiveThroughputUpFailMbps)));
        }
        // Bufferbloat and retransmit rows appear only when their thresholds are positive.
        if (t.BufferbloatFailMs > 0)
            criteria.Add(("BUFFERBLOAT THRESHOLD", $"{t.BufferbloatFailMs}ms"));
        if (t.RetransFailPct > 0)
            criteria.Add(("RETRANSMIT THRESHOLD", $"{t.RetransFailPct}%"));

        // Each criterion is a label and value pair; the index adds top padding to the first row
        // only.
        foreach (var (i, criterion) in criteria.Select((x, i) => (i, x)))
        {
            col.Item()
                .PaddingTop(i == 0 ? 4 : 0)
                .BorderBottom(0.5f).BorderColor(c.DividerColor)
                .PaddingVertical(3)
                .Row(row =>
                {
                    row.RelativeItem(1).AlignMiddle()
                        .Text(criterion.Label).FontSize(7).FontColor(c.TextMuted).LetterSpacing(0.04f);
                    row.ConstantItem(90).AlignRight().AlignMiddle()
                        .Text(criterion.Value).FontSize(9).Bold().FontColor(c.TextDark);
                });
        }
    }

    /// <summary>
    /// Requires at least one result, because results[0] supplies the throughput figures. The grade
    /// comes from every result that carries a grade.
    /// </summary>
    private static void RenderHeroBanner(ColumnDescriptor col, List<TestResult> results,
        double lossThreshold, int corruptThreshold, double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, ReportColors c) {
        var primaryResult = results[0];
        // Average throughput
        double avgBps = primaryResult.Direction == TestDirection.Bidirectional && primaryResult.Samples.Count > 0
            ? primaryResult.Samples.Average(s => s.BitsPerSecond)
            : primaryResult.AverageBitsPerSecond;

        // Use only the worst grade (by score) across all sub-tests
        double worstScore = results.Where(r => !string.IsNullOrEmpty(r.NetworkQualityGrade)).Select(r => r.NetworkQualityScore).DefaultIfEmpty(0).Min();
        // The grade letter comes from the lowest-scoring graded result, so scores of 82 and 64
        // show the grade of the 64 result. OrderBy keeps list order on ties.
        string worstGrade = results.Where(r => !string.IsNullOrEmpty(r.NetworkQualityGrade)).OrderBy(r => r.NetworkQualityScore).FirstOrDefault()?.NetworkQualityGrade ?? "";
        bool hasGrade = !string.IsNullOrEmpty(worstGrade);
        string gradeColor = ScoreToColor(worstScore);

        col.Item().PaddingTop(5).Container().Background(c.HeroBg).Padding(14).Column(hero =>
        {
            hero.Item().Row(heroRow =>
            {
                // Speed Grade badge (left) — circular SVG
                if (hasGrade)
                {
                    // The 100-point badge column exists only when a grade is present; otherwise
                    // the throughput column takes the full width.
                    heroRow.ConstantItem(100).AlignCenter().AlignMiddle().Column(gradeCol =>
                    {
                        // Circular grade badge
                        var svg = $@"<svg xmlns=""http://www.w3.org/2000/svg"" viewBox=""0 0 72 72"">
  <circle cx=""36"" cy=""36"" r=""34"" fill=""{gradeColor}""/>
  <text x=""36"" y=""49"" text-anchor=""middle"" font-family=""Arial, sans-serif"" font-size=""36"" font-weight=""bold"" fill=""white"">{worstGrade}</text>
</svg>";
                        gradeCol.Item().AlignCenter().Width(72).Height(72).Svg(svg);
                        // The score is rounded to a whole number, e.g. 63.6 prints as "64/100".
                        gradeCol.Item().AlignCenter().PaddingTop(4).Text($"{worstScore:F0}/100").FontSize(9).FontColor(c.TextLight);
                    });
                }

                // Throughput: big number + range (right of grade, or full width when no grade)
                heroRow.RelativeItem().PaddingLeft(hasGrade ? 16 : 0).AlignMiddle().Column(thruCol =>
                {
                    thruCol.Item().Text("AVERAGE THROUGHPUT").FontSize(9).FontColor(c.TextMuted).LetterSpacing(0.1f);
                    thruCol.Item().PaddingTop(2).Text(FormatBps(avgBps)).FontSize(36).Bold().FontColor(c.Primary);
                    // Min and max come from the result's own fields unless the test is
                    // bidirectional with samples, where they are recomputed from the sample rates.
                    double minBps = primaryResult.MinBitsPerSecond, maxBps = primaryResult.MaxBitsPerSecond;
                    if (primaryResult.Direction == TestDirection.Bidirectional && primaryResult.Samples.Count > 0)
                    {
                        var vals = primaryResult.Samples.Select(s => s.BitsPerSecond).ToList();
                        // The cast to long drops any fractional bits per second from the sample
                        // extremes.
                        minBps = (long)(vals.Count > 0 ? vals.Min() : 0);
                        maxBps = (long)(vals.Count > 0 ? vals.Max() : 0);
                    }
                    thruCol.Item().PaddingTop(4).Text(t => {
                        t.Span("Min: " + FormatBps(minBps)).FontSize(9).FontColor(c.TextLight);
                        t.Span("  |  ").FontSize(9).FontColor(c.MutedLighter);
                        t.Span("Max: " + FormatBps(maxBps)).FontSize(9).FontColor(c.TextLight);
                        t.Span("  |  ").FontSize(9).FontColor(c.MutedLighter);
                        // The total byte count always comes from the first result, whatever the
                        // direction.
                        t.Span("Total: " + FormatBytes(primaryResult.TotalBytes)).FontSize(9).FontColor(c.TextLight);
                    });
                });
            });

            // Grade reason line
            if (hasGrade)
            {
                hero.Item().PaddingTop(10).LineHorizontal(0.5f).LineColor(c.DividerColor);
                // The breakdown under the divider is drawn only alongside the badge; it receives
                // the same thresholds as the quality summary except the loss-warn and corrupt-warn
                // ones.
                RenderGradeBreakdown(hero, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, c);
            }
        });
    }
}
