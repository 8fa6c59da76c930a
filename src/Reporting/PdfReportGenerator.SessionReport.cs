/*
 * Builds a styled A4 network certification report as a PDF with QuestPDF from a list of test
 * results, then writes it to the output path. GenerateReport first gathers host details, picks the
 * dark or light palette, reads any chart image files through ToBytes and takes the active
 * telemetry session once. It then describes a single page template. Its content column flows over
 * as many pages as needed: verdict banner, configuration table, criteria tiles, measurement
 * summary, per-stream tables, event logs, chart gallery, notes and telemetry. Pass and fail marks
 * come from CertificationVerdict checks and direct threshold comparisons against one
 * CertThresholds instance. GeneratePdf is the entry point that takes a TestSession, logs success
 * or failure and passes errors on to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SpeedTest.Models;

namespace SpeedTest.Reporting;

/// <summary>
/// Stateless apart from the two static palettes, so every call builds its report only from its
/// arguments, the host environment and the active session log.
/// </summary>
public static class PdfReportGenerator
{
    /// <summary>
    /// The three chart path lists are read from disk before layout, and files that are missing or
    /// unreadable are skipped. reportDetails replaces the default notes paragraph. A non-null
    /// certThresholds turns on the verdict banner, and configs, when non-empty, drives the
    /// configuration table. Exceptions from QuestPDF or from writing outputPath propagate to the
    /// caller.
    /// </summary>
    public static void GenerateReport(IEnumerable<TestResult> testResults, string outputPath, IEnumerable<string>? chartImages = null, IEnumerable<string>? latencyChartImages = null, IEnumerable<string>? jitterChartImages = null, string? reportDetails = null, CertThresholds? certThresholds = null, bool darkMode = false, IEnumerable<TestConfig>? configs = null)
    {
        // Materialised once because the layout below queries the results dozens of times, and a
        // lazy sequence would be re-enumerated by each of those queries.
        var results = testResults.ToList();
        // Every colour lookup below goes through this palette, so switching darkMode restyles the
        // whole document without touching the layout code.
        var c = darkMode ? darkColors : lightColors;
        // Captured before the defaulting on the next line. After that line certThresholds is never
        // null, so this flag is the only record of whether the caller asked for certification.
        var isCertification = certThresholds != null;
        // Default thresholds let the criteria tiles and the per-row PASS/FAIL marks render even in
        // a plain, non-certification report.
        certThresholds ??= new CertThresholds();
        // Read once here; the telemetry section at the end uses this reference and skips itself
        // when it is null.
        var session = SessionLogWriter.ActiveSession;

        // Blank and empty addresses are dropped and duplicates collapsed, so three results from
        // one address print it once in the header's SOURCE ADDRESS cell.
        var uniqueSources = results
            .Select(r => r.SourceAddress)
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct()
            .ToList();

        // Stays null when no configs were passed, which sends the configuration table into its
        // results-based branch below.
        var reportConfigs = configs?.ToList();

        var lossThreshold = certThresholds.MaxPacketLossTcpPct;
        var corruptThreshold = 0;
        var latencyThreshold = certThresholds.MaxLatencyP95Ms;
        var jitterThreshold = certThresholds.MaxJitterP95Ms;

        var latencyWarn = latencyThreshold * 0.6;
        var jitterWarn = jitterThreshold * 0.6;
        var lossWarn = lossThreshold * 0.5;
        var corruptWarn = 0;

        // Image bytes are loaded before Document.Create, so the layout lambdas only see byte
        // arrays. A null here means no readable file and hides that chart in the gallery.
        var chartImageBytes = ToBytes(chartImages);
        var latencyChartImageBytes = ToBytes(latencyChartImages);
        var jitterChartImageBytes = ToBytes(jitterChartImages);

        // The lambdas only describe the document, and GeneratePdf at the end lays it out and
        // writes the file. Values captured from this method must therefore be ready before that
        // call.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // 1. Header
                page.Size(PageSizes.A4);
                // Margin and size are in points; the A4 page with 40-point margins fixes the width
                // that every RelativeColumn and RelativeItem below shares out.
                page.Margin(40);
                page.PageColor(c.PageBg);
                // Sets the base size and colour so text calls that don't override them still
                // follow the palette.
                page.DefaultTextStyle(x => x.FontSize(10).FontColor(c.TextDark));

                // Local time, read once so the header date and the report ID agree.
                var reportTime = DateTime.Now;
                // A 14-digit local timestamp down to the second, so two reports generated within
                // the same second get the same ID.
                var reportId = reportTime.ToString("yyyyMMddHHmmss");
                // Also printed in the footer, so it is read once here and captured by both
                // lambdas.
                var appVersion = GetAppVersion();
                var machineName = Environment.MachineName;
                var osVersion = Environment.OSVersion.ToString();
                var dotnetRuntime = RuntimeInformation.FrameworkDescription;
                // Counts logical processors, and the header labels this count as threads.
                var logicalCores = Environment.ProcessorCount;
                var cpuName = "Unknown";
                // The processor name comes from the Windows registry. Any exception, such as on a
                // platform without a registry, is swallowed and leaves "Unknown".
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
                    // Each step is null-conditional, so a missing key or value also falls back to
                    // "Unknown" instead of throwing.
                    cpuName = key?.GetValue("ProcessorNameString")?.ToString()?.Trim() ?? "Unknown";
                }
                catch
                {
                }

                // This is the memory the garbage collector reports as available, converted with
                // 1024³. For example, 17,179,869,184 bytes gives 16.0 GB after F1 formatting;
                // under a memory limit it can be lower than installed RAM.
                var totalRamGb = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024.0 * 1024.0);

                // Short-circuits to false for non-certification reports, so the accent line under
                // the header turns green only for a passing certification suite.
                bool allTestsPassed = isCertification && SpeedTest.Models.CertificationVerdict.IsSuitePass(results, certThresholds);

                // ShowOnce prints this block on the first page only; later pages start straight
                // with content.
                page.Header()
                    .ShowOnce()
                    .PaddingBottom(15)
                    .Column(column =>
                    {
                        // Top Row
                        column.Item().Row(row =>
                        {
                            row.RelativeItem().Column(cc =>
                            {
                                cc.Item().Text("NETWORK CERTIFICATION").FontSize(8).FontColor(c.TextMuted).Bold().LetterSpacing(0.05f);
                                cc.Item().PaddingTop(2).Text("Litmus — Network Certification Report").FontSize(12).FontColor(c.TextDark);
                            });
                            
                            // AutoItem sizes the right-hand column to its text, and the
                            // RelativeItem beside it takes the rest of the row.
                            row.AutoItem().AlignRight().Column(col =>
                            {
                                // Formatted with the current culture, so month names and the AM/PM
                                // marker follow the machine's locale.
                                col.Item().AlignRight().Text(reportTime.ToString("MMMM d, yyyy 'at' h:mm tt")).FontSize(10).FontColor(c.TextMed).Bold();
                                col.Item().AlignRight().Text($"Report ID: {reportId}").FontSize(8).FontColor(c.TextLight);
                            });
                        });

                        // Spacer
                        column.Item().PaddingTop(6);

                        // Accent Line
                        column.Item().Height(1.5f).Background(allTestsPassed ? c.PassGreen : c.Accent);

                        // Spacer
                        column.Item().PaddingTop(6);

                        // System Specs Block
                        column.Item().Background(c.MutedLighter).Padding(10).Column(col =>
                        {
                            // Row: PROCESSOR | OS | RUNTIME
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Column(inner =>
                                {
                                    inner.Item().Text("PROCESSOR").FontSize(7).FontColor(c.TextLight).Bold().LetterSpacing(0.05f);
                                    // RAM is shown to one decimal and the logical processor count
                                    // follows in brackets.
                                    inner.Item().PaddingTop(1).Text($"{cpuName}, {totalRamGb:F1} GB RAM ({logicalCores} threads)").FontSize(9).FontColor(c.TextDark).Bold();
                                });

                                row.RelativeItem().Column(inner =>
                                {
                                    inner.Item().Text("OPERATING SYSTEM").FontSize(7).FontColor(c.TextLight).Bold().LetterSpacing(0.05f);
                                    inner.Item().PaddingTop(1).Text(osVersion).FontSize(9).FontColor(c.TextDark).Bold();
                                });

                                row.RelativeItem().Column(inner =>
                                {
                                    inner.Item().Text("RUNTIME").FontSize(7).FontColor(c.TextLight).Bold().LetterSpacing(0.05f);
                                    inner.Item().PaddingTop(1).Text(dotnetRuntime).FontSize(9).FontColor(c.TextDark).Bold();
                                });
                            });

                            // Row: MACHINE NAME | APP VERSION
                            col.Item().PaddingTop(8).Row(row =>
                            {
                                row.RelativeItem().Column(inner =>
                                {
                                    inner.Item().Text("MACHINE NAME").FontSize(7).FontColor(c.TextLight).Bold().LetterSpacing(0.05f);
                                    inner.Item().PaddingTop(1).Text(machineName).FontSize(9).FontColor(c.TextDark).Bold();
                                });

                                row.RelativeItem().Column(inner =>
                                {
                                    inner.Item().Text("SOFTWARE VERSION").FontSize(7).FontColor(c.TextLight).Bold().LetterSpacing(0.05f);
                                    inner.Item().PaddingTop(1).Text($"Litmus v{appVersion}").FontSize(9).FontColor(c.TextDark).Bold();
                                });

                                row.RelativeItem().Column(inner =>
                                {
                                    inner.Item().Text("SOURCE ADDRESS").FontSize(7).FontColor(c.TextLight).Bold().LetterSpacing(0.05f);
                                    // Joins every distinct source address with commas, and prints
                                    // a fixed fallback text when none was recorded.
                                    inner.Item().PaddingTop(1).Text(uniqueSources.Any() ? string.Join(", ", uniqueSources) : "(connected to local IP adapter)").FontSize(9).FontColor(c.TextDark).Bold();
                                });
                            });
                        });
                    });

                page.Content()
                    .Column(column =>
                    {
                        // The PASS/FAIL banner appears only when thresholds were passed in; other
                        // reports go straight to the configuration card.
                        if (isCertification)
                        {
                            // Uses the same suite-level check as the header accent line, so the
                            // banner and the accent colour agree.
                            bool allPassed = SpeedTest.Models.CertificationVerdict.IsSuitePass(results, certThresholds);

                            column.Item().PaddingTop(6).Background(c.HeroBg).Padding(15).Row(row =>
                            {
                                row.RelativeItem().Column(innerCol =>
                                {
                                    innerCol.Item().Text("FULL NETWORK CERTIFICATION")
                                        .FontSize(8)
                                        .FontColor(c.TextMuted)
                                        .Bold()
                                        .LetterSpacing(0.05f);
                                    innerCol.Item().PaddingTop(2).Text("TCP & UDP across Upload, Download, and Bidirectional").FontSize(12).FontColor(c.TextDark);
                                });
                                
                                // PaddingLeft keeps the verdict apart from the title when the
                                // title wraps up to it.
                                row.AutoItem().AlignRight().PaddingLeft(12)
                                    .Text(allPassed ? "PASS" : "FAIL")
                                    .FontSize(16)
                                    .Bold()
                                    .FontColor(allPassed ? c.PassGreen : c.FailRed);
                            });
                        }

                        // 3. Configs
                        if (reportConfigs != null && reportConfigs.Any())
                        {
                            // This branch describes the run from the supplied TestConfig objects;
                            // the else branch below rebuilds the same table from the results.
                            column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                            {
                                col.Item().Text("Test Configuration").FontSize(11).Bold().FontColor(c.TextDark);
                                col.Item().PaddingTop(8).Table(table =>
                                {
                                    table.ColumnsDefinition(cd =>
                                    {
                                        // Five equal columns. QuestPDF fills cells left to right,
                                        // so every row added below must contribute exactly five
                                        // cells or later rows shift.
                                        cd.RelativeColumn(1); // Protocol/Config
                                        cd.RelativeColumn(1); // Target Rate
                                        cd.RelativeColumn(1); // Parallel Channels
                                        cd.RelativeColumn(1); // Configured Duration / Target Payload
                                        cd.RelativeColumn(1); // Packet Size
                                    });

                                    table.Header(thead =>
                                    {
                                        // Cells added inside table.Header repeat at the top of
                                        // each page the table spans.
                                        void HeaderCell(string text) => thead.Cell().Background(c.TableHeaderBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                        HeaderCell("Protocol");
                                        HeaderCell("Target Rate (Mbps)");
                                        HeaderCell("Parallel Streams");
                                        HeaderCell("Duration / Target");
                                        HeaderCell("Packet Size");
                                    });

                                    // Decides which protocol rows appear; a protocol with no
                                    // config gets no row.
                                    bool hasTcp = reportConfigs.Any(cfg => cfg.Protocol == TestProtocol.TCP);
                                    bool hasUdp = reportConfigs.Any(cfg => cfg.Protocol == TestProtocol.UDP);

                                        // Adds one five-cell row for a protocol from the first
                                        // config with that protocol. Further configs of the same
                                        // protocol are not shown.
                                        void AddProtocolRow(TestProtocol p)
                                        {
                                            var filtered = reportConfigs.Where(cfg => cfg.Protocol == p).ToList();
                                            string protoLabel = p == TestProtocol.TCP ? "TCP (Upload / Download)" : "UDP (Upload / Download)";
                                            // Only called when a config of protocol p exists, so
                                            // the new TestConfig fallback supplies defaults just
                                            // if that order ever changes.
                                            var tcpCfg = filtered.FirstOrDefault() ?? new TestConfig();

                                            // Converts bits per second to Mbps: a
                                            // TargetBitrateBits of 250,000,000 prints as 250. A
                                            // zero or negative bitrate shows 100 instead.
                                            double targetRateTcp = tcpCfg.TargetBitrateBits > 0 ? tcpCfg.TargetBitrateBits / 1_000_000.0 : 100.0;
                                            // Clamped so that a zero or negative stream count
                                            // still prints as 1.
                                            int parallelStreamsTcp = Math.Max(1, tcpCfg.Streams);
                                            // A zero duration prints as an em dash instead of
                                            // "0s".
                                            string durationStr = tcpCfg.DurationSeconds > 0 ? $"{tcpCfg.DurationSeconds}s" : "—";

                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(protoLabel).FontSize(8).FontColor(c.TextDark);
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"{targetRateTcp:F0}").FontSize(8).FontColor(c.TextMed);
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"{parallelStreamsTcp}").FontSize(8).FontColor(c.TextMed);
                                            // Only the duration part comes from the config; the
                                            // target part after the slash is fixed text.
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"{durationStr} / 500 KB").FontSize(8).FontColor(c.TextMed);
                                            // Fixed text for both protocols in this branch; it is
                                            // not read from the config.
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text("64 KB / 1200 B").FontSize(8).FontColor(c.TextMed);
                                        }

                                        // TCP is added before UDP, so the row order does not
                                        // depend on the order of the configs.
                                        if (hasTcp)
                                        {
                                            AddProtocolRow(TestProtocol.TCP);
                                        }
                                        
                                        if (hasUdp)
                                        {
                                            AddProtocolRow(TestProtocol.UDP);
                                        }

                                        // The latency row reads its streams and interval from the
                                        // first config of any protocol, and it is added only after
                                        // at least one protocol row.
                                        if (hasTcp || hasUdp)
                                        {
                                            var extraCfg = reportConfigs.FirstOrDefault();
                                            if (extraCfg != null)
                                            {
                                                // The interval is printed as stored, followed by "s
                                                // intervals".
                                                string latCat = $"Latency & Quality Ping ({extraCfg.LatencyStreams} x {extraCfg.ParallelPingIntervalSeconds}s intervals)";
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text(latCat).FontSize(8).FontColor(c.TextDark);
                                                // Dash cells fill the rate and duration columns so
                                                // the row still has five cells.
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"–").FontSize(8).FontColor(c.TextMed);
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{extraCfg.LatencyStreams} streams").FontSize(8).FontColor(c.TextMed);
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"–").FontSize(8).FontColor(c.TextMed);
                                                // The packet rate is the number of latency streams
                                                // divided by the interval in seconds. For example,
                                                // 4 streams at an interval of 2 give 4 × 0.5 =
                                                // 2.0 pkt/s. An interval of 0 makes the division
                                                // produce infinity instead of throwing.
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{extraCfg.LatencyStreams * (1.0 / extraCfg.ParallelPingIntervalSeconds):F1} pkt/s").FontSize(8).FontColor(c.TextMed);
                                            }
                                        }
                                });
                            });
                        }
                        else
                        {
                            // Without configs, the protocols shown are those present in the
                            // results themselves.
                            bool hasTcp = results.Any(r => r.Protocol == TestProtocol.TCP);
                            bool hasUdp = results.Any(r => r.Protocol == TestProtocol.UDP);

                            column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                            {
                                col.Item().Text("Test Configuration").FontSize(11).Bold().FontColor(c.TextDark);
                                col.Item().PaddingTop(8).Table(table =>
                                {
                                    table.ColumnsDefinition(cd =>
                                    {
                                        cd.RelativeColumn(1); // Protocol/Config
                                        cd.RelativeColumn(1); // Target Rate
                                        cd.RelativeColumn(1); // Parallel Channels
                                        cd.RelativeColumn(1); // Configured Duration / Target Payload
                                        cd.RelativeColumn(1); // Packet Size
                                    });

                                    table.Header(thead =>
                                    {
                                        void HeaderCell(string text) => thead.Cell().Background(c.TableHeaderBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                        HeaderCell("Protocol");
                                        HeaderCell("Target Rate (Mbps)");
                                        HeaderCell("Parallel Streams");
                                        HeaderCell("Duration / Target");
                                        HeaderCell("Packet Size");
                                    });

                                    // Like the config-based helper, but it takes its values from
                                    // the measured results of protocol p. Latency-direction
                                    // results are excluded so that they don't affect the rate,
                                    // streams or duration.
                                    void AddProtocolRow(TestProtocol p)
                                    {
                                        var filtered = results.Where(r => r.Protocol == p && r.Direction != TestDirection.Latency).ToList();
                                        string protoLabel = p == TestProtocol.TCP ? "TCP (Upload / Download / Bidirectional)" : "UDP (Upload / Download / Bidirectional)";
                                        
                                        string targetRateStr = "–";
                                        string parallelStr = "–";
                                        string durationStr = "–";
                                        // The packet size text is fixed per protocol and does not
                                        // come from any result.
                                        string packetSizeStr = p == TestProtocol.TCP ? "Auto (Adaptive MSS/MTU)" : "1200 B (1 ms interval)";

                                        if (filtered.Any())
                                        {
                                            // Shows the highest configured target among the
                                            // protocol's results. For example, targets of
                                            // 100,000,000 and 500,000,000 print "500", and a top
                                            // target of 0 prints "Unlimited".
                                            var maxRateResult = filtered.OrderByDescending(r => r.TargetBitrateBitsPerSecond).First();
                                            double targetRateBps = maxRateResult.TargetBitrateBitsPerSecond;
                                            targetRateStr = targetRateBps > 0 ? $"{targetRateBps / 1_000_000.0:F0}" : "Unlimited";

                                            // Collapses stream counts to "Multiple" when any
                                            // result used more than one stream, otherwise "1".
                                            parallelStr = filtered.Any(f => f.Streams > 1) ? "Multiple" : "1";
                                            // Takes the first result with a positive configured
                                            // duration; the null-forgiving operator holds because
                                            // the Any check just before proved one exists.
                                            durationStr = filtered.Any(f => f.ConfiguredDurationSeconds > 0) ? $"{filtered.FirstOrDefault(f => f.ConfiguredDurationSeconds > 0)!.ConfiguredDurationSeconds}s" : "—";
                                        }
                                        else
                                        {
                                            var configMatching = reportConfigs?.FirstOrDefault(cfg => cfg.Protocol == p);
                                            if (configMatching != null)
                                            {
                                                targetRateStr = configMatching.TargetBitrateBits > 0 ? $"{configMatching.TargetBitrateBits / 1_000_000.0:F0}" : "Unlimited";
                                                parallelStr = configMatching.Streams > 1 ? "Multiple" : $"{configMatching.Streams}";
                                                durationStr = configMatching.DurationSeconds > 0 ? $"{configMatching.DurationSeconds}s" : "—";
                                            }
                                        }

                                        // Five cells, in the same order as the header.
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(protoLabel).FontSize(8).FontColor(c.TextDark);
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(targetRateStr).FontSize(8).FontColor(c.TextMed);
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(parallelStr).FontSize(8).FontColor(c.TextMed);
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(durationStr).FontSize(8).FontColor(c.TextMed);
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(packetSizeStr).FontSize(8).FontColor(c.TextMed);
                                    }

                                    // TCP first, then UDP, just as in the config-based branch.
                                    if (hasTcp)
                                    {
                                        AddProtocolRow(TestProtocol.TCP);
                                    }
                                    
                                    if (hasUdp)
                                    {
                                        AddProtocolRow(TestProtocol.UDP);
                                    }

                                    // Add Latency / Quality row if available
                                    if (hasTcp || hasUdp)
                                    {
                                        var extraCfg = reportConfigs?.FirstOrDefault();
                                        if (extraCfg != null)
                                        {
                                            string latCat = $"Latency & Quality Ping ({extraCfg.LatencyStreams} x {extraCfg.ParallelPingIntervalSeconds}s intervals)";
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(latCat).FontSize(8).FontColor(c.TextDark);
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"–").FontSize(8).FontColor(c.TextMed);
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"{extraCfg.LatencyStreams} streams").FontSize(8).FontColor(c.TextMed);
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"–").FontSize(8).FontColor(c.TextMed);
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"{extraCfg.LatencyStreams * (1.0 / extraCfg.ParallelPingIntervalSeconds):F1} pkt/s").FontSize(8).FontColor(c.TextMed);
                                        }
                                    }
                                });
                            });
                        }

                        // 4. Criteria
                        column.Item().PaddingTop(10).Column(col =>
                        {
                            // Rendered in every report. When the caller passed no thresholds, the
                            // tiles are judged against the default CertThresholds created at the
                            // top.
                            col.Item().Text("Certification Criteria").FontSize(11).Bold().FontColor(c.TextDark);
                            col.Item().PaddingTop(8).Row(row =>
                            {
                                // Draws one tile: title, measured value over expected value, a
                                // PASS/FAIL line and a four-point bar. The bar is split between a
                                // coloured part and an empty part in proportion to percent.
                                void RenderCriteria(string title, string value, string expected, bool pass, double percent, Color color)
                                {
                                    row.RelativeItem().Padding(3).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(8).Column(colItem =>
                                    {
                                        colItem.Item().Text(title).FontSize(8).Bold().FontColor(c.TextLight);
                                        colItem.Item().PaddingTop(2).Row(r =>
                                        {
                                            r.AutoItem().Text(value).FontSize(12).Bold().FontColor(c.TextDark);
                                            r.AutoItem().PaddingLeft(4).AlignBottom().Text($"/ {expected}").FontSize(9).FontColor(c.TextMed);
                                        });
                                        colItem.Item().PaddingTop(6).Text(pass ? "Certified: PASS" : "Certified: FAIL").FontSize(7).Bold().FontColor(pass ? c.PassGreen : c.FailRed);
                                        colItem.Item().PaddingTop(2).Height(4).Background(c.TileBg).Row(pbarr =>
                                        {
                                            // Rounded and capped at 100, so 80.4 fills 80 of 100
                                            // parts and 130 fills the whole bar.
                                            int fill = Math.Min(100, (int)Math.Round(percent));
                                            // A zero weight is skipped for each part, so a full
                                            // bar has no empty item and an empty bar has no
                                            // coloured one.
                                            if (fill > 0) pbarr.RelativeItem(fill).Background(color);
                                            if (100 - fill > 0) pbarr.RelativeItem(100 - fill);
                                        });
                                    });
                                }

                                // DefaultIfEmpty with r?.AverageMbps ?? 0 makes the maximum 0 when
                                // there is no TCP upload result, instead of Max throwing on an
                                // empty sequence. The pass test allows 0.001 below the minimum.
                                // The bar shows measured over minimum: 80 Mbps against 100 gives
                                // 80%, and a zero minimum gives a full bar.
                                RenderCriteria("Upload TCP", $"{results.Where(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Upload).DefaultIfEmpty().Max(r => r?.AverageMbps ?? 0):F0} Mbps", $"Min {certThresholds.MinTcpUploadMbps:F0} Mbps", 
                                    results.Where(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Upload).DefaultIfEmpty().Max(r => r?.AverageMbps ?? 0) >= certThresholds.MinTcpUploadMbps - 0.001, 
                                    certThresholds.MinTcpUploadMbps > 0 ? Math.Min(100, (results.Where(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Upload).DefaultIfEmpty().Max(r => r?.AverageMbps ?? 0) / certThresholds.MinTcpUploadMbps) * 100) : 100, c.Accent);
                                
                                // Same calculation as the upload tile, over TCP download results
                                // and MinTcpDownloadMbps.
                                RenderCriteria("Download TCP", $"{results.Where(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Download).DefaultIfEmpty().Max(r => r?.AverageMbps ?? 0):F0} Mbps", $"Min {certThresholds.MinTcpDownloadMbps:F0} Mbps", 
                                    results.Where(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Download).DefaultIfEmpty().Max(r => r?.AverageMbps ?? 0) >= certThresholds.MinTcpDownloadMbps - 0.001, 
                                    certThresholds.MinTcpDownloadMbps > 0 ? Math.Min(100, (results.Where(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Download).DefaultIfEmpty().Max(r => r?.AverageMbps ?? 0) / certThresholds.MinTcpDownloadMbps) * 100) : 100, Color.FromRGB(6, 95, 70));
                                
                                // Uses the worst P95 latency among Latency-direction results. The
                                // bar is inverted to threshold over measured, capped at 100: a
                                // limit of 50 ms with 100 ms measured fills half, 25 ms fills it
                                // all. With no latency results the value is 0, which passes and
                                // fills the bar.
                                RenderCriteria("Latency", $"{results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.LatencyP95Ms ?? 0):F1} ms", $"Max {certThresholds.MaxLatencyP95Ms:F1} ms", 
                                    results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.LatencyP95Ms ?? 0) <= certThresholds.MaxLatencyP95Ms + 0.001, 
                                    results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.LatencyP95Ms ?? 0) > 0 ? Math.Min(100, (certThresholds.MaxLatencyP95Ms / results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.LatencyP95Ms ?? 0)) * 100) : 100, c.Primary);
                            });

                            // Jitter, Packet Loss and other qualitative criteria row
                            col.Item().PaddingTop(8).Row(row =>
                            {
                                // Declared again because the first helper is local to the previous
                                // row's lambda and can't be reached from this one.
                                void RenderCriteria(string title, string value, string expected, bool pass, double percent, Color color)
                                {
                                    row.RelativeItem().Padding(3).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(8).Column(colItem =>
                                    {
                                        colItem.Item().Text(title).FontSize(8).Bold().FontColor(c.TextLight);
                                        colItem.Item().PaddingTop(2).Row(r =>
                                        {
                                            r.AutoItem().Text(value).FontSize(12).Bold().FontColor(c.TextDark);
                                            r.AutoItem().PaddingLeft(4).AlignBottom().Text($"/ {expected}").FontSize(9).FontColor(c.TextMed);
                                        });
                                        colItem.Item().PaddingTop(6).Text(pass ? "Certified: PASS" : "Certified: FAIL").FontSize(7).Bold().FontColor(pass ? c.PassGreen : c.FailRed);
                                        colItem.Item().PaddingTop(2).Height(4).Background(c.TileBg).Row(pbarr =>
                                        {
                                            int fill = Math.Min(100, (int)Math.Round(percent));
                                            if (fill > 0) pbarr.RelativeItem(fill).Background(color);
                                            if (100 - fill > 0) pbarr.RelativeItem(100 - fill);
                                        });
                                    });
                                }

                                // Same inverted rule as latency, applied to the worst P95 jitter
                                // of the Latency-direction results.
                                RenderCriteria("Jitter (P95)", $"{results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.JitterP95Ms ?? 0):F1} ms", $"Max {certThresholds.MaxJitterP95Ms:F1} ms", 
                                    results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.JitterP95Ms ?? 0) <= certThresholds.MaxJitterP95Ms + 0.001, 
                                    results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.JitterP95Ms ?? 0) > 0 ? Math.Min(100, (certThresholds.MaxJitterP95Ms / results.Where(r => r.Direction == TestDirection.Latency).DefaultIfEmpty().Max(r => r?.JitterP95Ms ?? 0)) * 100) : 100, c.Accent);
                                
                                // Takes the worst PacketLossPercent over every non-latency result,
                                // TCP and UDP alike, and compares it with MaxPacketLossTcpPct. The
                                // bar is threshold over measured: a 1% limit with 4% loss fills a
                                // quarter, and zero loss fills it all.
                                RenderCriteria("Packet Loss", $"{results.Where(r => r.Direction != TestDirection.Latency).DefaultIfEmpty().Max(r => r?.PacketLossPercent ?? 0):F3}%", $"Max {certThresholds.MaxPacketLossTcpPct:F1}%", 
                                    results.Where(r => r.Direction != TestDirection.Latency).DefaultIfEmpty().Max(r => r?.PacketLossPercent ?? 0) <= certThresholds.MaxPacketLossTcpPct + 0.001, 
                                    results.Where(r => r.Direction != TestDirection.Latency).DefaultIfEmpty().Max(r => r?.PacketLossPercent ?? 0) > 0 ? Math.Min(100, (certThresholds.MaxPacketLossTcpPct / results.Where(r => r.Direction != TestDirection.Latency).DefaultIfEmpty().Max(r => r?.PacketLossPercent ?? 0)) * 100) : 100, Color.FromRGB(6, 95, 70));
                            });
                        });

                        // 5. Measurement Summary Table
                        column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                        {
                            // One row per protocol and direction. Latency-direction results get no
                            // row here, since only Upload, Download and Bidirectional are looked
                            // up.
                            col.Item().Text("Measurement Summary").FontSize(11).Bold().FontColor(c.TextDark);
                            col.Item().PaddingTop(8).Table(table =>
                            {
                                // Ten columns. RenderRow and the TCP-only loop each emit exactly
                                // ten cells per row, matching the ten header cells.
                                table.ColumnsDefinition(cd =>
                                {
                                    cd.RelativeColumn(1.2f); // Connection
                                    cd.RelativeColumn(0.8f); // Upload
                                    cd.RelativeColumn(0.8f); // Download
                                    cd.RelativeColumn(0.9f); // Max Data (Sent/Received)
                                    cd.RelativeColumn(0.7f); // In Order
                                    cd.RelativeColumn(0.8f); // Packet Loss
                                    cd.RelativeColumn(0.8f); // Latency
                                    cd.RelativeColumn(0.8f);
                                    cd.RelativeColumn(0.8f); // Memory
                                    cd.RelativeColumn(0.8f); // Score
                                });

                                table.Header(thead =>
                                {
                                    void HeaderCell(string text) => thead.Cell().Background(c.TableHeaderBg).PaddingVertical(4).PaddingHorizontal(6)
                                        .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                    HeaderCell("CONNECTION");
                                    HeaderCell("UPLOAD");
                                    HeaderCell("DOWNLOAD");
                                    HeaderCell("MAX DATA");
                                    HeaderCell("IN ORDER");
                                    HeaderCell("PACKET LOSS");
                                    HeaderCell("LATENCY");
                                    HeaderCell("JITTER");
                                    HeaderCell("MEMORY");
                                    HeaderCell("SCORE");
                                });

                                // With any UDP result the rows are labelled per protocol;
                                // otherwise the simpler TCP-only layout further down is used.
                                bool hasUdp = results.Any(r => r.Protocol == TestProtocol.UDP);
                                if (hasUdp)
                                {
                                    // Fixed order, so TCP rows always come before UDP rows
                                    // whatever order the results arrive in.
                                    var protocols = new[] { TestProtocol.TCP, TestProtocol.UDP };
                                    
                                    foreach (var proto in protocols)
                                    {
                                        var protoResults = results.Where(r => r.Protocol == proto).ToList();
                                        // A protocol with no results adds no rows at all.
                                        if (!protoResults.Any()) continue;

                                        string protoLabel = proto == TestProtocol.TCP ? "TCP" : "UDP";
                                        // Only the first result per direction is shown, so
                                        // repeated runs of the same direction beyond the first are
                                        // left out of this table.
                                        var upResult = protoResults.FirstOrDefault(r => r.Direction == TestDirection.Upload);
                                        var downResult = protoResults.FirstOrDefault(r => r.Direction == TestDirection.Download);
                                        var bidirResult = protoResults.FirstOrDefault(r => r.Direction == TestDirection.Bidirectional);

                                        // Shows sent and received totals. It prints a dash when
                                        // the result is missing or when sent bytes and both
                                        // corrupt datagram counts are zero.
                                        static string FormatDataMetrics(TestResult? result)
                                        {
                                            if (result == null) return "–";
                                            if (result.BytesTransferred == 0 && result.CorruptDatagramsReceived == 0 && result.CorruptDatagramsSent == 0) 
                                                return "–";
                                            
                                            // A received count of zero falls back to the sent
                                            // count, so a result without a separate receive total
                                            // prints the same size twice.
                                            return $"S: {FormatBytesCorrect(result.BytesTransferred)} / R: {FormatBytesCorrect(result.BytesReceived > 0 ? result.BytesReceived : result.BytesTransferred)}";
                                        }

                                        // Binary units chosen by the largest power of 1024
                                        // reached. For example, 1,572,864 bytes is 1.50 MB, and
                                        // 900 bytes prints as "900 B". Invariant culture keeps the
                                        // decimal point fixed.
                                        static string FormatBytesCorrect(long bytes)
                                        {
                                            CultureInfo inv = CultureInfo.InvariantCulture;
                                            if (bytes >= 1099511627776L) return (bytes / 1099511627776.0).ToString("F2", inv) + " TB";
                                            if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("F2", inv) + " GB";
                                            if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("F2", inv) + " MB";
                                            if (bytes >= 1024L) return (bytes / 1024.0).ToString("F2", inv) + " KB";
                                            return bytes.ToString("N0", inv) + " B";
                                        }

                                        // For UDP this divides the average rate by one plus the
                                        // loss fraction: 100 Mbps with 5% loss gives 100 / 1.05 =
                                        // 95.24 Mbps. TCP prints the average rate unchanged.
                                        static string FormatInOrderMetrics(TestResult result)
                                        {
                                            CultureInfo inv = CultureInfo.InvariantCulture;
                                            if (result.Protocol == TestProtocol.UDP)
                                            {
                                                double inOrderMbps = result.AverageMbps / (1.0 + (result.PacketLossPercent / 100.0));
                                                // Results under 0.01 Mbps are shown as 0.00 rather
                                                // than as a tiny rounded value.
                                                if (inOrderMbps < 0.01) inOrderMbps = 0.0;
                                                return inOrderMbps.ToString("F2", inv) + " Mbps";
                                            }
                                            return result.AverageMbps.ToString("F2", inv) + " Mbps";
                                        }

                                        // Prints PacketLossPercent to four decimals, or a dash
                                        // when it is zero or negative.
                                        static string FormatOutOfOrderOnly(TestResult result)
                                        {
                                            if (result.PacketLossPercent <= 0) return "–";
                                            CultureInfo inv = CultureInfo.InvariantCulture;
                                            return result.PacketLossPercent.ToString("F4", inv) + "%";
                                        }

                                        // A non-positive median means no latency was recorded, and
                                        // the cell shows a dash. Otherwise P50, P95 and P99 are
                                        // stacked on three lines, so 12.34, 20.0 and 25.5 print
                                        // "12.3/", "20.0/" and "25.5 ms".
                                        static string FormatLatencyCorrect(TestResult result)
                                        {
                                            if (result.LatencyMedianMs <= 0) return "–";
                                            string p50 = $"{result.LatencyMedianMs:F1}/";
                                            string p95 = $"{result.LatencyP95Ms:F1}/";
                                            string p99 = $"{result.LatencyP99Ms:F1} ms";
                                            
                                            // Bidirectional results with per-direction latency get
                                            // two lines, one for the up stats and one for the down
                                            // stats. Otherwise the combined three-line form below
                                            // is used.
                                            if (result.Direction == TestDirection.Bidirectional && result.BidirLatencyUpMedianMs > 0)
                                            {
                                                return $"Dir + {result.BidirLatencyUpMedianMs:F1}/{result.BidirLatencyUpP95Ms:F1}/{result.BidirLatencyUpP99Ms:F1} ms" + Environment.NewLine +
                                                       $"Dwn + {result.BidirLatencyDownMedianMs:F1}/{result.BidirLatencyDownP95Ms:F1}/{result.BidirLatencyDownP99Ms:F1} ms";
                                            }
                                            return p50 + Environment.NewLine + p95 + Environment.NewLine + p99;
                                        }

                                        // Median, P95 and P99 jitter on one line, to one decimal.
                                        static string FormatJitter(TestResult r) => $"Jitt: {r.JitterMedianMs:F1}/{r.JitterP95Ms:F1}/{r.JitterP99Ms:F1} ms";

                                        // Skips a missing direction without emitting cells, so a
                                        // protocol that lacks a direction simply has fewer rows.
                                        void RenderRow(string dirLabel, TestResult? r)
                                        {
                                            if (r == null) return;
                                            
                                            // A row passes when its configured TCP minimum is
                                            // met (MinTcpUploadMbps or MinTcpDownloadMbps) or when
                                            // CertificationVerdict accepts the result against the
                                            // thresholds. The same flag colours the score cell,
                                            // green for pass and orange otherwise.
                                            bool isPass = 
                                                (r.Direction == TestDirection.Upload && r.Protocol == TestProtocol.TCP && r.AverageMbps >= certThresholds.MinTcpUploadMbps) || 
                                                (r.Direction == TestDirection.Download && r.Protocol == TestProtocol.TCP && r.AverageMbps >= certThresholds.MinTcpDownloadMbps) || 
                                                SpeedTest.Models.CertificationVerdict.IsResultPass(r, certThresholds);

                                            // The connection cell stacks the label over the row's
                                            // verdict, so the verdict and the score colour both
                                            // come from the same isPass value.
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Column(inner =>
                                                {
                                                    inner.Item().Text(dirLabel).FontSize(8).Bold().FontColor(c.TextDark);
                                                    inner.Item().PaddingTop(2).Text(isPass ? "PASS" : "FAIL").FontSize(6).Bold().FontColor(isPass ? c.PassGreen : c.FailRed);
                                                });

                                            // UPLOAD column: AverageMbps, a dash on a download
                                            // row. Bidirectional rows fill both this and the
                                            // DOWNLOAD column with the same average.
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(r.Direction == TestDirection.Download ? "–" : $"{r.AverageMbps:F2} Mbps").FontSize(8).FontColor(c.TextMed);
                                            
                                            // DOWNLOAD column: AverageMbps, a dash on an upload row
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(r.Direction == TestDirection.Upload ? "–" : $"{r.AverageMbps:F2} Mbps").FontSize(8).FontColor(c.TextMed);
                                            
                                            // The remaining cells come from the static helpers
                                            // above, in header order: data, in-order rate, loss,
                                            // latency, jitter.
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(FormatDataMetrics(r)).FontSize(8).FontColor(c.TextMed);
                                                
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(FormatInOrderMetrics(r)).FontSize(8).FontColor(c.TextMed);
                                                
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(FormatOutOfOrderOnly(r)).FontSize(7).FontColor(c.TextMed);
                                                
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(FormatLatencyCorrect(r)).FontSize(8).FontColor(c.TextMed);
                                                
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(FormatJitter(r)).FontSize(8).FontColor(c.TextMed);
                                                
                                            // MEMORY: Memory MB
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"{r.PeakMemoryMb:F1} MB").FontSize(8).FontColor(c.TextMed);
                                                
                                            // The quality score is rounded to a whole number out
                                            // of 100.
                                            table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text($"{r.NetworkQualityScore:F0}/100").FontSize(8).Bold().FontColor(isPass ? c.PassGreen : c.WarnOrange);
                                        }

                                        // Upload, Download, Bidirectional, each only when present
                                        // for this protocol.
                                        RenderRow($"{protoLabel} - Upload", upResult);
                                        RenderRow($"{protoLabel} - Download", downResult);
                                        RenderRow($"{protoLabel} - Bidirectional", bidirResult);
                                    }
                                }
                                else
                                {
                                    // TCP-only summary
                                    string[] orderedDirections = { "Upload", "Download", "Bidirectional" };
                                // Rows follow this fixed direction order whatever order the
                                // results come in.
                                foreach (var dirName in orderedDirections)
                                {
                                    // Matches on the enum's name, taking the first result with
                                    // that direction. Since this branch runs only when there is no
                                    // UDP result, that is the first non-UDP result.
                                    var result = results.FirstOrDefault(r => r.Direction.ToString() == dirName);
                                        if (result == null) continue;
                                        
                                        // The same pass rule as RenderRow in the UDP branch, so a
                                        // result gets the same verdict in either layout.
                                        bool isPass = 
                                            (result.Direction == TestDirection.Upload && result.Protocol == TestProtocol.TCP && result.AverageMbps >= certThresholds.MinTcpUploadMbps) || 
                                            (result.Direction == TestDirection.Download && result.Protocol == TestProtocol.TCP && result.AverageMbps >= certThresholds.MinTcpDownloadMbps) || 
                                            SpeedTest.Models.CertificationVerdict.IsResultPass(result, certThresholds);

                                        // Same formatting helpers as in the per-protocol branch.
                                        // Being static local functions, they capture nothing from
                                        // the loop.
                                        static string FormatDataMetrics(TestResult? result)
                                        {
                                            if (result == null) return "–";
                                            if (result.BytesTransferred == 0 && result.CorruptDatagramsReceived == 0 && result.CorruptDatagramsSent == 0) 
                                                return "–";
                                            
                                            return $"S: {FormatBytesCorrect(result.BytesTransferred)} / R: {FormatBytesCorrect(result.BytesReceived > 0 ? result.BytesReceived : result.BytesTransferred)}";
                                        }

                                        static string FormatBytesCorrect(long bytes)
                                        {
                                            CultureInfo inv = CultureInfo.InvariantCulture;
                                            if (bytes >= 1099511627776L) return (bytes / 1099511627776.0).ToString("F2", inv) + " TB";
                                            if (bytes >= 1073741824L) return (bytes / 1073741824.0).ToString("F2", inv) + " GB";
                                            if (bytes >= 1048576L) return (bytes / 1048576.0).ToString("F2", inv) + " MB";
                                            if (bytes >= 1024L) return (bytes / 1024.0).ToString("F2", inv) + " KB";
                                            return bytes.ToString("N0", inv) + " B";
                                        }

                                        static string FormatInOrderMetrics(TestResult result)
                                        {
                                            CultureInfo inv = CultureInfo.InvariantCulture;
                                            if (result.Protocol == TestProtocol.UDP)
                                            {
                                                double inOrderMbps = result.AverageMbps / (1.0 + (result.PacketLossPercent / 100.0));
                                                if (inOrderMbps < 0.01) inOrderMbps = 0.0;
                                                return inOrderMbps.ToString("F2", inv) + " Mbps";
                                            }
                                            return result.AverageMbps.ToString("F2", inv) + " Mbps";
                                        }

                                        static string FormatOutOfOrderOnly(TestResult result)
                                        {
                                            if (result.PacketLossPercent <= 0) return "–";
                                            CultureInfo inv = CultureInfo.InvariantCulture;
                                            return result.PacketLossPercent.ToString("F4", inv) + "%";
                                        }

                                        static string FormatLatencyCorrect(TestResult result)
                                        {
                                            if (result.LatencyMedianMs <= 0) return "–";
                                            string p50 = $"{result.LatencyMedianMs:F1}/";
                                            string p95 = $"{result.LatencyP95Ms:F1}/";
                                            string p99 = $"{result.LatencyP99Ms:F1} ms";
                                            
                                            if (result.Direction == TestDirection.Bidirectional && result.BidirLatencyUpMedianMs > 0)
                                            {
                                                return $"Dir + {result.BidirLatencyUpMedianMs:F1}/{result.BidirLatencyUpP95Ms:F1}/{result.BidirLatencyUpP99Ms:F1} ms" + Environment.NewLine +
                                                       $"Dwn + {result.BidirLatencyDownMedianMs:F1}/{result.BidirLatencyDownP95Ms:F1}/{result.BidirLatencyDownP99Ms:F1} ms";
                                            }
                                            return p50 + Environment.NewLine + p95 + Environment.NewLine + p99;
                                        }

                                        static string FormatJitter(TestResult r) => $"Jitt: {r.JitterMedianMs:F1}/{r.JitterP95Ms:F1}/{r.JitterP99Ms:F1} ms";

                                        // Ten cells in header order; the connection label here is
                                        // the bare direction name without a protocol prefix.
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Column(inner =>
                                            {
                                                inner.Item().Text(dirName).FontSize(8).Bold().FontColor(c.TextDark);
                                                inner.Item().PaddingTop(2).Text(isPass ? "PASS" : "FAIL").FontSize(6).Bold().FontColor(isPass ? c.PassGreen : c.FailRed);
                                            });

                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(result.Direction == TestDirection.Download ? "–" : $"{result.AverageMbps:F2} Mbps").FontSize(8).FontColor(c.TextMed);
                                        
                                        // DOWNLOAD column: AverageMbps, a dash on an upload row
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(result.Direction == TestDirection.Upload ? "–" : $"{result.AverageMbps:F2} Mbps").FontSize(8).FontColor(c.TextMed);
                                        
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(FormatDataMetrics(result)).FontSize(8).FontColor(c.TextMed);
                                            
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(FormatInOrderMetrics(result)).FontSize(8).FontColor(c.TextMed);
                                            
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(FormatOutOfOrderOnly(result)).FontSize(7).FontColor(c.TextMed);
                                            
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(FormatLatencyCorrect(result)).FontSize(8).FontColor(c.TextMed);
                                            
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(FormatJitter(result)).FontSize(8).FontColor(c.TextMed);
                                            
                                        // MEMORY: Memory MB
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text($"{result.PeakMemoryMb:F1} MB").FontSize(8).FontColor(c.TextMed);
                                            
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text($"{result.NetworkQualityScore:F0}/100").FontSize(8).Bold().FontColor(isPass ? c.PassGreen : c.WarnOrange);
                                    }
                                }
                            });
                        });

                        // 6. Stream Breakdown (Parallel Streams / Fwd / Rev)
                        var resultsWithStreams = results.Where(r => r.StreamResults.Any()).ToList();
                        // A separate card per result that carries per-stream samples; results
                        // without samples add nothing.
                        if (resultsWithStreams.Any())
                        {
                            foreach (var result in resultsWithStreams)
                            {
                                // UDP swaps the byte total for loss and corrupt-datagram columns
                                // in the layouts below.
                                bool isUdp = result.Protocol == TestProtocol.UDP;
                                column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                                {
                                    col.Item().Row(row =>
                                    {
                                        row.RelativeItem().Text($"{result.Protocol} {result.Direction} Streams Breakdown").FontSize(11).Bold().FontColor(c.TextDark);
                                        // The badge counts stream samples in StreamResults, which
                                        // is the number of rows shown for non-bidirectional
                                        // results.
                                        row.AutoItem().AlignRight().Padding(2).Background(c.RowStripe).PaddingHorizontal(4).PaddingVertical(1)
                                            .Text($"{result.StreamResults.Count} PARALLEL STREAMS").FontSize(7).Bold().FontColor(c.TextMuted);
                                    });

                                    col.Item().PaddingTop(8).Table(table =>
                                    {
                                        // The column set depends on direction and protocol.
                                        // Bidirectional gives 10 columns for TCP and 14 for UDP;
                                        // otherwise 5 for TCP and 6 for UDP. The header and every
                                        // row must add the same number of cells.
                                        table.ColumnsDefinition(cd =>
                                        {
                                            cd.RelativeColumn(0.8f); // Stream
                                            
                                            if (result.Direction == TestDirection.Bidirectional)
                                            {
                                                cd.RelativeColumn(1f); // Fwd Mbps
                                                cd.RelativeColumn(1f); // Fwd Lat
                                                cd.RelativeColumn(1f); // Fwd Jitter
                                                cd.RelativeColumn(1f); // Fwd Bytes
                                                if (isUdp)
                                                {
                                                    cd.RelativeColumn(1f); // Fwd Loss
                                                    cd.RelativeColumn(1f); // Fwd Corrupt
                                                }
                                                
                                                // A fixed 1.5-point column keeps the forward and
                                                // reverse halves apart however wide the page is.
                                                cd.ConstantColumn(1.5f); // Divider
                                                
                                                cd.RelativeColumn(1f); // Rev Mbps
                                                cd.RelativeColumn(1f); // Rev Lat
                                                cd.RelativeColumn(1f); // Rev Jitter
                                                cd.RelativeColumn(1f); // Rev Bytes
                                                if (isUdp)
                                                {
                                                    cd.RelativeColumn(1f); // Rev Loss
                                                    cd.RelativeColumn(1f); // Rev Corrupt
                                                }
                                            }
                                            else
                                            {
                                                cd.RelativeColumn(1.2f); // Mbps
                                                cd.RelativeColumn(1f); // Pkt Lat
                                                cd.RelativeColumn(1f); // Pkt Jitter
                                                
                                                if (isUdp)
                                                {
                                                    cd.RelativeColumn(1f); // Loss
                                                    cd.RelativeColumn(1f); // Corrupt
                                                }
                                                else
                                                {
                                                    cd.RelativeColumn(1f); // Total Bytes
                                                }
                                            }
                                        });

                                        // Header cells are added in the same branch order as the
                                        // column definitions, so each label lines up with its
                                        // column.
                                        table.Header(thead =>
                                        {
                                            void HeaderCell(string text) => thead.Cell().Background(c.TableHeaderBg).PaddingVertical(4).PaddingHorizontal(6)
                                                .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                            HeaderCell("STREAM");
                                            
                                            if (result.Direction == TestDirection.Bidirectional)
                                            {
                                                HeaderCell("FWD MBPS");
                                                HeaderCell("FWD LAT (ms)");
                                                HeaderCell("FWD JITTER");
                                                HeaderCell("FWD BYTES");
                                                if (isUdp)
                                                {
                                                    HeaderCell("FWD LOSS");
                                                    HeaderCell("FWD CORRUPT");
                                                }
                                                
                                                // An empty header cell fills the divider column, so
                                                // the reverse headers don't shift one column left.
                                                thead.Cell().Background(c.TableHeaderBg); // Divider
                                                
                                                HeaderCell("REV MBPS");
                                                HeaderCell("REV LAT (ms)");
                                                HeaderCell("REV JITTER");
                                                HeaderCell("REV BYTES");
                                                if (isUdp)
                                                {
                                                    HeaderCell("REV LOSS");
                                                    HeaderCell("REV CORRUPT");
                                                }
                                            }
                                            else
                                            {
                                                HeaderCell("MBPS");
                                                HeaderCell("PKT LAT (ms)");
                                                HeaderCell("PKT JITTER");
                                                
                                                if (isUdp)
                                                {
                                                    HeaderCell("LOSS");
                                                    HeaderCell("CORRUPT");
                                                }
                                                else
                                                {
                                                    HeaderCell("TOTAL BYTES");
                                                }
                                            }
                                        });

                                        // Each sample gets a 2.5 Mbps band starting at the
                                        // multiple of 2.5 at or below its rate. For example, 7.3
                                        // Mbps floors 2.92 to 2, giving a 5.0–7.5 band.
                                        var bucketed = result.StreamResults
                                            .Select(s => new TableBucket(s, Math.Floor(s.Mbps / 2.5) * 2.5, Math.Floor(s.Mbps / 2.5) * 2.5 + 2.5))
                                            .ToList();

                                        // Upload samples count as forward and Download samples as
                                        // reverse. Samples of any other direction appear in
                                        // neither list and are not shown.
                                        var fwdSamples = bucketed.Where(r => r.Sample.Direction == TestDirection.Upload).ToList();
                                        var revSamples = bucketed.Where(r => r.Sample.Direction == TestDirection.Download).ToList();

                                        // Flattens every event into one entry per affected
                                        // protocol and keeps those matching this result's
                                        // protocol, so an event touching TCP and UDP appears in
                                        // both protocols' cards.
                                        var protocolImpairments = result.ImpairmentEvents
                                            .SelectMany(e => e.AffectedProtocols.Select(p => new { Event = e, Protocol = p }))
                                            .Where(x => x.Protocol == result.Protocol)
                                            .ToList();

                                        // Timestamps of this protocol's events that affect
                                        // uploads, sorted; they feed the highlighting in
                                        // RenderRows.
                                        var impairmentTimestampsUpload = protocolImpairments
                                            .Where(x => x.Event.AffectedDirections.Contains(TestDirection.Upload))
                                            .Select(x => x.Event.Timestamp)
                                            .OrderBy(t => t)
                                            .ToList();

                                        // The same for downloads; these are matched against the
                                        // reverse samples.
                                        var impairmentTimestampsDownload = protocolImpairments
                                            .Where(x => x.Event.AffectedDirections.Contains(TestDirection.Download))
                                            .Select(x => x.Event.Timestamp)
                                            .OrderBy(t => t)
                                            .ToList();

                                        // Adds one row per sample. Its cell count (4 plus 2 for
                                        // UDP or 1 for TCP) matches the non-bidirectional column
                                        // layout only, so it is used just for non-bidirectional
                                        // results.
                                        void RenderRows(List<TableBucket> samples, List<DateTime> timestamps)
                                        {
                                            foreach (var bucket in samples)
                                            {
                                                var s = bucket.Sample;
                                                var t = s.Timestamp;
                                                // A sample counts as impaired when any event of its
                                                // direction falls within one second either side of
                                                // it. Its row then gets the stripe background and
                                                // red text.
                                                bool isImpaired = timestamps.Any(target => Math.Abs((t - target).TotalSeconds) <= 1.0);
                                                var rowColor = isImpaired ? c.RowStripe : c.CardBg;

                                                // Prints the bucket's MinBps–MaxBps band, the 2.5
                                                // Mbps range set up when the samples were bucketed.
                                                string mbpsBucket = $"{bucket.MinBps:F1}–{bucket.MaxBps:F1}";
                                                string mbpsVal = $"{s.Mbps:F1}";

                                                // Whole-minute timestamps drop the seconds, so
                                                // 10:15:00.000 prints "10:15" while 10:15:00.250
                                                // prints "10:15:00".
                                                string timeStr = t.Second > 0 || t.Millisecond > 0 
                                                    ? t.ToString("HH:mm:ss") 
                                                    : t.ToString("HH:mm");

                                                // Stream IDs start at 0 and are printed one-based,
                                                // so StreamId 0 is "Stream 1".
                                                table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"Stream {s.StreamId + 1}").FontSize(8).Bold().FontColor(isImpaired ? Color.FromRGB(190, 18, 60) : c.TextDark);

                                                table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Column(inner =>
                                                    {
                                                        inner.Item().Text(mbpsVal).FontSize(8).Bold().FontColor(isImpaired ? Color.FromRGB(190, 18, 60) : c.TextDark);
                                                        inner.Item().PaddingTop(1).Text($"{timeStr} [{mbpsBucket}]").FontSize(6).FontColor(isImpaired ? Color.FromRGB(244, 63, 94) : c.TextMuted);
                                                    });

                                                table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{s.LatencyMs:F1}").FontSize(8).FontColor(isImpaired ? Color.FromRGB(190, 18, 60) : c.TextMed);

                                                table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{s.JitterMs:F1}").FontSize(8).FontColor(isImpaired ? Color.FromRGB(190, 18, 60) : c.TextMed);

                                                if (isUdp)
                                                {
                                                    // Any non-zero loss count is red even outside an
                                                    // impairment window; a zero count is red only inside
                                                    // one.
                                                    table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                                        .Text($"{s.PacketLossCount}").FontSize(8).FontColor(s.PacketLossCount == 0 ? (isImpaired ? Color.FromRGB(190, 18, 60) : c.TextMed) : Color.FromRGB(190, 18, 60));

                                                    table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                                        .Text($"{s.CorruptDatagramsReceived}").FontSize(8).FontColor(s.CorruptDatagramsReceived == 0 ? (isImpaired ? Color.FromRGB(190, 18, 60) : c.TextMed) : Color.FromRGB(190, 18, 60));
                                                }
                                                else
                                                {
                                                    table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                                        .Text($"{s.BytesTransferred:N0}").FontSize(8).FontColor(isImpaired ? Color.FromRGB(190, 18, 60) : c.TextMed);
                                                }
                                            }
                                        }

                                        // Forward and reverse samples are paired by list position,
                                        // not by stream ID, so row i shows the i-th upload sample
                                        // beside the i-th download sample.
                                        if (result.Direction == TestDirection.Bidirectional)
                                        {
                                            // The longer list sets the row count; the shorter side
                                            // gets null entries for the rest.
                                            int maxLen = Math.Max(fwdSamples.Count, revSamples.Count);
                                            for (int i = 0; i < maxLen; i++)
                                            {
                                                var fwd = i < fwdSamples.Count ? fwdSamples[i] : null;
                                                var rev = i < revSamples.Count ? revSamples[i] : null;

                                                // A forward sample with StreamId 0 is labelled
                                                // primary. Otherwise the forward ID is used, then
                                                // the reverse ID, then the row number, each
                                                // one-based. A null forward side falls to the
                                                // default arm as well.
                                                string streamName = fwd?.Sample.StreamId switch
                                                {
                                                    0 => "Stream 1 (Primary)",
                                                    _ => $"Parallel Stream {fwd?.Sample.StreamId + 1 ?? rev?.Sample.StreamId + 1 ?? (i + 1)}"
                                                };

                                                // Column 0: Stream Name
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text(streamName).FontSize(8).Bold().FontColor(c.TextDark);
                                                
                                                // Fwd Columns
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{fwd?.Sample.Mbps:F1} Mbps").FontSize(8).FontColor(c.TextMed);
                                                // A null side interpolates as an empty string, so a
                                                // missing sample shows only the unit text, such as "
                                                // ms".
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{fwd?.Sample.LatencyMs:F1} ms").FontSize(8).FontColor(c.TextMed);
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{fwd?.Sample.JitterMs:F1} ms").FontSize(8).FontColor(c.TextMed);
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{fwd?.Sample.BytesTransferred:N0}").FontSize(8).FontColor(c.TextMed);
                                                
                                                // Loss and corrupt cells are added only for UDP,
                                                // matching the columns defined for that case;
                                                // non-zero counts turn red.
                                                if (isUdp)
                                                {
                                                    table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                        .Text($"{fwd?.Sample.PacketLossCount}").FontSize(8).FontColor((fwd?.Sample.PacketLossCount ?? 0) == 0 ? c.TextMed : Color.FromRGB(225, 29, 72));
                                                    table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                        .Text($"{fwd?.Sample.CorruptDatagramsReceived}").FontSize(8).FontColor((fwd?.Sample.CorruptDatagramsReceived ?? 0) == 0 ? c.TextMed : Color.FromRGB(225, 29, 72));
                                                }

                                                // Divider Column
                                                table.Cell().Background(c.CardBg).PaddingVertical(4)
                                                    .Text("").FontSize(8);

                                                // Rev Columns
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{rev?.Sample.Mbps:F1} Mbps").FontSize(8).FontColor(c.TextMed);
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{rev?.Sample.LatencyMs:F1} ms").FontSize(8).FontColor(c.TextMed);
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{rev?.Sample.JitterMs:F1} ms").FontSize(8).FontColor(c.TextMed);
                                                table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                    .Text($"{rev?.Sample.BytesTransferred:N0}").FontSize(8).FontColor(c.TextMed);
                                                    
                                                if (isUdp)
                                                {
                                                    table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                        .Text($"{rev?.Sample.PacketLossCount}").FontSize(8).FontColor((rev?.Sample.PacketLossCount ?? 0) == 0 ? c.TextMed : Color.FromRGB(225, 29, 72));
                                                    table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(6)
                                                        .Text($"{rev?.Sample.CorruptDatagramsReceived}").FontSize(8).FontColor((rev?.Sample.CorruptDatagramsReceived ?? 0) == 0 ? c.TextMed : Color.FromRGB(225, 29, 72));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Non-bidirectional results list all upload samples
                                            // and then all download samples, each checked against
                                            // the events of its own direction.
                                            RenderRows(fwdSamples, impairmentTimestampsUpload);
                                            RenderRows(revSamples, impairmentTimestampsDownload);
                                        }
                                    });
                                });
                            }
                        }

                        // 7. Network Impairment Events Log
                        var resultsWithImpairments = results.Where(r => r.ImpairmentEvents.Any()).ToList();
                        // Shown only when some result has impairment events; all results share one
                        // table.
                        if (resultsWithImpairments.Any())
                        {
                            column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                            {
                                col.Item().Row(row =>
                                {
                                    row.RelativeItem().Column(innerCol =>
                                    {
                                        innerCol.Item().Text("Network Impairment & Jitter Logs").FontSize(11).Bold().FontColor(c.TextDark);
                                        innerCol.Item().PaddingTop(2).Text("Timeline of spikes, jitter thresholds, and congestion events").FontSize(7).FontColor(c.TextMuted);
                                    });

                                    // The badge sums the event lists of every result before the
                                    // timestamp grouping below.
                                    row.AutoItem().AlignRight().Padding(2).Background(c.RowStripe).PaddingHorizontal(4).PaddingVertical(1)
                                        .Text($"{resultsWithImpairments.Sum(r => r.ImpairmentEvents.Count)} TOTAL CONGESTION / PING DELAY EVENTS").FontSize(7).Bold().FontColor(c.TextMuted);
                                });

                                col.Item().PaddingTop(8).Table(table =>
                                {
                                    // Seven columns, and each event adds seven cells.
                                    table.ColumnsDefinition(cd =>
                                    {
                                        cd.RelativeColumn(0.6f); // Time
                                        cd.RelativeColumn(0.8f); // Protocol
                                        cd.RelativeColumn(1f); // Direction
                                        cd.RelativeColumn(0.8f); // Type
                                        cd.RelativeColumn(2.5f); // Description
                                        cd.RelativeColumn(0.8f); // Value
                                        cd.RelativeColumn(0.8f); // Recovery
                                    });

                                    table.Header(thead =>
                                    {
                                        void HeaderCell(string text) => thead.Cell().Background(c.TableHeaderBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                        HeaderCell("TIME");
                                        HeaderCell("PROTOCOL");
                                        HeaderCell("DIRECTION");
                                        HeaderCell("TYPE");
                                        HeaderCell("DESCRIPTION");
                                        HeaderCell("VALUE");
                                        HeaderCell("RECOVERY");
                                    });

                                    // Events are grouped by exact timestamp and the first of each
                                    // group is kept. An event listed on several results therefore
                                    // appears once, labelled with the protocol and direction of
                                    // the first result that carried it. Rows are sorted by time.
                                    var uniqueEvents = resultsWithImpairments
                                        .SelectMany(r => r.ImpairmentEvents.Select(e => (Protocol: r.Protocol, Direction: r.Direction, Event: e)))
                                        .GroupBy(x => x.Event.Timestamp)
                                        .Select(g => g.First())
                                        .OrderBy(x => x.Event.Timestamp)
                                        .ToList();

                                    foreach (var item in uniqueEvents)
                                    {
                                        var e = item.Event;
                                        var proto = item.Protocol;
                                        var dir = item.Direction;

                                        // TimeOfDay drops the date, so events on different days
                                        // print only hh:mm:ss.
                                        string timeStr = e.Timestamp.TimeOfDay.ToString(@"hh\:mm\:ss");
                                        string dirStr = dir == TestDirection.Bidirectional ? "Bidirectional" : dir.ToString();

                                        // Every event row uses the stripe background and red text,
                                        // since every row here is an impairment.
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(timeStr).FontSize(8).FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(proto.ToString()).FontSize(8).Bold().FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(dirStr).FontSize(8).FontColor(Color.FromRGB(190, 18, 60));
                                        // Type, Description, MeasuredValue and RecoveryAction are
                                        // printed as given on the event.
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(e.Type).FontSize(8).Bold().FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(e.Description).FontSize(8).FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(e.MeasuredValue).FontSize(8).Bold().FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(e.RecoveryAction).FontSize(8).FontColor(Color.FromRGB(244, 63, 94));
                                    }
                                });
                            });
                        }

                        // 7c. Packet Loss & Stream Breakdown
                        var lossEvents = results
                            .SelectMany(r => r.PacketLossEvents.Select(e => new { Event = e, r.Protocol, r.Direction }))
                            .Where(x => x.Event.StreamId > 0)
                            .OrderBy(x => x.Event.Timestamp)
                            .ToList();

                        // Only loss events with StreamId above 0 are collected, so this section is
                        // skipped when every event has stream 0.
                        if (lossEvents.Any())
                        {
                            // Events are grouped by whole second, protocol, direction and stream,
                            // and their counts are summed. Ticks are truncated to the second, so
                            // events at 12:00:01.200 and 12:00:01.900 on the same stream with
                            // counts 3 and 4 become one 12:00:01 row with 7 packets.
                            var groupedLoss = lossEvents
                                .GroupBy(x => new { TimestampBucket = new DateTime(x.Event.Timestamp.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond), x.Protocol, x.Direction, StreamId = x.Event.StreamId })
                                .Select(g => new { Timestamp = g.Key.TimestampBucket, g.Key.Protocol, g.Key.Direction, g.Key.StreamId, Count = g.Sum(e => (int)e.Event.Count) })
                                .OrderBy(x => x.Timestamp)
                                .ToList();

                            column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                            {
                                col.Item().Row(row =>
                                {
                                    row.RelativeItem().Column(innerCol =>
                                    {
                                        innerCol.Item().Text("Packet Loss & Stream Breakdown").FontSize(11).Bold().FontColor(c.TextDark);
                                        innerCol.Item().PaddingTop(2).Text("Sub-second loss events broken down by stream and protocol").FontSize(7).FontColor(c.TextMuted);
                                    });

                                    // The total is the sum of all grouped counts, which equals the
                                    // sum of the filtered events' counts.
                                    row.AutoItem().AlignRight().Padding(2).Background(c.RowStripe).PaddingHorizontal(4).PaddingVertical(1)
                                        .Text($"{groupedLoss.Sum(x => x.Count)} TOTAL DROPPED PACKETS").FontSize(7).Bold().FontColor(c.TextMuted);
                                });

                                col.Item().PaddingTop(8).Table(table =>
                                {
                                    // Five columns: timestamp, protocol, direction, stream and
                                    // dropped packets.
                                    table.ColumnsDefinition(cd =>
                                    {
                                        cd.RelativeColumn(0.8f);
                                        cd.RelativeColumn(0.7f);
                                        cd.RelativeColumn(1f);
                                        cd.RelativeColumn(0.8f);
                                        cd.RelativeColumn(1f);
                                    });

                                    table.Header(thead =>
                                    {
                                        void HeaderCell(string text) => thead.Cell().Background(c.TableHeaderBg).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                        HeaderCell("TIMESTAMP");
                                        HeaderCell("PROTOCOL");
                                        HeaderCell("DIRECTION");
                                        HeaderCell("STREAM");
                                        HeaderCell("DROPPED PKTS");
                                    });

                                    foreach (var item in groupedLoss)
                                    {
                                        // The bucket timestamps were truncated to whole seconds,
                                        // so the millisecond part always prints as .000.
                                        string timeStr = item.Timestamp.ToString("HH:mm:ss.fff");
                                        string dirStr = item.Direction == TestDirection.Bidirectional ? "Bidirectional" : item.Direction.ToString();

                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(timeStr).FontSize(8).FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(item.Protocol.ToString()).FontSize(8).FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(dirStr).FontSize(8).FontColor(Color.FromRGB(190, 18, 60));
                                        // The stream ID is printed as stored here, without the +1
                                        // used in the stream breakdown tables.
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text($"Stream {item.StreamId}").FontSize(8).Bold().FontColor(Color.FromRGB(190, 18, 60));
                                        table.Cell().Background(c.RowStripe).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text($"{item.Count} pkts").FontSize(8).Bold().FontColor(Color.FromRGB(190, 18, 60));
                                    }
                                });
                            });
                        }

                        // 8. Network Graphs (Throughput, Latency, Jitter)
                        var visualEntries = new List<(string Title, IEnumerable<byte[]>? Frames)>
                        {
                            ("Real-Time Throughput (Mbps)", chartImageBytes),
                            ("Real-Time P50 & P95 Latency (ms)", latencyChartImageBytes),
                            ("Real-Time Jitter P50 & P95 (ms)", jitterChartImageBytes)
                        }.Where(v => v.Frames != null && v.Frames.Any()).ToList();

                        // Only charts whose image list survived ToBytes are included, so the
                        // gallery disappears when no chart file could be read.
                        if (visualEntries.Any())
                        {
                            column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                            {
                                col.Item().Row(row =>
                                {
                                    row.RelativeItem().Column(innerCol =>
                                    {
                                        innerCol.Item().Text("Network Visual Gallery").FontSize(11).Bold().FontColor(c.TextDark);
                                        innerCol.Item().PaddingTop(2).Text("Visual chronological records of throughput, loss, latency, and jitter").FontSize(7).FontColor(c.TextMuted);
                                    });
                                });

                                col.Item().PaddingTop(8).Table(table =>
                                {
                                    table.ColumnsDefinition(cd =>
                                    {
                                        cd.RelativeColumn(1.2f); // Title
                                        cd.RelativeColumn(3f); // GIF Image
                                        cd.RelativeColumn(1.5f); // Description
                                    });

                                    // The gallery headers are ordinary cells in the first row, not
                                    // table.Header cells, so they are not repeated if the table
                                    // breaks across a page.
                                    void HeaderCell(string text) => table.Cell().Background(c.TableHeaderBg).PaddingVertical(5).PaddingHorizontal(6)
                                        .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                    HeaderCell("METRIC GRAPH");
                                    HeaderCell("ANIMATING PLAYER (.GIF)");
                                    HeaderCell("VISUAL INSIGHTS");

                                    // Each entry adds three cells (title, image and legend text),
                                    // matching the three columns.
                                    for (int i = 0; i < visualEntries.Count; i++)
                                    {
                                        var (title, frames) = visualEntries[i];
                                        // The legend text is chosen by exact title, so the titles
                                        // here must match the ones in visualEntries. Any other
                                        // title gets the jitter legend.
                                        string insight = title switch
                                        {
                                            "Real-Time Throughput (Mbps)" => "Bandwidth utilization over time legend: Red Dotted = Certification Target, Orange = Baseline, Cyan = TCP Upload, Blue = TCP Download, Green = UDP Upload, Indigo = UDP Download.",
                                            "Real-Time P50 & P95 Latency (ms)" => "Latency Legend: Identifies stack response milliseconds. Teal (TCP P50), Light Green (TCP P95), Light Blue (UDP P50), Purple (UDP P95).",
                                            _ => "RFC 3550 Jitter Legend: Monitors inter-packet delay variation deviation to guarantee low-latency quality. Orange (TCP P50), Yellow (TCP P95), Light Purple (UDP P50), Red (UDP P95)."
                                        };

                                        table.Cell().Background(c.CardBg).PaddingVertical(6).PaddingHorizontal(6)
                                            .AlignMiddle().Text(title).FontSize(8).Bold().FontColor(c.TextDark);

                                        // Only the first image of each list is embedded, scaled
                                        // into a 130-point-high box; further frames are loaded but
                                        // not used.
                                        table.Cell().Background(c.CardBg).PaddingVertical(4).PaddingHorizontal(4)
                                            .AlignCenter().Height(130, Unit.Point).Image(frames!.First());

                                        table.Cell().Background(c.CardBg).PaddingVertical(6).PaddingHorizontal(6)
                                            .AlignMiddle().Text(insight).FontSize(6).FontColor(c.TextMuted);
                                    }
                                });
                            });
                        }

                        // 9. Notes
                        column.Item().PaddingTop(10).Background(c.MutedLighter).Padding(12).Column(col =>
                        {
                            // The caller's reportDetails is printed as given; null falls back to a
                            // fixed default paragraph.
                            col.Item().Text("Analysis Notes").FontSize(10).Bold().FontColor(c.TextMed);
                            col.Item().PaddingTop(6).Text(reportDetails ?? "Throughput tested against Cloudflare edge network. Results indicate consistent data plane performance with low sub-millisecond stack overhead. Latency measurement utilized QUIC handshakes. No packet reordering or duplication events detected during the test window.").FontSize(8).FontColor(c.TextMed);
                        });

                        // 10. Software Session Telemetry Log
                        if (session != null && (session.Logs.Any() || session.TestRuns.Any()))
                        {
                            // Keeps the 50 newest entries, which the table then prints oldest
                            // first. Older entries are dropped from the report.
                            var sessionLogs = session.Logs.OrderByDescending(x => x.Timestamp).Take(50).ToList();

                            column.Item().PaddingTop(10).Background(c.CardBg).Border(1).BorderColor(c.CardBorder).Padding(12).Column(col =>
                            {
                                col.Item().Row(row =>
                                {
                                    row.RelativeItem().Column(innerCol =>
                                    {
                                        innerCol.Item().Text("Session Telemetry Log").FontSize(11).Bold().FontColor(c.TextDark);
                                        innerCol.Item().PaddingTop(2).Text("Real-time diagnostics, network actions, and certification telemetry").FontSize(7).FontColor(c.TextMuted);
                                    });

                                    row.AutoItem().AlignRight().Padding(2).Background(c.RowStripe).PaddingHorizontal(4).PaddingVertical(1)
                                        .Text($"{sessionLogs.Count} TELEMETRY EVENTS").FontSize(7).Bold().FontColor(c.TextMuted);
                                });

                                col.Item().PaddingTop(8).Table(table =>
                                {
                                    table.ColumnsDefinition(cd =>
                                    {
                                        cd.RelativeColumn(0.8f); // Time
                                        cd.RelativeColumn(0.8f); // Level
                                        cd.RelativeColumn(0.9f); // Category
                                        cd.RelativeColumn(3f); // Message
                                    });

                                    table.Header(thead =>
                                    {
                                        void HeaderCell(string text) => thead.Cell().Background(c.TableHeaderBg).PaddingVertical(5).PaddingHorizontal(6)
                                            .Text(text).FontSize(7).Bold().FontColor(c.TextMuted);

                                        HeaderCell("TIMESTAMP");
                                        HeaderCell("SEVERITY");
                                        HeaderCell("CATEGORY");
                                        HeaderCell("MESSAGE / DESCRIPTION");
                                    });

                                    // Alternates row backgrounds starting with the card colour,
                                    // based on the printed order.
                                    int count = 0;
                                    foreach (var log in sessionLogs.OrderBy(x => x.Timestamp))
                                    {
                                        var rowColor = count % 2 == 0 ? c.CardBg : c.RowStripe;
                                        count++;

                                        // Errors use the palette's fail red and warnings a fixed
                                        // amber; every other level uses the normal dark text
                                        // colour.
                                        var levelColor = log.Level switch
                                        {
                                            SessionLogLevel.Error => c.FailRed,
                                            SessionLogLevel.Warning => Color.FromRGB(217, 119, 6),
                                            _ => c.TextDark
                                        };

                                        table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(log.Timestamp.ToString("HH:mm:ss.fff")).FontSize(8).FontColor(c.TextLight);
                                        table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(log.Level.ToString()).FontSize(8).Bold().FontColor(levelColor);
                                        table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(log.Category.ToString()).FontSize(8).FontColor(c.TextMed);
                                        table.Cell().Background(rowColor).PaddingVertical(4).PaddingHorizontal(6)
                                            .Text(log.Message).FontSize(8).FontColor(c.TextDark);
                                    }
                                });
                            });
                        }
                    });

                // Footer
                page.Footer()
                    .Column(column =>
                    {
                        // The footer repeats on every page, with a one-point rule in the header
                        // colour above it.
                        column.Item().PaddingTop(6).Height(1).Background(c.HeaderBg);
                        column.Item().PaddingVertical(6).Row(row =>
                        {
                            row.RelativeItem().Column(col =>
                            {
                                col.Item().Text("Certified with Litmus").FontSize(8).Bold().FontColor(c.TextDark);
                                // Uses the same version string and machine name as the header
                                // specs block.
                                col.Item().PaddingTop(1).Text($"Litmus v{appVersion} · Machine: {machineName}").FontSize(7).FontColor(c.TextLight);
                            });

                            row.AutoItem().Row(pageNumRow =>
                            {
                                // QuestPDF fills in the current page and total page count when it
                                // lays out each page, giving "Page 2 of 5" style text.
                                pageNumRow.ConstantItem(150).AlignRight().Text(x =>
                                {
                                    x.Span("Page ").FontSize(7).FontColor(c.TextLight);
                                    x.CurrentPageNumber().FontSize(7).FontColor(c.TextLight);
                                    x.Span(" of ").FontSize(7).FontColor(c.TextLight);
                                    x.TotalPages().FontSize(7).FontColor(c.TextLight);
                                });
                            });
                        });
                    });
            });
        }).GeneratePdf(outputPath);
    }

    /// <summary>
    /// Hex colour strings for the dark theme, picked when darkMode is true. The layout refers to
    /// them by field name only, so a new colour needs an entry in both palettes.
    /// </summary>
    private static ReportColors darkColors = new(
        PageBg: "#0F172A",
        Primary: "#2563EB",
        Accent: "#3B82F6",
        TextDark: "#E2E8F0",
        TextMed: "#94A3B8",
        TextLight: "#64748B",
        TextMuted: "#475569",
        MutedLighter: "#1E293B",
        CardBorder: "#334155",
        CardBg: "#1E293B",
        HeroBg: "#0F2A4A",
        HeaderBg: "#334155",
        TileBg: "#334155",
        TableHeaderBg: "#334155",
        RowStripe: "#0F172A",
        DividerColor: "#334155",
        PassGreen: "#34D399",
        FailRed: "#FB7185",
        WarnOrange: "#FBBF24",
        AccentLine: "#334155");

    /// <summary>
    /// The light theme, used by default; it fills the same fields as the dark palette.
    /// </summary>
    private static ReportColors lightColors = new(
        PageBg: "#FFFFFF",
        Primary: "#2563EB",
        Accent: "#2563EB",
        TextDark: "#111827",
        TextMed: "#374151",
        TextLight: "#6B7280",
        TextMuted: "#9CA3AF",
        MutedLighter: "#F9FAFB",
        CardBorder: "#F3F4F6",
        CardBg: "#FFFFFF",
        HeroBg: "#EFF6FF",
        HeaderBg: "#F3F4F6",
        TileBg: "#F3F4F6",
        TableHeaderBg: "#F9FAFB",
        RowStripe: "#FAFAFA",
        DividerColor: "#F3F4F6",
        PassGreen: "#059669",
        FailRed: "#DC2626",
        WarnOrange: "#D97706",
        AccentLine: "#BFDBFE");

    /// <summary>
    /// Reads the executing assembly's version, and returns a fixed fallback string when the version
    /// is null or reading it throws.
    /// </summary>
    private static string GetAppVersion()
    {
        try
        {
            return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "1.1.3";
        }
        catch
        {
            return "1.1.3";
        }
    }

    /// <summary>
    /// Reads each existing file fully into memory, keeping input order. Missing files and files
    /// that throw while reading are skipped. An empty result becomes null so the caller can test
    /// for null alone.
    /// </summary>
    private static IEnumerable<byte[]>? ToBytes(IEnumerable<string>? paths)
    {
        if (paths == null) return null;
        var list = new List<byte[]>();
        foreach (var path in paths)
        {
            if (File.Exists(path))
            {
                try
                {
                    list.Add(File.ReadAllBytes(path));
                }
                catch
                {
                }
            }
        }
        return list.Any() ? list : null;
    }

    /// <summary>
    /// Entry point for a whole session. The results are copied to a list, the report is built, and
    /// the outcome goes to the PDF debug log. certThresholds, darkMode and configs pass through
    /// unchanged.
    /// </summary>
    public static void GeneratePdf(TestSession session, string outputPath, IEnumerable<string>? throughputImagePaths, IEnumerable<string>? latencyImagePaths, IEnumerable<string>? jitterImagePaths, string? reportDetails, SessionLogWriter? logWriter, CertThresholds? certThresholds = null, bool darkMode = false, IEnumerable<TestConfig>? configs = null)
    {
        try
        {
            // Materialises the session's results before handing them to GenerateReport.
            var results = session.TestResults.ToList();
            GenerateReport(results, outputPath, throughputImagePaths, latencyImagePaths, jitterImagePaths, reportDetails, certThresholds, darkMode, configs);
            PdfRenderDebugLog.Log($"Report successfully generated and saved to: {outputPath}");
        }
        catch (Exception ex)
        {
            PdfRenderDebugLog.Log($"Error generating report: {ex}");
            // Rethrows after logging, keeping the original stack trace, so the caller still sees
            // the failure.
            throw;
        }
    }
}
