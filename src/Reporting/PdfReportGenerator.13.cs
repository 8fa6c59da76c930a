using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

using SkiaSharp;
using OxyPlot.SkiaSharp;
using OxyPlot.Legends;
using QuestColors = QuestPDF.Helpers.Colors;

namespace SpeedTest.Reporting;
public static partial class PdfReportGenerator
{
    private static void ComposeContent(QuestPDF.Fluent.ColumnDescriptor col)
    {
        col.Spacing(4);

        // ════════════════════════════════════════════════════════════════════════
        // CONTENT
        // ════════════════════════════════════════════════════════════════════════
        if (isCertification)
        {
            // ── Certification layout: PASS/FAIL banner + KPIs + punch list ──
            var config0 = configs[0];
            // The first non-blank source address among the results is used. It is an empty string
            // when none has one.
            var sourceAddr = results.Select(r => r.SourceAddress).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
            col.Item().PaddingTop(8).Container().Border(0).Background(c.TileBg)
                .Row(row =>
                {
                    // PASS/FAIL verdict banner computed from the user's configured
                    // Certification thresholds (resolved from the schedule route's
                    // baseline preset, or the literal preset when run directly from
                    // a results folder). Displayed at the very top of the report so
                    // an inspector can recognise the outcome immediately.
                    void Banner(string overall, QuestPDF.Infrastructure.Color bgColor, QuestPDF.Infrastructure.Color textColor, string subtitle)
                    {
                        row.RelativeItem().Background(bgColor).Padding(10).Column(line =>
                        {
                            line.Item().Text("OVERALL: " + overall).FontSize(16).Bold().FontColor(textColor);
                            line.Item().PaddingTop(2).Text(subtitle).FontSize(8.5f).FontColor(textColor);
                        });
                    }

                    string PassFailSummary()
                    {
                        var parts = new List<string>();
                        // The six threshold entries are listed in a fixed order that sets the
                        // order of the summary text.
                        foreach (var (lbl, t) in new (string Label, TestCfg Cfg)[]
                        {
                            ("TCP",     certThresholds.TCP),
                            ("TCP Rev", certThresholds.TCPReverse),
                            ("TCP Bidi",certThresholds.TCPBidir),
                            ("UDP",     certThresholds.UDP),
                            ("UDP Rev", certThresholds.UDPReverse),
                            ("UDP Bidi",certThresholds.UDPBidir),
                        })
                        {
                            // A test that is not required shows "n/a" whatever its Pass flag
                            // holds.
                            string r = t.Required ? (t.Pass ? "PASS" : "FAIL") : "n/a";
                            parts.Add($"{lbl}: {r}");
                        }
                        // Example output: "TCP: PASS  ·  TCP Rev: n/a  ·  …", with one entry per
                        // threshold.
                        return string.Join("  ·  ", parts);
                    }

                    // Order matters: a null verdict shows PENDING, and the executed-versus-planned
                    // check runs before Pass is read, so a partial run is always shown as
                    // INCOMPLETE and never as PASS or FAIL.
                    if (verdict == null)
                        Banner("PENDING", c.DarkTile, QuestColors.White, "Awaiting final test before verdict can be computed.");
                    else if (verdict.TestsExecuted < verdict.TotalTestsPlanned)
                        Banner("INCOMPLETE", c.DarkTile, QuestColors.White, $"Aborted on {verdict.TestsExecuted}/{verdict.TotalTestsPlanned} — {verdict.FailedTests} of {verdict.TestsExecuted} test(s) below certification thresholds");
                    else if (verdict.Pass)
                        Banner("PASS", c.PassGreen, QuestColors.White, $"{PassFailSummary()} — {verdict.PassedTests}/{verdict.TotalTestsPlanned} test(s) meet certification thresholds");
                    else
                        Banner("FAIL", c.FailRed, QuestColors.White, $"{PassFailSummary()} — {verdict.FailedTests}/{verdict.TotalTestsPlanned} test(s) below certification thresholds");
                });

            // Summary section header
            col.Item()
                .PaddingTop(12)
                .Text("OVERALL QUALITY SUMMARY")
                .FontSize(13)
                .Bold()
                .FontColor(c.Primary);

            RenderQualitySummary(col, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, lossWarn, corruptWarn, c);

            // Test results overview table
            col.Item()
                .PaddingTop(12)
                .Text("TEST RESULTS OVERVIEW")
                .FontSize(13)
                .Bold()
                .FontColor(c.Primary);

            col.Item().PaddingTop(4).Table(table =>
            {
                // compact name, so the numeric columns get real width
                table.ColumnsDefinition(columns =>
                {
                    // Fourteen fixed columns. The header and every data row each emit exactly
                    // fourteen cells in this order, so adding or removing a cell needs a matching
                    // column change here.
                    columns.ConstantColumn(160);
                    columns.ConstantColumn(48);
                    columns.ConstantColumn(48);
                    columns.ConstantColumn(70);
                    columns.ConstantColumn(70);
                    columns.ConstantColumn(48);
                    columns.ConstantColumn(36);
                    // This column has zero width, but its header and data cells are still emitted
                    // so that the cell count per row stays at fourteen.
                    columns.ConstantColumn(0);
                    columns.ConstantColumn(48);
                    columns.ConstantColumn(44);
                    columns.ConstantColumn(38);
                    columns.ConstantColumn(38);
                    columns.ConstantColumn(42);
                    columns.ConstantColumn(50);
                });

                table.Header(header =>
                {
                    header.Cell().Background(c.Primary).Padding(5).Text("Test").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).Text("Dir").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Throughput").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Jitter").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Latency").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Loss").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("TW").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("MSS").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("RWND").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("CWND").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Retx").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("RTT").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("varRTT").FontSize(7).FontColor(c.White).Bold();
                    header.Cell().Background(c.Primary).Padding(5).Text("Method").FontSize(7).FontColor(c.White).Bold();
                });

                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    var config = configs[i];
                    var testNum = i + 1;

                    // Normal direction reads "Up" only for iPerf3. Other methods get "Up+TCP".
                    // Reverse is "Down", and anything else is "Bi-Dir".
                    string certDir = result.Direction == TestDirection.Normal ? (result.Method == MonitoringMethod.Iperf3 ? "Up" : "Up+TCP") : (result.Direction == TestDirection.Reverse ? "Down" : "Bi-Dir");
                    // The arrow prefix follows the same split as certDir. Non-iPerf3 Normal runs
                    // get "↑+↓ ".
                    string tpPrefix = result.Direction == TestDirection.Reverse ? "↓ " : (result.Direction == TestDirection.Bidirectional ? "↔ " : (result.Method == MonitoringMethod.Iperf3 ? "↑ " : "↑+↓ "));

                    // Row shading alternates on the 1-based test number, so the first row uses
                    // WhiteBg. The name falls back to the protocol when the config has none.
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).Text(config.Name ?? result.Protocol.ToString()).FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text(certDir).FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text(tpPrefix + result.AvgMbps.ToString("F1")).FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text($"{result.AvgJitter:F1} ms").FontSize(7);
                    // MaximumLatency is multiplied by 1000 for display. A value of 0.0123 prints
                    // as 12.3.
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text($"{result.MaximumLatency * 1000:F1}").FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text($"{result.PacketLossPercent:F1}%").FontSize(7);
                    // Windows under 1000 bytes print in bytes, and larger ones in units of 1024
                    // with no decimals. 999 gives "999B", 1000 gives "1K" and 65535 gives "64K".
                    // Zero or less prints as a dash.
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text(result.MinTWndSeen > 0 ? (result.MinTWndSeen < 1000 ? $"{result.MinTWndSeen}B" : $"{result.MinTWndSeen / 1024.0:F0}K") : "—").FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text(result.MinMSS > 0 ? $"{result.MinMSS}" : "—").FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text(FormatRateM(result.AvgRwnd)).FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text(FormatRateM(result.AvgCwnd)).FontSize(7);

