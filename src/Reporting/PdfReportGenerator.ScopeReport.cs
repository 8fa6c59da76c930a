/*
 * Composes a multi-page QuestPDF report for a set of speed-test results and writes it to a stream.
 * The pages are emitted in order: a summary page, a per-sample detail page, an optional
 * packet-loss page and an optional TCP retransmit page. The summary page carries the endpoint,
 * scope, bandwidth cap, duration, a pass/fail seal and, when present, charts. One branding context
 * is built per call and read by every section. The six static icon strings are loaded once when
 * the class initializes and recolored per use. The cap and duration texts, the table headers and
 * the pass/fail verdicts come from the small private helpers at the end.
 */
using System.Globalization;
using SpeedTest.Models;
using SpeedTest.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace SpeedTest.Reporting;

public static partial class PdfReportGenerator
{
    /// <summary>
    /// Renders a complete PDF report for one test scope (a single connection,
    /// or every client-server pair sharing the same protocol + direction).
    /// Layout: page 1 is a summary with cover + executive summary + per-pair
    /// charts; page 2+ is per-sample detail tables; the optional paired UDP
    /// loss section follows that; the per-protocol TCP retransmit timeline is
    /// the last section.
    /// </summary>
    /// <param name="output">Destination stream.</param>
    /// <param name="reportTime">Report timestamp.</param>
    /// <param name="config">Test configuration.</param>
    /// <param name="results">Resulting recordings combined into one report.</param>
    /// <param name="packetLossEvents">Forward and reverse UDP packet loss events collected during the tests.</param>
    /// <param name="tcpRetransmitEvents">TCP retransmit cadences (one entry per retransmit burst) collected during the tests.</param>
    /// <param name="sourceAddress">Optional source address shown under the target endpoint.</param>
    /// <param name="themeKey">Theme whose palette and logo colors should be baked into the document.</param>
    public static void Generate(
        Stream output,
        DateTime reportTime,
        TestConfig config,
        IReadOnlyList<TestResult> results,
        IReadOnlyList<PacketLossEvent> packetLossEvents,
        IReadOnlyList<TcpRetransmitEvent> tcpRetransmitEvents,
        string? sourceAddress = null,
        string? themeKey = null)
    {
        // Branding context built once per call; every nested helper reads
        // colors / logo / icons from this single place.
        var palette = ReportThemeOptions.GetById(themeKey).Palette;
        var brand = new PdfBrandContext(palette, PdfLogo.For(palette), IconHost);

        // The seal verdict needs every result to pass. A result whose threshold percent is zero or
        // negative has no floor and counts as passing. An empty results list also makes All true,
        // so it gets the certified seal.
        bool allTestsPassed = results.All(r =>
        {
            double floorPct = ResultStatus.ThresholdPercent(r.Protocol, r.Direction, config.TargetRateMbps);
            return floorPct <= 0 || !r.IsDegraded(floorPct);
        });

        // Bandwidth chart is always wanted when at least one result has data.
        // Per-direction client/server charts only earn their space when at
        // least two results were measured (otherwise they'd duplicate the
        // bandwidth chart).
        bool hasBandwidthData = results.Any(r => r.Samples.Count > 0);
        bool hasForwardTcp = results.Any(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Forward);
        bool hasReverseTcp = results.Any(r => r.Protocol == TestProtocol.TCP && r.Direction == TestDirection.Reverse);
        bool hasForwardUdp = results.Any(r => r.Protocol == TestProtocol.UDP && r.Direction == TestDirection.Forward);
        bool hasReverseUdp = results.Any(r => r.Protocol == TestProtocol.UDP && r.Direction == TestDirection.Reverse);
        // A single result skips the client and server charts, because its bandwidth chart already
        // shows the same data.
        bool multipleResults = results.Count > 1;
        bool showPerResultCharts = hasBandwidthData;
        bool showClientChart = multipleResults && (hasForwardTcp || hasForwardUdp);
        bool showServerChart = multipleResults && (hasReverseTcp || hasReverseUdp);

        // Charts that are not shown get an empty string. Each string is only rendered under the
        // same flag that chose to build it, so the empty value never reaches a Svg call.
        string svgBandwidth = showPerResultCharts ? ChartSvgBuilder.BuildBandwidthSvg(results, brand.Theme) : "";
        string svgClient = showClientChart ? ChartSvgBuilder.BuildClientSvg(results, brand.Theme) : "";
        string svgServer = showServerChart ? ChartSvgBuilder.BuildServerSvg(results, brand.Theme) : "";

        // Pre-allocate the count so the per-row list below is sized once.
        int totalTestRows = results.Sum(r => r.Samples.Count);

        // Pages appear in the document in the order their container.Page calls run. The two
        // conditional pages further down are simply skipped when their conditions fail.
        // GeneratePdf at the end serializes the composed document into output.
        Document.Create(container =>
        {
            container.Page(page =>
            {
                // The summary page is fixed to landscape Letter. Its content has to fit one page
                // width, which is why the info table mixes constant and relative columns.
                page.Size(PageSizes.Letter.Landscape());
                page.Margin(1f, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Segoe UI").FontColor(brand.Colors.TextDark));

                // Every summary section is a stacked item in this one column. Items render top to
                // bottom in the order they are added: separator, cover row, optional executive
                // summary, then the optional chart block.
                page.Content().Column(root =>
                {
                    root.Spacing(8f);
                    root.Item().Background(brand.Colors.HeaderSeparator).Height(1.5f);

                    // Cover info - polished executive summary layout with inverted shield badge
                    root.Item().Row(outerRow =>
                    {
                        // Main content area
                        outerRow.RelativeItem(1).Table(infoTable =>
                        {
                            // Cells are placed left to right in the order of the Cell() calls,
                            // wrapping to the next row when a row is full. The empty spacer cells
                            // therefore decide where each icon and text block lands. Adding or
                            // removing any Cell() call shifts every cell after it.
                            infoTable.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(32);   // Accent bar
                                c.ConstantColumn(30);   // Target icon
                                c.RelativeColumn(1.8f); // Target
                                c.ConstantColumn(30);   // Scope icon  
                                c.RelativeColumn(1.8f); // Scope
                                c.ConstantColumn(30);   // Bandwidth icon
                                c.RelativeColumn(1.5f); // Bandwidth
                            });

                            // These two cells span three rows, so the later rows of the table
                            // start after them. That is what lets the following cells wrap into
                            // the remaining columns.
                            infoTable.Cell().RowSpan(3).Background(brand.Colors.Accent);
                            infoTable.Cell().RowSpan(3);

                            infoTable.Cell()
                                .PaddingVertical(10)
                                .AlignMiddle()
                                .Width(24)
                                .Height(24)
                                .Svg(RecolorIcon(IconHost, brand.Colors));
                            infoTable.Cell();
                            infoTable.Cell()
                                .PaddingVertical(10)
                                .Column(cc =>
                                {
                                    cc.Item().Text("TARGET ENDPOINT").FontSize(8).Bold().FontColor(brand.Colors.TextMuted).LetterSpacing(0.05f);
                                    cc.Item().PaddingTop(2).Text($"{config.Host}:{config.Port}").FontSize(14).Bold().FontColor(brand.Colors.Primary).FontFamily("Consolas");
                                    // The source line only appears for a non-empty source address;
                                    // otherwise the endpoint block is two lines tall.
                                    if (!string.IsNullOrEmpty(sourceAddress))
                                        cc.Item().PaddingTop(1).Text($"Source {sourceAddress}").FontSize(8).FontColor(brand.Colors.TextMuted);
                                });

                            infoTable.Cell()
                                .PaddingVertical(10)
                                .AlignMiddle()
                                .Width(24)
                                .Height(24)
                                .Svg(RecolorIcon(IconCertScope, brand.Colors));
                            infoTable.Cell();
                            infoTable.Cell()
                                .PaddingVertical(10)
                                .Column(cc => cc.Item().Text(ReportThemeService.GetTestScopeLabel(config.HostCount, results)).FontSize(8).Bold().FontColor(brand.Colors.TextMuted).LetterSpacing(0.05f));

                            infoTable.Cell()
                                .PaddingVertical(10)
                                .AlignMiddle()
                                .Width(24)
                                .Height(24)
                                .Svg(RecolorIcon(IconBandwidth, brand.Colors));
                            infoTable.Cell();
                            infoTable.Cell()
                                .PaddingVertical(10)
                                .Row(bwDurRow =>
                                {
                                    string bwText = FormatCapForScope(config, results); // honor the cap actually used by the test (per direction)
                                    bwDurRow.RelativeItem().Column(cc =>
                                    {
                                        cc.Item().Text("BANDWIDTH CAP").FontSize(8).Bold().FontColor(brand.Colors.TextMuted).LetterSpacing(0.05f);
                                        cc.Item().PaddingTop(2).Text(bwText).FontSize(12).FontColor(brand.Colors.TextDark);
                                    });
                                    bwDurRow.ConstantItem(20).AlignMiddle().Height(20).Svg(RecolorIcon(IconDuration, brand.Colors));
                                    bwDurRow.ConstantItem(8);
                                    bwDurRow.RelativeItem().Column(cc =>
                                    {
                                        cc.Item().Text("DURATION").FontSize(8).Bold().FontColor(brand.Colors.TextMuted).LetterSpacing(0.05f);
                                        // The duration shown here is the configured run length
                                        // from config, not the measured elapsed time of any
                                        // result.
                                        cc.Item().PaddingTop(2).Text(HeroDurationText(config, results)).FontSize(12).FontColor(brand.Colors.TextDark);
                                    });
                                });
                        });

                        // Only the year of reportTime is printed on the seal. The verdict computed
                        // at the top picks the certified or failed variant.
                        string year = reportTime.Year.ToString();
                        string svgIcon = allTestsPassed ? SealCertifiedSvg(year) : SealFailedSvg(year);
                        outerRow.ConstantItem(100).AlignRight().AlignMiddle().PaddingRight(10).Width(80).Height(95).Svg(svgIcon);
                    });

                    // Executive summary (This Test) for non-protocol-matrix tests
                    if (results.All(r => r.Protocol != TestProtocol.TCP) || results.All(r => r.Protocol != TestProtocol.UDP))
                    {
                        // Reached only when the results do not contain both TCP and UDP. With an
                        // empty results list both All checks are true, so the summary is still
                        // rendered, and every rate shows N/A.
                        root.Item().PaddingTop(4).PaddingLeft(2).Text("Executive Summary — This Test").FontSize(13).Bold().FontColor(brand.Colors.Primary);

                        var tcpResults = results.Where(r => r.Protocol == TestProtocol.TCP).ToList();
                        var udpResults = results.Where(r => r.Protocol == TestProtocol.UDP).ToList();

                        // Both status cells compare against this configured target rate, not
                        // against each result's own bandwidth limit.
                        double targetMbps = config.TargetRateMbps;

                        root.Item().Table(kpiTable =>
                        {
                            // The table has four columns, so cells fill rows in groups of four:
                            // label, TCP value, UDP value, status. The header row and each KPI row
                            // must each add exactly four cells in that order, or later rows shift.
                            kpiTable.ColumnsDefinition(c =>
                            {
                                c.ConstantColumn(140); // Label column
                                c.ConstantColumn(104); // TCP Result value column
                                c.ConstantColumn(104); // UDP Result value column
                                c.RelativeColumn(1);   // Result column
                            });

                            // Header row with protocol icons.
                            kpiTable.Cell().Background(brand.Colors.TableHeader).BorderBottom(1.5f).BorderColor(brand.Colors.AccentLight)
                                .Padding(3).AlignMiddle()
                                .Text("Test").FontSize(10.5f).Bold().FontColor(brand.Colors.TextDark);

                            kpiTable.Cell().Background(brand.Colors.TableHeader).BorderBottom(1.5f).BorderColor(brand.Colors.AccentLight)
                                .Padding(3)
                                .AlignMiddle()
                                .Row(hRow =>
                                {
                                    hRow.AutoItem().AlignMiddle().Width(16).Height(16).Svg(RecolorIcon(IconProtoTcp, brand.Colors));
                                    hRow.AutoItem().PaddingLeft(4).AlignMiddle().Text("TCP").FontSize(10.5f).Bold().FontColor(brand.Colors.TextDark);
                                });

                            kpiTable.Cell().Background(brand.Colors.TableHeader).BorderBottom(1.5f).BorderColor(brand.Colors.AccentLight)
                                .Padding(3)
                                .AlignMiddle()
                                .Row(hRow =>
                                {
                                    hRow.AutoItem().AlignMiddle().Width(16).Height(16).Svg(RecolorIcon(IconProtoUdp, brand.Colors));
                                    hRow.AutoItem().PaddingLeft(4).AlignMiddle().Text("UDP").FontSize(10.5f).Bold().FontColor(brand.Colors.TextDark);
                                });

                            kpiTable.Cell().Background(brand.Colors.TableHeader).BorderBottom(1.5f).BorderColor(brand.Colors.AccentLight)
                                .Padding(3).AlignMiddle()
                                .Text("Status").FontSize(10.5f).Bold().FontColor(brand.Colors.TextDark);

                            // TCP Forward KPI
                            var tcpFwd = tcpResults.Where(r => r.Direction == TestDirection.Forward).ToList();
                            // When several forward TCP results exist, the slowest one (the minimum
                            // stability-average rate) is reported. The value -1 marks that none
                            // exist, and the cells below turn it into N/A.
                            var tcpFwdRate = tcpFwd.Count > 0 ? tcpFwd.Min(r => ResultRateBasis.StabilityAverageRateMbps(r, config.NumberOfIntervals)) : -1.0;

                            // UDP Forward KPI
                            var udpFwd = udpResults.Where(r => r.Direction == TestDirection.Forward).ToList();
                            var udpFwdRate = udpFwd.Count > 0 ? udpFwd.Min(r => ResultRateBasis.StabilityAverageRateMbps(r, config.NumberOfIntervals)) : -1.0;

                            kpiTable.Cell().Background(brand.Colors.SummaryPositive).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Row(row =>
                                {
                                    row.AutoItem().Text("↓").FontSize(12).Bold().FontColor(brand.Colors.Primary).FontFamily("Segoe UI Symbol");
                                    row.AutoItem().PaddingLeft(4).Text("Forward").FontSize(10.5f).Medium().FontColor(brand.Colors.TextDark);
                                });

                            // Any rate that is not positive, including the -1 sentinel and a
                            // measured zero, is printed as N/A instead of a number.
                            kpiTable.Cell().Background(brand.Colors.SummaryPositive).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Text(tcpFwdRate > 0 ? $"{tcpFwdRate:0.0} Mbps" : "N/A").FontSize(14).Light().FontColor(brand.Colors.TextDark);

                            kpiTable.Cell().Background(brand.Colors.SummaryPositive).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Text(udpFwdRate > 0 ? $"{udpFwdRate:0.0} Mbps" : "N/A").FontSize(14).Light().FontColor(brand.Colors.TextDark);

                            // The status uses the better of the two protocols when both are
                            // positive, otherwise whichever is positive. Example: TCP 92.0 and UDP
                            // -1 gives 92.0; if both are -1, fwdRate stays -1.
                            double fwdRate = (tcpFwdRate > 0 && udpFwdRate > 0) ? Math.Max(tcpFwdRate, udpFwdRate) : (tcpFwdRate > 0 ? tcpFwdRate : udpFwdRate);
                            // A positive rate passes at 95% of the target or more. With a 100 Mbps
                            // target, 95.0 passes and 94.9 is BELOW TARGET. A target of zero lets
                            // any positive rate pass, and a non-positive rate always fails.
                            string fwdStatus = (fwdRate > 0 && fwdRate >= targetMbps * 0.95) ? "PASSED" : "BELOW TARGET";
                            string fwdColor = (fwdRate > 0 && fwdRate >= targetMbps * 0.95) ? brand.Colors.StatusPass : brand.Colors.StatusFail;
                            kpiTable.Cell().Background(brand.Colors.SummaryPositive).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Text(fwdStatus).FontSize(9.5f).Bold().FontColor(fwdColor);

                            // TCP Reverse KPI
                            var tcpRev = tcpResults.Where(r => r.Direction == TestDirection.Reverse).ToList();
                            var tcpRevRate = tcpRev.Count > 0 ? tcpRev.Min(r => ResultRateBasis.StabilityAverageRateMbps(r, config.NumberOfIntervals)) : -1.0;

                            // UDP Reverse KPI
                            var udpRev = udpResults.Where(r => r.Direction == TestDirection.Reverse).ToList();
                            var udpRevRate = udpRev.Count > 0 ? udpRev.Min(r => ResultRateBasis.StabilityAverageRateMbps(r, config.NumberOfIntervals)) : -1.0;

                            kpiTable.Cell().Background(brand.Colors.SummaryNeutral).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Row(row =>
                                {
                                    row.AutoItem().Text("↑").FontSize(12).Bold().FontColor(brand.Colors.Primary).FontFamily("Segoe UI Symbol");
                                    row.AutoItem().PaddingLeft(4).Text("Reverse").FontSize(10.5f).Medium().FontColor(brand.Colors.TextDark);
                                });

                            kpiTable.Cell().Background(brand.Colors.SummaryNeutral).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Text(tcpRevRate > 0 ? $"{tcpRevRate:0.0} Mbps" : "N/A").FontSize(14).Light().FontColor(brand.Colors.TextDark);

                            kpiTable.Cell().Background(brand.Colors.SummaryNeutral).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Text(udpRevRate > 0 ? $"{udpRevRate:0.0} Mbps" : "N/A").FontSize(14).Light().FontColor(brand.Colors.TextDark);

                            // Same selection and 95% rule as the forward row, applied to reverse
                            // results and drawn on the neutral background.
                            double revRate = (tcpRevRate > 0 && udpRevRate > 0) ? Math.Max(tcpRevRate, udpRevRate) : (tcpRevRate > 0 ? tcpRevRate : udpRevRate);
                            string revStatus = (revRate > 0 && revRate >= targetMbps * 0.95) ? "PASSED" : "BELOW TARGET";
                            string revColor = (revRate > 0 && revRate >= targetMbps * 0.95) ? brand.Colors.StatusPass : brand.Colors.StatusFail;
                            kpiTable.Cell().Background(brand.Colors.SummaryNeutral).Border(0.5f).BorderColor(brand.Colors.DividerColor).Padding(3).AlignMiddle()
                                .Text(revStatus).FontSize(9.5f).Bold().FontColor(revColor);
                        });
                    }

                    // The chart block is added when any chart is shown or any packet-loss events
                    // exist. Inside it, the packet-loss pane is always appended, so it can appear
                    // alone under no charts.
                    if (packetLossEvents.Count > 0 || hasBandwidthData || showClientChart || showServerChart)
                    {
                        root.Item()
                           .PaddingBottom(5)
                           .Row(r =>
                           {
                               r.Spacing(10);

                               r.RelativeItem().Element(c => c.Column(col =>
                               {
                                   // Per-result charts and the packet-loss pane
                                   // stacked in a single column.
                                   col.Spacing(8);
                                   // The charts stack in a fixed order: bandwidth, then client
                                   // (forward), then server (reverse). Each is guarded by the flag
                                   // that also decided whether its SVG string was built.
                                   if (showPerResultCharts)
                                       col.Item().Border(1.5f).BorderColor(brand.Colors.AccentLight).Svg(svgBandwidth);
                                   if (showClientChart)
                                       col.Item().Border(1.5f).BorderColor(brand.Colors.AccentLight).Svg(svgClient);
                                   if (showServerChart)
                                       col.Item().Border(1.5f).BorderColor(brand.Colors.AccentLight).Svg(svgServer);
                                   // The pane gets the full event list, config and results. It is
                                   // placed after whatever charts were drawn in the same column.
                                   col.Item()
                                       .Element(PacketLossPaneFactory.Build(packetLossEvents, config, results, brand.Theme));
                               }));
                           });
                    }
                });
            });
            // The per-sample page is always emitted. When no result has samples it holds only the
            // section heading, because the table code below is guarded by the row count.
            container.Page(page =>
            {
                page.MarginVertical(15, Unit.Point);
                page.MarginLeft(40, Unit.Point);
                page.MarginRight(40, Unit.Point);
                // Pages here use a minimum size rather than a fixed one, with tighter point
                // margins than the summary page, so the wide sample table has room.
                page.SizeAtLeast(new PageSize(750, 400));
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Segoe UI"));

                page.Content().Column(col =>
                {
                    col.Spacing(12); // explicit gap between page items

                    col.Item().Background(brand.Colors.TableHeader).BorderBottom(1.5f).BorderColor(brand.Colors.AccentLight)
                        .Padding(5).Text("Per-Sample Results").FontSize(13).Bold().FontColor(brand.Colors.TextDark);

                    // Pre-compute one row of view-data per (result, sample) pair so
                    // the table builders below can render them. Trailing-window average
                    // gives a smooth reading for samples whose own delta is noisy.
                    var tableRows = new List<TableBucket>(totalTestRows);
                    // Row numbers run on across all results rather than restarting per result. For
                    // example, two results with 3 samples each give rows 1–6.
                    int testNum = 0;
                    foreach (var result in results)
                    {
                        double floorPct = ResultStatus.ThresholdPercent(result.Protocol, result.Direction, config.TargetRateMbps);
                        string passStatus = floorPct > 0
                            ? (result.IsDegraded(floorPct) ? "Fail" : "Pass")
                            : "Pass";

                        // The window is a quarter of the sample count, clamped to between 1 and 5.
                        // For example, 3 samples give 3/4 = 0, raised to 1; 12 samples give 3; 40
                        // samples give 10, capped at 5.
                        int windowSize = Math.Max(1, Math.Min(5, result.Samples.Count / 4));

                        double windowSum = 0;
                        for (int i = 0; i < result.Samples.Count; i++)
                        {
                            testNum++;
                            var sample = result.Samples[i];
                            // This keeps a running sum over the last windowSize deltas. The delta
                            // that falls out of the window is subtracted once i reaches
                            // windowSize, so the sum never holds more than windowSize samples.
                            windowSum += sample.DeltaMbps;
                            if (i >= windowSize)
                                windowSum -= result.Samples[i - windowSize].DeltaMbps;

                            double minSeen = double.MaxValue;
                            // The minimum is rescanned from the first sample up to the current
                            // one, so minSeen is the lowest delta seen so far in this result. The
                            // cost grows with the square of the sample count.
                            for (int j = 0; j <= i; j++)
                            {
                                if (result.Samples[j].DeltaMbps < minSeen)
                                    minSeen = result.Samples[j].DeltaMbps;
                            }

                            // Early rows divide by the samples seen so far, not the full window.
                            // With a window of 3 and deltas 10, 20, 30, 40 the averages are 10,
                            // 15, 20, then (100−10)/3 = 30.
                            int windowCount = Math.Min(i + 1, windowSize);
                            double windowAvg = windowSum / windowCount;

                            // Per-sample status is blank when the result has no threshold;
                            // otherwise each sample is judged on its own against the floor
                            // percent.
                            var status = floorPct <= 0 ? "" : result.IsSampleDegraded(sample, floorPct) ? "Fail" : "Pass";
                            tableRows.Add(new TableBucket(testNum, sample, windowAvg, minSeen, status));
                        }
                    }

                    // The columns and the header labels are defined in the same order, so each
                    // label sits over its column. The optional Conn column is added in both places
                    // under the same results.Count > 1 test to keep them aligned.
                    void AddSampleTableHeader(TableDescriptor table)
                    {
                        table.ColumnsDefinition(cd =>
                        {
                            cd.ConstantColumn(85);
                            cd.RelativeColumn(1);
                            cd.ConstantColumn(50);
                            cd.ConstantColumn(75);
                            cd.ConstantColumn(35);
                            cd.ConstantColumn(35);
                            // The connection column only exists for multi-result reports, so the
                            // column count is 10 for one result and 11 for several.
                            if (results.Count > 1) cd.ConstantColumn(30);
                            cd.ConstantColumn(50);
                            cd.ConstantColumn(55);
                            cd.ConstantColumn(55);
                            cd.ConstantColumn(40);
                        });

                        TableHeader(table, "Timestamp", brand.Colors);
                        TableHeader(table, "Protocol & Direction", brand.Colors);
                        TableHeader(table, "Elapsed", brand.Colors);
                        TableHeader(table, "Bytes", brand.Colors);
                        TableHeader(table, "PPS", brand.Colors);
                        TableHeader(table, "Bitrate", brand.Colors);
                        if (results.Count > 1) TableHeader(table, "Conn", brand.Colors);
                        TableHeader(table, "Avg 5s", brand.Colors);
                        TableHeader(table, "Avg (10s)", brand.Colors);
                        TableHeader(table, "Avg (15s)", brand.Colors);
                        TableHeader(table, "Status", brand.Colors);
                    }

                    // This builder renders every row in one table. It is used when all rows share
                    // a direction, so no split is needed.
                    Action<TableDescriptor> buildTable = table =>
                    {
                        AddSampleTableHeader(table);
                        foreach (var bucket in tableRows)
                            AddSampleTableRow(table, bucket);
                    };

                    if (tableRows.Count > 0)
                    {
                        // The headings below take the protocol from the first row only. Every
                        // heading on this page therefore names that protocol, whichever result the
                        // rows came from.
                        var result = tableRows[0].Result;

                        // Group rows by Direction so each direction gets its own
                        // heading and table.
                        var forwardRows = tableRows.Where(r => r.Result.Direction == TestDirection.Forward).ToList();
                        var reverseRows = tableRows.Where(r => r.Result.Direction == TestDirection.Reverse).ToList();

                        // When only one direction has rows, a single heading and one table hold
                        // all rows. The label and arrow follow whichever direction is non-empty.
                        if (forwardRows.Count == 0 || reverseRows.Count == 0)
                        {
                            string dirLabel = forwardRows.Count > 0 ? "Forward" : "Reverse";
                            string arrow = forwardRows.Count > 0 ? "↓" : "↑";
                            string arrowColor = brand.Colors.Primary;

                            col.Item().Row(row =>
                            {
                                row.AutoItem().Text(arrow).Bold().FontSize(12).FontColor(arrowColor);
                                row.AutoItem().PaddingLeft(4).Text($"{result.Protocol} {dirLabel} Samples").Bold().FontSize(10).FontColor(brand.Colors.TextDark);
                            });
                            col.Item().Table(buildTable);
                        }
                        else
                        {
                            // When both directions have rows, forward is always rendered before
                            // reverse, each with its own heading and its own table with a fresh
                            // header.
                            var directionGroups = new[]
                            {
                                (Rows: forwardRows, Label: "Forward"),
                                (Rows: reverseRows, Label: "Reverse"),
                            };

                            foreach (var (dirRows, dirLabel) in directionGroups)
                            {
                                string arrow = dirLabel == "Forward" ? "↓" : "↑";
                                string arrowColor = brand.Colors.Primary;

                                col.Item().Row(row =>
                                {
                                    row.AutoItem().Text(arrow).Bold().FontSize(12).FontColor(arrowColor);
                                    row.AutoItem().PaddingLeft(4).Text($"{result.Protocol} {dirLabel} Samples").Bold().FontSize(10).FontColor(brand.Colors.TextDark);
                                });
                                col.Item().Table(table =>
                                {
                                    AddSampleTableHeader(table);
                                    foreach (var bucket in dirRows)
                                        AddSampleTableRow(table, bucket);
                                });
                            }
                        }
                    }
                });
            });

            // The packet-loss page exists only when events were passed in. GenerateEndReport
            // passes an empty list, so it never gets this page.
            if (packetLossEvents.Count > 0)
            {
                container.Page(page =>
                {
                    page.MarginVertical(15, Unit.Point);
                    page.MarginLeft(40, Unit.Point);
                    page.MarginRight(40, Unit.Point);
                    page.SizeAtLeast(new PageSize(750, 400));

                    page.Header().Element(header =>
                        header.Background(brand.Colors.TableHeader).BorderBottom(1.5f).BorderColor(brand.Colors.AccentLight)
                            .Padding(5).Text("Packet Loss Events").FontSize(13).Bold().FontColor(brand.Colors.TextDark));

                    {
                        var sortedEvents = packetLossEvents;
                        // Multi-host runs keep only events that match a result on protocol,
                        // direction and stream id. Single-host runs keep every event unfiltered.
                        if (config.HostCount > 1)
                        {
                            sortedEvents = sortedEvents
                                .Where(e => results.Any(r =>
                                    r.Protocol == e.Protocol
                                    && r.Direction == e.Direction
                                    && r.StreamId == e.StreamId))
                                .ToList();
                            // When filtering removes every event, the page shows an explanatory
                            // note instead of a table. The return below only leaves this page
                            // lambda; the retransmit page is still considered afterwards.
                            if (sortedEvents.Count == 0)
                            {
                                page.Content().Background(brand.Colors.WarnRowTint).Padding(10).Column(c =>
                                {
                                    c.Spacing(4);
                                    c.Item().Text("Aggregate Packet Loss").FontSize(12).Bold().FontColor(brand.Colors.Primary);
                                    c.Item().Text("Per-connection packet-loss data is not recorded for multi-host runs.")
                                        .FontSize(9).FontColor("#444444");
                                    c.Item().Text("The aggregate chart below shows how many packets each stream lost per timestamp window - useful for confirming which direction/protocol was lossy during a specific interval.")
                                        .FontSize(9).FontColor("#444444");
                                });
                                return;
                            }
                        }

                        // Sorting first makes later steps see events in time order. The grouped
                        // list is also ordered by bucket time afterwards.
                        sortedEvents = sortedEvents.OrderBy(e => e.Timestamp).ToList();

                        double lossBucketSeconds = 10;
                        // Timestamps are floored to 10-second buckets by integer tick division. A
                        // bucket length that does not divide a day evenly would still work,
                        // because the flooring is done on absolute ticks.
                        long lossBucketTicks = TimeSpan.FromSeconds(lossBucketSeconds).Ticks;

                        // Events are merged per bucket, protocol, direction and stream, and their
                        // lost packets are summed. For example, 4 and 6 packets lost at 12:00:13
                        // and 12:00:18 on the same stream become one 12:00:10 row with 10. The
                        // rebuilt DateTime carries only ticks, so its Kind is Unspecified.
                        var groupedEvents = sortedEvents
                            .Select(e => new { Event = e, e.Protocol, e.Direction })
                            .GroupBy(e => new
                            {
                                Timestamp = new DateTime(e.Event.Timestamp.Ticks / lossBucketTicks * lossBucketTicks),
                                e.Protocol,
                                e.Direction,
                                e.Event.StreamId,
                            })
                            .Select(g => new
                            {
                                g.Key.Timestamp,
                                g.Key.Protocol,
                                g.Key.Direction,
                                g.Key.StreamId,
                                Count = g.Sum(e => e.Event.PacketsLost),
                            })
                            .OrderBy(x => x.Timestamp)
                            .ToList();

                        // The stream number is added to row labels only when the results
                        // themselves use more than one stream id.
                        bool hasMultipleStreams = results.Select(r => r.StreamId).Distinct().Count() > 1;

                        Action<TableDescriptor> buildLossTable = table =>
                        {
                            table.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn();
                                cd.RelativeColumn(1.5f);
                                cd.RelativeColumn(0.8f);
                            });

                            TableHeader(table, "Timestamp", brand.Colors);
                            TableHeader(table, "Protocol & Direction", brand.Colors);
                            TableHeader(table, "Packets Lost", brand.Colors);

                            // The run start is estimated as the earliest sample timestamp minus
                            // that sample's elapsed seconds. If no sample has a timestamp, the
                            // first bucket's time is used instead. groupedEvents is non-empty
                            // here, because empty inputs never reach this page.
                            var lossRunStart = results
                                .SelectMany(r => r.Samples)
                                .Where(s => s.Timestamp.HasValue)
                                .Select(s => s.Timestamp!.Value.AddSeconds(-s.ElapsedSeconds))
                                .DefaultIfEmpty(groupedEvents.First().Timestamp)
                                .Min();
                            // Milliseconds are shown only for sub-second buckets; with the
                            // 10-second bucket above, the format is always HH:mm:ss.
                            string lossTimeFormat = lossBucketSeconds < 1 ? "HH:mm:ss.fff" : "HH:mm:ss";

                            // At most 240 grouped rows are rendered; any later buckets are dropped
                            // from the table.
                            foreach (var gr in groupedEvents.Take(240))
                            {
                                string label = hasMultipleStreams
                                    ? $"{gr.Protocol} {gr.Direction} Stream {gr.StreamId}"
                                    : $"{gr.Protocol} {gr.Direction}";
                                // Each timestamp cell shows the bucket's clock time followed by
                                // its offset from the estimated run start. For example, a bucket
                                // 95 s after the start is shown with FormatElapsed(95).
                                table.Cell().BorderBottom(0.5f).BorderColor(brand.Colors.DividerColor).Padding(2).AlignCenter().AlignMiddle().Text(gr.Timestamp.ToString(lossTimeFormat) + "  " + FormatElapsed((gr.Timestamp - lossRunStart).TotalSeconds)).FontSize(9).FontColor(brand.Colors.TextDark);
                                table.Cell().BorderBottom(0.5f).BorderColor(brand.Colors.DividerColor).Padding(2).AlignCenter().AlignMiddle().Text(label).FontSize(9).FontColor(brand.Colors.TextDark);
                                table.Cell().BorderBottom(0.5f).BorderColor(brand.Colors.DividerColor).Padding(2).AlignCenter().AlignMiddle().Text(gr.Count.ToString("N0")).FontSize(9).FontColor(brand.Colors.TextDark);
                            }
                        };

                        page.Content().PaddingTop(8).ExtendHorizontal().Table(buildLossTable);
                    }
                });
            }

