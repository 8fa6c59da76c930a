using System.Runtime.InteropServices;
using SpeedTest.Diagnostics;
using SpeedTest.Models;
using SpeedTest.Security;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    private static void GenerateInternal(List<TestResult> results, string filePath,
        CertThresholds certThresholds, bool lightMode,
        double lossThreshold, int corruptThreshold,
        double latencyThreshold, double jitterThreshold,
        double latencyWarn, double jitterWarn, double lossWarn, int corruptWarn,
        List<TestConfig>? configs = null,
        string? reportDetails = null,
        bool isCertification = true)
    {
        // A null config list becomes empty, so every later configs[0] access is guarded by Count >
        // 0 and falls back to null or a zero bandwidth limit.
        configs ??= new List<TestConfig>();
        // The overall verdict is computed once and reused: the stats strip gets a pass flag and
        // the cover page gets the verdict itself, while table rows re-evaluate each test
        // individually.
        var cert = CertificationVerdict.Evaluate(results, certThresholds);
        bool allTestsPassed = cert.Verdict == CertVerdict.Pass;
        string appVersion = SpeedTest.Services.AppVersionService.GetVersionString();
        // Local time is captured once so the header badge and the report identifier show the same
        // moment even if rendering is slow.
        DateTime reportTime = DateTime.Now;
        string machineName = Environment.MachineName;
        string cpuName = SystemMonitor.GetCpuModelName();
        int logicalCores = Environment.ProcessorCount;
        // TotalAvailableMemoryBytes is what the GC sees as available, which may be lower than
        // physical RAM under container or job limits. For example, 17179869184 bytes / 1024^3 =
        // 16.0 GB after rounding to one decimal.
        double totalRamGb = Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024), 1);
        string osVersion = RuntimeInformation.OSDescription;
        string dotnetRuntime = RuntimeInformation.FrameworkDescription;

        // Everything below takes colours from this palette, so the light and dark themes only
        // differ here. Inside the table's column definition the lambda parameter also named c
        // shadows this palette, but only for that block.
        var c = lightMode ? ReportColors.Light : ReportColors.Dark;

        string reportId = MakeReportId(reportTime);
        var detectedIssues = results.SelectMany(r => DetectIssues(r, latencyThreshold, jitterThreshold, lossThreshold)).ToList();
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // The page has no margin so the header rule and page background run edge to edge.
                // Content and footer add their own padding instead.
                page.Margin(0);
                page.DefaultTextStyle(t => t.FontSize(9).FontFamily("Segoe UI").FontColor(c.TextDark));
                page.PageColor(c.PageBg);

                page.Header().Column(header =>
                {
                    header.Item().Row(row =>
                    {
                        row.ConstantItem(32).AlignMiddle().Width(32).Height(32).Svg(RecolorIcon(BoltIconSvg, c));
                        row.RelativeItem().PaddingLeft(8).Column(col =>
                        {
                            col.Item().Text("LITMUS").ExtraBold().FontSize(24).FontColor(c.Primary).LetterSpacing(0.06f);
                            string subtitle = isCertification ? "Network Certification" : "Network Performance Report";
                            col.Item().Text(subtitle).FontSize(11).FontColor(c.TextMed);
                            col.Item().PaddingTop(1).Text("v" + appVersion).FontSize(7).FontColor(c.TextMuted);
                        });
                        row.ConstantItem(170).AlignRight().AlignMiddle().Container().Background(c.CardBg).Padding(8).Column(badge =>
                        {
                            badge.Item().Row(dtRow =>
                            {
                                // The calendar icon is recoloured by literal replacement of this
                                // hex value, so the SVG constant must contain exactly that string
                                // for the recolour to work.
                                dtRow.ConstantItem(14).AlignMiddle().Width(14).Height(14).Svg(CalendarIconSvg.Replace("#546E7A", c.TextMed));
                                dtRow.RelativeItem().PaddingLeft(5).AlignMiddle().Text($"{reportTime:yyyy-MM-dd}  {reportTime:HH:mm:ss}")
                                    .FontSize(8).FontFamily("Consolas").FontColor(c.TextDark);
                            });
                            badge.Item().PaddingVertical(3).LineHorizontal(0.5f).LineColor(c.CardBorder);
                        });
                    });
                    header.Item().PaddingTop(8).LineHorizontal(2.5f).LineColor(c.AccentLine);
                });

                page.Content().PaddingHorizontal(40).PaddingVertical(14).Column(col =>
                {
                    col.Item().PaddingTop(8).Element(e => RenderStatsStrip(e, allTestsPassed, results.Count,
                        configs.Count > 0 ? configs[0] : null, machineName, cpuName, logicalCores, totalRamGb, osVersion, dotnetRuntime, c));

                    col.Item().PaddingTop(13).Element(e => RenderIdentification(e, c, reportTime, reportId));

                    col.Item().PaddingTop(16).Element(e => RenderTopologyDiagram(e, results, configs, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, c));
                    // When there are no configs, both bandwidth limits are passed as zero to the
                    // gauges, and likewise to the pass criteria below.
                    col.Item().PaddingTop(16).Element(e => RenderGauges(e, results, certThresholds, lossThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, myRateLimitBps: configs.Count > 0 ? configs[0].BandwidthLimitBps : 0, serverUploadLimitBps: configs.Count > 0 ? configs[0].EffectiveUploadBps : 0, c));
                    col.Item().PaddingTop(16).Element(e => RenderCoverPage(e, results, configs, certThresholds, cert.Verdict, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, lossWarn, corruptWarn, reportDetails, isCertification, c));

                    col.Item().PaddingTop(16).Table(overviewTable =>
                    {
                        overviewTable.ColumnsDefinition(c =>
                        {
                            c.ConstantColumn(50);
                            c.RelativeColumn(1.2f);
                            c.RelativeColumn(1.4f);
                            c.RelativeColumn(1.5f);
                            c.RelativeColumn(1.2f);
                            c.ConstantColumn(66);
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
                            // FAIL takes precedence over WARN: the warning check only runs for
                            // tests that pass, so a failing test with quality warnings still shows
                            // FAIL.
                            string verdict = !CertificationVerdict.IsTestPass(r, certThresholds) ? "FAIL"
                                : CertificationVerdict.HasQualityWarning(r, certThresholds) ? "WARN" : "PASS";
                            // Row striping follows the zero-based index, so the first row uses the
                            // page background.
                            string rowBg = i % 2 == 0 ? c.PageBg : c.RowStripe;

                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text($"{i + 1}").Bold().FontSize(10).FontColor(c.TextDark);

                            // The protocol pill uses fixed colours independent of the theme, with
                            // white text on either.
                            string protocolColor = r.Protocol == TestProtocol.Tcp ? "#1565C0" : "#6A1B9A";
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).PaddingVertical(4).PaddingHorizontal(6)
                                .AlignCenter().AlignMiddle().Container().Background(protocolColor).PaddingVertical(2).PaddingHorizontal(8)
                                .Text(r.Protocol.ToString()).Bold().FontSize(8).FontColor("#FFFFFF");

                            string dirArrow = r.Direction == TestDirection.Upload ? "↑ " : r.Direction == TestDirection.Download ? "↓ " : "↑↓ ";
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text(t =>
                                {
                                    t.Span(dirArrow).FontSize(10).FontColor(r.Direction == TestDirection.Upload ? c.PassGreen
                                        : r.Direction == TestDirection.Download ? c.Accent : "#6A1B9A");
                                    t.Span(r.Direction.ToString()).FontSize(10).FontColor(c.TextDark);
                                });

                            // For bidirectional tests the average is taken over the raw samples
                            // rather than AverageBitsPerSecond. With no samples it falls back to
                            // the stored average instead of calling Average on an empty sequence,
                            // which would throw.
                            double avgBps = r.Direction == TestDirection.Bidirectional && r.Samples.Count > 0
                                ? r.Samples.Average(s => s.BitsPerSecond)
                                : r.AverageBitsPerSecond;
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text(FormatBps(avgBps)).Bold().FontSize(10).FontColor(c.TextDark);

                            // A latency of zero or less is treated as not measured and shown as
                            // N/A. Its colour check uses the strict threshold only, so a value
                            // equal to the threshold stays in normal text colour.
                            string latencyText = r.AverageLatencyMs > 0 ? $"{r.AverageLatencyMs:F1} ms" : "N/A";
                            string latencyColor = r.AverageLatencyMs > latencyThreshold ? c.FailRed : c.TextDark;
                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).Padding(5)
                                .AlignCenter().AlignMiddle().Text(latencyText).FontSize(10).FontColor(latencyColor);

                            overviewTable.Cell().Background(rowBg).BorderBottom(0.5f).BorderColor(c.DividerColor).PaddingVertical(4)
                                .AlignCenter().AlignMiddle().Width(58).Height(20).Svg(GetBadgeSvg(verdict));
                        }
                    });

                    col.Item().PaddingTop(16).Column(right =>
                    {
                        RenderQualitySummaryVertical(right, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, lossWarn, corruptWarn, c);
                        RenderPassCriteria(right, certThresholds, configs.Count > 0 ? configs[0].BandwidthLimitBps : 0, configs.Count > 0 ? configs[0].EffectiveUploadBps : 0, c);
                        RenderMetricBreakdownText(right, results, lossThreshold, corruptThreshold, latencyThreshold, jitterThreshold, latencyWarn, jitterWarn, c);
                    });

                    // The small-datagram note appears only when a first config exists and its
                    // packet size is under 1400 bytes. Later configs are not checked.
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

                    col.Item().PaddingTop(16).Row(sigRow =>
                    {
                        sigRow.RelativeItem().PaddingRight(8).Element(c1 => RenderSignatureBlock(c1, "PARTY A"));
                        sigRow.RelativeItem().PaddingLeft(8).Element(c2 => RenderSignatureBlock(c2, "PARTY B"));
                    });
                });

                page.Footer().Column(footer =>
                {
                    footer.Item().LineHorizontal(1.5f).LineColor(c.AccentLine);
                    footer.Item().PaddingTop(4).Row(row =>
                    {
                        row.AutoItem().AlignMiddle().Row(footerLeft =>
                        {
                            footerLeft.ConstantItem(12).AlignMiddle().Width(12).Height(12).Svg(RecolorIcon(FooterBoltSvg, c));
                        });

                        // Whitespace-only details are treated as absent. An empty relative item is
                        // still added so the page counter stays pinned to the right.
                        if (!string.IsNullOrWhiteSpace(reportDetails))
                            row.RelativeItem().AlignCenter().AlignMiddle().Text(reportDetails).FontSize(7).FontColor(c.TextLight).Italic();
                        else
                            row.RelativeItem();

                        row.ConstantItem(100).AlignRight().AlignMiddle().Text(t =>
                        {
                            t.Span("Page ").FontSize(8).FontColor(c.TextLight);
                            // CurrentPageNumber and TotalPages are resolved by QuestPDF at layout
                            // time, so the footer reads correctly however many pages the content
                            // spans.
                            t.CurrentPageNumber().FontSize(8).FontColor(c.TextLight);
                            t.Span(" of ").FontSize(8).FontColor(c.TextLight);
                            t.TotalPages().FontSize(8).FontColor(c.TextLight);
                        });
                    });
                });
            });
        });

        // Generation writes the file at the end. Any layout or IO exception propagates to the
        // caller, and no partial-file handling is done here.
        document.GeneratePdf(filePath);

        // This is a local function so it can capture the palette c. It is called from inside the
        // document lambda but only executes during GeneratePdf, after its declaration.
        void RenderSignatureBlock(IContainer container, string partyLabel)
        {
            container.Container().Background(c.TileBg).Border(0.5f).BorderColor(c.CardBorder).Padding(16).Column(sig =>
            {
                // SigField captures the column it adds rows to. Each field is a muted label
                // followed by a blank ruled line for handwriting.
                void SigField(string label)
                {
                    sig.Item().PaddingTop(4).Column(f =>
                    {
                        f.Item().Text(label + ":").FontSize(8).FontColor(c.TextMuted);
                        f.Item().PaddingTop(16).LineHorizontal(0.75f).LineColor(c.CardBorder);
                    });
                }
            });
        }
    }
}