                    // Retransmits are summed from the per-sample counts here. An empty sample list
                    // gives 0.
                    int totalRetransmits = result.Samples.Sum(s => s.Retransmits);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text(totalRetransmits.ToString()).FontSize(7);

                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text($"{result.AvgRtt:F1} ms").FontSize(7);
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).AlignCenter().Text($"{result.AvgVarRtt:F1} ms").FontSize(7);

                    // Both TCP connect variants share one label. Any method not listed falls back
                    // to its enum name.
                    var methodStr = result.Method switch
                    {
                        MonitoringMethod.Native => "Native",
                        MonitoringMethod.TcpConnect => "TCP Connect",
                        MonitoringMethod.TcpConnectServer => "TCP Connect",
                        MonitoringMethod.Iperf3 => "iPerf3",
                        MonitoringMethod.BrowserMitm => "Web",
                        MonitoringMethod.IcmpPing => "Pings",
                        _ => result.Method.ToString()
                    };
                    table.Cell().Background(testNum % 2 == 0 ? c.TileAlt : c.WhiteBg).Padding(5).Text(methodStr).FontSize(7);
                }
            });

            // Per-Test Results
            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                var config = configs[i];
                var testNum = i + 1;

                // Each test's status is recomputed from certThresholds. It does not come from the
                // overall verdict object.
                var passStatus = CertificationVerdict.IsTestPass(result, certThresholds) ? "PASS" : "FAIL";

                // Every per-test section starts on a new page.
                col.Item().PageBreak();

                // Minimal test name header without gap or pass/fail badge
                col.Item().PaddingTop(5).Row(row =>
                {
                    string dirAbbrev = result.Direction == TestDirection.Normal ? (result.Method == MonitoringMethod.Iperf3 ? "Up" : "Up+TCP") : (result.Direction == TestDirection.Reverse ? "Down" : "Bi-Dir");

                    // The denominator is fixed at 6 and does not come from results.Count.
                    row.RelativeItem().Text($"Test {testNum}/6: {result.Protocol} {result.Direction} ({dirAbbrev})")
                       .FontSize(14)
                       .Bold()
                       .FontColor(c.Primary);
                });

                col.Item().PaddingTop(4).Table(table =>
                {
                    table.ColumnsDefinition(columns => {
                        columns.RelativeColumn(3);
                        columns.RelativeColumn(1);
                    });

                    table.Cell().ColumnSpan(2).Background(c.Primary).Padding(5).Text($"{result.Protocol} {result.Direction} Results: {passStatus}")
                        .FontSize(9).FontColor(c.White).Bold();

                    table.Cell().Background(c.TileAlt).Padding(4).Text("Method").FontSize(8).Bold();
                    table.Cell().Background(c.TileAlt).Padding(4).AlignRight().Text(result.Method.ToDisplayName()).FontSize(8);

                    table.Cell().Background(c.WhiteBg).Padding(4).Text("Direction").FontSize(8).Bold();
                    table.Cell().Background(c.WhiteBg).Padding(4).AlignRight().Text(result.Direction.ToString()).FontSize(8);

                    table.Cell().Background(c.TileAlt).Padding(4).Text("Average Throughput").FontSize(8).Bold();
                    table.Cell().Background(c.TileAlt).Padding(4).AlignRight().Text($"{result.AvgMbps:F1} Mbps").FontSize(8);

                    table.Cell().Background(c.WhiteBg).Padding(4).Text("Peak Throughput").FontSize(8).Bold();
                    table.Cell().Background(c.WhiteBg).Padding(4).AlignRight().Text($"{result.MaxMbps:F1} Mbps").FontSize(8);

                    // Protocol-specific rows
                    if (result.Protocol == TestProtocol.TCP)
                    {
                        table.Cell().Background(c.TileAlt).Padding(4).Text("Retransmits").FontSize(8).Bold();
                        int totalRetransmits = result.Samples.Sum(s => s.Retransmits);
                        table.Cell().Background(c.TileAlt).Padding(4).AlignRight().Text($"{totalRetransmits}").FontSize(8);
                    }
                    else
                    {
                        // UDP: Show latency and packet loss
                        table.Cell().Background(c.TileAlt).Padding(4).Text("Latency (Avg/Max)").FontSize(8).Bold();
                        table.Cell().Background(c.TileAlt).Padding(4).AlignRight().Text($"{result.AvgLatency * 1000:F1} ms / {result.MaximumLatency * 1000:F1} ms").FontSize(8);

                        table.Cell().Background(c.WhiteBg).Padding(4).Text("Packet Loss").FontSize(8).Bold();
                        // This is an unweighted mean of the per-sample loss percentages. It is 0
                        // when there are no samples, which keeps Average from throwing on an empty
                        // list.
                        double avgLoss = result.Samples.Count > 0 ? result.Samples.Average(s => s.PacketLossPercent) : 0;
                        table.Cell().Background(c.WhiteBg).Padding(4).AlignRight().Text($"{avgLoss:F2}%").FontSize(8);
                    }
                });

                // Thresholds are passed in this order, latency before loss. Keep it in step with
                // RenderTestResults' parameter order.
                RenderTestResults(col, result, config,
                                  latencyThreshold, lossThreshold, c);

                // The chart lists are indexed in step with results but may be shorter or hold
                // nulls. Each image is drawn only when both checks pass.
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

            // configs[0] is read here, and later for the packet warning and the pattern reference,
            // so configs must hold at least one entry.
            var config0 = configs[0];
            var sourceAddr = results.Select(r => r.SourceAddress).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "";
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

                // This lists the upper-cased protocol of every test that fails its certification
                // check, comma-separated.
                string failedTests = string.Join(", ", results
                    .Where((r, i) => !CertificationVerdict.IsTestPass(r, certThresholds))
                    .Select(r => r.Protocol.ToString().ToUpper()));

                // The monitoring banner shows PASS when at least one test passes. FAIL is shown
                // only when none do.
                if (results.Any(r => CertificationVerdict.IsTestPass(r, certThresholds)))
                    Banner("PASS", c.PassGreen, QuestColors.White, "Test Results mostly meet certification thresholds.");
                else
                    Banner("FAIL", c.FailRed, QuestColors.White, $"{failedTests} Test{(failedTests.Contains(',') ? "s" : "")} Result{(failedTests.Contains(',') ? "s" : "")} below certification thresholds");
            });

            // Page break before detailed per-test results
            col.Item().PageBreak();

            for (int i = 0; i < results.Count; i++)
            {
                var result = results[i];
                string protoStr = result.Protocol.ToString();
                string suffix = result.Direction == TestDirection.Bidirectional ? " (Bidirectional)" : "";
                // Only bidirectional runs get a suffix. Normal and Reverse tests share the plain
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

        // ── Small Packet Warning ────────────────────────────────────────
        var hasIperfResults = results.Any(r => r.Method == MonitoringMethod.Iperf3);
        // The warning appears only when some result used iPerf3 and the first config's packet size
        // is under 1000 bytes. Only configs[0] is checked.
        if (hasIperfResults && configs[0].PacketSize < 1000)
        {
            col.Item().PaddingTop(10).Container()
               .Background(c.TileBg)
               .Border(1).BorderColor(c.WarnOrange)
               .Padding(8)
               .Column(warnCol =>
               {
                   if (configs[0].PacketSize < 1000)
                       warnCol.Item().Text($"• Packet Size is set to {configs[0].PacketSize} B. Drastically reduces overall achievable network throughput due to per-packet protocol overhead.")
                         .FontSize(8).FontColor(QuestColors.Red);

               });
        }

        // ── Issues & Recommendations ────────────────────────────────────
        // Issues, recommendations and full metrics are NOT included in certification reports.
        if (!isCertification)
        {
        // Issues are deduplicated by their Issue value across all tests, and the first occurrence
        // is kept.
        var allIssues = results.SelectMany(r => AnalyzeIssues(r)).GroupBy(i => i.Issue).Select(g => g.First()).ToList();
        // The worst test is the one with the lowest average Mbps. First() throws on an empty list,
        // so results must not be empty here.
        var worstResult = results.OrderBy(r => r.AvgMbps).First();

        // Recommendations are generated from that single worst test only, which the section
        // heading states.
        var recommendations = GenerateRecommendations(worstResult, latencyWarn);

        // ── Analysis & Recommendations ──────────────────────────────────────
        col.Item().PageBreak();
        if (allIssues.Count > 0)
        {
            col.Item().Column(analysis =>
            {
            });
        }

        if (recommendations.Count > 0)
        {
            // ShowEntire keeps the recommendation block on one page and does not let it split.
            col.Item().ShowEntire().Column(analysis =>
            {
                analysis.Item().PaddingBottom(4).Text("RECOMMENDATIONS (Based on worst-performing test)").FontSize(11).Bold().FontColor(c.Primary);
                foreach (var rec in recommendations)
                    analysis.Item().PaddingLeft(10).Text("• " + rec).FontSize(9).FontColor(c.TextMed);
            });
        }

        // Test method details
        col.Item().PaddingTop(10).Text("FULL METRICS").FontSize(11).Bold().FontColor(c.Primary);


        for (int i = 0; i < results.Count; i++)
        {
            // The index is copied to a local so the lambda captures this iteration's value.
            var miLocal = i;
            col.Item().ShowEntire().Column(methodCol =>
            {
                var result = results[miLocal];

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
                        // Header: method name + quality badge
                        card.Item().Row(header =>
                        {
                            header.RelativeItem().Text(result.Method.ToDisplayName())
                                .FontSize(11).Bold().FontColor(c.Primary);
                            // The badge shows the test's 1-based position, always on a green
                            // background.
                            header.AutoItem().AlignRight().Width(50).AlignCenter().Background(c.GoodGreen).Padding(3).Text($"#{miLocal + 1}").Bold().FontSize(11).FontColor(c.White);
                        });

                        // Direction pill: aggregates from Normal + Reverse on Mbps-side on Iperf3/Bidirectional
                        if (result.Method == MonitoringMethod.Iperf3 && result.Direction == TestDirection.Bidirectional)
                        {
                            card.Item().PaddingTop(4).Row(dirRow =>
                            {
                                dirRow.AutoItem().Text("UPLOAD ").FontSize(8).FontColor(c.TextLight);
                                dirRow.AutoItem().Text("↑").Bold().FontSize(9).FontColor(c.PassGreen);
                                dirRow.AutoItem().Text($"  {result.AvgUploadMbps:F1} Mbps").FontSize(8).Bold().FontColor(c.TextDark);
                                dirRow.AutoItem().Text("    DOWNLOAD ").FontSize(8).FontColor(c.TextLight);
                                dirRow.AutoItem().Text("↓").Bold().FontSize(9).FontColor(c.Accent);
                                dirRow.AutoItem().Text($"  {result.AvgDownloadMbps:F1} Mbps").FontSize(8).Bold().FontColor(c.TextDark);
                            });
                        }
                        else if (result.Method == MonitoringMethod.Iperf3 && result.Direction == TestDirection.Reverse)
                        {
                            card.Item().PaddingTop(4).Row(dirRow =>
                            {
                                dirRow.AutoItem().Text("↓ DOWNLOAD ").FontSize(8).FontColor(c.TextLight);
                                dirRow.AutoItem().Text($"{result.AvgMbps:F1} Mbps").FontSize(8).Bold().FontColor(c.TextDark);
                            });
                        }

                        // Configuration row (duration + thresholds — direction is in the pill above)
                        card.Item().PaddingTop(6).Row(metricsRow =>
                        {
                            metricsRow.RelativeItem().Text($"Duration: {result.Duration:hh\\:mm\\:ss}").FontSize(7.5f).FontColor(c.TextMed);
                            metricsRow.RelativeItem().Text($"Latency Threshold: {latencyThreshold}ms").FontSize(7.5f).FontColor(c.TextMed);
                            metricsRow.RelativeItem().Text($"Loss Threshold: {lossThreshold}%").FontSize(7.5f).FontColor(c.TextMed);
                        });

                        // Throughput row
                        card.Item().PaddingTop(2).Row(tpRow =>
                        {
                            tpRow.RelativeItem().Text($"Average Throughput: {result.AvgMbps:F1} Mbps").FontSize(8).Bold().FontColor(c.TextDark);
                            tpRow.RelativeItem().Text($"Peak Throughput: {result.MaxMbps:F1} Mbps").FontSize(8).Bold().FontColor(c.TextDark);
                        });

                        // Protocol-specific rows
                        if (result.Protocol == TestProtocol.TCP)
                        {
                            card.Item().Row(tcpRow =>
                            {
                                // This reads the result-level Retransmits field, not the
                                // per-sample sum used in the overview table.
                                tcpRow.RelativeItem().Text($"Total Retransmits: {result.Retransmits}").FontSize(8).FontColor(c.TextDark);
                                tcpRow.RelativeItem().Text($"Check Phone Link offload: adb shell dumpsys wifi | grep -i offload").FontSize(8).FontColor(c.TextMed);
                            });
                        }
                        else
                        {
                            card.Item().Row(udpRow =>
                            {
                                udpRow.RelativeItem().Text($"Latency (Avg/Max): {result.AvgLatency * 1000:F1} / {result.MaximumLatency * 1000:F1} ms").FontSize(8).FontColor(c.TextDark);
                                // Loss uses the same unweighted per-sample mean as the per-test
                                // table, with 0 when there are no samples.
                                udpRow.RelativeItem().Text($"Packet Loss: {(result.Samples.Count > 0 ? result.Samples.Average(s => s.PacketLossPercent) : 0):F2}%").FontSize(8).FontColor(c.TextDark);
                                udpRow.RelativeItem().Text($"Corrupt Packets: {result.Samples.Sum(s => s.CorruptPackets)}").FontSize(8).FontColor(c.TextDark);
                            });
                        }

                        // Extended Diagnostics row
                        card.Item().Row(diagRow =>
                        {
                            // Only negative values print a dash here, so a zero window prints
                            // "0B". The overview table dashes anything not above zero.
                            diagRow.RelativeItem().Text($"Min TWnd: {(result.MinTWndSeen < 0 ? "—" : (result.MinTWndSeen < 1000 ? result.MinTWndSeen + "B" : (result.MinTWndSeen / 1024.0).ToString("F0") + "K"))}").FontSize(8).FontColor(c.TextDark);
                            // As above, only negative MSS is dashed, and zero prints as "0".
                            diagRow.RelativeItem().Text($"Min MSS: {(result.MinMSS < 0 ? "—" : result.MinMSS.ToString())}").FontSize(8).FontColor(c.TextDark);
                            diagRow.RelativeItem().Text($"Avg RTT: {result.AvgRtt:F1}ms").FontSize(8).FontColor(c.TextDark);
                            diagRow.RelativeItem().Text($"Avg VarRTT: {result.AvgVarRtt:F2}ms").FontSize(8).FontColor(c.TextDark);
                        });

                    });
            });
        }
        }

        // Certification block — punch list + acknowledgement.
        // Only present for Certification reports.
        if (isCertification)
        {
            // The punch list always starts on a fresh page.
            col.Item().PageBreak();

            col.Item().PaddingTop(8).Text("PUNCH LIST").FontSize(13).Bold().FontColor(c.Primary);
            var punchItems = BuildCertificationPunchList(results, lossThreshold, corruptThreshold,
                latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, certThresholds);
            col.Item().PaddingTop(6).Table(jt =>
            {
                jt.ColumnsDefinition(cd =>
                {
                    cd.ConstantColumn(40); // Severity
                    cd.ConstantColumn(160); // Metric
                    cd.RelativeColumn(3);  // Detail
                });

                jt.Header(hdr =>
                {
                    hdr.Cell().Background(c.DarkTile).Padding(5).Text("Sev").FontSize(9).Bold().FontColor(c.White);
                    hdr.Cell().Background(c.DarkTile).Padding(5).Text("Item").FontSize(9).Bold().FontColor(c.White);
                    hdr.Cell().Background(c.DarkTile).Padding(5).Text("Detail").FontSize(9).Bold().FontColor(c.White);
                });

                for (int j = 0; j < punchItems.Count; j++)
                {
                    var pi = punchItems[j];
                    // Even-indexed punch rows get the tile background, starting with the first
                    // row.
                    var bg = (j % 2 == 0) ? c.TileBg : c.WhiteBg;
                    // Severity colour: CRITICAL is red, WARNING is orange, and any other value
                    // uses the medium text colour.
                    var sevColor = pi.Severity == "CRITICAL" ? c.FailRed : (pi.Severity == "WARNING" ? c.WarnOrange : c.TextMed);

                    jt.Cell().Background(bg).Padding(5).Text(pi.Severity).FontSize(8.5f).Bold().FontColor(sevColor);
                    jt.Cell().Background(bg).Padding(5).Text(pi.Metric).FontSize(8.5f).FontColor(c.TextDark);
                    jt.Cell().Background(bg).Padding(5).Text(pi.Detail).FontSize(8.5f).FontColor(c.TextMed);
                }
            });

            col.Item().PaddingTop(20).LineHorizontal(1).LineColor(c.DividerColor);
            col.Item().PaddingTop(12).PaddingHorizontal(16).Text("Both parties acknowledge that the above test results have been reviewed and accepted as an accurate representation of network performance at the time of testing.")
                .FontSize(9).Italic().LineHeight(1.4f).FontColor(c.TextMed);

            // Only an inspector signature block is drawn, even though the text above refers to
            // both parties.
            col.Item().PaddingTop(16).Row(row =>
            {
                row.RelativeItem().Column(block =>
                {
                    block.Item().ShowEntire().Text("INSPECTOR").FontSize(8.5f).FontColor(c.TextMuted);
                    block.Item().ShowEntire().PaddingTop(14).LineHorizontal(1f);
                    block.Item().ShowEntire().PaddingTop(8).Text("Signature").FontSize(8).FontColor(c.TextLight);
                });
            });
        }

        // The configuration, pattern reference and sample data come after the layout-specific
        // content, so both report types include them.
        col.Item().ShowEntire().Column(ComposeTestConfiguration);

        col.Item().PaddingTop(8).Text("DATA PATTERN REFERENCE").FontSize(9).Bold().FontColor(c.Primary);
        // The pattern reference describes only the first config's data pattern.
        col.Item().Text(GetPatternReference(configs[0].DataPattern)).FontSize(7.5f).FontColor(c.TextLight);

        // Sample data always starts on a new page.
        col.Item().PageBreak();
        col.Item().PaddingTop(10).Text("SAMPLE DATA").FontSize(13).Bold().FontColor(c.Primary);
        for (int idx = 0; idx < results.Count; idx++)
        {
            var result = results[idx];
            // Results with no samples get no heading and no table at all.
            if (result.Samples.Count == 0) continue;

            // Pick the largest grouping that still keeps the table to a
            // manageable size — ~60 rows max per block.
            var (tableRows, interval) = GetTableSamples(result.Samples);
            var tableOmitSeconds = configs[idx].OmitSeconds;

            // A label is added only when there are several results. A single result's table stands
            // alone.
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

            col.Item().PaddingTop(2).Text("Each row aggregates " + FormatInterval(interval) + " of samples: average throughput with min–max range.")
               .FontSize(7.5f).FontColor(c.TextLight).Italic();
            var isUdp = result.Protocol == TestProtocol.UDP;
            // Bidirectional TCP/UDP runs all three streams concurrently — Normal-only/Reverse-only/Both
            // collapses Up and Down into one Mbps cell, silently undercounting the real ~2x throughput.
            bool isBidir = result.Direction == TestDirection.Bidirectional;
            var latencyHeader = "Latency (ms)";

            if (isBidir)
            {
                // Two parallel-streams matrices: one for upload (columns), one for download (columns),
                // each with its own retransmit/CWND/RWND/jitter so TCP per-stream completeness is preserved.
                var uploadRows   = tableRows.Where(r => r.U >= 0).ToList();
                var downloadRows = tableRows.Where(r => r.D >= 0).ToList();
                var panels = new (string Label, List<TableBucket> Rows)[]
                {
                    ("Upload",   uploadRows),
                    ("Download", downloadRows),
                };

                foreach (var (dirLabel, dirRows) in panels)
                {
                    // A direction with no rows gets neither a heading nor a table.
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
                        const float tsW = 45, thrW = 50, lossW = 38, latW = 38, rttW = 38, vRttW = 44, mssW = 38, retxW = 38,
                                    rwndW = 47, cwndW = 47, twndW = 38, jitW = 38;
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(tsW);   // Timestamp
                            columns.ConstantColumn(thrW);  // Thrpt * 2 (avg, min, max Mbps)
                            columns.ConstantColumn(lossW); // Pkt Loss
                            columns.ConstantColumn(latW);  // Latency
                            columns.ConstantColumn(rttW);  // RTT
                            columns.ConstantColumn(vRttW); // VarRTT
                            columns.ConstantColumn(mssW);  // MSS
                            columns.ConstantColumn(retxW); // Retx
                            columns.ConstantColumn(rwndW); // RWND
                            columns.ConstantColumn(cwndW); // CWND
                            columns.ConstantColumn(twndW); // TWnd
                            columns.ConstantColumn(jitW);  // Jitter
                        });

                        table.Header(header =>
                        {
                            header.Cell().Background(c.Primary).Padding(5).Text("Timestamp").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text($"{dirLabel} Mbps").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("Pkt Loss").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("Latency").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("RTT").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("vRTT").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("MSS").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("Retx").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("RWND").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("CWND").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("TWnd").FontSize(8).FontColor(c.White).Bold();
                            header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("Jitter").FontSize(8).FontColor(c.White).Bold();
                        });

                        // Twelve columns, and each row emits twelve cells in this order.
                        for (int rIdx = 0; rIdx < dirRows.Count; rIdx++)
                        {
                            var r = dirRows[rIdx];
                            // Rows at an even index use TileAlt and odd ones WhiteBg.
                            bool grayRow = (rIdx & 1) == 1;

                            double thr              = dirLabel == "Upload" ? r.U : r.D;
                            // A DL of 0 marks a single-sample bucket. In that case avg, low and
                            // high all use the raw value and the range line is blank. Null
                            // per-direction aggregates also fall back to the raw value.
                            double thrAvg = r.DL == 0 ? thr : (dirLabel == "Upload" ? (r.UAvg ?? thr) : (r.DAvg ?? thr));
                            double thrLow = r.DL == 0 ? thr : (dirLabel == "Upload" ? (r.UL ?? thr) : (r.DL ?? thr));
                            // The high value checks DH, not DL, when deciding whether to fall
                            // back.
                            double thrHigh = r.DH == 0 ? thr : (dirLabel == "Upload" ? (r.UH ?? thr) : (r.DH ?? thr));
                            int retx                = dirLabel == "Upload" ? r.Retx : 0; // Retx lives on Client->Server (Normal); Reverse has no separate TCP info
                            // A negative loss value means not measured and prints as a dash.
                            var lossCell            = r.Loss < 0 ? "—" : $"{r.Loss:F1}%";
                            // Latency is printed only when jitter is non-negative. A negative
                            // jitter dashes both cells.
                            var latStr              = r.Jit >= 0 ? $"{r.Lat:F1} ms" : "—";

                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).Text(r.TsStr).FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Column(thrCol =>
                            {
                                thrCol.Item().AlignRight().Text($"{thrAvg:F1}").FontSize(7.5f);
                                thrCol.Item().AlignRight().Text(r.DL == 0 ? "" : $"{thrLow:F1} – {thrHigh:F1}").FontSize(5.5f).FontColor(c.TextLight);
                            });
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(lossCell).FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(latStr).FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.Rtt > 0 ? $"{r.Rtt:F1} ms" : "—").FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.VRtt > 0 ? $"{r.VRtt:F1} ms" : "—").FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.Mss > 0 ? $"{r.Mss}" : "—").FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text($"{retx}").FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text($"{r.Rwnd}").FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text($"{r.Cwnd}").FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.Twnd > 0 ? (r.Twnd < 1000 ? $"{r.Twnd}B" : $"{r.Twnd / 1024.0:F0}K") : "—").FontSize(7.5f);
                            table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.Jit >= 0 ? $"{r.Jit:F2} ms" : "—").FontSize(7.5f);
                        }
                    });
                }
            }
            else
            {
                // Any non-Normal direction reaching here is shown as Download.
                var dirLabel = result.Direction == TestDirection.Normal ? "Upload" : "Download";
                var arrow = result.Direction == TestDirection.Normal ? "↑" : "↓";
                var arrowColor = result.Direction == TestDirection.Normal ? c.PassGreen : c.Accent;

                col.Item().PaddingTop(4).Row(headRow =>
                {
                    headRow.AutoItem().Text(arrow).Bold().FontSize(11).FontColor(arrowColor);
                    headRow.AutoItem().PaddingLeft(4).Text(dirLabel + " history").Bold().FontSize(10).FontColor(c.TextDark);
                });

                col.Item().Table(table =>
                {
                    // Thrpt is avg + low–high merged in one cell.
                    const float tsW = 45, thrW = 50, lossW = 38, latW = 38, rttW = 38, vRttW = 44, mssW = 38, retxW = 38,
                                rwndW = 47, cwndW = 47, twndW = 38, jitW = 38;
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(tsW);     // Timestamp
                        columns.ConstantColumn(thrW);    // Thrpt * 2 (avg, min, max Mbps)
                        columns.ConstantColumn(lossW);    // Pkt Loss
                        columns.ConstantColumn(latW);     // Latency
                        columns.ConstantColumn(rttW);     // RTT
                        columns.ConstantColumn(vRttW);    // VarRTT
                        columns.ConstantColumn(mssW);     // MSS
                        columns.ConstantColumn(retxW);    // Retx
                        columns.ConstantColumn(rwndW);    // RWND
                        columns.ConstantColumn(cwndW);    // CWND
                        columns.ConstantColumn(twndW);    // TWnd
                        columns.ConstantColumn(jitW);     // Jitter
                    });

                    table.Header(header =>
                    {
                        header.Cell().Background(c.Primary).Padding(5).Text("Timestamp").FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("Thrpt Mbps".ToString()).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("Pkt Loss".ToString()).FontSize(8).FontColor(c.White).Bold();

                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text(latencyHeader).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("RTT".ToString()).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("vRTT".ToString()).FontSize(8).FontColor(c.White).Bold();
                        // For UDP these header cells are blanked but kept, so each row still fills
                        // all twelve columns.
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text(isUdp ? "" : "MSS".ToString()).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text(isUdp ? "" : "Retx".ToString()).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text(isUdp ? "" : "RWND".ToString()).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text(isUdp ? "" : "CWND".ToString()).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text(isUdp ? "" : "TWnd".ToString()).FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignRight().Text("Jitter".ToString()).FontSize(8).FontColor(c.White).Bold();

                    });

                    for (int rIdx = 0; rIdx < tableRows.Count; rIdx++)
                    {
                        var r = tableRows[rIdx];
                        bool grayRow = (rIdx & 1) == 1;


                        // Normal uses the U slot and every other direction uses D.
                        double thr = result.Direction == TestDirection.Normal ? r.U : r.D;
                        // Direction-matched average so Reverse-direction tests don't display
                        // as if they were upload (the row's `r.U` slot is only the listener-side stream).
                        double thrAvg = r.DL == 0 ? thr : (result.Direction == TestDirection.Normal ? (r.UAvg ?? thr) : (r.DAvg ?? thr));
                        // As with the average, a DL of 0 means the raw value is used and no range
                        // is shown.
                        double thrLow = r.DL == 0 ? thr : (result.Direction == TestDirection.Normal ? (r.UL ?? thr) : (r.DL ?? thr));
                        double thrHigh = r.DH == 0 ? thr : (result.Direction == TestDirection.Normal ? (r.UH ?? thr) : (r.DH ?? thr));
                        var lossCell = r.Loss < 0 ? "—" : $"{r.Loss:F1}%";
                        var latStr = r.Jit >= 0 ? $"{r.Lat:F1} ms" : "—";

                        // Timestamp
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).Text(r.TsStr).FontSize(7.5f);

                        // Throughput: average on top, low-high below (single merged cell).
                        // For interval <= 1 both lines are identical values and the second is blanked.
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Column(thrCol =>
                        {
                            thrCol.Item().AlignRight().Text($"{thrAvg:F1}").FontSize(7.5f);
                            thrCol.Item().AlignRight().Text(r.DL == 0 ? "" : $"{thrLow:F1} – {thrHigh:F1}").FontSize(5.5f).FontColor(c.TextLight);
                        });

                        // Pkt Loss
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(lossCell).FontSize(7.5f);

                        // Latency
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(latStr).FontSize(7.5f);

                        // RTT
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.Rtt > 0 ? $"{r.Rtt:F1} ms" : "—").FontSize(7.5f);

                        // VarRTT
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.VRtt > 0 ? $"{r.VRtt:F1} ms" : "—").FontSize(7.5f);

                        // MSS
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(result.Protocol == TestProtocol.TCP ? (r.Mss > 0 ? $"{r.Mss}" : "—") : "").FontSize(7.5f);

                        // Retx
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(result.Protocol == TestProtocol.TCP ? $"{r.Retx}" : "").FontSize(7.5f);

                        // RWND
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(result.Protocol == TestProtocol.TCP ? $"{r.Rwnd}" : "").FontSize(7.5f);

                        // CWND
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(result.Protocol == TestProtocol.TCP ? $"{r.Cwnd}" : "").FontSize(7.5f);

                        // TWnd
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(result.Protocol == TestProtocol.TCP ? (r.Twnd > 0 ? (r.Twnd < 1000 ? $"{r.Twnd}B" : $"{r.Twnd / 1024.0:F0}K") : "—") : "").FontSize(7.5f);

                        // Jitter (always shown — drives the failure verdict on a Bi-Dir
                        // CERT or a UDP run, so it must never silently disappear).
                        table.Cell().Background(grayRow ? c.WhiteBg : c.TileAlt).Padding(4).AlignRight().Text(r.Jit >= 0 ? $"{r.Jit:F2} ms" : "—").FontSize(7.5f);
                    }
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

        if (lossEvents.Count > 0)
        {
            // Loss events are listed only when at least one result is UDP. They then include
            // events from every result, TCP ones too.
            if (results.Any(r => r.Protocol == TestProtocol.UDP))
            {
                // For Bi-Dir reports, Direction + Protocol is part of the group key so
                // Upload/Download traffic doesn't share a slot.

                var hasMultipleStreams = lossEvents.Any(e => e.Direction == TestDirection.Bidirectional);
                // The span runs from the earliest to the latest loss event across all results. It
                // is not a test duration.
                var duration = lossEvents.Max(e => e.Ev.Timestamp) - lossEvents.Min(e => e.Ev.Timestamp);

                // The number of distinct protocol and direction pairs is passed in with the time
                // span, so the bucket width can scale with how many flows share the table.
                var protectDirCount = lossEvents.Select(e => (e.Protocol, e.Direction)).Distinct().Count();
                var lossBucketSeconds = ChooseLossBucketSeconds(duration.TotalSeconds, protectDirCount);
                var lossBucketTicks = (long)(lossBucketSeconds * TimeSpan.TicksPerSecond);

                // TotalLost and TotalReceived are part of the key, so events in the same bucket
                // and flow with different counters stay on separate rows. Only events whose
                // counters match are merged, and Count records how many were merged.
                var groupedEvents = lossEvents
                    .GroupBy(e => new
                    {
                        Bucket = new DateTime(e.Ev.Timestamp.Ticks / lossBucketTicks * lossBucketTicks),
                        e.Protocol,
                        e.Direction,
                        e.Ev.TotalLost,
                        e.Ev.TotalReceived,
                    })
                    .Select(g => new
                    {
                        First = g.Min(x => x.Ev.Timestamp),
                        Count = g.Count(),
                        g.Key.Protocol,
                        g.Key.Direction,
                        g.Key.TotalLost,
                        g.Key.TotalReceived
                    })
                    .OrderBy(g => g.First)
                    .ToList();

                col.Item().PaddingTop(8).Text("PACKET LOSS EVENTS").FontSize(11).Bold().FontColor(c.FailRed);
                // The window text reflects the bucket width chosen above.
                col.Item().PaddingTop(2).Text("Each row aggregates lost packets within a " + FormatLossWindow(lossBucketSeconds) + " window.")
                   .FontSize(7.5f).FontColor(c.TextLight).Italic();

                // The number of grouped rows drawn is capped so the table stays bounded on long
                // sessions.
                const int maxVisible = 240;
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.ConstantColumn(70); // Timestamp
                        // The Flow column exists only when some event comes from a bidirectional
                        // run. The header and each row add their Flow cell under the same
                        // condition, so the cell count stays aligned with the columns.
                        if (hasMultipleStreams) columns.ConstantColumn(35); // Multi Stream Indication
                        columns.RelativeColumn(3); // Packets Lost
                    });

                    table.Header(header =>
                    {
                        header.Cell().Background(c.Primary).Padding(5).Text("Timestamp").FontSize(8).FontColor(c.White).Bold();
                        if (hasMultipleStreams) header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Flow").FontSize(8).FontColor(c.White).Bold();
                        header.Cell().Background(c.Primary).Padding(5).AlignCenter().Text("Packets Lost").FontSize(8).FontColor(c.White).Bold();
                    });

                    int displayed = 0;
                    foreach (var ev in groupedEvents)
                    {
                        // The counter goes up before the comparison, so exactly maxVisible rows
                        // are drawn. The first row sees displayed = 1, so the shading starts on
                        // TileAlt.
                        if (displayed++ >= maxVisible) break;

                        // The counter has already been incremented, so shading alternates starting
                        // from TileAlt.
                        bool grayRow = displayed % 2 == 0;
                        var bg = grayRow ? c.WhiteBg : c.TileAlt;
                        // A multi-event row spans from its earliest event to that time plus the
                        // bucket length minus 999 ms. With a 5 s bucket and a first event at
                        // 12:00:05.200, it reads 12:00:05.200–12:00:09.201. The span is anchored
                        // on the first event, not on the bucket start.
                        var pktCell = ev.Count > 1
                            ? $"{ev.First:HH:mm:ss.fff}–{ev.First.AddSeconds(lossBucketSeconds).AddMilliseconds(-999):HH:mm:ss.fff}"
                            : $"{ev.First:HH:mm:ss.fff}";

                        table.Cell().Background(bg).Padding(4).Text(pktCell).FontSize(7.5f);
                        if (hasMultipleStreams)
                            table.Cell().Background(bg).Padding(4).AlignCenter().Text($"{ev.Direction}").FontSize(7.5f);
                        table.Cell().Background(bg).Padding(4).AlignCenter().Column(lossCol =>
                        {
                            lossCol.Item().AlignCenter().Text($"{ev.TotalLost:N0} lost / {ev.TotalReceived:N0} recv").FontSize(8).FontColor(c.FailRed).SemiBold();
                            // The percentage is lost over received, not lost over sent: 5 lost and
                            // 1000 received gives 0.5%. It is skipped when nothing was received,
                            // which avoids dividing by zero.
                            if (ev.TotalReceived > 0) lossCol.Item().AlignCenter().Text($"{100.0 * ((double)ev.TotalLost / ev.TotalReceived):F1}%").FontSize(6.5f).FontColor(c.TextLight);
                        });
                    }
                });

                // This note counts grouped rows, not raw events. It matches the 240-row cap
                // applied above.
                if (groupedEvents.Count > maxVisible)
                {
                    col.Item().Text($"... and {groupedEvents.Count - maxVisible} more rows (grouped at {FormatLossWindow(lossBucketSeconds)} intervals)")
                       .FontSize(9).Italic().FontColor(c.TextMuted);
                }
            }
        }
    }

}