            // Settings are loaded on every Generate call, while the document is being composed. A
            // change to the retransmit setting therefore takes effect on the next report.
            var settings = AppSettings.Load();
            if (settings.PdfIncludeRetransmitPage
                && tcpRetransmitEvents.Count > 0
                && (hasForwardTcp || hasReverseTcp))
            {
                // The retransmit page needs three things: the setting enabled, at least one
                // retransmit event, and at least one TCP result in either direction.
                container.Page(page =>
                {
                    page.MarginVertical(15, Unit.Point);
                    page.MarginLeft(40, Unit.Point);
                    page.MarginRight(40, Unit.Point);
                    page.SizeAtLeast(new PageSize(750, 500));

                    page.Header().Element(header =>
                        header.Background(brand.Colors.TableHeader).BorderBottom(1.5f).BorderColor(brand.Colors.AccentLight)
                            .Padding(5).Text("TCP Retransmit Timeline").FontSize(13).Bold().FontColor(brand.Colors.TextDark));

                    page.Content()
                        .Element(TcpRetransmitPaneFactory.Build(tcpRetransmitEvents, config, results, brand.Theme));
                });
            }
        }).GeneratePdf(output);
    }

    /// <summary>
    /// Partial report for the in-test end report: page 1 (cover, summary, charts)
    /// plus the per-sample detail page. The surrounding <see cref="Document"/>
    /// and <see cref="Page"/> factories are supplied by the caller.
    /// </summary>
    public static void GenerateEndReport(
        IContainer container,
        DateTime reportTime,
        TestConfig config,
        IReadOnlyList<TestResult> results,
        string? sourceAddress = null,
        string? themeKey = null)
    {
        // Forwards to the full generator with empty packet-loss and retransmit lists. Both
        // conditional pages depend on a non-zero event count, so they are skipped.
        Generate(
            null!, reportTime, config, results,
            [], [],
            sourceAddress, themeKey);
    }

    /// <summary>
    /// Recolors a flat-design icon to lie inside the report's overall palette.
    /// Replaces every <c>fill="#RRGGBB"</c> in the source SVG with the supplied
    /// theme color, preserving the existing opacity attributes so accent layers
    /// (highlight rim, badge ring, etc.) keep the relative contrast the icon
    /// designer intended.
    /// </summary>
    private static string RecolorIcon(string input, ReportThemePalette theme)
    {
        // Only these three exact fill attribute strings are swapped, mapped to Primary, Accent and
        // Secondary. Any other fill value, or the same color written in different case or quoting,
        // passes through unchanged. Opacity attributes are never touched.
        return input
            .Replace("fill=\"#0E8BD6\"", $"fill=\"{theme.Primary}\"")
            .Replace("fill=\"#00B974\"", $"fill=\"{theme.Accent}\"")
            .Replace("fill=\"#FFB02E\"", $"fill=\"{theme.Secondary}\"");
    }

    /// <summary>
    /// Blue shield badge with a gold check mark, "CERTIFIED" and the report year.
    /// </summary>
    private static string SealCertifiedSvg(string year) =>
        "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 80 95\">\r\n" +
        "  <defs>\r\n" +
        "    <linearGradient id=\"shieldGrad\" x1=\"50%\" y1=\"0%\" x2=\"50%\" y2=\"100%\">\r\n" +
        "      <stop offset=\"0%\" stop-color=\"#1A237E\"/>\r\n" +
        "      <stop offset=\"100%\" stop-color=\"#1565C0\"/>\r\n" +
        "    </linearGradient>\r\n" +
        "  </defs>\r\n" +
        "  <path d=\"M13.5,1.5 L69.5,1.5 Q81.5,1.5 81.5,12.5 L81.5,50.5 Q81.5,72.5 41.5,96.5 Q1.5,72.5 1.5,50.5 L1.5,12.5 Q1.5,1.5 13.5,1.5 Z\"\r\n" +
        "        fill=\"rgba(0,0,0,0.15)\"/>\r\n" +
        "  <path d=\"M12,0 L68,0 Q80,0 80,11 L80,49 Q80,71 40,95 Q0,71 0,49 L0,11 Q0,0 12,0 Z\"\r\n" +
        "        fill=\"url(#shieldGrad)\" stroke=\"#DAA520\" stroke-width=\"2.5\"/>\r\n" +
        "  <path d=\"M15,4 L65,4 Q76,4 76,14 L76,47 Q76,67 40,89 Q4,67 4,47 L4,14 Q4,4 15,4 Z\"\r\n" +
        "        fill=\"none\" stroke=\"rgba(218,165,32,0.35)\" stroke-width=\"0.75\"/>\r\n" +
        "  <circle cx=\"40\" cy=\"21\" r=\"10\" fill=\"none\" stroke=\"#FFD700\" stroke-width=\"1.5\"/>\r\n" +
        "  <polyline points=\"34,21 38,25 47,16\" fill=\"none\" stroke=\"#FFD700\" stroke-width=\"2.2\"\r\n" +
        "            stroke-linecap=\"round\" stroke-linejoin=\"round\"/>\r\n" +
        "  <text x=\"40\" y=\"48\" text-anchor=\"middle\" font-family=\"Segoe UI, Arial, sans-serif\"\r\n" +
        "        font-size=\"9\" font-weight=\"bold\" fill=\"white\" letter-spacing=\"1.5\">CERTIFIED</text>\r\n" +
        "  <line x1=\"14\" y1=\"55\" x2=\"33\" y2=\"55\" stroke=\"rgba(218,165,32,0.8)\" stroke-width=\"0.75\"/>\r\n" +
        "  <line x1=\"47\" y1=\"55\" x2=\"66\" y2=\"55\" stroke=\"rgba(218,165,32,0.8)\" stroke-width=\"0.75\"/>\r\n" +
        "  <polygon points=\"40,52.5 42.5,55 40,57.5 37.5,55\" fill=\"#FFD700\"/>\r\n" +
        "  <text x=\"40\" y=\"73\" text-anchor=\"middle\" font-family=\"Segoe UI, Arial, sans-serif\"\r\n" +
        "        font-size=\"14\" font-weight=\"bold\" fill=\"white\">" + year + "</text>\r\n" +
        "  <polygon points=\"18,64.5 19.2,67.1 22,67.5 19.9,69.3 20.4,72 18,70.6 15.6,72 16.1,69.3 14,67.5 16.8,67.1\" fill=\"rgba(255,215,0,0.6)\"/>\r\n" +
        "  <polygon points=\"62,64.5 63.2,67.1 66,67.5 63.9,69.3 64.4,72 62,70.6 59.6,72 60.1,69.3 58,67.5 60.8,67.1\" fill=\"rgba(255,215,0,0.6)\"/>\r\n" +
        "</svg>";

    /// <summary>
    /// Red shield badge with a cross, "FAILED" and the report year.
    /// </summary>
    private static string SealFailedSvg(string year) =>
        "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 80 95\">\r\n" +
        "  <defs>\r\n" +
        "    <linearGradient id=\"shieldGradFail\" x1=\"50%\" y1=\"0%\" x2=\"50%\" y2=\"100%\">\r\n" +
        "      <stop offset=\"0%\" stop-color=\"#B71C1C\"/>\r\n" +
        "      <stop offset=\"100%\" stop-color=\"#C62828\"/>\r\n" +
        "    </linearGradient>\r\n" +
        "  </defs>\r\n" +
        "  <path d=\"M13.5,1.5 L69.5,1.5 Q81.5,1.5 81.5,12.5 L81.5,50.5 Q81.5,72.5 41.5,96.5 Q1.5,72.5 1.5,50.5 L1.5,12.5 Q1.5,1.5 13.5,1.5 Z\"\r\n" +
        "        fill=\"rgba(0,0,0,0.15)\"/>\r\n" +
        "  <path d=\"M12,0 L68,0 Q80,0 80,11 L80,49 Q80,71 40,95 Q0,71 0,49 L0,11 Q0,0 12,0 Z\"\r\n" +
        "        fill=\"url(#shieldGradFail)\" stroke=\"#8B0000\" stroke-width=\"2.5\"/>\r\n" +
        "  <path d=\"M15,4 L65,4 Q76,4 76,14 L76,47 Q76,67 40,89 Q4,67 4,47 L4,14 Q4,4 15,4 Z\"\r\n" +
        "        fill=\"none\" stroke=\"rgba(139,0,0,0.35)\" stroke-width=\"0.75\"/>\r\n" +
        "  <circle cx=\"40\" cy=\"21\" r=\"10\" fill=\"none\" stroke=\"#FF6B6B\" stroke-width=\"1.5\"/>\r\n" +
        "  <line x1=\"34\" y1=\"15\" x2=\"46\" y2=\"27\" stroke=\"#FF6B6B\" stroke-width=\"2.2\"\r\n" +
        "        stroke-linecap=\"round\"/>\r\n" +
        "  <line x1=\"46\" y1=\"15\" x2=\"34\" y2=\"27\" stroke=\"#FF6B6B\" stroke-width=\"2.2\"\r\n" +
        "        stroke-linecap=\"round\"/>\r\n" +
        "  <text x=\"40\" y=\"48\" text-anchor=\"middle\" font-family=\"Segoe UI, Arial, sans-serif\"\r\n" +
        "        font-size=\"9\" font-weight=\"bold\" fill=\"white\" letter-spacing=\"1.5\">FAILED</text>\r\n" +
        "  <line x1=\"14\" y1=\"55\" x2=\"33\" y2=\"55\" stroke=\"rgba(139,0,0,0.6)\" stroke-width=\"0.75\"/>\r\n" +
        "  <line x1=\"47\" y1=\"55\" x2=\"66\" y2=\"55\" stroke=\"rgba(139,0,0,0.6)\" stroke-width=\"0.75\"/>\r\n" +
        "  <polygon points=\"40,52.5 42.5,55 40,57.5 37.5,55\" fill=\"#FF6B6B\"/>\r\n" +
        "  <text x=\"40\" y=\"73\" text-anchor=\"middle\" font-family=\"Segoe UI, Arial, sans-serif\"\r\n" +
        "        font-size=\"14\" font-weight=\"bold\" fill=\"white\">" + year + "</text>\r\n" +
        "</svg>";

    /// <summary>
    /// Cached copy of the report icon set so we don't re-read each SVG file
    /// every call. <see cref="PdfReportGenerator"/> fires many
    /// <c>RecolorIcon</c> invocations per document.
    /// </summary>
    private static readonly string IconHost =
        Services.EmbeddedAssets.ReadText("Assets/icon-host.svg");
    /// <summary>
    /// Each icon is read once when the class initializes. RecolorIcon returns a new string, so
    /// these originals stay unchanged for the next recoloring.
    /// </summary>
    private static readonly string IconCertScope =
        Services.EmbeddedAssets.ReadText("Assets/icon-cert-scope.svg");
    private static readonly string IconBandwidth =
        Services.EmbeddedAssets.ReadText("Assets/icon-bandwidth.svg");
    private static readonly string IconDuration =
        Services.EmbeddedAssets.ReadText("Assets/icon-duration.svg");
    private static readonly string IconProtoTcp =
        Services.EmbeddedAssets.ReadText("Assets/icon-proto-tcp.svg");
    private static readonly string IconProtoUdp =
        Services.EmbeddedAssets.ReadText("Assets/icon-proto-udp.svg");

    /// <summary>
    /// Renders a column header with a thin accent-divider top + bottom border
    /// and bold text.
    /// </summary>
    private static void TableHeader(TableDescriptor table, string label, ReportThemePalette colors)
    {
        // Each call appends one header cell. Callers must therefore call this once per column, in
        // column order, for the header to line up with the column definitions.
        table.Header(header =>
        {
            header.Cell().Background(colors.TableHeader).BorderTop(1.5f).BorderBottom(1.5f).BorderColor(colors.AccentLight)
                .Padding(3).AlignCenter().AlignMiddle().Text(label).FontSize(10.5f).Bold().FontColor(colors.TextDark);

        });
    }

    /// <summary>Formats elapsed seconds as H:mm:ss or 0:MM:ss for durations
    /// (matching the live elapsed-time display); raw seconds for sub-minute.</summary>
    private static string FormatElapsed(double seconds)
    {
        // Delegates to the shared elapsed formatter with the zero-hour mm:ss and compact
        // minute/second options enabled.
        return ReportElapsedFormatter.FormatElapsedSeconds(seconds, mmSsZeroHour: true, compactMinSec: true);
    }

    /// <summary>
    /// Shared thousands-group formatter; it is stateless, so one instance
    /// serves every call.
    /// </summary>
    private static readonly NumberFormatInfo ThousandsFormat = new() { NumberGroupSeparator = "," };

    /// <summary>
    /// Uses the shared format with a comma separator, so output does not vary with the current
    /// culture. For example, 1234567 becomes "1,234,567".
    /// </summary>
    private static string FormatThousands(long value) =>
        value.ToString("N0", ThousandsFormat);

    private static double SampleWindowMbps(TestResult result, int samplesPerSecond = 1)
    {
        // A result with no samples yields 0.0 instead of dividing by zero.
        if (result.Samples.Count == 0)
            return 0.0;

        double totalMbps = 0.0;
        foreach (var sample in result.Samples)
        {
            totalMbps += sample.DeltaMbps;
        }
        // This is the plain mean of all sample deltas. For example, deltas of 10, 20 and 30 give
        // 20.0.
        return totalMbps / result.Samples.Count;
    }

    /// <summary>
    /// Summary of the bandwidth cap used across <paramref name="results"/>:
    /// "x.y Mbps" (single value), "x.y–z.w Mbps" (min-max range), or
    /// "n distinct" (more than two distinct values).
    /// </summary>
    private static string FormatBandwidthRange(IReadOnlyList<TestResult> results)
    {
        // An empty result list falls back to a zero cap label, so Min and Max are never called on
        // an empty sequence.
        if (results.Count == 0)
            return "0.0 Mbps";
        double minBw = results.Min(r => r.BandwidthLimitMbps);
        double maxBw = results.Max(r => r.BandwidthLimitMbps);
        // Caps within 1e-9 of each other count as one value. For example, 100 and 100 give "100.0
        // Mbps".
        if (Math.Abs(minBw - maxBw) < 1e-9)
            return $"{minBw:0.0} Mbps";
        // Values are rounded to four decimals before counting distinct caps. For example, caps of
        // 10, 20 and 30 give "3 distinct".
        int distinct = results.Select(r => Math.Round(r.BandwidthLimitMbps, 4)).Distinct().Count();
        if (distinct > 2)
            return $"{distinct} distinct";
        // With exactly two distinct caps the min–max range is printed. For example, 50 and 100
        // give "50.0–100.0 Mbps".
        return $"{minBw:0.0}–{maxBw:0.0} Mbps";
    }

    /// <summary>
    /// Bandwidth cap shown in the report header is the actual per-test value.
    /// </summary>
    private static string FormatCapForScope(TestConfig config, IReadOnlyList<TestResult> results)
    {
        // The header cap comes entirely from the results' BandwidthLimitMbps values via the range
        // formatter, not from any value on config.
        return FormatBandwidthRange(results);
    }

    /// <summary>Single-test hero duration in H:MM:SS.</summary>
    private static string HeroDurationText(TestConfig config, IReadOnlyList<TestResult> results)
    {
        // Headline Test Summary tile displays the configured run length
        // (H:MM:SS), not each test's own measured elapsed. Per-result actuals
        // appear in the per-sample table.
        _ = results;
        double elapsed = config.DurationSeconds;

        // A zero or negative configured duration is shown as 0:00:00.
        if (elapsed <= 0) return "0:00:00";

        // The duration is rounded to whole seconds, then split into hours, minutes and seconds.
        // For example, 3725 s gives 1 h, 125 s remaining, which is 2 min 5 s, so "1:02:05". Hours
        // are not padded and can exceed 24.
        int totalSeconds = (int)Math.Round(elapsed);
        int hours = totalSeconds / 3600;
        int remainder = totalSeconds % 3600;
        int minutes = remainder / 60;
        int seconds = remainder % 60;

        return $"{hours}:{minutes:00}:{seconds:00}";
    }
}
